using System.Data.SqlClient;
using SqlServerStandIn;
using Xunit;

// el log y los respaldos temporales están junto al ensamblado: una prueba a la vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScriptApplier.Tests;

/// <summary>Cada prueba arranca el sustituto de SQL Server en un puerto libre con una carpeta de datos nueva.</summary>
public sealed class ScriptApplierTests : IDisposable
{
    private static readonly string log = Path.Combine(AppContext.BaseDirectory, "ScriptApplierLog.txt");
    private readonly string data = Directory.CreateTempSubdirectory().FullName;
    private readonly TdsServer server;

    public ScriptApplierTests()
    {
        server = new TdsServer(0, data);
        File.Delete(log);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(data, true);
    }

    private global::ScriptApplier.ScriptApplier applier(string db = "master") => new($"127.0.0.1,{server.Port}", "sa", "x", db);

    /// <summary>Consulta por una segunda conexión, aparte de la librería.</summary>
    private string query(string db, string sql)
    {
        using var conn = new SqlConnection($"Data Source=127.0.0.1,{server.Port}; Initial Catalog={db}; User=sa; Password=x");
        conn.Open();
        using var cmd = new SqlCommand(sql, conn);
        return Convert.ToString(cmd.ExecuteScalar()) ?? "";
    }

    private string folder(params string[] scripts)
    {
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
    }

    [Fact]
    public void FolderJobRunsNumberedScriptsAndLogsTheFailingOne()
    {
        var dir = folder("CREATE TABLE T1 (Id INT, Name NVARCHAR(50))", "INSERT INTO T1 VALUES (1, N'uno'), (2, N'dos')", "CREATE TABLEX oops");
        Assert.True(applier().ApplySqlScript(dir, 1));
        Assert.Equal("2", query("master", "SELECT COUNT(1) FROM dbo.T1 WHERE Name IN ('uno', 'dos')"));
        Assert.Contains("3.sql: SQLite Error 1: 'near \"TABLEX\": syntax error'", File.ReadAllText(log));
    }
}
