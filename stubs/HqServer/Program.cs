// Stand-in for the HQ application server ("Forest/Puma"), an outside server the till reaches over Tero
// (TCP, 007 Tero wire format) on 7295 and posetup server_name:server_port (7296). It answers the
// actions the till calls by doing the work on MariaDB, one database per corporation (db<corpid>);
// see HqHandler.cs. It also runs the device-binding service stand-in (BindService.cs).
//   dotnet run --project stubs/HqServer -- [--ports 7295,7296] [--bind-port 7280] [--db db1001] [--pkgdir DIR]
// --db: database used when a request names none (default: the only db… database there is).
// --pkgdir: folder of packages: <appname>/<path>/ for GetPackageFolder, Update/<program>.zip for GetUpdatePackage.
// MariaDB: 127.0.0.1:3306, user root, password MAXPOS_DB_PWD (default maxpos).
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;
using Tero;

namespace HqServer;

public static class Program
{
    public static string DbConnection;
    public static string DatabaseArg;
    public static string PackageDir;
    public static readonly string TempDir = Path.Combine(Path.GetTempPath(), "hqserver");

    public static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var ports = new[] { 7295, 7296 };
        var bindPort = 7280;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--ports": ports = args[i + 1].Split(',').Select(int.Parse).ToArray(); break;
                case "--bind-port": bindPort = int.Parse(args[i + 1]); break;
                case "--db": DatabaseArg = args[i + 1]; break;
                case "--pkgdir": PackageDir = Path.GetFullPath(args[i + 1]); break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        DbConnection = new MySqlConnectionStringBuilder
        {
            Server = "127.0.0.1",
            Port = 3306,
            UserID = "root",
            Password = Environment.GetEnvironmentVariable("MAXPOS_DB_PWD") ?? "maxpos",
            CharacterSet = "utf8mb4",
            AllowUserVariables = true,
            TreatTinyAsBoolean = false,
            ConvertZeroDateTime = true,
            DefaultCommandTimeout = 600
        }.ConnectionString;
        Directory.CreateDirectory(TempDir);

        foreach (var port in ports)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            Console.WriteLine($"HQ server (Tero) on 127.0.0.1:{port}");
        }
        BindService.Start(bindPort);
        Console.WriteLine($"device-binding service on http://127.0.0.1:{bindPort}/");
        Thread.Sleep(Timeout.Infinite);
    }

    static void Accept(TcpListener listener)
    {
        while (true)
        {
            var socket = listener.AcceptSocket();
            new Thread(() => Serve(socket)) { IsBackground = true }.Start();
        }
    }

    /// <summary>Requests on one connection, one after another, until the till closes it.</summary>
    static void Serve(Socket socket)
    {
        socket.NoDelay = true;
        try
        {
            while (true)
            {
                // No read timeout: the till keeps its connection open between requests.
                var request = new TeroRequest { BaseSocket = socket, ReadTimeout = 0, From = RequestFrom.TERO };
                request.readhead(true);
                request.readbody();
                var handler = new HqHandler();
                handler.OnInit(new TeroContext(request, new TeroResponse { BaseSocket = socket }));
                handler.OnLoad();
                handler.OnFlush();
            }
        }
        catch (Exception ex)
        {
            if (ex is not (IOException or SocketException or ObjectDisposedException)) Console.WriteLine(ex);
        }
        finally
        {
            socket.Close();
        }
    }

    public static bool DatabaseExists(string db)
    {
        using var c = new MySqlConnection(DbConnection);
        c.Open();
        using var cmd = new MySqlCommand("select count(*) from information_schema.schemata where schema_name=@p0", c);
        cmd.Parameters.AddWithValue("@p0", db);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>The --db database, else the only database named db… on the server; null when there is none.</summary>
    public static string DefaultDb()
    {
        if (!string.IsNullOrEmpty(DatabaseArg)) return DatabaseArg;
        using var c = new MySqlConnection(DbConnection);
        c.Open();
        using var cmd = new MySqlCommand("select schema_name from information_schema.schemata where schema_name like 'db%'", c);
        var names = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) names.Add(r.GetString(0));
        return names.Count == 1 ? names[0] : null;
    }
}
