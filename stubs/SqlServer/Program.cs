// Stand-in for SQL Server, for running the library's database jobs where no SQL Server can be had.
// It listens on 127.0.0.1 at the port given, speaks TDS 7.4 without encryption to
// System.Data.SqlClient, and hands each statement to PostgreSQL through Npgsql.
//
//   dotnet SqlServer.dll <port> <Npgsql connection string>
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <Npgsql connection string>");
                Environment.Exit(2);
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => new TdsSession(client, args[1]).Run());
            }
        }
    }
}
