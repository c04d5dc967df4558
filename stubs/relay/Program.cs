// Stand-in for the relay servers PriveVel can't have here (TCP relay, hosted HTTPS relay), for
// trying and testing. Arguments: <tcpPort> <httpsPort> <cert.pem> <key.pem>
using System.Buffers.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using PriveVel.Core;

namespace PriveVel.Relay;

public static class Program
{
    private const int MaxRooms = 16;
    private const int MaxBody = 256 * 1024;
    private static readonly string[] Roles = ["host", "viewer"];
    private static readonly string[] Statuses = ["?", "registered", "paired", "room unavailable", "room in use", "busy"];
    private static readonly Dictionary<string, TcpRoom> TcpRooms = [];
    private static readonly Dictionary<string, HttpRoom> HttpRooms = [];

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 4 || !int.TryParse(args[0], out var tcpPort) || !int.TryParse(args[1], out var httpsPort))
        {
            Console.Error.WriteLine("Arguments: <tcpPort> <httpsPort> <cert.pem> <key.pem>");
            return 2;
        }
        var certificate = X509Certificate2.CreateFromPemFile(args[2], args[3]);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Limits.MaxRequestBodySize = MaxBody;
            kestrel.ListenAnyIP(httpsPort, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        app.MapPost("/privevel/open", Open);
        app.MapGet("/privevel/poll", PollAsync);
        app.MapPost("/privevel/write", WriteAsync);
        app.MapDelete("/privevel/close", Close);
        var listener = TcpListener.Create(tcpPort);
        listener.Start();
        _ = AcceptAsync(listener);
        _ = SweepAsync();
        Log($"TCP relay on port {tcpPort}, HTTPS relay on port {httpsPort}");
        await app.RunAsync();
        return 0;
    }

    private static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");

    private static IResult Answer(int status, string message)
    {
        Log(message);
        return Results.StatusCode(status);
    }

    private static async Task AcceptAsync(TcpListener listener)
    {
        while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync());
    }

    private static async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var peer = client.Client.RemoteEndPoint;
        try
        {
            var stream = client.GetStream();
            var preamble = new byte[RelayProtocol.PreambleLength];
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                await stream.ReadExactlyAsync(preamble, timeout.Token);
            var (role, name) = RelayProtocol.ParsePreamble(preamble);
            if (role == RelayProtocol.HostRole) await HostAsync(stream, name);
            else await ViewerAsync(stream, name);
        }
        catch (Exception exception) { Log($"tcp {peer}: {exception.Message}"); }
    }

    private static async Task HostAsync(Stream host, string name)
    {
        var room = new TcpRoom();
        var status = RelayProtocol.Registered;
        lock (TcpRooms)
        {
            if (TcpRooms.ContainsKey(name)) status = RelayProtocol.RoomInUse;
            else if (TcpRooms.Count >= MaxRooms) status = RelayProtocol.Busy;
            else TcpRooms[name] = room;
        }
        Log($"tcp host {name}: {Statuses[status]}");
        try
        {
            await host.WriteAsync(new[] { status });
            if (status != RelayProtocol.Registered) return;
            var buffer = new byte[64 * 1024];
            // The host sends nothing before Paired, so this read ends early only when it leaves.
            var read = host.ReadAsync(buffer).AsTask();
            if (await Task.WhenAny(read, room.Viewer.Task) == read)
            {
                lock (TcpRooms) if (!room.Paired) return;
            }
            var viewer = await room.Viewer.Task;
            await host.WriteAsync(new[] { RelayProtocol.Paired });
            await Task.WhenAny(CopyAsync(host, viewer, read, buffer), CopyAsync(viewer, host, null, new byte[64 * 1024]));
        }
        finally
        {
            if (status == RelayProtocol.Registered)
            {
                lock (TcpRooms) TcpRooms.Remove(name);
                room.Done.TrySetResult();
                Log($"tcp room {name} ended");
            }
        }
    }

    private static async Task ViewerAsync(Stream viewer, string name)
    {
        TcpRoom? room;
        var status = RelayProtocol.Paired;
        lock (TcpRooms)
        {
            if (!TcpRooms.TryGetValue(name, out room)) status = RelayProtocol.RoomUnavailable;
            else if (room.Paired) status = RelayProtocol.RoomInUse;
            else room.Paired = true;
        }
        Log($"tcp viewer {name}: {Statuses[status]}");
        try { await viewer.WriteAsync(new[] { status }); }
        finally { if (status == RelayProtocol.Paired) room!.Viewer.SetResult(viewer); }
        if (status == RelayProtocol.Paired) await room!.Done.Task;
    }

    private static async Task CopyAsync(Stream from, Stream to, Task<int>? read, byte[] buffer)
    {
        for (int count; (count = await (read ?? from.ReadAsync(buffer).AsTask())) > 0; read = null)
            await to.WriteAsync(buffer.AsMemory(0, count));
    }

    private static IResult Open(OpenRequest request)
    {
        var role = Array.IndexOf(Roles, request.Role);
        if (role < 0 || request.Room is not { } name || !Base64Url.IsValid(name, out var length) || length != 16)
            return Answer(400, "https open: bad request");
        var key = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        lock (HttpRooms)
        {
            HttpRooms.TryGetValue(name, out var room);
            if (role == 0 && room is null)
            {
                if (HttpRooms.Values.Count(open => !open.Closed) >= MaxRooms) return Answer(429, $"https host {name}: too many rooms");
                HttpRooms[name] = room = new HttpRoom();
            }
            if (room is null || room.Closed) return Answer(404, $"https viewer {name}: no such room");
            if (room.Sides[role].Key is not null) return Answer(409, $"https {Roles[role]} {name}: already open");
            room.Sides[role].Key = Encoding.ASCII.GetBytes(key);
            room.Seen = Environment.TickCount64;
        }
        Log($"https {Roles[role]} {name}: opened");
        return Results.Ok(new { key });
    }

    // The caller's room and role index, or 404 (unknown room) or 403 (wrong key or role).
    private static (HttpRoom? Room, int Role, IResult? Error) Find(HttpRequest request, string call)
    {
        var name = request.Query["room"].ToString();
        var role = Array.IndexOf(Roles, request.Query["role"].ToString());
        var key = Encoding.ASCII.GetBytes(request.Headers["X-PriveVel-Key"].ToString());
        lock (HttpRooms)
        {
            if (!HttpRooms.TryGetValue(name, out var room)) return (null, 0, Answer(404, $"https {call} {name}: no such room"));
            if (role < 0 || room.Sides[role].Key is not { } expected || !CryptographicOperations.FixedTimeEquals(key, expected))
                return (null, 0, Answer(403, $"https {call} {name}: wrong key"));
            room.Seen = Environment.TickCount64;
            return (room, role, null);
        }
    }

    private static async Task<IResult> PollAsync(HttpRequest request)
    {
        var (room, role, error) = Find(request, "poll");
        if (error is not null) return error;
        var inbox = room!.Sides[role].Inbox.Reader;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(request.HttpContext.RequestAborted);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            if (!await inbox.WaitToReadAsync(timeout.Token)) return Results.StatusCode(410);
        }
        catch (OperationCanceledException) { return Results.NoContent(); }
        // Each write is at most MaxBody (Kestrel's limit) and never empty, so the body is neither.
        using var body = new MemoryStream();
        while (inbox.TryPeek(out var next) && body.Length + next.Length <= MaxBody && inbox.TryRead(out next))
            body.Write(next);
        return Results.Bytes(body.ToArray());
    }

    private static async Task<IResult> WriteAsync(HttpRequest request)
    {
        var (room, role, error) = Find(request, "write");
        if (error is not null) return error;
        using var body = new MemoryStream();
        await request.Body.CopyToAsync(body, request.HttpContext.RequestAborted);
        try
        {
            if (body.Length > 0) await room!.Sides[1 - role].Inbox.Writer.WriteAsync(body.ToArray(), request.HttpContext.RequestAborted);
            return Results.NoContent();
        }
        catch (ChannelClosedException) { return Results.StatusCode(410); }
    }

    private static IResult Close(HttpRequest request)
    {
        var (room, role, error) = Find(request, "close");
        if (error is not null) return error;
        lock (HttpRooms) room!.Close();
        Log($"https {Roles[role]} {request.Query["room"]}: closed the room");
        return Results.NoContent();
    }

    // Closes rooms nobody called for a minute and forgets them a minute later.
    private static async Task SweepAsync()
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
            lock (HttpRooms)
            {
                foreach (var (name, room) in HttpRooms)
                {
                    if (Environment.TickCount64 - room.Seen < 60_000) continue;
                    if (room.Closed) HttpRooms.Remove(name);
                    else
                    {
                        room.Close();
                        room.Seen = Environment.TickCount64;
                        Log($"https {name}: closed, idle");
                    }
                }
            }
        }
    }

    private sealed record OpenRequest(string? Room, string? Role);

    private sealed class TcpRoom
    {
        public readonly TaskCompletionSource<Stream> Viewer = new();
        public readonly TaskCompletionSource Done = new();
        public bool Paired;
    }

    private sealed class HttpRoom
    {
        public readonly Side[] Sides = [new(), new()];
        public long Seen = Environment.TickCount64;
        public bool Closed;

        public void Close()
        {
            Closed = true;
            foreach (var side in Sides) side.Inbox.Writer.TryComplete();
        }
    }

    // One role in a hosted room: its key and the bytes the other side wrote for it.
    private sealed class Side
    {
        public readonly Channel<byte[]> Inbox = Channel.CreateBounded<byte[]>(64);
        public byte[]? Key;
    }
}
