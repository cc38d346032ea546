// Stand-in for IIS: hands each request of an HttpListener to Web API, as IIS does for the site.
namespace ElleLix.Historian.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Http;
    using ElleLix.Historian.ODataV2;
    using ElleLix.Historian.Stubs.Cache;
    using ElleLix.Historian.Stubs.Storage;

    /// <summary>
    /// The API on an HttpListener, with the stand-ins for sign-in, storage, tasks and cache.
    /// </summary>
    public sealed class HistorianHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HttpServer server = new HttpServer(new HttpConfiguration());
        private readonly SignIn signIn;

        private HistorianHost(string url, DataFile data, bool onPremise)
        {
            this.BaseAddress = new Uri(url.EndsWith("/") ? url : url + "/");
            this.signIn = new SignIn(data, onPremise);
            var repositories = new StoreRepositoryFactory(data);
            var secret = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(secret);
            }

            WebApiConfig.Register(this.server, repositories, new Tasks.TaskFactory(repositories), new CacheFactory(), null, onPremise, Convert.ToBase64String(secret));
            this.server.Configuration.EnsureInitialized();
            this.listener.Prefixes.Add(this.BaseAddress.ToString());
        }

        /// <summary>
        /// Gets the address the host listens on.
        /// </summary>
        public Uri BaseAddress { get; }

        /// <summary>
        /// Loads the data file and starts listening on the URL.
        /// </summary>
        public static HistorianHost Start(string url, string dataFile, bool onPremise)
        {
            var host = new HistorianHost(url, DataFile.Load(dataFile), onPremise);
            host.listener.Start();
            Task.Run(host.AcceptAsync);
            return host;
        }

        public void Dispose()
        {
            this.listener.Close();
            this.server.Dispose();
        }

        private async Task AcceptAsync()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.listener.GetContextAsync();
                }
                catch (Exception) when (!this.listener.IsListening)
                {
                    return;
                }

                var ignored = Task.Run(() => this.HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            try
            {
                var principal = this.signIn.Authenticate(context.Request);
                if (principal == null)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    context.Response.AddHeader("WWW-Authenticate", "Bearer");
                    context.Response.Close();
                    return;
                }

                var body = ReadAll(context.Request.InputStream);
                using (var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url))
                {
                    request.Content = new ByteArrayContent(body);
                    foreach (var name in context.Request.Headers.AllKeys)
                    {
                        var values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                        {
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                        }
                    }

                    // Unlike IIS, where MS_HttpContext wraps the full request, this context
                    // overrides only User and Request.InputStream; any other HttpContextBase or
                    // HttpRequestBase member throws NotImplementedException from the base classes.
                    request.Properties["MS_HttpContext"] = new HostHttpContext(body, principal);
                    request.Properties["MS_IsLocal"] = new Lazy<bool>(() => context.Request.IsLocal);
                    Thread.CurrentPrincipal = principal;
                    using (var invoker = new HttpMessageInvoker(this.server, false))
                    using (var response = await invoker.SendAsync(request, CancellationToken.None))
                    {
                        await WriteAsync(context.Response, response);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try
                {
                    context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
        }

        private static async Task WriteAsync(HttpListenerResponse target, HttpResponseMessage response)
        {
            target.StatusCode = (int)response.StatusCode;
            var content = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
            var headers = response.Headers.AsEnumerable();
            if (response.Content != null)
            {
                headers = headers.Concat(response.Content.Headers);
            }

            foreach (var header in headers.Where(h => !h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)))
            {
                target.Headers[header.Key] = string.Join(", ", header.Value);
            }

            target.ContentLength64 = content.Length;
            await target.OutputStream.WriteAsync(content, 0, content.Length);
            target.Close();
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// What IIS hands on as MS_HttpContext: the caller and the request's body.
        /// </summary>
        private sealed class HostHttpContext : HttpContextBase
        {
            private readonly HttpRequestBase request;

            public HostHttpContext(byte[] body, IPrincipal user)
            {
                this.request = new HostHttpRequest(body);
                this.User = user;
            }

            public override HttpRequestBase Request => this.request;

            public override IPrincipal User { get; set; }
        }

        private sealed class HostHttpRequest : HttpRequestBase
        {
            private readonly Stream body;

            public HostHttpRequest(byte[] body)
            {
                this.body = new MemoryStream(body, false);
            }

            public override Stream InputStream => this.body;
        }
    }
}
