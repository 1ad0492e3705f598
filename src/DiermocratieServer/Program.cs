/*
 * Entry point that reads an optional port and lobby size from the command line and runs a
 * WebSocket server whose factory creates a Session for each connection id.
 */
using DiermocratieServer.Ninja;
using Ninja.WebSockets;
using System;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace DiermocratieServer
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // With no arguments the port is 42000; int.Parse throws a FormatException on
            // non-numeric input, which is not caught here.
            int port = args.Length != 0 ? int.Parse(args[0]) : 42000;
            if (args.Length > 1)
            {
                Game.LobbyManager.INSTANCE.FullCount = int.Parse(args[1]);
            }
            
            Logging.Debug($"Starting on {port} with lobby size {Game.LobbyManager.INSTANCE.FullCount}");
            await StartWebServerAsync(port);
        }

        private static async Task StartWebServerAsync(int port)
        {
            try
            {
                string[] supportedSubProtocols = new string[] { "chatV1", "chatV2", "chatV3" };
                using (WebServer server = new WebServer(port, new WebSocketServerFactory(), (id) => new Session(id), supportedSubProtocols))
                {
                    Logging.Debug($"Listening on port {port}");
                    Logging.Debug("Press Ctrl+C to quit");
                    await server.AcceptLoopAsync();
                }
            }
            catch (Exception e)
            {
                // Any exception from creating or running the server is logged, and Main then
                // returns.
                Logging.Error(e.ToString());
            }
        }
    }
}
