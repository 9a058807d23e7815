// The stand-in servers, in one program: Google Pub/Sub (gRPC, HTTP/2 without TLS) with the
// controlling server's console, the exchange, and the local Coinbase relay (ws://localhost:6789).
// Each line typed on the console is published to clientQ; each message on serverQ is printed.
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace StandInServer
{
    /// <summary>
    /// Hosts the Pub/Sub, exchange and Coinbase relay servers in one Kestrel app, kept apart by
    /// port through RequireHost. Unlike Google Pub/Sub, the gRPC services here check no
    /// credentials.
    /// </summary>
    public static class StandIn
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var config = builder.Configuration;
            int pubsubPort = int.Parse(config["PubSub:Port"] ?? "8085");
            int exchangePort = int.Parse(config["Exchange:Port"] ?? "5080");
            int coinbasePort = int.Parse(config["Coinbase:Port"] ?? "6789");
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.ListenLocalhost(pubsubPort, o => o.Protocols = HttpProtocols.Http2);
                k.ListenLocalhost(exchangePort, o => o.Protocols = HttpProtocols.Http1);
                k.ListenLocalhost(coinbasePort, o => o.Protocols = HttpProtocols.Http1);
            });
            builder.Services.AddGrpc();
            builder.Services.AddSingleton<PubSubBroker>();
            builder.Services.AddSingleton<Exchange>();

            var app = builder.Build();
            app.UseWebSockets();
            app.MapGrpcService<PublisherService>().RequireHost($"*:{pubsubPort}");
            app.MapGrpcService<SubscriberService>().RequireHost($"*:{pubsubPort}");
            var exchange = app.Services.GetRequiredService<Exchange>();
            exchange.Map(app, $"*:{exchangePort}");
            app.Map("/", (HttpContext c) => exchange.Serve(c, "coinbase")).RequireHost($"*:{coinbasePort}");

            var broker = app.Services.GetRequiredService<PubSubBroker>();
            broker.Listen(TopicName.FromProjectTopic(broker.Project, "serverQ").ToString(),
                m => Exchange.Log("serverQ: " + m.Data.ToStringUtf8()));
            Exchange.Log($"Pub/Sub on localhost:{pubsubPort} (project {broker.Project}), exchange on localhost:{exchangePort}, Coinbase relay on localhost:{coinbasePort}.");
            return app;
        }

        public static async Task Main(string[] args)
        {
            var app = Build(args);
            await app.StartAsync();
            var broker = app.Services.GetRequiredService<PubSubBroker>();
            var clientQ = TopicName.FromProjectTopic(broker.Project, "clientQ").ToString();
            _ = Task.Run(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    broker.Publish(clientQ, new PubsubMessage { Data = ByteString.CopyFromUtf8(line.Trim()) });
                    Exchange.Log("clientQ: " + line.Trim());
                }
            });
            await app.WaitForShutdownAsync();
        }
    }
}
