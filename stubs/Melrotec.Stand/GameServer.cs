// Stand-in for the game server play.game-server.example:25565, its Server List Ping only: handshake (next
// state 1), status request -> status JSON with the players of stubs/data/players.json (read on every request)
// and enforcesSecureChat false, then ping -> pong. Logins (next state 2) are closed without an answer.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melrotec.Stand;

public sealed class GameServer(string dataDir, ILogger<GameServer> log) : BackgroundService
{
    public const int Port = 25565;
    public const int Protocol = 767;
    private const int MaxPacket = 32 * 1024;

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Binds loopback only, so other machines cannot reach it. A real server binds every
        // interface by default.
        var listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        log.LogInformation("игровой сервер: Server List Ping на 127.0.0.1:{Port}", Port);
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop);
                _ = Task.Run(() => ServeAsync(client, stop), stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        var s = client.GetStream();
        try
        {
            var hs = await ReadPacketAsync(s, cts.Token);
            if (hs is null || hs.Id != 0) return;
            var i = 0;
            var protocol = ReadVarInt(hs.Body, ref i);
            var hostLength = ReadVarInt(hs.Body, ref i);
            var host = Encoding.UTF8.GetString(hs.Body, i, hostLength);
            i += hostLength + 2;
            var next = ReadVarInt(hs.Body, ref i);
            log.LogInformation("игровой сервер: рукопожатие протокол {Protocol}, хост {Host}, состояние {Next}", protocol, host, next);
            if (next != 1) return;

            while (await ReadPacketAsync(s, cts.Token) is { } p)
            {
                if (p.Id == 0)
                {
                    await WritePacketAsync(s, 0, String(StatusJson()), cts.Token);
                }
                else if (p.Id == 1)
                {
                    await WritePacketAsync(s, 1, p.Body, cts.Token);
                    return;
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ArgumentException or EndOfStreamException)
        {
            log.LogInformation("игровой сервер: соединение прервано ({Error})", e.GetType().Name);
        }
    }

    private string StatusJson()
    {
        var players = JsonNode.Parse(File.ReadAllBytes(Path.Combine(dataDir, "players.json")))!;
        var online = players["online"]!.AsArray();
        return new JsonObject
        {
            ["version"] = new JsonObject { ["name"] = "1.21.1", ["protocol"] = Protocol },
            ["players"] = new JsonObject
            {
                ["max"] = (int)players["max"]!,
                ["online"] = online.Count,
                ["sample"] = online.DeepClone(),
            },
            ["description"] = new JsonObject { ["text"] = (string?)players["motd"] ?? string.Empty },
            ["enforcesSecureChat"] = false,
        }.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    private sealed record Packet(int Id, byte[] Body);

    /// <summary>One length-prefixed packet: its id and the bytes after the id; null at the end of the stream.</summary>
    private static async Task<Packet?> ReadPacketAsync(NetworkStream s, CancellationToken ct)
    {
        var length = await ReadVarIntAsync(s, ct);
        if (length is null) return null;
        if (length < 1 || length > MaxPacket) throw new IOException("длина пакета " + length);
        var buf = new byte[length.Value];
        await s.ReadExactlyAsync(buf, ct);
        var i = 0;
        var id = ReadVarInt(buf, ref i);
        return new Packet(id, buf[i..]);
    }

    private static async Task WritePacketAsync(NetworkStream s, int id, byte[] body, CancellationToken ct)
    {
        var payload = VarInt(id).Concat(body).ToArray();
        await s.WriteAsync(VarInt(payload.Length).Concat(payload).ToArray(), ct);
    }

    private static byte[] String(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return VarInt(bytes.Length).Concat(bytes).ToArray();
    }

    private static byte[] VarInt(int value)
    {
        var b = new List<byte>(5);
        var v = (uint)value;
        do
        {
            var x = (byte)(v & 0x7f);
            v >>= 7;
            b.Add(v != 0 ? (byte)(x | 0x80) : x);
        }
        while (v != 0);
        return b.ToArray();
    }

    /// <summary>A VarInt from the stream; null when the stream ends before its first byte.</summary>
    private static async Task<int?> ReadVarIntAsync(NetworkStream s, CancellationToken ct)
    {
        var one = new byte[1];
        var n = 0;
        for (var i = 0; i < 5; i++)
        {
            if (await s.ReadAsync(one, ct) == 0)
            {
                if (i == 0) return null;
                throw new EndOfStreamException();
            }
            n |= (one[0] & 0x7f) << (7 * i);
            if ((one[0] & 0x80) == 0) return n;
        }
        throw new IOException("VarInt длиннее 5 байт");
    }

    private static int ReadVarInt(byte[] b, ref int pos)
    {
        var n = 0;
        for (var i = 0; i < 5; i++)
        {
            if (pos >= b.Length) throw new IOException("пакет короче VarInt");
            var x = b[pos++];
            n |= (x & 0x7f) << (7 * i);
            if ((x & 0x80) == 0) return n;
        }
        throw new IOException("VarInt длиннее 5 байт");
    }
}
