/*
 * Runs ServerStatusClient against a throwaway local HTTP server and checks how
 * ServerStatusRefreshCoordinator makes older requests stale. WithServer answers exactly one
 * request with a fixed body. Each use must therefore send exactly one client request, or the
 * awaited serve task never finishes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelsaTor.Services;

namespace SelsaTor.Tests;

public class ServerStatusTests
{
    private static async Task<T> WithServer<T>(string body, Func<string, Task<T>> call)
    {
        // Binding to port 0 lets the system pick a free port. The probe is stopped so that
        // HttpListener can take the same port right after.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
        var result = await call($"http://127.0.0.1:{port}/");
        // Awaiting the serve task after the call makes any failure while responding show up in the
        // test.
        await serve;
        return result;
    }

    [Fact]
    public async Task ReadsStatusAndVersion()
    {
        using var http = new HttpClient();
        var client = new ServerStatusClient(http);
        var status = await WithServer("""{"online":true,"players":3,"maxPlayers":10}""", url => client.GetStatusAsync("valheim", url, default));
        Assert.Equal(new ServerStatusSnapshot(ServerAvailability.Online, 3, 10), status);
        Assert.Equal(ServerAvailability.Offline, (await WithServer("""{"online":false}""", url => client.GetStatusAsync("valheim", url, default))).Availability);
        // A null URL yields Unknown, and no server is started for this check.
        Assert.Equal(ServerAvailability.Unknown, (await client.GetStatusAsync("concours", null, default)).Availability);
        // With the flag true, the version comes from the JSON "version" field. With it false, the
        // plain-text body comes back without its trailing newline.
        Assert.Equal("1.2.3", await WithServer("""{"version":"1.2.3"}""", url => client.GetVersionAsync(url, "concours", true, default)));
        Assert.Equal("0.217.46", await WithServer("0.217.46\n", url => client.GetVersionAsync(url, "valheim", false, default)));
    }

    [Fact]
    public void NewerRequestMakesTheOlderStale()
    {
        var coordinator = new ServerStatusRefreshCoordinator();
        var first = coordinator.Begin();
        var second = coordinator.Begin();
        // Begin cancels the earlier request's token and marks that request as no longer current.
        // Dispose does the same for the latest request.
        Assert.False(first.IsCurrent);
        Assert.True(first.Token.IsCancellationRequested);
        Assert.True(second.IsCurrent);
        coordinator.Dispose();
        Assert.False(second.IsCurrent);
        Assert.True(second.Token.IsCancellationRequested);
    }
}
