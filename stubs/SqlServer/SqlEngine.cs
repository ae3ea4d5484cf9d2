// Sustituto de SQL Server (no es SQL Server): ejecuta en SQLite el T-SQL que envía ScriptApplier,
// un archivo SQLite por base de datos. Solo maneja lo que usan la librería y sus scripts.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>Error que se envía al cliente como token ERROR.</summary>
public sealed class SqlError(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

/// <summary>Un conjunto de resultados: nombres de columnas y filas.</summary>
public sealed record ResultSet(List<string> Columns, List<object?[]> Rows);

/// <summary>Las bases de datos del servidor: un archivo SQLite cada una en la carpeta de datos.</summary>
public sealed class SqlEngine
{
    private readonly string dataDir;

    public SqlEngine(string dataDir)
    {
        this.dataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        if (!Exists("master"))
        {
            using var master = Open(FileOf("master"));
            Scalar(master, "CREATE TABLE sysdatabases (name TEXT COLLATE NOCASE); INSERT INTO sysdatabases VALUES ('master')");
        }
    }

    public bool Exists(string db) => File.Exists(FileOf(db));

    public string FileOf(string db) => Path.Combine(dataDir, db.ToLowerInvariant() + ".db");

    /// <summary>Abre (o crea) un archivo SQLite con la tabla donde se guardan los procedimientos.</summary>
    public static SqliteConnection Open(string file)
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        conn.Open();
        Scalar(conn, "CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)");
        return conn;
    }

    /// <summary>Un nombre sin los corchetes de T-SQL: [db].[obj] pasa a db.obj.</summary>
    public static string Unbracket(string name) => name.Replace("[", "").Replace("]", "");

    public static object? Scalar(SqliteConnection conn, string sql, params object[] values)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
        {
            cmd.Parameters.AddWithValue("$" + i, values[i]);
        }
        return cmd.ExecuteScalar();
    }

    public void CreateDatabase(string name)
    {
        if (Exists(name))
        {
            throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
        }
        Open(FileOf(name)).Dispose();
        using var master = Open(FileOf("master"));
        Scalar(master, "INSERT INTO sysdatabases VALUES ($0)", name);
    }

    /// <summary>BACKUP DATABASE y RESTORE DATABASE con la API de respaldo de SQLite.</summary>
    public void Copy(bool backup, string db, string path)
    {
        if (backup ? !Exists(db) : !File.Exists(path))
        {
            throw backup ? new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.")
                         : new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.).");
        }
        using (var database = Open(FileOf(db)))
        using (var file = Open(path))
        {
            (backup ? database : file).BackupDatabase(backup ? file : database);
        }
        if (!backup)
        {
            // RESTORE puede crear la base de datos
            using var master = Open(FileOf("master"));
            Scalar(master, "INSERT INTO sysdatabases SELECT $0 WHERE NOT EXISTS (SELECT 1 FROM sysdatabases WHERE name = $0)", db);
        }
    }

    /// <summary>OBJECT_ID('[db.][dbo.]name'): id de la tabla, vista o procedimiento, o NULL.</summary>
    public long? ObjectId(string name, string currentDb)
    {
        var parts = Unbracket(name).Split('.');
        var db = parts.Length == 3 ? parts[0] : currentDb;
        if (!Exists(db))
        {
            return null;
        }
        using var conn = Open(FileOf(db));
        return (long?)Scalar(conn, "SELECT rowid FROM sqlite_master WHERE type IN ('table', 'view') AND name = $0 COLLATE NOCASE " +
                                   "UNION ALL SELECT rowid FROM __procedures WHERE name = $0", parts[^1]);
    }
}

/// <summary>Una conexión de cliente, abierta sobre la base de datos del login.</summary>
public sealed class SqlSession : IDisposable
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly Regex CreateDatabase = new(@"^CREATE\s+DATABASE\s+(\[[^\]]+\]|\w+)\s*;?$", Options);
    private static readonly Regex BackupRestore = new(@"^(?<op>BACKUP|RESTORE)\s+DATABASE\s+(?<db>\S+)\s+(?:TO|FROM)\s+DISK\s*=\s*(?<path>N?'(?:[^']|'')*'|@\w+)", Options);
    private static readonly Regex CreateProcedure = new(@"^CREATE\s+(?<alter>OR\s+ALTER\s+)?PROC(?:EDURE)?\s+(?<name>[\w.\[\]]+)(?<params>.*?)\bAS\b\s*(?<body>.*)$", Options);
    private static readonly Regex CreateView = new(@"^CREATE\s+OR\s+ALTER\s+VIEW\s+(?<name>[\w.\[\]]+)\s+AS\b", Options);
    // Literales (fuera de ellos se traduce), nombres [db].dbo.obj y dbo.obj.
    private static readonly Regex Names = new(@"(?<lit>(?<!\w)N?'(?:[^']|'')*')|(?<db>\[[^\]]+\]|\w+)\.(?:\[dbo\]|dbo)\.|(?<![\w.\]])(?:\[dbo\]|dbo)\.", RegexOptions.IgnoreCase);

    private readonly SqlEngine engine;
    private readonly SqliteConnection conn;
    private readonly HashSet<string> attached = new(StringComparer.OrdinalIgnoreCase);

    public string Database { get; }

    public SqlSession(SqlEngine engine, string database)
    {
        if (!engine.Exists(database))
        {
            throw new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.");
        }
        this.engine = engine;
        Database = database;
        conn = SqlEngine.Open(engine.FileOf(database));
        conn.CreateFunction("OBJECT_ID", (string name) => engine.ObjectId(name, Database));
    }

    public void Dispose() => conn.Dispose();

    /// <summary>Ejecuta un procedimiento guardado con los parámetros por nombre.</summary>
    public (List<ResultSet>, int) Call(string procedure, Dictionary<string, object?> parameters)
    {
        var body = SqlEngine.Scalar(conn, "SELECT body FROM __procedures WHERE name = $0", SqlEngine.Unbracket(procedure)) as string;
        return Run(body ?? throw new SqlError(2812, $"Could not find stored procedure '{procedure}'."), parameters);
    }

    /// <summary>Ejecuta un lote: lo que SQLite no conoce lo hace el sustituto, lo demás va a SQLite traducido.</summary>
    public (List<ResultSet>, int) Run(string sql, Dictionary<string, object?> parameters)
    {
        var sets = new List<ResultSet>();
        sql = sql.Trim();
        Match m;
        if ((m = CreateDatabase.Match(sql)).Success)
        {
            engine.CreateDatabase(unquote(m.Groups[1].Value, parameters));
            return (sets, 0);
        }
        if ((m = BackupRestore.Match(sql)).Success)
        {
            engine.Copy(m.Groups["op"].Value.Equals("BACKUP", StringComparison.OrdinalIgnoreCase),
                        unquote(m.Groups["db"].Value, parameters), unquote(m.Groups["path"].Value, parameters));
            return (sets, 0);
        }
        if ((m = CreateProcedure.Match(sql)).Success)
        {
            var name = SqlEngine.Unbracket(translate(m.Groups["name"].Value));
            SqlEngine.Scalar(conn, (m.Groups["alter"].Success ? "INSERT OR REPLACE" : "INSERT") + " INTO __procedures VALUES ($0, $1)", name, m.Groups["body"].Value);
            return (sets, 0);
        }
        if ((m = CreateView.Match(sql)).Success)
        {
            sql = $"DROP VIEW IF EXISTS {m.Groups["name"].Value}; CREATE VIEW {m.Groups["name"].Value} AS{sql[m.Length..]}";
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = translate(sql);
        foreach (var p in parameters)
        {
            cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
        }
        using var reader = cmd.ExecuteReader();
        do
        {
            if (reader.FieldCount > 0)
            {
                var set = new ResultSet(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList(), new List<object?[]>());
                while (reader.Read())
                {
                    var row = new object?[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    set.Rows.Add(row);
                }
                sets.Add(set);
            }
        } while (reader.NextResult());
        return (sets, reader.RecordsAffected);
    }

    /// <summary>Valor de un nombre, un literal o una variable (@x) de BACKUP, RESTORE y CREATE DATABASE.</summary>
    private static string unquote(string text, Dictionary<string, object?> parameters)
    {
        if (text.StartsWith('@'))
        {
            return parameters.TryGetValue(text, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
                 : throw new SqlError(137, $"Must declare the scalar variable \"{text}\".");
        }
        if (text.EndsWith('\''))
        {
            return text.TrimStart('N', 'n')[1..^1].Replace("''", "'");
        }
        return SqlEngine.Unbracket(text);
    }

    /// <summary>[db].dbo.obj pasa a la base adjunta db (o a main si es la actual), dbo.obj a obj y N'..' a '..'.</summary>
    private string translate(string sql)
    {
        return Names.Replace(sql, m =>
        {
            if (m.Groups["lit"].Success)
            {
                return m.Value.StartsWith('\'') ? m.Value : m.Value[1..];
            }
            if (!m.Groups["db"].Success)
            {
                return "";
            }
            var db = SqlEngine.Unbracket(m.Groups["db"].Value);
            if (db.Equals(Database, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            if (!engine.Exists(db))
            {
                throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
            }
            if (attached.Add(db))
            {
                SqlEngine.Scalar(conn, $"ATTACH DATABASE $0 AS [{db}]", engine.FileOf(db));
            }
            return $"[{db}].";
        });
    }
}
