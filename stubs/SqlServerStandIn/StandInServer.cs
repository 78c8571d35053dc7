// SQL Server stand-in: SQL Server can't be had here, so this speaks enough TDS 7.4 for Microsoft.Data.SqlClient
// (pre-login with TLS 1.2, a SQL login, SQL batches, sp_executesql with parameters, result sets, errors as SQL
// errors) and hands the SQL to SQLite (see Database). Each seed file (*.sql) in the seed folder is one database.
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.Sqlite;

namespace MelriFen.Stubs.SqlServer;

public sealed class StandInServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _login, _password;
    private readonly Dictionary<string, Database> _databases = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<TcpClient> _clients = [];
    private readonly X509Certificate2 _certificate;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public StandInServer(string seedFolder, string login, string password, int port = 0)
    {
        (_login, _password) = (login, password);
        var files = Directory.GetFiles(seedFolder, "*.sql").Order().ToList();
        // The four system databases get SQL Server's ids 1 to 4 but no seed, so they hold only the
        // catalog views and none of SQL Server's system objects.
        var names = new[] { "master", "tempdb", "model", "msdb" }.Concat(files.Select(Path.GetFileNameWithoutExtension)).ToList();
        for (int i = 0; i < names.Count; i++)
            _databases[names[i]!] = new Database(names[i]!, i + 1, i < 4 ? null : files[i - 4], n => _databases.TryGetValue(n, out var d) ? d.Id : null);
        foreach (var d in _databases.Values) d.ListDatabases(_databases.Values);

        // A throwaway self-signed certificate; the PFX round trip lets SslStream use its key on Linux.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);

        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            lock (_clients) _clients.Add(client);
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) _clients.ForEach(c => c.Dispose());
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var net = client.GetStream();
            if (await ReceiveAsync(net) is not { Type: 0x12 }) return;
            await SendAsync(net, 0x04, PreLoginAnswer());
            // The TLS handshake travels inside pre-login packets; after it the session is plain TLS records.
            var carrier = new PreLoginCarrier(net);
            var tls = new SslStream(carrier);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            { ServerCertificate = _certificate, EnabledSslProtocols = SslProtocols.Tls12 });
            carrier.Handshake = false;
            Database? db = null;
            while (await ReceiveAsync(tls) is var (type, data))
            {
                var reply = new Reply();
                // SqlClient's transaction requests (BeginTransaction, Commit, Rollback) arrive as
                // a message type not handled here, so they get error 40000 where SQL Server would
                // carry them out.
                if (type == 0x10) db = Login(data, reply);
                else if (db is null) return;
                else if (type == 0x01) Batch(db, data, reply);
                else if (type == 0x03) Rpc(db, data, reply);
                else if (type == 0x06) reply.Done(0xFD, 0x20, 0, 0);
                else reply.Error(16, 40000, "The stand-in doesn't take this request.", 0xFD);
                await SendAsync(tls, 0x04, reply.ToArray());
                if (db is null) return;
            }
        }
        catch (Exception e) when (e is IOException or AuthenticationException or ObjectDisposedException or SocketException) { }
    }

    private static byte[] PreLoginAnswer()
    {
        // VERSION 16.0.1000, ENCRYPTION = ENCRYPT_ON, INSTOPT, THREADID (none), MARS off.
        byte[][] options = [[16, 0, 0x03, 0xE8, 0, 0], [1], [0], [], [0]];
        var m = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            m.Write([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
            offset += options[i].Length;
        }
        m.WriteByte(0xFF);
        foreach (var o in options) m.Write(o);
        return m.ToArray();
    }

    // LOGIN7: SQL login and password checked; the database must be one the stand-in holds.
    private Database? Login(byte[] p, Reply reply)
    {
        string Text(int at, bool password = false)
        {
            var b = p.AsSpan(U16(p, at), U16(p, at + 2) * 2).ToArray();
            if (password) for (int i = 0; i < b.Length; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)(x << 4 | x >> 4); }
            return Encoding.Unicode.GetString(b);
        }
        var (user, password, name) = (Text(40), Text(44, true), Text(68));
        if (name.Length == 0) name = "master";
        if (!user.Equals(_login, StringComparison.OrdinalIgnoreCase) || password != _password)
            reply.Error(14, 18456, $"Login failed for user '{user}'.", 0xFD);
        else if (!_databases.TryGetValue(name, out var db))
            reply.Error(11, 4060, $"Cannot open database \"{name}\" requested by the login. The login failed.", 0xFD);
        else
        {
            reply.Sized(0xE3, () => { reply.W.Write((byte)1); reply.B(db.Name); reply.B("master"); });
            reply.Sized(0xE3, () => { reply.W.Write((byte)7); reply.W.Write((byte)5); reply.W.Write(Reply.Collation); reply.W.Write((byte)0); });
            reply.Sized(0xAD, () => { reply.W.Write([1, 0x74, 0, 0, 4]); reply.B("Microsoft SQL Server"); reply.W.Write([16, 0, 0x03, 0xE8]); });
            // The packet size is always 4096, matching SendAsync's split, whatever size the client
            // asked for in LOGIN7, whereas SQL Server grants the client's requested size.
            reply.Sized(0xE3, () => { reply.W.Write((byte)4); reply.B("4096"); reply.B("4096"); });
            reply.Done(0xFD, 0, 0, 0);
            return db;
        }
        return null;
    }

    private static void Batch(Database db, byte[] p, Reply reply)
    {
        int start = (int)U32(p, 0);   // ALL_HEADERS
        Results(db, Encoding.Unicode.GetString(p, start, p.Length - start), [], reply, 0xFD);
    }

    // RPC: only sp_executesql (proc id 10): statement, parameter declarations, then the values by name.
    private static void Rpc(Database db, byte[] p, Reply reply)
    {
        int at = (int)U32(p, 0);
        // A stored procedure called by name, as SqlClient does for CommandType.StoredProcedure,
        // gets error 2812 here, where SQL Server would run it.
        if (U16(p, at) != 0xFFFF || U16(p, at + 2) != 10)
        {
            reply.Error(16, 2812, "The stand-in runs only sp_executesql.", 0xFE);
            return;
        }
        at += 6;
        var args = new List<KeyValuePair<string, object?>>();
        try
        {
            while (at < p.Length)
            {
                var name = Encoding.Unicode.GetString(p, at + 1, p[at] * 2);
                at += 2 + p[at] * 2;   // name, status flags
                args.Add(new(name, Value(p, ref at)));
            }
        }
        catch (NotSupportedException e)
        {
            reply.Error(16, 8016, e.Message, 0xFE);
            return;
        }
        // The second argument, the parameter declarations, is skipped, so declared types and
        // lengths are never checked or applied as SQL Server would do.
        Results(db, (string)args[0].Value!, args.Skip(2), reply, 0xFF);
    }

    private static void Results(Database db, string sql, IEnumerable<KeyValuePair<string, object?>> args, Reply reply, byte done)
    {
        try
        {
            var results = db.Execute(sql, args);
            var body = new Reply();
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                if (r.Columns.Length > 0) body.Columns(r.Columns);
                foreach (var row in r.Rows) body.Row(r.Columns, row);
                // SqlClient counts rows affected only for a command other than SELECT (0xC1).
                body.Done(done, (ushort)(0x10 | (i < results.Count - 1 || done == 0xFF ? 1 : 0)), (ushort)(r.Columns.Length > 0 ? 0xC1 : 0), r.Affected);
            }
            if (done == 0xFF)
            {
                body.W.Write((byte)0x79);
                body.W.Write(0);
                body.Done(0xFE, 0, 0xE0, 0);
            }
            reply.W.Write(body.ToArray());
        }
        catch (Exception e) when (e is SqliteException or FormatException or InvalidCastException or OverflowException)
        {
            // Every SQLite failure becomes error 208 or 102 with SQLite's own message text, so the
            // numbers and wording differ from what SQL Server reports for the same fault.
            reply.Error(16, e.Message.Contains("no such table") ? 208 : 102, e.Message, done == 0xFF ? (byte)0xFE : (byte)0xFD);
        }
    }

    // One RPC parameter value: TYPE_INFO then the value (int, bigint, bit, float, n/varchar, datetime2).
    private static object? Value(byte[] p, ref int at)
    {
        byte type = p[at++];
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D:
                int n = p[at + 1];
                at += 2 + n;
                if (n == 0) return null;
                var v = p.AsSpan(at - n, n);
                if (type == 0x6D) return n == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
                return n switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) };
            case 0xE7 or 0xEF or 0xA7 or 0xAF:
                var encoding = type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
                bool plp = U16(p, at) == 0xFFFF;
                at += 7;   // max length, collation
                var m = new MemoryStream();
                if (plp)
                {
                    if (BitConverter.ToUInt64(p, at) == ulong.MaxValue) { at += 8; return null; }
                    for (at += 8; U32(p, at) is var chunk and > 0; at += 4 + (int)chunk) m.Write(p, at + 4, (int)chunk);
                    at += 4;
                }
                else
                {
                    int len = U16(p, at);
                    at += 2;
                    if (len == 0xFFFF) return null;
                    m.Write(p, at, len);
                    at += len;
                }
                return encoding.GetString(m.ToArray());
            case 0x2A:
                int scale = p[at], size = p[at + 1];
                at += 2 + size;
                if (size == 0) return null;
                long time = 0, days = 0;
                for (int i = size - 4; i >= 0; i--) time = time << 8 | p[at - size + i];
                for (int i = 2; i >= 0; i--) days = days << 8 | p[at - 3 + i];
                return Date(new DateTime(days * TimeSpan.TicksPerDay + time * (long)Math.Pow(10, 7 - scale)));
            case 0x6F:
                // datetime: days since 1900 and 1/300 s; smalldatetime: days since 1900 and minutes.
                int w = p[at + 1];
                at += 2 + w;
                if (w == 0) return null;
                var day = new DateTime(1900, 1, 1);
                return Date(w == 4 ? day.AddDays(U16(p, at - 4)).AddMinutes(U16(p, at - 2))
                    : day.AddDays(BitConverter.ToInt32(p, at - 8)).AddMilliseconds(U32(p, at - 4) * 10 / 3.0));
            // Parameters of other types, such as decimal, uniqueidentifier or varbinary, end up
            // here and fail with error 8016, where SQL Server accepts them.
            default:
                throw new NotSupportedException($"The stand-in doesn't take parameters of TDS type 0x{type:X2}.");
        }
    }

    private static string Date(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
    private static int U16(byte[] p, int at) => p[at] | p[at + 1] << 8;
    private static uint U32(byte[] p, int at) => BitConverter.ToUInt32(p, at);

    // A TDS message: packets until the end-of-message bit; null when the client has gone.
    internal static async Task<(byte Type, byte[] Data)?> ReceiveAsync(Stream s)
    {
        var m = new MemoryStream();
        var h = new byte[8];
        do
        {
            try { await s.ReadExactlyAsync(h); }
            catch (EndOfStreamException) { return null; }
            var p = new byte[(h[2] << 8 | h[3]) - 8];
            await s.ReadExactlyAsync(p);
            m.Write(p);
        } while ((h[1] & 1) == 0);
        return (h[0], m.ToArray());
    }

    internal static async Task SendAsync(Stream s, byte type, byte[] data)
    {
        int at = 0;
        for (byte id = 1; at < data.Length || id == 1; id++)
        {
            int n = Math.Min(4088, data.Length - at);
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(at + n == data.Length ? 1 : 0);
            (packet[2], packet[3], packet[6]) = ((byte)((n + 8) >> 8), (byte)(n + 8), id);
            data.AsSpan(at, n).CopyTo(packet.AsSpan(8));
            await s.WriteAsync(packet);
            at += n;
        }
        await s.FlushAsync();
    }
}

// Carries TLS records inside TDS pre-login packets (type 0x12) during the handshake, then passes bytes through.
internal sealed class PreLoginCarrier(Stream inner) : Stream
{
    private int _left;
    public bool Handshake = true;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (!Handshake) return await inner.ReadAsync(buffer, ct);
        if (_left == 0)
        {
            var h = new byte[8];
            await inner.ReadExactlyAsync(h, ct);
            _left = (h[2] << 8 | h[3]) - 8;
        }
        int n = await inner.ReadAsync(buffer[..Math.Min(buffer.Length, _left)], ct);
        _left -= n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (Handshake) await StandInServer.SendAsync(inner, 0x12, buffer.ToArray());
        else await inner.WriteAsync(buffer, ct);
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
