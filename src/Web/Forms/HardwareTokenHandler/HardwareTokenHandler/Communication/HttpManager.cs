/*
 * Uploads a signed XML document to a signing service through four requests in a fixed order, all
 * sent through one shared static HttpClient. It reads the token endpoint from the host's OpenID
 * discovery document and posts a password-grant form there to get an access token. That bearer
 * token is then used to ask the server whether this assembly version is accepted, and only after
 * that to post the XML. A non-success status is rethrown as HttpRequestException naming the failed
 * step, while a rejected version shows an error box and returns false.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HardwareTokenHandler
{
    public static class HttpManager
    {
        /// <summary>
        /// One client is reused for every request instead of being created per call, so connections
        /// are pooled across calls.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private const string ClientId = "WELTADOR_dss_native";
        private const string SigningServiceEndpoint = "{0}signing-service/api/save-signature/{1}/{2}.xml";
        private const string WellKnownConfigEndpoint = "{0}.well-known/openid-configuration";
        /// <summary>
        /// {1} receives Util.AssemblyVersion inside the function-call parentheses, and the reply is
        /// read as an OData body whose value is a bool.
        /// </summary>
        private const string VersionCheckEndpoint = @"{0}main/ifsapplications/projection/v1/HthVersionHandling.svc/ValidateVersion(Version='{1}')";

        /// <summary>
        /// Returns true once the signature is stored and false when the server rejects the client
        /// version; it throws on request or status failures. The host is concatenated directly with
        /// each template's path, so it needs its trailing slash.
        /// </summary>
        public static async Task<bool> PostDataAsync(string host, string username, string guid, string fileName, string data)
        {
            // The token form sends the username, guid and base64url form of the signed data, with
            // no password field.
            Dictionary<string, string> tokenParams = new Dictionary<string, string>
            {
                { "username", username },
                { "grant_type", "password" },
                { "client_id", ClientId },
                { "guid", guid },
                { "signed-digest", data.ToBase64UrlEncodedString() }
            };

            // The discovery URL is host + ".well-known/openid-configuration", and its
            // token_endpoint is where the form is posted.
            string tokenEndpoint = await GetTokenEndpointAsync(string.Format(WellKnownConfigEndpoint, host));
            HttpResponseMessage response = await _httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(tokenParams));

            try
            {
                // Wrapping keeps the original exception as inner while adding which step failed to
                // the user-facing message.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                throw new HttpRequestException(Util.FormatExceptionMessage(ex) + " Failed to obtain Access Token.", ex);
            }

            string tokenContent = await response.Content.ReadAsStringAsync();
            Token tokens = JsonConvert.DeserializeObject<Token>(tokenContent);

            var verifyVersionRequest = new HttpRequestMessage()
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri(string.Format(VersionCheckEndpoint, host, Util.AssemblyVersion))
            };
            // The same access token authorizes both the version check and the upload.
            verifyVersionRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            var verifyVersionResponse = await _httpClient.SendAsync(verifyVersionRequest);

            try
            {
                verifyVersionResponse.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                throw new HttpRequestException(Util.FormatExceptionMessage(ex) + " Failed to check WELTADOR Signing Service version.", ex);
            }

            string verifyVersionContent = await verifyVersionResponse.Content.ReadAsStringAsync();
            var verificationResult = JsonConvert.DeserializeObject<ODataResponse<bool>>(verifyVersionContent);

            // A false value stops the flow before the upload, so an incompatible client never
            // saves a signature.
            if (!verificationResult.Value)
            {
                MessageBox.Show("Update Required: Incompatible versions detected. Contact the system administrator for a resolution.", Util.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The raw XML string is sent as the body, encoded as UTF-8 with type application/xml.
            var request = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                Content = new StringContent(data, Encoding.UTF8, "application/xml"),
                RequestUri = new Uri(string.Format(SigningServiceEndpoint, host, guid, fileName))
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            var httpResponse = await _httpClient.SendAsync(request);

            try
            {
                httpResponse.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                throw new HttpRequestException(Util.FormatExceptionMessage(ex) + " Failed to save signature.", ex);
            }

            return true;
        }

        /// <summary>
        /// GetStringAsync throws on a non-success status, so no explicit status check is needed
        /// before reading token_endpoint from the JSON.
        /// </summary>
        private static async Task<string> GetTokenEndpointAsync(string url)
        {
            string content = await _httpClient.GetStringAsync(url);
            WellKnownConfig wellKnownConfig = JsonConvert.DeserializeObject<WellKnownConfig>(content);
            return wellKnownConfig.TokenEndpoint;
        }
    }
}
