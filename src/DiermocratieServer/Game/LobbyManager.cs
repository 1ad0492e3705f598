/*
 * Keeps every live lobby by id, and each lobby is paired with a one-slot semaphore that runs its
 * joins, leaves and starts one at a time. A join creates the lobby on demand from that id's
 * scenario JSON file, and the join that brings the player count to FullCount starts the game. The
 * vote then runs on a background task; when it ends, the lobby is removed and its chat history is
 * written to a file. The lobby is also removed when its last player leaves before the start.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DiermocratieServer.Game
{
    public class LobbyManager
    {
        public static readonly int NO_LOBBY = -1;
        /// <summary>
        /// Player count that starts a game automatically; at 1 the first joiner starts it.
        /// </summary>
        public int FullCount = 1;

        public static readonly LobbyManager INSTANCE = new LobbyManager();

        private readonly ConcurrentDictionary<int, (Lobby lobby, SemaphoreSlim lobbyLock)> mLobbies = new ConcurrentDictionary<int, (Lobby lobby, SemaphoreSlim lobbyLock)>();
       
        private LobbyManager() { }

        public bool TryGetLobby(int lobbyId, out Lobby lobby)
        {
            // On a miss val is default, so the out lobby is null.
            var success = mLobbies.TryGetValue(lobbyId, out var val);
            (lobby, _) = val;
            return success;
        }

        public async Task<(Lobby, bool)> AddSessionToLobby(int lobbyId, Session s)
        {
            // GetOrAdd can run the factory more than once under contention, but all callers get
            // the single stored pair. File or JSON errors propagate to the caller.
            var (lobby, lobbyLock) = mLobbies.GetOrAdd(lobbyId, _ =>
            {
                var json = File.ReadAllText($"Scenarios/scenario{lobbyId}.json");
                var scenario = JsonSerializer.Deserialize<Scenario>(json);
                var newLobby = new Lobby(scenario, txt => Logging.Debug($"[Lobby {lobbyId}] {txt}"));
                newLobby.Debug("Created");
                return (newLobby, new SemaphoreSlim(1, 1));
            });

            // A null result means this lobby was replaced while waiting; the join is retried
            // against whatever lobby is stored now.
            var success = await AsyncLock.Locked(lobbyLock, async () =>
            {
                // The last leave may have destroyed the lobby while this join waited for its lock.
                if (!mLobbies.TryGetValue(lobbyId, out var current) || current.lobby != lobby)
                    return (bool?)null;

                var wasAdded = lobby.TryAddPlayer(s);

                if (wasAdded)
                {
                    s.OnJoinLobby(lobbyId);
                    // Only the join that makes the count equal FullCount starts the game; later
                    // joins are refused because Running is then true.
                    if (lobby.Players.Count == FullCount)
                    {
                        await StartGameThenRunInBackground(lobbyId, lobby);
                    }
                }

                return wasAdded;
            });
            
            if (success == null)
                return await AddSessionToLobby(lobbyId, s);

            return (lobby, success.Value);
        }

        public async Task ForceStartLobby(int lobbyId)
        {
            if (mLobbies.TryGetValue(lobbyId, out var val))
            {
                var (lobby, lobbyLock) = val;
                if (lobby.Running)
                {
                    Logging.Debug($"Attempting to force start already running lobby {lobbyId}");
                    return;
                }
                    
                // Checked again inside the lock, as a start may have raced in just before it.
                await AsyncLock.Locked(lobbyLock, () => lobby.Running ? Task.CompletedTask : StartGameThenRunInBackground(lobbyId, lobby));
            }
            else
            {
                Logging.Debug($"Attempting to force start non-existent lobby {lobbyId}");
            }
        }

        /// <summary>
        /// StartGame is awaited while the caller holds the lock, so Running is true before other
        /// joins can proceed.
        /// </summary>
        private async Task StartGameThenRunInBackground(int lobbyId, Lobby lobby)
        {
            lobby.Debug("Started");
            await lobby.StartGame();
            // The vote runs unawaited, so the lock is released without waiting for voting to end.
            Task.Run(() => RunGameInBackground(lobbyId, lobby));
        }

        /// <summary>
        /// Being async void, it logs every exception itself, because nothing awaits it.
        /// </summary>
        private async void RunGameInBackground(int lobbyId, Lobby lobby)
        {
            try
            {
                await lobby.RunGameAsync();
            }
            catch (Exception e)
            {
                Logging.Error($"Game Run: {e}");
            }

            try
            {
                // The lobby is removed first, and every player is told they left before the
                // history file is written.
                DestroyLobby(lobbyId);
                var t = DateTime.Now;
                var file = $"[{t.Year}-{t.Month:D2}-{t.Day:D2} {t.Hour}.{t.Minute:D2}] Chat History {lobbyId}.txt";
                Logging.Debug($"Writing log to {file}");
                File.WriteAllText(file, lobby.History.Dump);
            }
            catch (Exception e)
            {
                Logging.Error($"Game End: {e}");
            }
        }

        //not running in background, needs to be async for the lobby lock
        public async Task<bool> RemoveSessionIfNotStarted(int lobbyId, Session s)
        {
            if (mLobbies.TryGetValue(lobbyId, out var val))
            {
                var (lobby, lobbyLock) = val;
                return await AsyncLock.Locked(lobbyLock, () =>
                {
                    var success = lobby.TryRemovePlayer(s);

                    if (success)
                    {
                        s.OnLeaveLobby(lobbyId);
                        // Removing the last player removes the lobby; a join already waiting on
                        // this lock then sees it is gone and retries.
                        if (lobby.Players.Count == 0)
                            DestroyLobby(lobbyId);
                    }

                    return Task.FromResult(success);
                });
            }

            return false;
        }

        private void DestroyLobby(int lobbyId)
        {
            if (mLobbies.TryRemove(lobbyId, out var val))
            {
                var (lobby, _) = val;
                // Sends each remaining session its leave notification, whether the game finished
                // or never started.
                lobby.Players.ForEach(s => s.OnLeaveLobby(lobbyId));
                lobby.Debug("Destroyed");
            }
            else
            {
                Logging.Error($"Cannot destroy non-existent lobby {lobbyId}");
            }
        }
    }
}
