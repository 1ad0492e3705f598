/*
 * End-to-end tests that run each server feature through the shared TestServer with real GameClient
 * connections. Each test makes its own lobby with NewLobbyId. They check the packets clients get
 * back and the startup log line, the Lobby that LobbyManager.INSTANCE keeps, and the chat history
 * file written when a game ends.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DiermocratieServer.Game;
using Xunit;

namespace DiermocratieServer.Tests
{
    /// <summary>
    /// One test a job of the server, each through a real server and WebSocket clients on 127.0.0.1.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Indexed by a species cast to int, giving the briefing the test scenario has for each
        /// species.
        /// </summary>
        private static readonly string[] SPECIES_BRIEFINGS = { "Koe.", "Kip.", "Schaap.", "Hond.", "Kat." };

        [Fact]
        public async Task ServerStartsOnItsPortWithItsLobbySize()
        {
            // Connecting reads TestServer.PORT, which starts the server, and the handshake reply
            // shows it is listening, so the startup line has already been written.
            using var client = await GameClient.Connect();
            Assert.Contains($"Starting on {TestServer.PORT} with lobby size 2", TestServer.Log());
        }

        [Fact]
        public async Task HandshakeBindsASessionThatAReconnectRestoresWithWhatWasMissed()
        {
            var players = await GameClient.StartGame(TestServer.NewLobbyId());
            Assert.Equal("chatV2", players[0].Socket.SubProtocol);
            Assert.StartsWith("SESSION-", players[0].SessionID);
            Assert.NotEqual(players[0].SessionID, players[1].SessionID);

            await players[0].Disconnect();
            // The message is sent while the first player's session is disconnected, so the server
            // has to keep it until that session returns.
            await players[1].Send(new PublicMessage { ContextID = GameClient.ANIMAL_CONTEXT, Message = "terwijl je weg was" });
            // Waiting for the sender's own copy makes sure the server has handled the message
            // before the reconnect.
            await players[1].Receive<PublicMessage>();

            using var back = await GameClient.Connect(players[0].SessionID);
            Assert.Equal(players[0].SessionID, back.SessionID);
            // The restored session is sent the message it missed while it was away.
            Assert.Equal("terwijl je weg was", (await back.Receive<PublicMessage>()).Message);
            players[1].Dispose();
        }

        [Fact]
        public async Task PingGetsPongOnTheSameContext()
        {
            using var client = await GameClient.Connect();
            await client.Send(new Ping { ContextID = 7 });
            Assert.Equal(7, (await client.Receive<Pong>()).ContextID);
        }

        [Fact]
        public async Task FullLobbyStartsTheGameForEachPlayer()
        {
            int lobbyId = TestServer.NewLobbyId();
            using var first = await GameClient.Connect();
            using var second = await GameClient.Connect();
            await first.Join(lobbyId);
            // The second binds its UI context only after joining: its packets wait for it.
            await second.Send(new JoinLobby { ContextID = GameClient.GAME_CONTEXT, LobbyID = lobbyId });
            await second.Send(new UIMgrActive { ContextID = GameClient.UI_CONTEXT });

            foreach (var player in new[] { first, second })
            {
                var start = await player.Receive<GameStart>();
                Assert.Equal(GameClient.GAME_CONTEXT, start.ContextID);
                Assert.Equal(2, start.Animals.Length);
                var briefing = await player.Receive<BriefingScreen>();
                Assert.Equal(GameClient.UI_CONTEXT, briefing.ContextID);
                // The briefing must be the one for the species of this player's own animal, found
                // through MyIndex.
                Assert.Equal(SPECIES_BRIEFINGS[(int)start.Animals[start.MyIndex].species], briefing.SpeciesBriefing);
                // GameStart, BriefingScreen and NextVote are read in this order, since Receive
                // drops any packet it passes over.
                Assert.True((await player.Receive<NextVote>()).TicksToVote > 0);
                player.Start = start;
            }
            Assert.NotEqual(first.Start.MyIndex, second.Start.MyIndex);
        }

        [Fact]
        public async Task StartLobbyStartsAWaitingLobbyEarly()
        {
            int lobbyId = TestServer.NewLobbyId();
            using var client = await GameClient.Connect();
            await client.Join(lobbyId);
            // A lone player starts its lobby early, so the game starts with just one animal.
            await client.Send(new StartLobby { ContextID = 5, LobbyID = lobbyId });
            Assert.Single((await client.Receive<GameStart>()).Animals);
        }

        [Fact]
        public async Task MovementGoesToEveryPlayerOnThatAnimalsContext()
        {
            var players = await GameClient.StartGame(TestServer.NewLobbyId());
            // Sent on context 10, and expected back on the context of the sender's animal.
            await players[0].Send(new AnimalMovement { ContextID = GameClient.ANIMAL_CONTEXT, xCoord = 1.5f, yCoord = -2f });
            foreach (var player in players)
            {
                var move = await player.Receive<AnimalMovement>();
                // The sender also gets its own movement back.
                Assert.Equal(GameClient.ANIMAL_CONTEXT + players[0].Animal.animalId, move.ContextID);
                Assert.Equal((1.5f, -2f), (move.xCoord, move.yCoord));
                player.Dispose();
            }
        }

        [Fact]
        public async Task ChatReachesItsPlayersAndIsRecorded()
        {
            int lobbyId = TestServer.NewLobbyId();
            var players = await GameClient.StartGame(lobbyId);
            int from = players[0].Animal.animalId;

            // On delivery, the recipient sees the sender's animal context and the sender's animal
            // id, not the target's id.
            await players[0].Send(new PrivateMessage { ContextID = 1, AnimalID = players[1].Animal.animalId, Message = "psst" });
            var whisper = await players[1].Receive<PrivateMessage>();
            Assert.Equal((GameClient.ANIMAL_CONTEXT + from, from, "psst"), (whisper.ContextID, whisper.AnimalID, whisper.Message));

            await players[0].Send(new GroupMessage { ContextID = 1, Message = "alleen mijn soort" });
            // The sender is of its own species, so it also gets its group message.
            Assert.Equal("alleen mijn soort", (await players[0].Receive<GroupMessage>()).Message);

            // Sent unescaped, as a client's JSON may carry any UTF-8 text.
            await players[0].SendText("{\"Type\":\"PublicMessage\",\"ContextID\":1,\"Message\":\"hallo allemaal, één stal\"}");
            foreach (var player in players)
            {
                Assert.Equal("hallo allemaal, één stal", (await player.Receive<PublicMessage>()).Message);
                player.Dispose();
            }

            // Reads the server's own Lobby from the process-wide manager to check its chat record:
            // private lines are written "#id text", while group and public lines are written "#id:
            // text".
            Assert.True(LobbyManager.INSTANCE.TryGetLobby(lobbyId, out Lobby lobby));
            Assert.Contains($"#{from} psst", lobby.History.Dump);
            Assert.Contains($"#{from}: alleen mijn soort", lobby.History.Dump);
            Assert.Contains($"#{from}: hallo allemaal, één stal", lobby.History.Dump);
        }

        [Fact]
        public async Task VoteAfterPreVotingTimeEndsWithTheWinnerAndWritesTheChatHistory()
        {
            int lobbyId = TestServer.NewLobbyId();
            var players = await GameClient.StartGame(lobbyId);
            // Timed from the game start, because VotingStart is expected only after more than two
            // seconds.
            var sinceStart = Stopwatch.StartNew();
            foreach (var player in players)
            {
                var voting = await player.Receive<VotingStart>();
                Assert.Equal(new[] { "Niets", "Stal", "Hek" }, voting.Options);
                // Choice 2 is the third option, "Hek", so the result sentence for that option is
                // expected.
                await player.Send(new VoteChoice { ContextID = GameClient.UI_CONTEXT, Choice = 2 });
            }
            Assert.True(sinceStart.Elapsed.TotalSeconds > 2);

            foreach (var player in players)
            {
                Assert.Equal("Er komt een hek.", (await player.Receive<VoteResult>(5)).Result);
                player.Dispose();
            }

            // Polls for at most 50 × 100 ms = 5 s, since the history file shows up after the
            // result is sent.
            for (int i = 0; i < 50 && Directory.GetFiles(".", $"*Chat History {lobbyId}.txt").Length == 0; i++)
            {
                await Task.Delay(100);
            }
            // Single needs exactly one file, which works because NewLobbyId deleted earlier files
            // for this id.
            Assert.Contains("START PUBLIC CHAT", File.ReadAllText(Directory.GetFiles(".", $"*Chat History {lobbyId}.txt").Single()));
        }
    }
}
