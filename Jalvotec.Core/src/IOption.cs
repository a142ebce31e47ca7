/*
 * An optional value that can also be enumerated; because it is covariant, an IOption<Derived>
 * converts to IOption<Base>.
 */
using System.Collections;
using System.Collections.Generic;

namespace Jalvotec.Core
{
    public interface IOption<out T> : IEnumerable<T>
    {
        bool HasValue { get; }
        T Value { get; }
    }
}
