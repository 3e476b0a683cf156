// Stand-in for the Katana/Owin self-host (Owin, Microsoft.Owin.Hosting, Microsoft.AspNet.WebApi.Owin),
// which no package registry here serves in full. WebApp.Start runs an HttpListener and hands each
// request to Web API's own HttpServer; routing and controllers are real ASP.NET Web API.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        HttpMessageHandler Handler { get; set; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            // A second UseWebApi replaces the first handler here, where Katana would add both to
            // one pipeline.
            builder.Handler = new HttpServer(configuration);
            return builder;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    using global::Owin;

    public static class WebApp
    {
        /// <summary>Builds TStartup, calls its Configuration(IAppBuilder) and serves url
        /// ("http://+:8801" and the like) until the returned host is disposed.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            var startup = Activator.CreateInstance<TStartup>();
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { builder });
            // If Configuration never calls UseWebApi, Handler stays null and the
            // HttpMessageInvoker in Host throws, while Katana would start and answer 404.
            return new Host(url.EndsWith("/") ? url : url + "/", builder.Handler);
        }

        private class AppBuilder : IAppBuilder
        {
            public HttpMessageHandler Handler { get; set; }
        }

        private class Host : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly HttpMessageInvoker invoker;

            public Host(string prefix, HttpMessageHandler handler)
            {
                invoker = new HttpMessageInvoker(handler);
                listener.Prefixes.Add(prefix);
                listener.Start();
                new Thread(Serve) { IsBackground = true, Name = "webapi" }.Start();
            }

            private void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Task.Run(() => Handle(context));
                }
            }

            private async Task Handle(HttpListenerContext context)
            {
                var response = context.Response;
                try
                {
                    var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                    if (context.Request.HasEntityBody)
                    {
                        request.Content = new StreamContent(context.Request.InputStream);
                        if (context.Request.ContentType != null)
                            request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
                    }
                    foreach (string name in context.Request.Headers)
                        request.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name));
                    var reply = await invoker.SendAsync(request, CancellationToken.None);
                    // Only the status, the body and Content-Type reach the client; other reply
                    // headers such as Location or Set-Cookie are dropped, unlike Katana, which
                    // copies them all.
                    response.StatusCode = (int)reply.StatusCode;
                    if (reply.Content != null)
                    {
                        var body = await reply.Content.ReadAsByteArrayAsync();
                        if (reply.Content.Headers.ContentType != null)
                            response.ContentType = reply.Content.Headers.ContentType.ToString();
                        response.ContentLength64 = body.Length;
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception)
                {
                    response.StatusCode = 500;
                }
                response.Close();
            }

            public void Dispose()
            {
                listener.Close();
                invoker.Dispose();
            }
        }
    }
}
