[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElleLix.Historian.ODataV2.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using ElleLix.Historian.Stubs;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// Starts the host on a free loopback port with a data file of tests/data, and calls the API
    /// as a client does.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        private readonly HistorianHost host;

        private string temporaryFile;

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
        /// Starts the host on the data written to a temporary file, which Dispose deletes.
        /// </summary>
        public static TestHost FromData(JObject data)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, data.ToString());
            return new TestHost(file) { temporaryFile = file };
        }

        /// <summary>
        /// Gives the FQN of each item of an answer's value.
        /// </summary>
        public static string[] Fqns(JToken answer)
        {
            return answer["value"].Select(t => (string)t["FQN"]).ToArray();
        }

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
            var text = await this.SendAsync(token, HttpMethod.Get, path, null, expected);
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Sends a request with the headers set to true and gives the answer's text, failing on
        /// another status than the expected. A body that is JSON, single-quoted or not, goes as
        /// compact real JSON; another, such as an empty one, goes as it is.
        /// </summary>
        public async Task<string> SendAsync(string token, HttpMethod method, string path, string json = null, HttpStatusCode expected = HttpStatusCode.OK, params string[] headers)
        {
            using (var client = this.Client(token))
            using (var request = new HttpRequestMessage(method, path))
            {
                if (json != null)
                {
                    request.Content = new StringContent(AsJson(json), Encoding.UTF8, "application/json");
                }

                foreach (var header in headers)
                {
                    request.Headers.Add(header, "true");
                }

                using (var response = await client.SendAsync(request))
                {
                    var text = await response.Content.ReadAsStringAsync();
                    Assert.True(expected == response.StatusCode, response.StatusCode + ": " + text);
                    return text;
                }
            }
        }

        public void Dispose()
        {
            this.host.Dispose();
            if (this.temporaryFile != null)
            {
                File.Delete(this.temporaryFile);
            }
        }

        private static string AsJson(string body)
        {
            try
            {
                return JToken.Parse(body).ToString(Formatting.None);
            }
            catch (JsonReaderException)
            {
                return body;
            }
        }
    }

    /// <summary>
    /// A test class's host, started before its tests and stopped after them.
    /// </summary>
    public abstract class HostFixture : IDisposable
    {
        protected HostFixture(TestHost host)
        {
            this.Host = host;
        }

        public TestHost Host { get; }

        public void Dispose()
        {
            this.Host.Dispose();
        }
    }
}
