// Stand-in for nsqlookupd and nsqd (see Program.cs): the HTTP side, all on 127.0.0.1.
namespace Nsqd;

public static class NsqdServer
{
    public static WebApplication Create(int lookupPort, int httpPort, int tcpPort)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{lookupPort}", $"http://127.0.0.1:{httpPort}");
        var broker = new Broker();
        builder.Services.AddSingleton(broker);
        builder.Services.AddHostedService(_ => new TcpServer(broker, tcpPort));
        var app = builder.Build();

        // nsqlookupd: this one nsqd produces every topic.
        app.MapGet("/lookup", () => Results.Json(new
        {
            channels = Array.Empty<string>(),
            producers = new[]
            {
                new { broadcast_address = "127.0.0.1", hostname = Environment.MachineName, tcp_port = tcpPort, http_port = httpPort, version = "stand-in" }
            }
        })).RequireHost($"*:{lookupPort}");

        // nsqd: the request body is one message of the topic.
        app.MapPost("/pub", async (string topic, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            broker.Publish(topic, body.ToArray());
            return Results.Text("OK");
        }).RequireHost($"*:{httpPort}");
        return app;
    }
}
