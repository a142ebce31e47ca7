/*
 * Immutable result that Json.NET builds through the JsonConstructor. The parameter names match the
 * JSON keys, so values bind by name.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Jalvotec.Core {

public class LoginDomains {
    public readonly bool Available;
    public readonly bool CanClaimEmailDomain;
    public readonly IList<string> Enterprises;

    [JsonConstructor]
    public LoginDomains(bool Available, bool CanClaimEmailDomain, IList<string> Enterprises) {
        this.Available = Available;
        this.CanClaimEmailDomain = CanClaimEmailDomain;
        this.Enterprises = Enterprises;
    }
}

}
