/*
 * Lets Json.NET create Account objects, which need a request factory and a REST client: the
 * converter holds both and passes them to each new Account before its JSON properties are filled.
 */
using System;
using Newtonsoft.Json.Converters;

namespace Jalvotec.Core {
    public class AccountJsonConverter : CustomCreationConverter<Account>
    {
        private IRestRequestFactory _requestFactory;
        private IRestClient _restClient;
        
        public AccountJsonConverter(IRestRequestFactory requestFactory, IRestClient restClient) {
            _requestFactory = requestFactory;
            _restClient = restClient;
        }

        public override Account Create(Type objectType)
        {
            return new Account(_requestFactory, _restClient);
        }
    }
}
