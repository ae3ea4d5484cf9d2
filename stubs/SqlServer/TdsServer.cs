// Sustituto de SQL Server (no es SQL Server): habla la parte de TDS 7.4 que usa System.Data.SqlClient
// (PRELOGIN sin cifrado, LOGIN7, lotes SQL y RPC) y pasa el SQL a SqlSession.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Accepts TCP connections on the loopback address, serves each one on its own thread, reads whole
/// TDS messages and answers each with one reply buffer sent as type 4 packets. Prelogin gets a
/// fixed reply. Login opens a SqlSession on the requested database, or master when none is named.
/// SQL batches and RPC calls then run through that session, and their results go back as column
/// metadata, row and done tokens, or as an error token.
/// </summary>
public sealed class TdsServer : IDisposable
{
    // SQL_Latin1_General_CP1_CI_AS
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly TcpListener listener;
    private readonly SqlEngine engine;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Escucha en 127.0.0.1:port (0 toma un puerto libre) con las bases de datos en dataDir.</summary>
    public TdsServer(int port, string dataDir)
    {
        engine = new SqlEngine(dataDir);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = acceptAsync();
    }

    public void Dispose() => listener.Stop();

    private async Task acceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }
            // un hilo por conexión: las lecturas bloquean y el pool de hilos crece despacio
            new Thread(() => serve(client)) { IsBackground = true }.Start();
        }
    }

    private void serve(TcpClient client)
    {
        SqlSession? session = null;
        try
        {
            client.NoDelay = true;
            using var stream = client.GetStream();
            while (readMessage(stream) is (byte type, byte[] data))
            {
                var reply = new Reply();
                switch (type)
                {
                    case 0x12:
                        // PRELOGIN: VERSION, ENCRYPTION (no soportado), INSTOPT, MARS
                        reply.Bytes([0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0]);
                        break;
                    case 0x10:
                        session = login(data, reply);
                        break;
                    case 0x01:
                        int headers = BitConverter.ToInt32(data, 0);
                        string sql = Encoding.Unicode.GetString(data, headers, data.Length - headers);
                        execute(reply, () => session!.Run(sql, new Dictionary<string, object?>()), 0xFD, 0xFD);
                        break;
                    case 0x03:
                        rpc(session!, data, reply);
                        break;
                }
                reply.Send(stream);
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            session?.Dispose();
            client.Dispose();
        }
    }

    /// <summary>Un mensaje completo (paquetes hasta el de fin de mensaje), o null al cerrarse la conexión.</summary>
    private static (byte, byte[])? readMessage(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try
            {
                stream.ReadExactly(header);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
            if ((header[1] & 1) != 0)
            {
                return (header[0], message.ToArray());
            }
        }
    }

    private SqlSession? login(byte[] data, Reply reply)
    {
        // Only the database name is read from LOGIN7, so user name and password are never checked,
        // unlike SQL Server, which rejects a login whose credentials do not match.
        int offset = BitConverter.ToUInt16(data, 68), length = BitConverter.ToUInt16(data, 70);
        string db = length == 0 ? "master" : Encoding.Unicode.GetString(data, offset, length * 2);
        SqlSession session;
        try
        {
            session = new SqlSession(engine, db);
        }
        catch (SqlError e)
        {
            reply.Error(e.Number, 11, e.Message);
            reply.Done(0xFD, 0x02, 0);
            return null;
        }
        reply.Token(0xAD, () =>
        {
            reply.Bytes([1, 0x74, 0, 0, 4]);
            reply.BVarChar("SQL Server stand-in");
            reply.Bytes([16, 0, 0, 0]);
        });
        reply.Token(0xE3, () =>
        {
            reply.Bytes([1]);
            reply.BVarChar(db);
            reply.BVarChar("");
        });
        reply.Token(0xE3, () =>
        {
            reply.Bytes([7, 5, .. Collation, 0]);
        });
        reply.Done(0xFD, 0, 0);
        return session;
    }

    /// <summary>RPC: sp_executesql (id 10) con su sentencia y parámetros, o un procedimiento por nombre.</summary>
    private static void rpc(SqlSession session, byte[] data, Reply reply)
    {
        int p = BitConverter.ToInt32(data, 0);
        int nameLength = BitConverter.ToUInt16(data, p);
        string? procedure = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(data, p + 2, nameLength * 2);
        p += 2 + (procedure == null ? 2 : nameLength * 2) + 2;
        var values = new List<(string, object?)>();
        while (p < data.Length)
        {
            string name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
            p += 1 + data[p] * 2 + 1;
            byte type = data[p++];
            if (type != 0xE7)
            {
                // la librería solo envía parámetros nvarchar
                reply.Error(8016, 16, $"The incoming RPC has an unsupported data type 0x{type:X2}.");
                reply.Done(0xFE, 0x02, 0);
                return;
            }
            int size = BitConverter.ToUInt16(data, p + 7);
            string? value = size == 0xFFFF ? null : Encoding.Unicode.GetString(data, p + 9, size);
            p += 9 + (size == 0xFFFF ? 0 : size);
            values.Add((name, value));
        }
        var parameters = values.Skip(procedure == null ? 2 : 0).ToDictionary(v => v.Item1, v => v.Item2);
        execute(reply, () => procedure == null ? session.Run((string)values[0].Item2!, parameters) : session.Call(procedure, parameters), 0xFF, 0xFE);
    }

    /// <summary>Envía los resultados (COLMETADATA, ROW, DONE) o el error, y el DONE final.</summary>
    private static void execute(Reply reply, Func<(List<ResultSet>, int)> run, byte innerDone, byte finalDone)
    {
        List<ResultSet> sets;
        int affected;
        try
        {
            (sets, affected) = run();
        }
        catch (Exception e)
        {
            reply.Error(e is SqlError error ? error.Number : 50000, 16, e.Message);
            reply.Done(finalDone, 0x02, 0);
            return;
        }
        foreach (var set in sets)
        {
            // enteros como int si caben, todo lo demás como nvarchar
            var isInt = set.Columns.Select((_, i) => set.Rows.Any(r => r[i] != null) &&
                                                     set.Rows.All(r => r[i] == null || r[i] is long l && l >= int.MinValue && l <= int.MaxValue)).ToArray();
            reply.Bytes([0x81]);
            reply.U16(set.Columns.Count);
            for (int i = 0; i < set.Columns.Count; i++)
            {
                reply.Bytes(isInt[i] ? [0, 0, 0, 0, 1, 0, 0x26, 4] : [0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, .. Collation]);
                reply.BVarChar(set.Columns[i]);
            }
            foreach (var row in set.Rows)
            {
                reply.Bytes([0xD1]);
                for (int i = 0; i < row.Length; i++)
                {
                    if (isInt[i])
                    {
                        reply.Bytes(row[i] == null ? [0] : [4, .. BitConverter.GetBytes((int)(long)row[i]!)]);
                    }
                    else
                    {
                        var text = Convert.ToString(row[i], CultureInfo.InvariantCulture);
                        reply.U16(text == null ? 0xFFFF : text.Length * 2);
                        reply.Bytes(Encoding.Unicode.GetBytes(text ?? ""));
                    }
                }
            }
            reply.Done(innerDone, 0x11, set.Rows.Count);
        }
        reply.Done(finalDone, affected >= 0 ? 0x10 : 0, Math.Max(affected, 0));
    }

    /// <summary>Los tokens de una respuesta, enviados en paquetes de tipo 4.</summary>
    private sealed class Reply
    {
        private readonly MemoryStream buffer = new();

        public void Bytes(byte[] bytes) => buffer.Write(bytes);

        public void U16(int value) => Bytes(BitConverter.GetBytes((ushort)value));

        public void BVarChar(string text)
        {
            Bytes([(byte)text.Length]);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>Token con longitud de 2 bytes delante del cuerpo.</summary>
        public void Token(byte token, Action body)
        {
            Bytes([token, 0, 0]);
            long start = buffer.Position;
            body();
            long end = buffer.Position;
            buffer.Position = start - 2;
            U16((int)(end - start));
            buffer.Position = end;
        }

        public void Error(int number, byte severity, string message) => Token(0xAA, () =>
        {
            Bytes([.. BitConverter.GetBytes(number), 1, severity]);
            U16(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar("");
            BVarChar("");
            Bytes(BitConverter.GetBytes(1));
        });

        public void Done(byte token, int status, long count) =>
            Bytes([token, .. BitConverter.GetBytes((ushort)status), 0, 0, .. BitConverter.GetBytes(count)]);

        public void Send(Stream stream)
        {
            var data = buffer.ToArray();
            int offset = 0;
            byte packet = 1;
            do
            {
                // Packets hold at most 4088 data bytes plus the 8-byte header, which is the
                // default TDS packet size of 4096. This stub does not adopt a different packet
                // size that the client asks for at login.
                int size = Math.Min(4088, data.Length - offset);
                stream.Write([4, (byte)(offset + size == data.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0]);
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
        }
    }
}
