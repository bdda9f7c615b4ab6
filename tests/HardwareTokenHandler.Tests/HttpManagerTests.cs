/*
 * Tests posting against a running stub server. One test checks that the signature is saved as the
 * document name plus ".xml" in a folder named after the GUID. The other checks that an empty
 * username fails with HttpRequestException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace HardwareTokenHandler.Tests
{
    // Runs against stubs/server.py as stubs/start.sh starts it.
    public class HttpManagerTests
    {
        private const string Host = "http://localhost:8765/";
        private const string Folder = "/tmp/hardware-token-handler-signatures";

        [Fact]
        public async Task PostDataStoresTheSignature()
        {
            // A fresh GUID gives each run its own folder, and placing it in the XML makes the
            // stored content unique to that run.
            string guid = Guid.NewGuid().ToString("N");
            string xml = "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" + guid + "</ds:Signature>";

            Assert.True(await HttpManager.PostDataAsync(Host, "jdoe", guid, "Contract 7", xml));
            Assert.Equal(xml, File.ReadAllText(Path.Combine(Folder, guid, "Contract 7.xml")));
        }

        [Fact]
        public async Task PostDataWithoutUsernameFailsToObtainToken()
        {
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => HttpManager.PostDataAsync(Host, "", "6f1c", "Contract 7", "<xml/>"));
            // Only the end of the message is fixed, so any prefix before it is allowed.
            Assert.EndsWith("Failed to obtain Access Token.", ex.Message);
        }
    }
}
