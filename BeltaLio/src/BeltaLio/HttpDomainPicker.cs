using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaLio
{
    /// <summary>
    /// Message handler shared by every API client. Each request goes to the current mirror; when a
    /// mirror cannot be reached the next one is tried, each at most once per request, and the mirror
    /// that answered stays current. HTTP error statuses are answers and do not move to another mirror.
    /// </summary>
    public sealed class HttpDomainPicker : DelegatingHandler
    {
        private static Serilog.ILogger Log = Serilog.Log.ForContext<HttpDomainPicker>();

        private readonly List<Uri> Mirrors;

        /// <summary>
        /// Index of the mirror that answered last.
        /// </summary>
        private int CurrentMirror;

        /// <summary>
        /// InnerHandler sends the requests; null uses a new HttpClientHandler.
        /// </summary>
        public HttpDomainPicker(List<string> Mirrors, HttpMessageHandler InnerHandler) : base(InnerHandler ?? new HttpClientHandler())
        {
            this.Mirrors = Mirrors.ConvertAll(Mirror => new Uri(Mirror));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken CancellationToken)
        {
            // Buffered so that the same content can be sent again to the next mirror
            if (Request.Content != null)
            {
                await Request.Content.LoadIntoBufferAsync();
            }

            int FirstMirror = CurrentMirror;
            for (int Tries = 1; ; Tries++)
            {
                int Mirror = (FirstMirror + Tries - 1) % Mirrors.Count;
                // Path and query are kept; only scheme, host and port follow the mirror
                Request.RequestUri = new UriBuilder(Request.RequestUri) { Scheme = Mirrors[Mirror].Scheme, Host = Mirrors[Mirror].Host, Port = Mirrors[Mirror].Port }.Uri;
                try
                {
                    var Response = await base.SendAsync(Request, CancellationToken);
                    CurrentMirror = Mirror;
                    return Response;
                }
                catch (HttpRequestException Exception) when (Tries < Mirrors.Count)
                {
                    Log.Warning(Exception, "Mirror {Mirror} cannot be reached, trying the next one", Mirrors[Mirror]);
                }
            }
        }
    }
}
