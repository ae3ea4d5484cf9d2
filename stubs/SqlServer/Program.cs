// Sustituto de SQL Server (no es SQL Server): arranca TdsServer en 127.0.0.1.
// uso: dotnet run --project stubs/SqlServer -- [--port 1433] [--data DIR]
int port = 1433;
string data = "data";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port")
    {
        port = int.Parse(args[i + 1]);
    }
    else if (args[i] == "--data")
    {
        data = args[i + 1];
    }
}
using var server = new SqlServerStandIn.TdsServer(port, data);
Console.WriteLine($"listening on 127.0.0.1:{server.Port}");
Thread.Sleep(Timeout.Infinite);
