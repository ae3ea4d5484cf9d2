using System.Data.SqlClient;
using SqlServerStandIn;
using Xunit;

// el log y los respaldos temporales están junto al ensamblado: una prueba a la vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// permissions.bat y los permisos que se comprueban son de Linux
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace ScriptApplier.Tests;

/// <summary>Cada prueba arranca el sustituto de SQL Server en un puerto libre con una carpeta de datos nueva.</summary>
public sealed class ScriptApplierTests : IDisposable
{
    /// <summary>
    /// The log is shared by every test, which is why parallel runs are disabled at assembly level.
    /// </summary>
    private static readonly string log = Path.Combine(AppContext.BaseDirectory, "ScriptApplierLog.txt");
    /// <summary>
    /// Each instance gets its own folder, so no SQLite database file carries over from one test to
    /// the next.
    /// </summary>
    private readonly string data = Directory.CreateTempSubdirectory().FullName;
    private readonly TdsServer server;

    public ScriptApplierTests()
    {
        // Port 0 is passed, and every connection string afterwards reads the real port back from
        // server.Port.
        server = new TdsServer(0, data);
        // File.Delete does nothing when the file is absent, so this also works before the first
        // log has been written.
        File.Delete(log);
    }

    public void Dispose()
    {
        // The server is disposed before its data folder is deleted recursively.
        server.Dispose();
        Directory.Delete(data, true);
    }

    /// <summary>
    /// A new applier is built for each call, so ErrorDescripcion holds only that call's outcome;
    /// "host,port" is the SqlClient form for an explicit port.
    /// </summary>
    private global::ScriptApplier.ScriptApplier applier(string db = "master") => new($"127.0.0.1,{server.Port}", "sa", "x", db);

    /// <summary>Consulta por una segunda conexión, aparte de la librería.</summary>
    private string query(string db, string sql)
    {
        using var conn = new SqlConnection($"Data Source=127.0.0.1,{server.Port}; Initial Catalog={db}; User=sa; Password=x");
        conn.Open();
        using var cmd = new SqlCommand(sql, conn);
        // Convert.ToString turns a NULL or missing scalar into an empty string, so an OBJECT_ID
        // that finds nothing compares equal to "".
        return Convert.ToString(cmd.ExecuteScalar()) ?? "";
    }

    /// <summary>Instala y aplica el template Content en document_1_content, que crea el llamador.</summary>
    private void installCompany()
    {
        // The install must run first, and the database is created with plain SQL because applying
        // a template to a missing database fails.
        Assert.True(applier().initInstallDB());
        query("master", "CREATE DATABASE document_1_content");
        Assert.True(applier().ApplySqlScript("Content", "document_1_content"));
    }

    /// <summary>Si cualquier usuario puede escribir en el archivo o la carpeta.</summary>
    private static bool openToAll(string path) => File.GetUnixFileMode(path).HasFlag(UnixFileMode.OtherWrite);

    /// <summary>Quita a los demás usuarios la escritura sobre la carpeta del ensamblado.</summary>
    private static void closeAssemblyFolder() => File.SetUnixFileMode(AppContext.BaseDirectory, File.GetUnixFileMode(AppContext.BaseDirectory) & ~UnixFileMode.OtherWrite);

    private string folder(params string[] scripts)
    {
        // CreateDirectory returns the existing folder if it is already there, and files are named
        // 1.sql, 2.sql and so on in argument order.
        var dir = Directory.CreateDirectory(Path.Combine(data, "scripts")).FullName;
        for (int i = 0; i < scripts.Length; i++)
        {
            File.WriteAllText(Path.Combine(dir, $"{i + 1}.sql"), scripts[i]);
        }
        return dir;
    }

    [Fact]
    public void FolderJobFailsWhenTheFolderIsMissing()
    {
        var sa = applier();
        Assert.False(sa.ApplySqlScript(Path.Combine(data, "missing"), 1));
        Assert.Equal("El directorio de los scripts no existe", sa.ErrorDescripcion);
        Assert.Contains("ApplySqlScript El directorio de los scripts no existe", File.ReadAllText(log));

        // el log abre a todos solo su archivo, y escribe aunque falte permissions.bat
        closeAssemblyFolder();
        // A generic type argument is given here so the log line carries that type's name as its
        // prefix.
        global::ScriptApplier.Common.ScriptApplierLog<ScriptApplierTests>.loggerInfo("prueba", "con permisos", this);
        // The file mode is polled for up to 5000 ms instead of being checked once.
        Assert.True(SpinWait.SpinUntil(() => openToAll(log), 5000));
        Assert.False(openToAll(AppContext.BaseDirectory));
        var bat = Path.Combine(AppContext.BaseDirectory, "permissions.bat");
        // The finally block moves the file back even if logging throws, so later tests still find
        // permissions.bat.
        File.Move(bat, bat + ".off");
        try
        {
            global::ScriptApplier.Common.ScriptApplierLog<string>.loggerInfo("prueba", "sin permissions.bat", "");
        }
        finally
        {
            File.Move(bat + ".off", bat);
        }
        Assert.Contains("String: Info - prueba sin permissions.bat", File.ReadAllText(log));
    }

    [Fact]
    public void FolderJobStopsAtTheFailingScriptAndReportsIt()
    {
        var dir = folder("CREATE TABLE T1 (Id INT, Name NVARCHAR(50))", "CREATE TABLEX oops", "INSERT INTO T1 VALUES (1, N'uno'), (2, N'dos')");
        var sa = applier();
        Assert.False(sa.ApplySqlScript(dir, 1));
        Assert.Equal("Ocurrio un error al aplicar el Script", sa.ErrorDescripcion);
        // Worked example: 1.sql created T1, 2.sql failed, and 3.sql's two rows were never
        // inserted, so the count is 0, not 2.
        Assert.Equal("0", query("master", "SELECT COUNT(1) FROM dbo.T1"));
        Assert.Contains("2.sql: SQLite Error 1: 'near \"TABLEX\": syntax error'", File.ReadAllText(log));
        // sin conexión tampoco es un éxito
        Assert.False(applier("NoSuchDb").ApplySqlScript(dir, 1));
        // 0: los scripts numerados embebidos, sobre la base de datos del constructor
        Assert.True(applier().ApplySqlScript(dir, 0));
        Assert.NotEqual("", query("master", "SELECT OBJECT_ID('spRestoreDB')"));
    }

    [Fact]
    public void InstallCreatesTheDatabasesAndASecondRunChangesNothing()
    {
        Assert.True(applier().initInstallDB());
        Assert.Equal("1.0", query("DB_Directory", "SELECT Version FROM SchemaVersion WHERE Name = 'Schemas'"));
        Assert.Equal("3", query("ADD_Catalogos", "SELECT COUNT(1) FROM vw_DocumentTypes"));
        Assert.Equal("1", query("DB_Directory", "SELECT COUNT(1) FROM [master].dbo.sysdatabases WHERE name = 'ADD_Catalogos'"));
        // Every data file's bytes are captured, so the second install must leave every database
        // byte-for-byte unchanged.
        var files = Directory.GetFiles(data).Select(File.ReadAllBytes).ToList();
        Assert.True(applier().initInstallDB());
        Assert.Equal(files, Directory.GetFiles(data).Select(File.ReadAllBytes));
    }

    [Fact]
    public void UpgradeAppliesTheSchemasAndRestoresTheBackupWhenItCannotComplete()
    {
        // The folder is closed first so that the final check can show the backup was opened to all
        // users without opening the folder itself.
        closeAssemblyFolder();
        Assert.True(applier().initInstallDB());
        // Lowering the stored version below 1.0 makes the next install take the upgrade path,
        // which takes a backup first.
        query("DB_Directory", "UPDATE SchemaVersion SET Version = '0.9'");
        Assert.True(applier().initInstallDB());
        Assert.Equal("1.0", query("DB_Directory", "SELECT Version FROM SchemaVersion"));
        Assert.Contains("backupDB Generacion de respaldo para DB_Directory", File.ReadAllText(log));
        // After a successful upgrade, the temporary backup folder is gone.
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "tempBackupDB", "DBDirectory")));

        // Without Companies the upgrade cannot complete, and the version staying at 0.9 shows the
        // backup was restored.
        query("DB_Directory", "UPDATE SchemaVersion SET Version = '0.9'; DROP TABLE Companies");
        var sa = applier();
        Assert.False(sa.initInstallDB());
        Assert.EndsWith("Error al crear la instancia DB_Directory", sa.ErrorDescripcion);
        Assert.Equal("0.9", query("DB_Directory", "SELECT Version FROM SchemaVersion"));
        // el respaldo que queda se abre a todos, la carpeta del ensamblado no
        Assert.True(SpinWait.SpinUntil(() => openToAll(Path.Combine(AppContext.BaseDirectory, "tempBackupDB", "DBDirectory")), 5000));
        Assert.False(openToAll(AppContext.BaseDirectory));
    }

    [Fact]
    public void InstallRepairsAMissingViewAndRestoresWhenATableIsMissing()
    {
        Assert.True(applier().initInstallDB());
        // A missing view is repaired in place, while the missing table below makes the install
        // fail and restore.
        query("ADD_Catalogos", "DROP VIEW vw_DocumentTypes");
        Assert.True(applier().initInstallDB());
        Assert.Equal("3", query("ADD_Catalogos", "SELECT COUNT(1) FROM vw_DocumentTypes"));

        query("ADD_Catalogos", "DROP TABLE DocumentTypes");
        var sa = applier();
        Assert.False(sa.initInstallDB());
        Assert.EndsWith("Error al crear la instancia ADD_Catalogos", sa.ErrorDescripcion);
        Assert.Contains("restoreDB Restaurando la instancia ADD_Catalogos", File.ReadAllText(log));
    }

    [Fact]
    public void ApplyingACompanyTemplateNeedsAKnownTemplateAndAnExistingDatabase()
    {
        installCompany();
        Assert.Equal("0", query("document_1_content", "SELECT COUNT(1) FROM vw_Documents"));
        // An unknown template name fails even when the target database exists.
        Assert.False(applier().ApplySqlScript("Unknown", "document_1_content"));
        Assert.False(applier().ApplySqlScript("Content", "NoSuchDb"));
        Assert.Contains("Cannot open database \"NoSuchDb\" requested by the login", File.ReadAllText(log));
        Assert.Contains("No se pudo establecer conexión con la instancia", File.ReadAllText(log));
    }

    [Fact]
    public void FixForCompanyMakesTheViewAgain()
    {
        installCompany();
        query("document_1_content", "DROP VIEW vw_Documents");
        // ApplyFixForCompany reports success as the integer 1, not as a bool.
        Assert.Equal(1, applier().ApplyFixForCompany("Content", "document_1_content"));
        Assert.Equal("0", query("document_1_content", "SELECT COUNT(1) FROM vw_Documents"));
        Assert.Contains("Aplicando los scripts de correccion de Content en la instancia document_1_content", File.ReadAllText(log));
    }
}
