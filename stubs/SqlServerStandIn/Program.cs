// Stand-in for SQL Server: not the engine, but a plain server that answers the console
// installer (src/InstallDataBase/Program.cs) for one named instance on loopback: the SQL Server
// Browser lookup on UDP 1434, and TDS on a TCP port, over a catalog kept while it runs.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    class Program
    {
        // Usage: SqlServerStandIn.exe <instance name> <tcp port> <sa password>
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn.exe <instance name> <tcp port> <sa password>");
                return 2;
            }

            string instance = args[0];
            int port = int.Parse(args[1]);
            var catalog = new Catalog(args[2]);

            var browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(() => AnswerBrowser(browser, instance, port)) { IsBackground = true }.Start();

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Instance " + instance + " listening on 127.0.0.1:" + port);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, catalog).Run()) { IsBackground = true }.Start();
            }
        }

        // A CLNT_UCAST_INST request (0x04, then the instance name) for this instance is answered
        // with SVR_RESP (0x05, a 16-bit length, then the instance's description with its TCP port).
        // Requests for any other instance get no answer, as from SQL Server Browser.
        static void AnswerBrowser(UdpClient browser, string instance, int port)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = browser.Receive(ref from);
                if (request.Length < 2 || request[0] != 0x04)
                    continue;

                string asked = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                if (!string.Equals(asked, instance, StringComparison.OrdinalIgnoreCase))
                    continue;

                byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance +
                                                      ";IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
                byte[] response = new byte[text.Length + 3];
                response[0] = 0x05;
                response[1] = (byte)(text.Length & 0xFF);
                response[2] = (byte)(text.Length >> 8);
                Buffer.BlockCopy(text, 0, response, 3, text.Length);
                browser.Send(response, response.Length, from);
            }
        }
    }
}
