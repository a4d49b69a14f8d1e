// Plain stand-in for the game's loop state machine (CG.GameLoopStateMachine.*), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Game.Loading;
using CG.Game.Player;
using CG.GameLoopStateMachine.GameStates;
using ToolClasses;
using UnityEngine;

namespace CG.GameLoopStateMachine
{
    public abstract class GameState
    {
        public GameStateMachine Machine { get; internal set; }

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void UpdateState()
        {
        }
    }

    // Moves only when told to (ChangeState); Update runs the current state's UpdateState.
    public class GameStateMachine : Singleton<GameStateMachine>
    {
        readonly Dictionary<Type, GameState> states = new Dictionary<Type, GameState>();
        GameState current;

        public GameState CurrentState => current ??= GetState<GSNull>();

        public T GetState<T>() where T : GameState, new()
        {
            if (!states.TryGetValue(typeof(T), out GameState state))
            {
                state = new T { Machine = this };
                states[typeof(T)] = state;
            }
            return (T)state;
        }

        public void ChangeState<T>() where T : GameState, new() => ChangeState(GetState<T>());

        public void ChangeState(GameState next)
        {
            if (next == null)
            {
                throw new ArgumentNullException(nameof(next));
            }
            // A state made outside the machine becomes the one kept for its type.
            next.Machine = this;
            states[next.GetType()] = next;
            GameState previous = CurrentState;
            previous.OnExit();
            current = next;
            next.OnEnter();
        }

        void Update()
        {
            current?.UpdateState();
        }
    }
}

namespace CG.GameLoopStateMachine.GameStates
{
    public class GSNull : GameState
    {
    }

    // The game boots: its content is registered and its lasting services come up.
    public class GSLoading : GameState
    {
        public override void OnEnter()
        {
            GameContent.Load();
            GameLoading.Boot();
        }
    }

    // Back at the menu no session is active.
    public class GSMainMenu : GameState
    {
        public override void OnEnter()
        {
            GameSessionManager.ActiveSession = null;
            GameSessionManager.ActiveSector = null;
        }
    }

    // Loads the next session (GameSessionManager's). As a scene load does, the loading lasts at least one
    // whole frame after the one it began in; then the session's scene is up and play begins.
    public class GSLoadingGame : GameState
    {
        private GameSession session;
        private PreservedGameSession preserved;
        private int enteredFrame;

        public override void OnEnter()
        {
            GameSessionManager manager = GameSessionManager.Instance;
            session = manager != null ? manager.NextGameSession : null;
            preserved = manager != null ? manager.NextPreservedSession : null;
            enteredFrame = Time.frameCount;
        }

        public override void UpdateState()
        {
            if (Time.frameCount <= enteredFrame + 1)
            {
                return;
            }
            GameSession loading = session;
            session = null;
            if (loading == null)
            {
                Machine.ChangeState<GSMainMenu>();
                return;
            }
            GameLoading.LoadScene(loading);
            Machine.GetState<GSIngame>().TransitionTo(loading, preserved);
            // The host hands a mission's session to everyone.
            if (!loading.IsHub && Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                GameSessionManager.Instance?.DistributeSessionData();
            }
        }
    }

    public class GSTallyScreen : GameState
    {
    }

    public class GSQuitFromMenu : GameState
    {
    }

    public class GSPhotonDisconnected : GameState
    {
    }

    // Waits for the local character; gives up (back to the menu) after SpawnTimeout seconds.
    // requestedSpawn is set by whoever asks SpawnSystem for a character.
    public class GSSpawn : GameState
    {
        public const float SpawnTimeout = 60f;
        public bool requestedSpawn;
        private float timeout;

        public override void OnEnter()
        {
            timeout = 0f;
            requestedSpawn = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateState()
        {
            timeout += Time.deltaTime;
            if (timeout > SpawnTimeout)
            {
                Machine.ChangeState<GSQuitFromMenu>();
            }
        }
    }

    public class GSIngame : GameState
    {
        public ClientGameState EndedWith { get; private set; }

        // Makes the session the active one and enters play.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TransitionTo(GameSession gameSession, PreservedGameSession preservedGameSession)
        {
            GameSessionManager.SetActiveSession(gameSession, preservedGameSession);
            (Machine ?? Singleton<GameStateMachine>.Instance).ChangeState(this);
        }

        private bool spawnRequested;

        // The session's scene loads: its managers, on the master the player ship, the first sector.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            EndedWith = default;
            spawnRequested = false;
            InGameScene.Load(GameSessionManager.ActiveSession);
        }

        // Once the clone tubes are there, this client asks for its character.
        public override void UpdateState()
        {
            SpawnSystem spawn = SpawnSystem.Instance;
            if (!spawnRequested && spawn != null && spawn.HasCloneTubes && CG.Game.Player.LocalPlayer.Instance == null)
            {
                spawnRequested = true;
                spawn.RequestSpawn();
            }
        }

        // The end of a mission: the tally for a result, else back to the menu.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnGameEnded(ClientGameState state)
        {
            EndedWith = state;
            if (ClientGame.Current != null)
            {
                ClientGame.Current.GameState = state;
            }
            if (state == ClientGameState.MissionResult)
            {
                GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
                if (supplies != null)
                {
                    supplies.TallyAlloys = supplies.AlloyAmount + supplies.GetTotalPlayerAlloyBonus();
                    supplies.TallyBiomass = supplies.BiomassAmount + supplies.GetTotalPlayerBiomassBonus();
                }
                Machine?.ChangeState<GSTallyScreen>();
            }
            else
            {
                Machine?.ChangeState<GSQuitFromMenu>();
            }
        }

        internal void EndGame(ClientGameState state) => OnGameEnded(state);
    }
}
