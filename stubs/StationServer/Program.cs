// Stand-in for the camera station server, which in the field starts the receiver, runs the
// broker and proxies the body-worn signaling servers. This one serves the signaling proxy on
// https://localhost:{Port} (default 33007) for the API key it is given, streams the media file
// named first on its command line at /mkv and /frames, and turns typed lines into proxy events and
// bus commands:
//   event {json}            sends the line to every open /events request
//   use ID [ID...]          publishes UseSignalingServersCommandV2
//   activate SERIAL         publishes ActivateDeviceStreamCommandV1
//   info                    publishes PublishStreamServerInfoCommandV1
// It prints each message published on LiveStreamingEventChannel.> and each proxy request.
//
// Usage: StationServer MEDIA_FILE --ApiKey KEY --Certificate PEM --PrivateKey PEM [--Port 33007] [--NatsPort 32111]

using System.Buffers.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using NATS.Client.Core;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.ActivateDeviceStream.V1;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.PublishStreamServerInfo.V1;
using Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.UseSignalingServers.V2;

if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("Usage: StationServer MEDIA_FILE --ApiKey KEY --Certificate PEM --PrivateKey PEM [--Port 33007] [--NatsPort 32111]");
    return 2;
}

var mediaFile = args[0];
var builder = WebApplication.CreateSlimBuilder(args[1..]);
builder.Logging.ClearProviders();
var apiKey = builder.Configuration["ApiKey"] ?? throw new ArgumentException("--ApiKey is missing");
var certificatePath = builder.Configuration["Certificate"] ?? throw new ArgumentException("--Certificate is missing");
var privateKeyPath = builder.Configuration["PrivateKey"] ?? throw new ArgumentException("--PrivateKey is missing");
var port = builder.Configuration.GetValue("Port", 33007);
var natsPort = builder.Configuration.GetValue("NatsPort", 32111);
var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var eventStreams = new List<Channel<string>>();

builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(port,
    listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(certificatePath, privateKeyPath))));
var app = builder.Build();

// Every request needs Basic authorization whose password is the API key.
app.Use(async (context, next) =>
{
    if (!HasApiKey(context.Request.Headers.Authorization.ToString()))
    {
        Console.WriteLine($"{context.Request.Method} {context.Request.Path}: wrong API key, answered 401");
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next(context);
});

app.MapGet("/events", async (HttpContext context) =>
{
    var deviceId = context.Request.Headers["Acs-Device-Id"].ToString();
    var lines = Channel.CreateUnbounded<string>();
    lock (eventStreams)
    {
        eventStreams.Add(lines);
    }
    Console.WriteLine($"events request opened, Acs-Device-Id {deviceId}");
    try
    {
        context.Response.ContentType = "application/x-ndjson";
        await context.Response.StartAsync();
        using var endOfRequest = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
        await foreach (var line in lines.Reader.ReadAllAsync(endOfRequest.Token))
        {
            await context.Response.WriteAsync(line + "\n");
            await context.Response.Body.FlushAsync();
        }
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
        lock (eventStreams)
        {
            eventStreams.Remove(lines);
        }
        Console.WriteLine($"events request closed, Acs-Device-Id {deviceId}");
    }
});

app.MapPost("/activate", PrintRequestAsync);

app.MapPost("/mkv", async (HttpContext context) =>
{
    await PrintRequestAsync(context);
    context.Response.ContentType = "video/x-matroska";
    await using var media = File.OpenRead(mediaFile);
    await media.CopyToAsync(context.Response.Body, context.RequestAborted);
});

// The file's bytes as video frames: one byte MediaKey (0), four bytes big-endian length, the data.
app.MapPost("/frames", async (HttpContext context) =>
{
    await PrintRequestAsync(context);
    await using var media = File.OpenRead(mediaFile);
    var data = new byte[4096];
    var header = new byte[5];
    int read;
    while ((read = await media.ReadAsync(data, context.RequestAborted)) > 0)
    {
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), read);
        await context.Response.Body.WriteAsync(header, context.RequestAborted);
        await context.Response.Body.WriteAsync(data.AsMemory(0, read), context.RequestAborted);
    }
});

await using var bus = new NatsConnection(new NatsOpts
{
    Url = $"tls://localhost:{natsPort}",
    Name = "StationServer",
    TlsOpts = new NatsTlsOpts { CertFile = certificatePath, KeyFile = privateKeyPath, CaFile = certificatePath },
});
await bus.ConnectAsync();
// Subscribed before the proxy opens, so whoever waits for the proxy misses no event.
await using var events = await bus.SubscribeCoreAsync<string>($"{nameof(ILiveStreamingEventChannel)[1..]}.>");
_ = Task.Run(async () =>
{
    await foreach (var message in events.Msgs.ReadAllAsync())
    {
        Console.WriteLine($"{message.Subject} {message.Data}");
    }
});

await app.StartAsync();
Console.WriteLine($"StationServer: signaling proxy on https://localhost:{port}, bus on tls://localhost:{natsPort}, media {mediaFile}");

string? typed;
while ((typed = await ReadTypedLineAsync()) != null)
{
    var words = typed.Trim().Split(' ', 2);
    var rest = words.Length == 2 ? words[1].Trim() : "";
    switch (words[0])
    {
        case "event" when rest != "":
            lock (eventStreams)
            {
                Console.WriteLine($"event sent to {eventStreams.Count} open events request(s)");
                eventStreams.ForEach(stream => stream.Writer.TryWrite(rest));
            }
            break;
        case "use":
            await PublishAsync(new UseSignalingServersCommandV2 { SignalingServers = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries) });
            break;
        case "activate" when rest != "":
            await PublishAsync(new ActivateDeviceStreamCommandV1 { DeviceId = new LiveStreamingDeviceId { Serial = rest } });
            break;
        case "info":
            await PublishAsync(new PublishStreamServerInfoCommandV1());
            break;
        case "":
            break;
        default:
            Console.WriteLine("Lines: event {json} | use ID [ID...] | activate SERIAL | info");
            break;
    }
}

await app.StopAsync();
return 0;

// Null at the end of the input, or once Ctrl+C has begun stopping the server.
async Task<string?> ReadTypedLineAsync()
{
    try
    {
        return await Task.Run(Console.ReadLine).WaitAsync(app.Lifetime.ApplicationStopping);
    }
    catch (OperationCanceledException)
    {
        return null;
    }
}

bool HasApiKey(string authorization)
{
    if (!authorization.StartsWith("Basic "))
    {
        return false;
    }
    try
    {
        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization["Basic ".Length..]));
        return credentials[(credentials.IndexOf(':') + 1)..] == apiKey;
    }
    catch (FormatException)
    {
        return false;
    }
}

async Task PrintRequestAsync(HttpContext context)
{
    var body = await JsonNode.ParseAsync(context.Request.Body);
    var session = body?["session"] is JsonNode sessionNode ? $", session {sessionNode}" : "";
    Console.WriteLine($"{context.Request.Path.Value![1..]} request: device {body?["device"]?["serial"]}{session}, Acs-Device-Id {context.Request.Headers["Acs-Device-Id"]}");
}

async Task PublishAsync<TMessage>(TMessage message)
{
    var subject = $"{nameof(ILiveStreamingCommandChannel)[1..]}.{typeof(TMessage).Name}";
    var body = JsonSerializer.Serialize(message, jsonOptions);
    await bus.PublishAsync(subject, Encoding.UTF8.GetBytes(body));
    Console.WriteLine($"published {subject} {body}");
}
