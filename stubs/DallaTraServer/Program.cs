// Stand-in for the DallaTra server, which can't be had here: the HTTP API and the signaling
// WebSocket of ../shared/PROTOCOL.md, with all state in memory for as long as it runs.
namespace DallaTra.Server;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the server; the tests start it themselves with --urls on a free port.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.UseWebSockets();
        new AccountApi().Map(app);
        var relay = new SignalingRelay();
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await relay.RunAsync(socket);
        });
        return app;
    }
}
