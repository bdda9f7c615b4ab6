/*
 * Reads only the token_endpoint field from an OpenID discovery document.
 */
using Newtonsoft.Json;

namespace HardwareTokenHandler
{
    internal class WellKnownConfig
    {
        [JsonProperty("token_endpoint")]
        public string TokenEndpoint { get; set; }
    }
}
