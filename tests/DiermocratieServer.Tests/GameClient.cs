/*
 * Runs one shared server inside the test process and gives each test WebSocket clients that talk
 * to it. TestServer starts the server the first time PORT is read, sends its console output to a
 * buffer that tests can read, and hands out a lobby id per test. GameClient connects, does the
 * handshake and keeps the session id; it then joins a lobby and sends and receives JSON packets by
 * type name. StartGame fills a two-player lobby and binds the animal contexts, and tests read the
 * resulting GameStart through the Start field.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// LobbyManager.INSTANCE is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiermocratieServer.Tests
{
    /// <summary>
    /// Starts the server once through Program.Main, on a free loopback port with lobby size 2.
    /// </summary>
    public static class TestServer
    {
        /// <summary>
        /// Static initializers run in text order, so LOG and SYNCED_LOG must stay above PORT: Start
        /// redirects the console to SYNCED_LOG and would get null if PORT came first.
        /// </summary>
        private static readonly StringWriter LOG = new StringWriter();
        private static readonly TextWriter SYNCED_LOG = TextWriter.Synchronized(LOG);
        public static readonly int PORT = Start();
        private static int sPrevLobbyId = 100;

        /// <summary>
        /// Binding a listener to port 0 makes the OS pick a free port; the listener is stopped
        /// again so the server can bind that port itself.
        /// </summary>
        private static int Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Redirected before Main runs so the server's startup line is already in the buffer
            // that Log reads.
            Console.SetOut(SYNCED_LOG);
            // The arguments are the port and the lobby size; Main's result is discarded.
            _ = Program.Main(new[] { port.ToString(), "2" });
            return port;
        }

        public static string Log()
        {
            // The synchronized wrapper locks on itself for every write, so taking the same lock
            // keeps ToString from reading the buffer mid-write.
            lock (SYNCED_LOG)
            {
                return LOG.ToString();
            }
        }

        /// <summary>
        /// A lobby of its own for each test, playing the test scenario.
        /// </summary>
        public static int NewLobbyId()
        {
            // The first call returns 101, then 102, and so on; Interlocked keeps ids unique even
            // if called concurrently.
            int id = Interlocked.Increment(ref sPrevLobbyId);
            // Overwrites any copy left from an earlier run, so lobby 101 plays the same content as
            // scenario1.json.
            File.Copy("Scenarios/scenario1.json", $"Scenarios/scenario{id}.json", true);
            // Clears chat history files from earlier runs with this id, so a test that expects
            // exactly one such file for its lobby finds only its own.
            foreach (var file in Directory.GetFiles(".", $"*Chat History {id}.txt"))
            {
                File.Delete(file);
            }
            return id;
        }
    }

    /// <summary>
    /// One player's WebSocket connection, speaking the packets of src/JsonPacket.cs.
    /// </summary>
    public class GameClient : IDisposable
    {
        /// <summary>
        /// Context ids the client binds: the UI manager on 3, the game on 4, and each animal on 10
        /// plus its id, so animal 2 is on context 12.
        /// </summary>
        public const int UI_CONTEXT = 3;
        public const int GAME_CONTEXT = 4;
        public const int ANIMAL_CONTEXT = 10;
        /// <summary>
        /// IncludeFields is needed because System.Text.Json otherwise skips public fields, both
        /// when writing and when reading packets.
        /// </summary>
        private static readonly JsonSerializerOptions JSON_OPTIONS = new JsonSerializerOptions { IncludeFields = true };

        public readonly ClientWebSocket Socket = new ClientWebSocket();
        public string SessionID;
        public GameStart Start;

        /// <summary>
        /// Only valid once Start has been set, by StartGame or by the test itself.
        /// </summary>
        public AnimalData Animal => Start.Animals[Start.MyIndex];

        public static async Task<GameClient> Connect(string sessionId = "")
        {
            var client = new GameClient();
            client.Socket.Options.AddSubProtocol("chatV2");
            await client.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{TestServer.PORT}/"), CancellationToken.None);
            // An empty session id asks the server for a new session, and a known one asks it to
            // restore that session; the id actually bound comes back in the reply.
            await client.Send(new Handshake { ContextID = 1, SessionID = sessionId });
            client.SessionID = (await client.Receive<Handshake>()).SessionID;
            return client;
        }

        /// <summary>
        /// Two players join the lobby, get GameStart and bind a context for every animal.
        /// </summary>
        public static async Task<GameClient[]> StartGame(int lobbyId)
        {
            // Both clients connect before either joins, so the second join is the one that fills
            // the size-2 lobby.
            var players = new[] { await Connect(), await Connect() };
            foreach (var player in players)
            {
                await player.Join(lobbyId);
            }
            foreach (var player in players)
            {
                // GameStart is read only after both joins, since the lobby starts only when it is
                // full.
                player.Start = await player.Receive<GameStart>();
                foreach (var animal in player.Start.Animals)
                {
                    await player.Send(new AnimalAnnouncement { ContextID = ANIMAL_CONTEXT + animal.animalId, ClientAnimalId = animal.animalId });
                }
            }
            return players;
        }

        public async Task Join(int lobbyId)
        {
            await Send(new UIMgrActive { ContextID = UI_CONTEXT });
            await Send(new JoinLobby { ContextID = GAME_CONTEXT, LobbyID = lobbyId });
        }

        /// <summary>
        /// Type comes from the static type T, so a packet sent through a JsonPacket-typed variable
        /// would be labelled JsonPacket rather than its real type.
        /// </summary>
        public Task Send<T>(T packet) where T : JsonPacket
        {
            packet.Type = typeof(T).Name;
            return SendText(JsonSerializer.Serialize(packet, JSON_OPTIONS));
        }

        public Task SendText(string json)
        {
            // The whole JSON goes out as one text message with the end-of-message flag set.
            return Socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// Reads packets until one of type T comes, passing over the others.
        /// </summary>
        public async Task<T> Receive<T>(int seconds = 10) where T : JsonPacket
        {
            // The timeout covers the whole wait, including skipped packets, not each single read.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            var buffer = new byte[1 << 16];
            while (true)
            {
                var result = await Socket.ReceiveAsync(buffer, timeout.Token);
                // Each packet is taken from a single read into the 64 KiB buffer.
                var text = Encoding.UTF8.GetString(buffer, 0, result.Count);
                // The first pass reads only the base fields to check Type, and the second pass
                // reads the full packet; a skipped packet is gone, so tests must wait for packets
                // in the order they arrive.
                if (JsonSerializer.Deserialize<JsonPacket>(text, JSON_OPTIONS).Type == typeof(T).Name)
                {
                    return JsonSerializer.Deserialize<T>(text, JSON_OPTIONS);
                }
            }
        }

        /// <summary>
        /// Closes and waits until the server has dropped the connection, so its OnClose has run.
        /// </summary>
        public async Task Disconnect()
        {
            // Sends the close frame without waiting for the reply, then keeps reading until the
            // socket throws, which ends the loop once the server has closed its side.
            await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            try
            {
                while (true)
                {
                    await Socket.ReceiveAsync(new byte[1 << 16], CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
            }
        }

        public void Dispose()
        {
            Socket.Dispose();
        }
    }
}
