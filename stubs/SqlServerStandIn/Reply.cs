// A TDS token stream the SQL Server stand-in answers with (sent as packets of type 0x04).
using System.Globalization;
using System.Text;

namespace MelriFen.Stubs.SqlServer;

internal sealed class Reply
{
    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream _m = new();
    public readonly BinaryWriter W;

    public Reply() => W = new BinaryWriter(_m);

    public byte[] ToArray() => _m.ToArray();

    public void B(string s)
    {
        W.Write((byte)s.Length);
        W.Write(Encoding.Unicode.GetBytes(s));
    }

    // A token whose body starts with its own length (USHORT).
    public void Sized(byte token, Action body)
    {
        W.Write(token);
        long at = _m.Position;
        W.Write((ushort)0);
        body();
        long end = _m.Position;
        _m.Position = at;
        W.Write((ushort)(end - at - 2));
        _m.Position = end;
    }

    public void Done(byte token, ushort status, ushort command, long count)
    {
        W.Write(token);
        W.Write(status);
        W.Write(command);
        W.Write(count);
    }

    // ERROR (number, state 1, class, message, server, procedure, line), then the DONE that carries the error flag.
    public void Error(byte severity, int number, string message, byte done)
    {
        Sized(0xAA, () =>
        {
            W.Write(number);
            W.Write((byte)1);
            W.Write(severity);
            W.Write((ushort)message.Length);
            W.Write(Encoding.Unicode.GetBytes(message));
            B("SQLSTANDIN");
            B("");
            W.Write(1);
        });
        Done(done, 2, 0, 0);
    }

    // COLMETADATA: every column nullable, in the TDS type its kind maps to.
    public void Columns(Column[] columns)
    {
        W.Write((byte)0x81);
        W.Write((ushort)columns.Length);
        foreach (var c in columns)
        {
            W.Write(0);
            W.Write((ushort)1);
            // Decimal and money columns go out as float, every date kind as datetime2(7) and every
            // string as nvarchar(4000). SQL Server sends each column's declared type, including
            // max types in chunks.
            W.Write(c.Kind switch
            {
                'i' => [0x26, 4], 'l' => [0x26, 8], 'b' => [0x68, 1], 'f' => [0x6D, 8], 'd' => [0x2A, 7],
                'x' => [0xA5, 0x40, 0x1F],
                _ => [0xE7, 0x40, 0x1F, .. Collation],
            });
            B(c.Name);
        }
    }

    public void Row(Column[] columns, object?[] row)
    {
        W.Write((byte)0xD1);
        for (int i = 0; i < columns.Length; i++) Value(columns[i].Kind, row[i]);
    }

    private void Value(char kind, object? v)
    {
        var inv = CultureInfo.InvariantCulture;
        if (v is null)
        {
            if (kind is 's' or 'x') W.Write(ushort.MaxValue);
            else W.Write((byte)0);
            return;
        }
        switch (kind)
        {
            case 'i': W.Write((byte)4); W.Write(Convert.ToInt32(v, inv)); break;
            case 'l': W.Write((byte)8); W.Write(Convert.ToInt64(v, inv)); break;
            case 'b': W.Write((byte)1); W.Write(Convert.ToInt64(v, inv) != 0); break;
            case 'f': W.Write((byte)8); W.Write(Convert.ToDouble(v, inv)); break;
            case 'd':
                // datetime2(7): 5 bytes of 100 ns ticks since midnight, 3 bytes of days since 0001-01-01.
                var d = DateTime.Parse(Convert.ToString(v, inv)!, inv);
                long ticks = d.TimeOfDay.Ticks, days = d.Ticks / TimeSpan.TicksPerDay;
                W.Write((byte)8);
                W.Write(BitConverter.GetBytes(ticks)[..5]);
                W.Write(BitConverter.GetBytes(days)[..3]);
                break;
            case 'x':
                var b = v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, inv)!);
                W.Write((ushort)Math.Min(b.Length, 8000));
                W.Write(b, 0, Math.Min(b.Length, 8000));
                break;
            default:
                var s = Convert.ToString(v, inv)!;
                // Text past 4000 characters, and binary past 8000 bytes, is cut off here, where
                // SQL Server would send the whole value.
                var text = Encoding.Unicode.GetBytes(s.Length > 4000 ? s[..4000] : s);
                W.Write((ushort)text.Length);
                W.Write(text);
                break;
        }
    }
}
