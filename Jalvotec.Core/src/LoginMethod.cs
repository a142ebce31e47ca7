/*
 * Immutable holder of an enterprise flag, a display name and an optional id. It can only be built
 * inside this assembly, and the id defaults to null.
 */
using Newtonsoft.Json;

namespace Jalvotec.Core {
public class LoginMethod {
    public readonly bool IsEnterprise;
    public readonly string DisplayName;
    public readonly string Id;

    internal LoginMethod(bool isEnterprise, string displayName, string id = null) {
        IsEnterprise = isEnterprise;
        DisplayName = displayName;
        Id = id;
    }
}

}
