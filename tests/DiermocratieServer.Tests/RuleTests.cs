/*
 * Tests a Lobby driven directly, whose Sessions write outgoing packets into per-session lists
 * instead of sockets, so votes and group chat can be checked without timing or network. A few
 * tests go through the real server instead, for disconnects, rejoins and stray packets, and one
 * checks the semaphore helper. xUnit makes a new instance for each test, so mLobby and mSent start
 * empty every time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DiermocratieServer.Game;
using Xunit;

namespace DiermocratieServer.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: voting and group chat in a Lobby of Sessions, and what the
    /// server does with disconnects, rejoins and stray packets; the lock that the send queues rest on.
    /// </summary>
    public class RuleTests
    {
        private static readonly JsonSerializerOptions JSON_OPTIONS = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// PreVotingTime 0 lets RunGameAsync go straight to voting; VotingResults here are short
        /// words, so a result maps back to its option.
        /// </summary>
        private readonly Lobby mLobby = new Lobby(new Scenario
        {
            MainBriefing = "",
            SpeciesBriefing = new[] { "", "", "", "", "" },
            VotingOptions = new[] { "Niets", "Stal", "Hek" },
            VotingTopic = new[] { "", "" },
            VotingTime = 30,
            PreVotingTime = 0,
            VoteResults = new[] { "niets", "stal", "hek" }
        }, _ => { });

        /// <summary>
        /// Outgoing text recorded for each session, in send order; filled by each session's Sender
        /// and read by Received.
        /// </summary>
        private readonly Dictionary<Session, List<string>> mSent = new Dictionary<Session, List<string>>();

        private async Task<Session[]> AddPlayers(int count)
        {
            for (int i = 0; i < count; i++)
            {
                var session = new Session("S" + i);
                var sent = mSent[session] = new List<string>();
                // Sends may happen on other threads, so every add and read locks the same list.
                session.Sender = text =>
                {
                    lock (sent) sent.Add(text);
                    return Task.CompletedTask;
                };
                // The UI context is bound before the player joins, so UI packets such as
                // VoteResult are sent at once rather than held.
                await session.UIManager.SetID(GameClient.UI_CONTEXT);
                mLobby.TryAddPlayer(session);
            }
            // Returns the lobby's own player list, so indexes follow the lobby's order.
            return mLobby.Players.ToArray();
        }

        private List<T> Received<T>(Session session) where T : JsonPacket
        {
            lock (mSent[session])
            {
                // Matches on the exact "Type":"Name" text, which depends on the serializer writing
                // no spaces.
                return mSent[session].Where(text => text.Contains($"\"Type\":\"{typeof(T).Name}\""))
                    .Select(text => JsonSerializer.Deserialize<T>(text, JSON_OPTIONS)).ToList();
            }
        }

        /// <summary>
        /// A choice of -1 means that player casts no vote. Example 1: one vote for option 1, and
        /// two non-voters counted for 0, so option 0 wins 2 to 1. Example 2: options 1 and 2 tie at
        /// 1 each, and the lower one wins.
        /// </summary>
        [Theory]
        [InlineData(new[] { 1, -1, -1 }, "niets")] // those who did not vote count for option 0
        [InlineData(new[] { 2, 1 }, "stal")] // a tie goes to the lowest option
        public async Task VotesAreCountedWithNonVotersForOptionZero(int[] choices, string result)
        {
            var players = await AddPlayers(choices.Length);
            for (int i = 0; i < choices.Length; i++)
            {
                if (choices[i] >= 0)
                {
                    mLobby.RegisterVote(players[i], choices[i]);
                }
            }
            await mLobby.AnnounceResult();
            Assert.All(players, p => Assert.Equal(result, Received<VoteResult>(p).Single().Result));
        }

        [Fact]
        public async Task OutOfRangeAndSecondVotesAreIgnored()
        {
            var players = await AddPlayers(2);
            // Options run from 0 to 2, so 3 and -1 are rejected, 1 is counted, and the later 2 is
            // a second vote and is ignored, leaving counts {0, 1, 0}.
            mLobby.RegisterVote(players[0], 3);
            mLobby.RegisterVote(players[0], -1);
            mLobby.RegisterVote(players[0], 1);
            mLobby.RegisterVote(players[0], 2);
            Assert.Equal(new[] { 0, 1, 0 }, mLobby.Votes);
        }

        [Fact]
        public async Task VoteEndsEarlyWhenAllHaveVoted()
        {
            var players = await AddPlayers(2);
            // Not awaited here: the votes go in while the game runs, and it must finish within 10
            // seconds once everyone has voted.
            var game = mLobby.RunGameAsync();
            foreach (var player in players)
            {
                mLobby.RegisterVote(player, 2);
            }
            await game.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("hek", Received<VoteResult>(players[0]).Single().Result);
        }

        [Fact]
        public async Task GroupChatReachesOnlyTheSendersSpecies()
        {
            // Six animals: two cows, one of each other species.
            var players = await AddPlayers(6);
            await mLobby.StartGame();
            var sender = players.First(p => mLobby.GetAnimal(p).species == Species.koe);
            int from = mLobby.GetAnimal(sender).animalId;
            foreach (var player in players)
            {
                // Each session binds a context for the sender's animal, so a group message has a
                // context to go out on.
                await player.OnMessageAsync($"{{\"Type\":\"AnimalAnnouncement\",\"ContextID\":10,\"ClientAnimalId\":{from}}}");
            }

            await mLobby.OnGroupChatMessage(mLobby.GetAnimal(sender), "boe");
            var reached = players.Where(p => Received<GroupMessage>(p).Any()).ToArray();
            Assert.Equal(players.Where(p => mLobby.GetAnimal(p).species == Species.koe), reached);
        }

        [Fact]
        public async Task DisconnectBeforeTheStartLeavesTheLobby()
        {
            int lobbyId = TestServer.NewLobbyId();
            var leaving = await GameClient.Connect();
            await leaving.Join(lobbyId);
            // The Pong reply shows the server has handled the JoinLobby sent before it, so the
            // lobby now exists.
            await leaving.Send(new Ping { ContextID = 7 });
            await leaving.Receive<Pong>();
            Assert.True(LobbyManager.INSTANCE.TryGetLobby(lobbyId, out _));

            // Disconnect returns only after the server has dropped the connection, so the lobby is
            // already gone when checked.
            await leaving.Disconnect();
            Assert.False(LobbyManager.INSTANCE.TryGetLobby(lobbyId, out _));
        }

        [Fact]
        public async Task RejoiningARunningGameResendsItsData()
        {
            int lobbyId = TestServer.NewLobbyId();
            var players = await GameClient.StartGame(lobbyId);
            await players[0].Disconnect();

            using var back = await GameClient.Connect(players[0].SessionID);
            // Rejoins without binding a UI context; the restored session is sent GameStart again,
            // with the same animal index.
            await back.Send(new JoinLobby { ContextID = GameClient.GAME_CONTEXT, LobbyID = lobbyId });
            Assert.Equal(players[0].Start.MyIndex, (await back.Receive<GameStart>()).MyIndex);
            players[1].Dispose();
        }

        [Fact]
        public async Task StrayPacketsAndChatOrMovementBeforeTheStartLeaveTheConnectionAndLobbyAsTheyWere()
        {
            int lobbyId = TestServer.NewLobbyId();
            using var waiting = await GameClient.Connect();
            await waiting.Join(lobbyId);
            // An unknown type, a packet without a Type, and chat and movement sent before the game
            // starts.
            await waiting.SendText("{\"Type\":\"Onbekend\",\"ContextID\":5}");
            await waiting.SendText("{\"ContextID\":5}");
            await waiting.Send(new PublicMessage { ContextID = 1, Message = "is er iemand?" });
            await waiting.Send(new GroupMessage { ContextID = 1, Message = "groep?" });
            await waiting.Send(new PrivateMessage { ContextID = 1, AnimalID = 0, Message = "prive?" });
            await waiting.Send(new AnimalMovement { ContextID = 1, xCoord = 1, yCoord = 1 });
            await waiting.Send(new Ping { ContextID = 7 });
            // A Pong reply shows the connection still works after those packets.
            Assert.Equal(7, (await waiting.Receive<Pong>()).ContextID);

            using var second = await GameClient.Connect();
            await second.Join(lobbyId);
            // The second player still fills the lobby for a normal two-animal start, so the stray
            // packets changed nothing.
            Assert.Equal(2, (await waiting.Receive<GameStart>()).Animals.Length);
            Assert.True(LobbyManager.INSTANCE.TryGetLobby(lobbyId, out Lobby lobby));
            // Every chat text sent above contains "?", so this checks that none of them was
            // recorded.
            Assert.DoesNotContain("?", lobby.History.Dump);
        }

        [Fact]
        public async Task ABranchThatThrowsUnderTheLockStillReleasesIt()
        {
            var semaphore = new SemaphoreSlim(1, 1);
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                semaphore.LockedConditional(() => true, () => throw new InvalidOperationException(), () => Task.CompletedTask));
            Assert.Equal(1, semaphore.CurrentCount);
        }
    }
}
