/*
 * Maps the access_token and refresh_token fields of a JSON token response onto properties.
 */
using Newtonsoft.Json;

namespace HardwareTokenHandler
{
    internal class Token
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }
}
