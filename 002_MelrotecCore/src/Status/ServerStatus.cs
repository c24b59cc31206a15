/*
 * Queries a game server with the List Ping status exchange over TCP and turns its untrusted JSON
 * reply into a ServerStatus, which also builds the display texts. PingAsync connects, sends a
 * handshake packet and then a status request, reads one length-prefixed reply and passes the
 * embedded string to ParseStatus, which does not touch the network and can be called on raw bytes.
 * Every failure along this path, from a socket error to a malformed field, ends as
 * ServerStatus.Down. The VarInt helpers encode and decode the protocol's 7-bit length-prefixed
 * integers, five bytes at most.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Melrotec.Core.Game;

namespace Melrotec.Core.Status;

/// <summary>Состояние сервера по ответу List Ping: работает ли, сколько играют, чьи имена видны, требует ли он защищённый чат.</summary>
// Отсутствующий признак защищённого чата означает выключенный; неверный тип — неизвестно.
public sealed partial record ServerStatus(bool Up, int Online, int Max, IReadOnlyList<string> Names, int More,
    SecureSignal Secure = SecureSignal.Unknown)
{
    /// <summary>Ответивший сервер.</summary>
    public static ServerStatus Answered(int online, int max, IReadOnlyList<string> names, int more,
        SecureSignal secure = SecureSignal.Unknown) => new(true, online, max, names, more, secure);

    // Тексты: «Сервер не отвечает» и
    // «Сервер работает · играют N» / «… · играют N: имена» / «… · сейчас никого».
    public const bool AbsentMeansOff = true;

    /// <summary>
    /// ParseStatus keeps at most this many sample names; players beyond them are counted in More.
    /// </summary>
    public const int MaxNames = 12;

    public string Title => Up ? TextUp : TextDown;

    /// <summary>
    /// A server that is up with Online 0 says nobody is playing, even if it sent sample entries.
    /// With names, the count ends in a colon so Text can append NamesLine. When the server is down
    /// the value is null, which concatenation in Text treats as empty.
    /// </summary>
    public string Detail => Up
        ? Online == 0 ? " · сейчас никого" : NamesLine != null ? " · играют " + Online + ":" : " · играют " + Online
        : null;

    /// <summary>
    /// Example: names [a, b] with More 3 gives "a, b и ещё 3".
    /// </summary>
    public string NamesLine => Up && Names.Count > 0
        ? string.Join(", ", Names) + (More > 0 ? " и ещё " + More : string.Empty)
        : null;

    /// <summary>
    /// Example: Up, Online 5, names [a, b], More 3 gives "Сервер работает · играют 5: a, b и ещё
    /// 3".
    /// </summary>
    public string Text => Title + Detail + (NamesLine == null ? string.Empty : " " + NamesLine);

    public const string TextUp = "Сервер работает";
    public const string TextDown = "Сервер не отвечает";

    /// <summary>Значение для отчёта: UP / DOWN.</summary>
    public string ReportValue => Up ? "UP" : "DOWN";

    public static string SecureReportValue(SecureSignal s) => s switch
    {
        SecureSignal.On => "ON",
        SecureSignal.Off => "OFF",
        _ => "UNKNOWN",
    };

    // Имена сравниваются по содержимому, а не по ссылке на список.
    public bool Equals(ServerStatus other) =>
        other != null && Up == other.Up && Online == other.Online && Max == other.Max && More == other.More
        && Secure == other.Secure && Names.SequenceEqual(other.Names);

    /// <summary>
    /// Hashes Names.Count instead of the names themselves; this still agrees with Equals, because
    /// equal sequences have equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Up, Online, Max, More, Names.Count, Secure);

    /// <summary>
    /// A single shared down value with no names.
    /// </summary>
    public static ServerStatus Down { get; } = new(false, 0, 0, Array.Empty<string>(), 0);

    /// <summary>
    /// Sample names must be 1 to 16 ASCII letters, digits or underscores; any other name is
    /// dropped.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_]{1,16}$", RegexOptions.CultureInvariant)]
    internal static partial Regex NameRegex();
}

/*
 * Ответ сервера недоверенный: не выполняется, не печатается сырым, только извлекаются
 * фиксированные поля. Любой отказ или ошибка — Down, не падение и не пустое поле.
 */
public sealed class ServerListPing
{
    /// <summary>
    /// Sent as the protocol version field of the handshake.
    /// </summary>
    public const int Protocol = 767;
    /// <summary>
    /// Upper bound on the declared reply length, checked before the body buffer is allocated.
    /// </summary>
    public const int MaxPacketBytes = 65536;
    public const int MaxJsonDepth = 16;

    public ServerListPing(string host = GamePins.ServerHost, int port = GamePins.ServerPort)
    {
        Host = host;
        Port = port;
        ConnectTimeout = TimeSpan.FromSeconds(3);
        ReadTimeout = TimeSpan.FromSeconds(3);
    }

    public string Host { get; }
    public int Port { get; }
    public TimeSpan ConnectTimeout { get; init; }
    public TimeSpan ReadTimeout { get; init; }

    /// <summary>Ошибка или таймаут — Down, без отдельного значения ошибки приложению.</summary>
    public async Task<ServerStatus> PingAsync(CancellationToken ct = default)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            // Linked to the caller's token and disposed after connecting, so the read timer below
            // starts fresh.
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connect.CancelAfter(ConnectTimeout);
                await client.ConnectAsync(Host, Port, connect.Token).ConfigureAwait(false);
            }

            using var io = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers the write and every read together, not each call separately.
            io.CancelAfter(ReadTimeout);
            var stream = client.GetStream();

            // Handshake: версия протокола, хост, порт, следующее состояние Status (1).
            var hostBytes = System.Text.Encoding.UTF8.GetBytes(Host);
            var hs = new List<byte>();
            hs.AddRange(VarInt(0));
            hs.AddRange(VarInt(Protocol));
            hs.AddRange(VarInt(hostBytes.Length));
            hs.AddRange(hostBytes);
            // Port as two big-endian bytes.
            hs.Add((byte)(Port >> 8));
            hs.Add((byte)(Port & 0xff));
            hs.AddRange(VarInt(1));
            // Handshake with its length prefix, then the status request: length 1, packet id 0.
            var packet = VarInt(hs.Count).Concat(hs).Concat(new byte[] { 1, 0 }).ToArray();
            await stream.WriteAsync(packet, io.Token).ConfigureAwait(false);

            var length = await ReadVarIntAsync(stream, io.Token).ConfigureAwait(false);
            // A valid body needs at least the packet id and the string length; an oversized length
            // read as -1 also fails here.
            if (length < 2 || length > MaxPacketBytes)
            {
                return ServerStatus.Down;
            }

            var body = new byte[length];
            // Throws if the stream ends early; the catch below turns this into Down.
            await stream.ReadExactlyAsync(body, io.Token).ConfigureAwait(false);

            var i = 0;
            // The reply id must be 0; -1 from a truncated varint also fails.
            if (ReadVarInt(body, ref i) != 0)
            {
                return ServerStatus.Down;
            }

            var slen = ReadVarInt(body, ref i);
            // Example: a 100-byte body with i = 3 allows slen up to 97.
            if (slen < 0 || slen > body.Length - i)
            {
                return ServerStatus.Down;
            }

            return ParseStatus(body.AsSpan(i, slen).ToArray());
        }
        catch (Exception)
        {
            // This includes cancellation by the caller's own token, so PingAsync returns Down
            // instead of throwing.
            return ServerStatus.Down;
        }
    }

    /* ---------- разбор (отделён от сети) ---------- */

    public static ServerStatus ParseStatus(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = MaxJsonDepth });
            var root = doc.RootElement;
            // online and max must be non-negative integers that fit in int; a value such as 1.5
            // fails TryGetInt32.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("players", out var players) ||
                players.ValueKind != JsonValueKind.Object ||
                !players.TryGetProperty("online", out var on) ||
                on.ValueKind != JsonValueKind.Number || !on.TryGetInt32(out var online) ||
                !players.TryGetProperty("max", out var mx) ||
                mx.ValueKind != JsonValueKind.Number || !mx.TryGetInt32(out var max) ||
                online < 0 || max < 0)
            {
                return ServerStatus.Down;
            }

            var names = new List<string>();
            if (players.TryGetProperty("sample", out var sample) && sample.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in sample.EnumerateArray())
                {
                    // The cap is checked before each entry, so at most MaxNames names are added.
                    if (names.Count >= ServerStatus.MaxNames)
                    {
                        break;
                    }

                    // A malformed entry is skipped; it does not fail the whole reply.
                    if (e.ValueKind != JsonValueKind.Object ||
                        !e.TryGetProperty("name", out var n) ||
                        n.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    var name = n.GetString();
                    if (name != null && ServerStatus.NameRegex().IsMatch(name))
                    {
                        names.Add(name);
                    }
                }
            }

            if (online == 0)
            {
                names.Clear(); // при нуле игроков записи sample не считаются игроками
            }

            // A missing field gives Off; a field that is neither true nor false gives Unknown.
            var secure = !root.TryGetProperty("enforcesSecureChat", out var sc)
                ? SecureSignal.Off
                : sc.ValueKind switch
                {
                    JsonValueKind.True => SecureSignal.On,
                    JsonValueKind.False => SecureSignal.Off,
                    _ => SecureSignal.Unknown,
                };

            // More — игроки, чьих имён нет в выборке.
            return ServerStatus.Answered(online, max, names, Math.Max(0, online - names.Count), secure);
        }
        catch (JsonException)
        {
            // Ответ не JSON или слишком глубокий: это ответ сервера, а не ошибка приложения; отдаётся как Down без падения.
            return ServerStatus.Down;
        }
    }

    /* ---------- varint (не длиннее 5 байт) ---------- */

    private static byte[] VarInt(int value)
    {
        // Example: 300 encodes as 0xAC 0x02. A negative value cast to uint always takes five
        // bytes.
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

    private static async Task<int> ReadVarIntAsync(
        System.Net.Sockets.NetworkStream s, CancellationToken ct)
    {
        // Значение больше int.MaxValue даёт -1 и отбрасывается проверкой длины пакета.
        var one = new byte[1];
        long n = 0;
        for (var i = 0; i < 5; i++)
        {
            await s.ReadExactlyAsync(one, ct).ConfigureAwait(false);
            // n is a long, so the fifth group, shifted by 28, cannot overflow.
            n |= (long)(one[0] & 0x7f) << (7 * i);
            if ((one[0] & 0x80) == 0)
            {
                // Values above int.MaxValue come back as -1 and fail the length check.
                return n > int.MaxValue ? -1 : (int)n;
            }
        }

        // Caught in PingAsync, which then returns Down.
        throw new InvalidDataException("VarInt длиннее 5 байт");
    }

    private static int ReadVarInt(byte[] b, ref int pos)
    {
        long n = 0;
        for (var i = 0; i < 5; i++)
        {
            // Running out of bytes returns -1, the same as overflow; callers treat any -1 as
            // invalid.
            if (pos >= b.Length)
            {
                return -1;
            }

            var x = b[pos++];
            n |= (long)(x & 0x7f) << (7 * i);
            if ((x & 0x80) == 0)
            {
                return n <= int.MaxValue ? (int)n : -1;
            }
        }

        return -1;
    }
}
