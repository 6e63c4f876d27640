/*
 * Checks that the fetched server list gives its hosts in order, then the two built-in servers, and
 * that the vault authorises every returned host.
 */
using CydeTec.Services;
using Xunit;

namespace CydeTec.Tests
{
    public class EndpointServiceTests
    {
        [Theory]
        [InlineData("/array", "a.test|b.test|c.test")]
        [InlineData("/servers", "d.test|e.test")]
        [InlineData(null, "")]
        public async Task ServerListGivesItsHostsThenTheBuiltInServersAndAuthorisesThem(string? path, string hosts)
        {
            // The array reply is expected to give a.test, b.test, c.test: the string trimmed, both
            // host and server keys read, and the repeat and the number dropped. Under "servers"
            // the entry with a server key is expected to be left out.
            using var server = new LocalHttpServer(context => LocalHttpServer.Reply(context, context.Request.Url!.AbsolutePath == "/array"
                ? "[\" a.test \", {\"host\": \"b.test\"}, {\"server\": \"c.test\"}, \"a.test\", 7]"
                : "{\"servers\": [\"d.test\", {\"host\": \"e.test\"}, {\"server\": \"ignored.test\"}]}"));
            // A null path uses a port that was freed, so nothing answers and only the built-in
            // servers remain.
            string url = path == null ? $"http://127.0.0.1:{TestSupport.FreePort()}/servers.json" : server.Url.TrimEnd('/') + path;

            var endpoints = await new EndpointService().GetAvailableEndpointsAsync(url);

            var expected = hosts.Split('|', StringSplitOptions.RemoveEmptyEntries)
                .Append(SecureVault.GetDefaultRadioServer()).Append(SecureVault.GetDefaultRadiosServer());
            Assert.Equal(expected, endpoints);
            Assert.All(endpoints, host => Assert.True(SecureVault.IsServerAuthorized(host)));
        }
    }
}
