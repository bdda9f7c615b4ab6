using Newtonsoft.Json;

namespace HardwareTokenHandler
{
    internal class Token
    {
        [JsonProperty("access_token")]
        public string AccessToke { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }
}
