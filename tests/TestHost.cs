[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElleLix.Historian.ODataV2.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using ElleLix.Historian.Stubs;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// Starts the host on a free loopback port with a data file of tests/data, and calls the API
    /// as a client does.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        private readonly HistorianHost host;

        public TestHost(string dataFile, bool onPremise = false)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", dataFile);
            this.host = HistorianHost.Start("http://127.0.0.1:" + port + "/", path, onPremise);
        }

        /// <summary>
        /// Gets the address of the API, with the route prefix.
        /// </summary>
        public Uri ApiAddress => new Uri(this.host.BaseAddress, "Historian/v2/");

        /// <summary>
        /// Gives a client that signs in with the token, or without one when it is null.
        /// </summary>
        public HttpClient Client(string token)
        {
            var client = new HttpClient { BaseAddress = this.ApiAddress };
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return client;
        }

        /// <summary>
        /// Sends a GET and gives the JSON answer, failing on another status than the expected.
        /// </summary>
        public async Task<JToken> GetJsonAsync(string token, string path, HttpStatusCode expected = HttpStatusCode.OK)
        {
            using (var client = this.Client(token))
            using (var response = await client.GetAsync(path))
            {
                var text = await response.Content.ReadAsStringAsync();
                Assert.True(expected == response.StatusCode, response.StatusCode + ": " + text);
                return text.Length == 0 ? null : JToken.Parse(text);
            }
        }

        public void Dispose()
        {
            this.host.Dispose();
        }
    }
}
