/*
 * Runs ElrsPairingService.ApplyAsync against an in-process HTTP server on loopback and checks the
 * exact sequence of requests it sends. FakeModule answers on a background loop and logs each
 * request with its body. After ApplyAsync returns, the tests assert both the call order and the
 * setuid payload. A 200 reply to setuid must be followed by a restart request, while a 409 must
 * stop before the restart and report the refusal in the log.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

/// <summary>
/// ElrsPairingService.ApplyAsync against a stand-in ELRS module web interface on a loopback
/// HttpListener with a free port.
/// </summary>
public class ElrsPairingServiceTests
{
    /// <summary>
    /// Answers getuid with a JSON body, the setuid POST with the given status, restart with 200,
    /// and anything else with 404; records every request as "METHOD /path" with its body.
    /// </summary>
    private sealed class FakeModule : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly HttpStatusCode _setuidStatus;
        public List<(string Request, string Body)> Requests { get; } = new();
        public string BaseUrl { get; }

        public FakeModule(HttpStatusCode setuidStatus)
        {
            _setuidStatus = setuidStatus;
            // Binding a TcpListener to port 0 makes the OS pick a free port. The probe is stopped
            // so that HttpListener can take that same port under its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The serve loop runs on the thread pool, so the constructor returns as soon as the
            // listener has started.
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Dispose closes the listener, which makes GetContextAsync throw; returning here
                // ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                string body;
                // The request body is read in full before the request is logged, so the setuid
                // JSON is available to the assertions.
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
                var request = $"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath}";
                // Requests is locked because the loop appends to it on a pool thread while the
                // test thread reads it.
                lock (Requests) Requests.Add((request, body));
                var (status, reply) = request switch
                {
                    "GET /elrs/getuid" => (HttpStatusCode.OK, "{\"uid\":[0,0,0,0,0,0],\"ssid\":false}"),
                    "POST /elrs/setuid" => (_setuidStatus, ""),
                    "GET /elrs/restart" => (HttpStatusCode.OK, ""),
                    _ => (HttpStatusCode.NotFound, "")
                };
                ctx.Response.StatusCode = (int)status;
                var bytes = Encoding.UTF8.GetBytes(reply);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task ApplyAsync_PostsPhraseUidToSetuidThenRestarts()
    {
        using var module = new FakeModule(HttpStatusCode.OK);
        var service = new ElrsPairingService();

        var (ok, log) = await service.ApplyAsync("kilo4821", module.BaseUrl);

        Assert.True(ok, log);
        Assert.Equal(new[] { "GET /elrs/getuid", "POST /elrs/setuid", "GET /elrs/restart" },
            module.Requests.Select(r => r.Request));
        // The order check above guarantees that Requests[1] is the setuid POST, so its JSON "uid"
        // array is read back as bytes.
        var uid = JsonDocument.Parse(module.Requests[1].Body).RootElement.GetProperty("uid")
            .EnumerateArray().Select(e => (byte)e.GetInt32());
        // The UID is the first six bytes of the phrase's MD5.
        Assert.Equal(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("kilo4821")).Take(6), uid);
    }

    [Fact]
    public async Task ApplyAsync_SetuidConflict_IsRefusedWithoutRestart()
    {
        using var module = new FakeModule(HttpStatusCode.Conflict);

        var (ok, log) = await new ElrsPairingService().ApplyAsync("kilo4821", module.BaseUrl);

        Assert.False(ok);
        // A 409 Conflict reply to setuid must make ApplyAsync return false, with "already bound"
        // in its log.
        Assert.Contains("already bound", log);
        // Only two requests are expected, because a refused setuid must never be followed by a
        // restart.
        Assert.Equal(new[] { "GET /elrs/getuid", "POST /elrs/setuid" }, module.Requests.Select(r => r.Request));
    }
}
