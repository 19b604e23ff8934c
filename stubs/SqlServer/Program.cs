// Stand-in for Microsoft SQL Server, for the database GarreriaCloudDB of WS_Feel. It listens on
// 127.0.0.1:1433, speaks the part of TDS 7.4 that Mono's System.Data.SqlClient uses (PRELOGIN
// without encryption, LOGIN7, SQLBatch, RPC sp_executesql) and hands each statement to PostgreSQL
// through Npgsql. Parameters go over as untyped text, so PostgreSQL converts them to the column's
// type; every result column comes back as NVARCHAR. Argument: the Npgsql connection string.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

var postgres = args.Length > 0 ? args[0] : "Host=127.0.0.1;Username=postgres;Password=postgres;Database=garreriaclouddb";
var ci = CultureInfo.InvariantCulture;
byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var cliente = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Atender(cliente));
}

void Atender(TcpClient cliente)
{
    using var tcp = cliente;
    using var red = tcp.GetStream();
    using var con = new NpgsqlConnection(postgres);
    try
    {
        while (true)
        {
            var (tipo, datos) = Leer(red);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.Unicode);
            if (tipo == 0x12) w.Write((byte[])[0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2]);
            else if (tipo == 0x10)
            {
                // The login packet's user name and password are never read; the connection opens
                // with the Npgsql connection string whatever the client sent, whereas SQL Server
                // rejects a failed login.
                con.Open();
                Env(w, 1, "GarreriaCloudDB", "master");
                w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(collation); w.Write((byte)0);
                Env(w, 4, "4096", "4096");
                w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * "SqlServer".Length)); w.Write((byte)1);
                w.Write((byte[])[0x74, 0, 0, 4]); BVarchar(w, "SqlServer"); w.Write((byte[])[15, 0, 0, 0]);
                Done(w, 0, 0);
            }
            else if (tipo == 6) Done(w, 0x20, 0);
            else
            {
                try { Ejecutar(con, w, tipo, datos); }
                catch (Exception e) when (e is PostgresException or NotSupportedException or InvalidCastException)
                {
                    ms.SetLength(0);
                    var mensaje = e.Message;
                    // Every error goes out as number 50000, state 1, severity 16, carrying the
                    // PostgreSQL message text; SQL Server sends the number and severity of the
                    // actual error.
                    w.Write((byte)0xAA); w.Write((ushort)(32 + 2 * mensaje.Length)); w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                    w.Write((ushort)mensaje.Length); w.Write(Encoding.Unicode.GetBytes(mensaje)); BVarchar(w, "SqlServer"); BVarchar(w, ""); w.Write(0);
                    Done(w, 2, 0);
                }
            }
            w.Flush();
            Escribir(red, ms.ToArray());
        }
    }
    catch (EndOfStreamException) { }
    catch (IOException) { }
}

void Ejecutar(NpgsqlConnection con, BinaryWriter w, byte tipo, byte[] datos)
{
    int p = BitConverter.ToInt32(datos, 0);
    var cmd = new NpgsqlCommand { Connection = con };
    if (tipo == 1) cmd.CommandText = Encoding.Unicode.GetString(datos, p, datos.Length - p);
    else if (tipo == 3)
    {
        int nombre = BitConverter.ToUInt16(datos, p);
        // The procedure name or id is skipped without being checked, so every RPC call runs as if
        // it were sp_executesql; SQL Server runs the procedure the call names.
        p += 4 + (nombre == 0xFFFF ? 2 : nombre * 2);
        var valores = new List<(string, string?)>();
        while (p < datos.Length)
        {
            string parametro = Encoding.Unicode.GetString(datos, p + 1, datos[p] * 2);
            p += 2 + datos[p] * 2;
            valores.Add((parametro, Valor(datos, ref p)));
        }
        cmd.CommandText = valores[0].Item2;
        // The second value, the parameter declaration list, is ignored; SQL Server uses those
        // declarations to type the parameters.
        foreach (var (n, v) in valores.Skip(2))
            cmd.Parameters.Add(new NpgsqlParameter(n, NpgsqlDbType.Unknown) { Value = (object?)v ?? DBNull.Value });
    }
    else throw new NotSupportedException($"TDS packet type {tipo}");

    using var r = cmd.ExecuteReader();
    long filas = r.RecordsAffected;
    if (r.FieldCount > 0)
    {
        w.Write((byte)0x81); w.Write((ushort)r.FieldCount);
        for (int i = 0; i < r.FieldCount; i++)
        {
            w.Write(0); w.Write((ushort)1); w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(collation); BVarchar(w, r.GetName(i));
        }
        for (filas = 0; r.Read(); filas++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < r.FieldCount; i++)
            {
                var texto = r.IsDBNull(i) ? null : r.GetValue(i) switch
                {
                    DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", ci),
                    IFormattable f => f.ToString(null, ci),
                    var v => v.ToString()
                };
                if (texto == null) w.Write((ushort)0xFFFF);
                else { w.Write((ushort)(texto.Length * 2)); w.Write(Encoding.Unicode.GetBytes(texto)); }
            }
        }
    }
    Done(w, 0x10, Math.Max(filas, 0));
}

// One RPC parameter's TYPE_INFO and value, as invariant text (null for NULL)
string? Valor(byte[] d, ref int p)
{
    byte tipo = d[p++];
    switch (tipo)
    {
        case 0x26: case 0x68:
            int largo = d[p + 1];
            p += 2 + largo;
            return largo == 0 ? null : largo switch
            {
                1 => d[p - 1].ToString(ci), 2 => BitConverter.ToInt16(d, p - 2).ToString(ci),
                4 => BitConverter.ToInt32(d, p - 4).ToString(ci), _ => BitConverter.ToInt64(d, p - 8).ToString(ci)
            };
        case 0x6A: case 0x6C:
            int escala = d[p + 2], bytes = d[p + 3];
            p += 4 + bytes;
            if (bytes == 0) return null;
            var digitos = new BigInteger(d.AsSpan(p - bytes + 1, bytes - 1), isUnsigned: true).ToString(ci).PadLeft(escala + 1, '0');
            return (d[p - bytes] == 0 ? "-" : "") + digitos.Insert(digitos.Length - escala, ".").TrimEnd('.');
        case 0x6F:
            int n = d[p + 1];
            p += 2 + n;
            if (n == 0) return null;
            var fecha = n == 8
                ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, p - 8)).AddMilliseconds(BitConverter.ToUInt32(d, p - 4) * 10 / 3.0)
                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, p - 4)).AddMinutes(BitConverter.ToUInt16(d, p - 2));
            return fecha.ToString("yyyy-MM-dd HH:mm:ss.fff", ci);
        case 0xE7: case 0xEF:
            bool plp = BitConverter.ToUInt16(d, p) == 0xFFFF;
            p += 7;
            if (!plp)
            {
                int len = BitConverter.ToUInt16(d, p);
                p += 2;
                if (len == 0xFFFF) return null;
                p += len;
                return Encoding.Unicode.GetString(d, p - len, len);
            }
            bool nulo = BitConverter.ToUInt64(d, p) == ulong.MaxValue;
            var texto = new StringBuilder();
            for (p += 8; !nulo; )
            {
                int trozo = BitConverter.ToInt32(d, p);
                p += 4 + trozo;
                if (trozo == 0) break;
                texto.Append(Encoding.Unicode.GetString(d, p - trozo, trozo));
            }
            return nulo ? null : texto.ToString();
        default:
            throw new NotSupportedException($"TDS type 0x{tipo:X2}");
    }
}

void BVarchar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

void Env(BinaryWriter w, byte tipo, string nuevo, string viejo)
{
    w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (nuevo.Length + viejo.Length))); w.Write(tipo); BVarchar(w, nuevo); BVarchar(w, viejo);
}

void Done(BinaryWriter w, ushort estado, long filas) { w.Write((byte)0xFD); w.Write(estado); w.Write((ushort)0); w.Write(filas); }

// A whole TDS message: its packets' bodies up to the one marked end of message
(byte, byte[]) Leer(Stream red)
{
    var ms = new MemoryStream();
    var h = new byte[8];
    do
    {
        red.ReadExactly(h);
        var cuerpo = new byte[(h[2] << 8 | h[3]) - 8];
        red.ReadExactly(cuerpo);
        ms.Write(cuerpo);
    } while ((h[1] & 1) == 0);
    return (h[0], ms.ToArray());
}

void Escribir(Stream red, byte[] datos)
{
    byte paquete = 1;
    for (int i = 0, n; i < datos.Length; i += n)
    {
        n = Math.Min(4088, datos.Length - i);
        red.Write([4, (byte)(i + n >= datos.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, paquete++, 0]);
        red.Write(datos, i, n);
    }
}
