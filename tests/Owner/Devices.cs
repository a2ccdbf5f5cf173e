using System.Net;

namespace Ixroto.Tests.Owner;

/// <summary>
/// What the phone reaches outside the app in these tests. The system's file handler (installer,
/// viewer) is the example host's stand-in, which notes the file opened (EssentialsStandIns.LastOpenedFile).
/// </summary>
public static class Devices
{
    /// <summary>
    /// A small HTTP server on a free loopback port that answers every GET with <paramref name="body"/>
    /// (a camera's snapshot, a release package); with a user name it wants HTTP Basic credentials
    /// first, as a camera does. Counts the answered requests.
    /// </summary>
    public sealed class LoopbackFiles : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly CancellationTokenSource stop = new();

        public LoopbackFiles(byte[] body, string contentType, string? user = null, string? password = null)
        {
            for (var attempt = 0; ; attempt++)
            {
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Clear();
                listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                if (user is not null) listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
                try
                {
                    listener.Start();
                    break;
                }
                catch (HttpListenerException) when (attempt < 3) { }
            }

            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var given = context.User?.Identity as HttpListenerBasicIdentity;
                    if (user is not null && (given?.Name != user || given.Password != password))
                    {
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"camera\"");
                    }
                    else
                    {
                        Interlocked.Increment(ref served);
                        context.Response.ContentType = contentType;
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                    }

                    context.Response.Close();
                }
            });
        }

        private int served;

        public int Port { get; }
        public string Host => $"127.0.0.1:{Port}";
        public int Served => Volatile.Read(ref served);

        public void Dispose()
        {
            stop.Cancel();
            listener.Close();
        }
    }
}
