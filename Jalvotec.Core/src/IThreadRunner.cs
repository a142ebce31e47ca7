/*
 * An abstraction that runs a given action in a way the implementation chooses.
 */
using System;

namespace Jalvotec.Core
{
    public interface IThreadRunner
    {
        void Run (Action action);
    }
}
