/*
 * Server-side state for one client connection: it binds client context IDs to send queues, turns
 * incoming packets into lobby actions and tracks which lobby it is in. Outgoing data goes through
 * SendQueue instances, GameManager, UIManager and one per animal, each buffering until the client
 * announces that context. Waiting-lobby fields remember a lobby joined before it starts, keeping
 * the session alive and letting a reconnecting client rejoin it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using DiermocratieServer.Game;
using DiermocratieServer.Ninja;

namespace DiermocratieServer
{
    public class Session : WebSession
    {
        public readonly SendQueue GameManager;
        public readonly SendQueue UIManager;
        public bool Voted;

        /// <summary>
        /// Created on first use by either an announcement or an outgoing update, so updates sent
        /// before the client announces an animal are buffered.
        /// </summary>
        private readonly ConcurrentDictionary<int, SendQueue> mAnimalMap = new ConcurrentDictionary<int, SendQueue>();

        /// <summary>
        /// NO_LOBBY marks that the session is not in a lobby; handlers that go through DoInLobby
        /// only log while it is set.
        /// </summary>
        public int LobbyId = LobbyManager.NO_LOBBY;
        private int mWaitingForLobbyId = LobbyManager.NO_LOBBY;
        /// <summary>
        /// The lobby object is kept as well as its ID so that a different lobby later registered
        /// under the same ID is not mistaken for it.
        /// </summary>
        private Lobby mWaitingForLobby;

        public Session(string ID) : base(ID)
        {
            GameManager = NewSendQueue();
            UIManager = NewSendQueue();

            AddHandler<Ping>(async ping =>
            {
                Logging.Debug("Received ping!");
                // The reply goes to the ping's own context, not through a send queue.
                await SendAsync(ping.ContextID, new Pong
                {
                    RandomNumber = 123
                });
            });

            AddHandler<JoinLobby>(async join =>
            {
                Logging.Debug($"Someone joined. Setting GameMGR to {join.ContextID}");
                // The join packet's context becomes the GameManager target, flushing any game
                // packets buffered before it.
                await GameManager.SetID(join.ContextID);

                // The current lobby is left first; TryLeaveLobby asks LobbyManager to remove the
                // session only if that lobby has not started, and only logs the outcome.
                await TryLeaveLobby();
                await TryJoinLobby(join.LobbyID);
            });

            AddHandler<StartLobby>(async packet =>
            {
                await LobbyManager.INSTANCE.ForceStartLobby(packet.LobbyID);
            });

            AddHandler<UIMgrActive>(async active =>
            {
                Logging.Debug($"Setting UIMGR to {active.ContextID}");
                await UIManager.SetID(active.ContextID);
            });

            AddHandler<AnimalAnnouncement>(async announce =>
            {
                Logging.Debug($"Adding animal {announce.ClientAnimalId} with contextID {announce.ContextID}");
                await GetAnimalById(announce.ClientAnimalId).SetID(announce.ContextID);
            });

            AddHandler<AnimalMovement>(async move =>
            {
                // -1 is passed when the session has no animal, e.g. when it is not in a lobby.
                int animalId = GetAnimal()?.animalId ?? -1;
                await DoInLobby(lobby => lobby.OnMoveInput(animalId, move.xCoord, move.yCoord));
            });

            AddHandler<PrivateMessage>(async pmsg =>
            {
                int fromAnimalId = GetAnimal()?.animalId ?? -1;
                Logging.Debug($"Received message from client {fromAnimalId} to {pmsg.AnimalID} containing {pmsg.Message}");
                await DoInLobby(lobby => lobby.OnPrivateChatMessage(fromAnimalId, pmsg.AnimalID, pmsg.Message));
            });

            AddHandler<GroupMessage>(async gmsg =>
            {
                AnimalData animal = GetAnimal();
                Logging.Debug("Received group message " + gmsg.Message);
                await DoInLobby(lobby => lobby.OnGroupChatMessage(animal, gmsg.Message));
            });

            AddHandler<PublicMessage>(async pmsg =>
            {
                AnimalData animal = GetAnimal();
                Logging.Debug("Received public message " + pmsg.Message);
                await DoInLobby(lobby => lobby.OnPublicChatMessage(animal, pmsg.Message));
            });


            AddHandler<VoteChoice>(async vote =>
            {
                Logging.Debug("Voting choice " + vote.Choice.ToString());
                // RegisterVote returns no task, so it is wrapped to fit DoInLobby.
                await DoInLobby(lobby => { lobby.RegisterVote(this, vote.Choice); return Task.CompletedTask; });
            });
        }

        public override bool KeepAlive()
        {
            // A session is kept while the base says so, or while its waiting lobby still exists
            // unchanged and has not started; otherwise the waiting state is cleared.
            if (base.KeepAlive() || IsWaitingForLobby()) return true;

            ResetWaitingForLobby();
            return false;
        }

        private bool IsWaitingForLobby()
        {
            return mWaitingForLobbyId != LobbyManager.NO_LOBBY &&
                   LobbyManager.INSTANCE.TryGetLobby(mWaitingForLobbyId, out Lobby lobby) &&
                   lobby == mWaitingForLobby &&
                   !lobby.Running;
        }

        private void ResetWaitingForLobby()
        {
            mWaitingForLobbyId = LobbyManager.NO_LOBBY;
            mWaitingForLobby = null;
        }

        private async Task TryJoinLobby(int lobbyId)
        {
            (Lobby lobby, bool added) = await LobbyManager.INSTANCE.AddSessionToLobby(lobbyId, this);
            int curr = lobby.Players.Count;
            int full = LobbyManager.INSTANCE.FullCount;

            if (added)
            {
                // LobbyId here is the field, not the parameter, so the waiting ID is whatever the
                // field holds after AddSessionToLobby returns.
                Debug($"Joined {LobbyId} ({curr}/{full})");

                mWaitingForLobbyId = LobbyId;
                mWaitingForLobby = lobby;
            }
            else if (lobby.Players.Contains(this))
            {
                // We were already in this lobby: if the game is running, we join back in to the game.
                LobbyId = lobbyId;
                if (lobby.Running)
                {
                    Debug($"Rejoined {LobbyId} ({curr}/{full}), resending data");
                    await lobby.ResendData(this);
                }
                else
                {
                    Logging.Error($"ILLEGAL STATE: {ID} joined waiting lobby {LobbyId} twice");
                }
            }
        }

        public void OnJoinLobby(int lobbyId)
        {
            if (LobbyId == lobbyId)
            {
                Debug($"Tried to join the same lobby twice: {lobbyId}");
            }
            else
            {
                LobbyId = lobbyId;
            }

            // The reference count is raised on every call, even when the ID did not change, so a
            // matching OnLeaveLobby is needed to lower it again.
            IncrementRef();
        }

        public void OnLeaveLobby(int lobbyId)
        {
            if (LobbyId == lobbyId)
            {
                LobbyId = LobbyManager.NO_LOBBY;
            }
            else
            {
                Debug($"Tried to leave lobby we are not in: {lobbyId}");
            }

            // Likewise lowered on every call, even when the ID did not match.
            DecrementRef();
        }
        
        public AnimalData GetAnimal()
        {
            // Returns null when not in a lobby or when the lobby no longer exists.
            return LobbyId != LobbyManager.NO_LOBBY && LobbyManager.INSTANCE.TryGetLobby(LobbyId, out Lobby lobby)
                ? lobby.GetAnimal(this)
                : null;
        }

        private async Task DoInLobby(Func<Lobby, Task> action)
        {
            // LobbyId is read once so both checks and the action use the same value even if the
            // field changes meanwhile.
            int lobbyId = LobbyId;
            if (lobbyId == LobbyManager.NO_LOBBY)
            {
                Logging.Debug("Attempting to access lobby without being in one");
                return;
            }

            if (!LobbyManager.INSTANCE.TryGetLobby(lobbyId, out Lobby lobby))
            {
                Logging.Debug($"Attempting to access non-existent lobby {lobbyId}");
                return;
            }

            await action(lobby);
        }

        private SendQueue GetAnimalById(int animalId)
        {
            // GetOrAdd keeps one stored queue per animal ID even under concurrent calls.
            return mAnimalMap.GetOrAdd(animalId, _ => NewSendQueue());
        }

        public async Task OnAnimalLocationUpdate(int animalId, float x, float y)
        {
            // Each outgoing packet goes through that animal's queue, so it uses the context the
            // client announced for it.
            await GetAnimalById(animalId).SendAsync(new AnimalMovement
            {
                xCoord = x,
                yCoord = y
            });
        }

        public async Task OnPrivateMessageRecv(int animalId, string msg)
        {
            await GetAnimalById(animalId).SendAsync(new PrivateMessage
            {
                Message = msg,
                AnimalID = animalId
            });
        }

        public async Task OnGroupMessageRecv(int animalId, string msg)
        {
            await GetAnimalById(animalId).SendAsync(new GroupMessage
            {
                Message = msg,
                AnimalID = animalId
            });
        }

        public async Task OnPublicMessageRecv(int animalId, string msg)
        {
            await GetAnimalById(animalId).SendAsync(new PublicMessage
            {
                Message = msg,
                AnimalID = animalId
            });
        }

        protected override async Task OnConnected()
        {
            Debug("Connected to client");
            // A client that reconnects while its lobby is still waiting is put back into it.
            if (IsWaitingForLobby())
            {
                Debug($"Waiting for lobby {mWaitingForLobbyId}, trying to rejoin");
                await TryJoinLobby(mWaitingForLobbyId);
            }
        }

        protected override async Task OnDisconnected()
        {
            Debug("Disconnected from client");
            await TryLeaveLobby();
        }

        private async Task TryLeaveLobby()
        {
            int lobbyId = LobbyId;
            if (lobbyId != LobbyManager.NO_LOBBY)
            {
                bool left = await LobbyManager.INSTANCE.RemoveSessionIfNotStarted(lobbyId, this);
                Debug(left ? $"Left {lobbyId}" : $"Could not leave {lobbyId}");
            }
        }

        private SendQueue NewSendQueue()
        {
            return new SendQueue(this);
        }
    }
}
