/*
 * Runs one game session for a fixed group of players, who join and leave only until StartGame
 * gives each player the animal at their own index. After that the lobby relays movement and chat,
 * and RunGameAsync times a pre-voting phase and then a voting phase. It then tallies Votes and
 * sends every player the scenario result. Players, mAnimalData and Votes are shared between these
 * calls, and a player's list index is also their animal id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace DiermocratieServer.Game
{
    public class Lobby
    {
        /// <summary>
        /// Becomes true once StartGame assigns mAnimalData and is never reset here, so it also
        /// locks the player list.
        /// </summary>
        public bool Running => mAnimalData != null;
        
        /// <summary>
        /// Order matters: index i here matches mAnimalData[i] and the MyIndex sent to that client.
        /// </summary>
        public readonly List<Session> Players = new List<Session>();
        /// <summary>
        /// One counter per scenario voting option; slot 0 is overwritten with the abstention count
        /// in AnnounceResult.
        /// </summary>
        public readonly int[] Votes;
        public readonly ChatHistory History = new ChatHistory();

        /// <summary>
        /// Cancelled by RegisterVote once everyone has voted, which ends the voting wait in
        /// RunGameAsync early.
        /// </summary>
        private readonly CancellationTokenSource mStopCount = new CancellationTokenSource();
        private readonly Scenario mScenario;
        private readonly Action<string> mDebug;
        private AnimalData[] mAnimalData;

        /// <summary>
        /// Absolute moment voting opens, fixed in StartGame so data sent later can report the
        /// remaining time.
        /// </summary>
        private DateTime mVoteTime;
        
        public Lobby(Scenario scenario, Action<string> debug)
        {
            Votes = new int[scenario.VotingOptions.Length];
            mScenario = scenario;
            mDebug = debug;

            Debug(mScenario.ToString());
        }

        //Returns true if the player was added. Will return false if it is too late to join this lobby's game
        public bool TryAddPlayer(Session player)
        {
            // A duplicate entry would give one session two indexes and shift the player-to-animal
            // mapping.
            if (Players.Contains(player))
            {
                Debug("Cannot add player, already in lobby");
                return false;
            }
            else if (Running)
            {
                Debug("Cannot add player, already started");
                return false;
            }
            else
            {
                Players.Add(player);
                Debug($"Session {player.ID} joined");
                return true;
            }
        }

        public bool TryRemovePlayer(Session player)
        {
            // Removing after start would shift later indexes out of line with mAnimalData.
            if (Running)
            {
                Debug("Cannot remove player, already started");
                return false;
            }

            bool r = Players.Remove(player);
            Debug(r ? $"Session {player.ID} left" : $"Session {player.ID} was not in lobby");
            return r;
        }

        public AnimalData GetAnimal(Session player)
        {
            var i = Players.FindIndex(p => p == player);
            // Before the game starts mAnimalData is null, and so is the animal of every player.
            return i == -1 || mAnimalData == null ? null : mAnimalData[i];
        }

        /// <summary>
        /// Sends the player's game data again at their current index; false if they are not in this
        /// lobby.
        /// </summary>
        public async Task<bool> ResendData(Session player)
        {
            var i = Players.FindIndex(p => p == player);
            if (i == -1)
                return false;

            await SendDataToPlayer(i);
            return true;
        }

        public async Task OnMoveInput(int animalId, float x, float y)
        {
            // animalId is used directly as an index into mAnimalData, so it is bounds-checked and
            // refused before the game starts.
            if (animalId < 0 || mAnimalData == null || animalId >= mAnimalData.Length)
            {
                Debug("Invalid animalId trying to move");
                return;
            }

            mAnimalData[animalId].xCoord = x;
            mAnimalData[animalId].yCoord = y;
            // The new position is broadcast to every player, the mover included.
            foreach (var p in Players)
            {
                await p.OnAnimalLocationUpdate(animalId, x, y);
            }
        }
        
        public async Task OnPrivateChatMessage(int sourceId, int targetId, string msg) {
            if (sourceId < 0)
            {
                Debug("Invalid animal trying to private chat");
                return;
            }

            // targetId is a player index, which is also that player's animal id.
            if (targetId < 0 || targetId >= Players.Count)
            {
                Debug("Invalid target for private chat");
                return;
            }

            History.OnPrivateMessage(sourceId, targetId, msg);
            await Players[targetId].OnPrivateMessageRecv(sourceId, msg);
        }
        
        public async Task OnGroupChatMessage(AnimalData source, string msg) {
            if (source == null)
            {
                Debug("Invalid animal trying to group chat");
                return;
            }
            
            History.OnGroupMessage(source.animalId, source.species.ToString(), msg);
            // The indexed Where pairs each player with mAnimalData at the same index, so only
            // players of the sender's species receive the message; this needs the game to have
            // started.
            foreach (var p in Players.Where((p, i) => mAnimalData[i].species == source.species))
            {
                await p.OnGroupMessageRecv(source.animalId, msg);
            }
        }
        
        public async Task OnPublicChatMessage(AnimalData source, string msg) {
            if (source == null)
            {
                Debug("Invalid animal trying to chat");
                return;
            }
            
            History.OnPublicMessage(source.animalId, msg);
            foreach (var p in Players)
            {
                await p.OnPublicMessageRecv(source.animalId, msg);
            }
        }

        public async Task StartGame()
        {
            if (Running)
            {
                throw new Exception("Attempting to start already started lobby");
            }
            
            // Example: with PreVotingTime 30, voting opens 30 seconds from now.
            mVoteTime = DateTime.Now.AddSeconds(mScenario.PreVotingTime);
            // One animal per player present at this moment, in the same order as Players.
            mAnimalData = AnimalGenerator.GenerateAnimalsRandomSort(Players.Count).ToArray();
            for (var i = 0; i < Players.Count; ++i)
            {
                // Each player gets their data in turn, awaited one by one.
                await SendDataToPlayer(i);
            }
        }

        //starts a new round of input from animals.

        public async Task RunGameAsync()
        {
            // The pre-voting wait is measured from when this method is called, not from mVoteTime.
            await Task.Delay(mScenario.PreVotingTime * 1000);
            Debug("Starting vote");
            foreach (var p in Players)
            {
                await p.UIManager.SendAsync(new VotingStart
                {
                    Topic = mScenario.VotingTopic[1],
                    Options = mScenario.VotingOptions,
                    VotingTime = mScenario.VotingTime,
                });
            }
            
            // Cancellation by RegisterVote throws here; swallowing it lets the result still be
            // announced.
            try
            {
                await Task.Delay(mScenario.VotingTime * 1000, mStopCount.Token);
                Debug("Voting time ran out");
            }
            catch (TaskCanceledException) { }
                
            Debug("Ending vote");
            await AnnounceResult();
        }

        private async Task SendDataToPlayer(int i)
        {
            var p = Players[i];
            await p.GameManager.SendAsync(new GameStart
            {
                SessionID = p.ID,
                Animals = mAnimalData,
                MyIndex = i
            });
            
            // Remaining pre-voting time, clamped at zero once voting has opened. Example: 10 s
            // left gives 100,000,000 ticks.
            var ticksToVote = Math.Max(0, (mVoteTime - DateTime.Now).Ticks);
            if (ticksToVote > 0)
            {
                // The briefing is sent only while pre-voting is still running, chosen by the
                // species' numeric value.
                await p.UIManager.SendAsync(mScenario.ToBriefing((int)mAnimalData[i].species));
            }

            await p.UIManager.SendAsync(new NextVote
            {
                TicksToVote = ticksToVote
            });

            // A player receiving data after voting opened, who has not voted yet, gets the ballot
            // again with the full VotingTime.
            if (ticksToVote == 0 && !p.Voted)
            {
                await p.UIManager.SendAsync(new VotingStart
                {
                    Topic = mScenario.VotingTopic[1],
                    Options = mScenario.VotingOptions,
                    VotingTime = mScenario.VotingTime,
                });
            }
        }

        public void RegisterVote(Session player, int choice)
        {
            // Repeat votes are ignored silently, so each session counts at most once.
            if (player.Voted)
                return;

            if (choice < 0 || choice >= Votes.Length)
            {
                Debug("Invalid vote choice");
                return;
            }

            player.Voted = true;
            Votes[choice]++;

            var totalVotes = Votes.Sum();
            // Votes.Sum() counts only valid ballots, so this fires exactly when the last player
            // votes.
            if (totalVotes == Players.Count) //no one abstained or was cheating
            {
                Debug("Force stopping vote because everyone voted");
                mStopCount.Cancel();
            }
        }
        
        public async Task AnnounceResult()
        {
            Debug("Votes: " + string.Join(" - ", Votes));
            Votes[0] = 0; //whatever they have voted
            // Example: 4 players, Votes [1,2,0] becomes [0,2,0], then slot 0 is set to 4 - 2 = 2,
            // giving [2,2,0].
            Votes[0] = Players.Count - Votes.Sum(); //vote for abstinent is total players - total votes already casted
            Debug("Votes after counting abstinent: " + string.Join(" - ", Votes));
            
            // On a tie IndexOf picks the lowest index, so in the example above option 0 wins with
            // 2 votes.
            var voteResult = Array.IndexOf(Votes, Votes.Max());
            Debug($"Winner: {voteResult} with {Votes[voteResult]} votes");

            foreach (var session in Players)
            {
                // The winning option index selects the matching VoteResults entry, which every
                // player receives.
                await session.UIManager.SendAsync(new VoteResult { Result = mScenario.VoteResults[voteResult] });
            }
        }

        public void Debug(string txt)
        {
            mDebug(txt);
        }
    }
}
