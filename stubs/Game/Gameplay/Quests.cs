// Plain stand-in for the game's quests and hub managers (Gameplay.Quests, Gameplay.Hub,
// EndlessQuestGenerator, HubShipManager), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game.Loading;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using Gameplay.Quests;
using Photon.Pun;
using ResourceAssets;
using ToolClasses;
using UnityEngine;

// One section of a run: the solar system its sectors are in.
public class GameSessionSection
{
    public ScriptableObject SolarSystem;
}

// Builds the endless run's quest from a seed: its first section lies in one of the solar systems,
// and the run starts in the empty sector.
public static class EndlessQuestGenerator
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Quest CreateEndlessQuest(int randomSeed)
    {
        ScriptableObject[] systems = CG.Game.GameContent.SolarSystems;
        var quest = new EndlessQuest
        {
            Seed = randomSeed,
            StartSector = new GameSessionSector { Name = "Start", SectorAsset = ScriptableObjectContainer.Instance.GetAssetDefById(CG.Game.GameContent.EmptySector, false)?.Asset as CG.Space.Sector },
        };
        quest.Context.CurrentSection = new GameSessionSection { SolarSystem = systems[new System.Random(randomSeed).Next(systems.Length)] };
        return quest;
    }
}

// The hub's loadout terminal: the ship (loadout) the crew will fly, chosen on the host.
public class HubShipManager : PunSingleton<HubShipManager>
{
    public GUIDUnion SelectedShipGuid { get; private set; }

    public ShipLoadoutDataDef CurrentShipSelected { get; private set; }

    public event Action<ShipLoadoutDataDef> ShipSelected;

    // The host's terminal starts on the default loadout.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Instance = this;
        ShipLoadoutDataDef def = ShipLoadoutDataContainer.Instance.GetDefault();
        if (PhotonNetwork.IsMasterClient && CurrentShipSelected == null && def != null)
        {
            SelectShip(def.AssetGuid.AsIntArray());
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectShip(int[] guid)
    {
        SelectedShipGuid = guid != null && guid.Length == 4 ? new GUIDUnion(guid) : GUIDUnion.Empty();
        CurrentShipSelected = SelectedShipGuid.IsNull ? null : ShipLoadoutDataContainer.Instance.GetItem(SelectedShipGuid);
        ShipSelected?.Invoke(CurrentShipSelected);
    }
}

namespace Gameplay.Quests
{
    // Where a quest stands: the section of the run it is in.
    public class QuestContext
    {
        public GameSessionSection CurrentSection;
    }

    // A running mission's quest.
    public class Quest
    {
        public int Seed;
        public GameSessionSector StartSector;
        public QuestContext Context = new QuestContext();
        public float InterdictionChance;
        public int InterdictionsEntered { get; private set; }

        // Whether the next jump is interdicted, and whether that is forced.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public (bool, bool) NextJumpInterdictionCheck()
        {
            return (UnityEngine.Random.value < InterdictionChance, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkInterdictionEntered()
        {
            InterdictionsEntered++;
        }
    }

    // The endless run's quest.
    public class EndlessQuest : Quest
    {
    }

    // A quest as an asset: its forced mutators and the loadouts it allows.
    public class QuestAsset : ScriptableObject
    {
        public List<GUIDUnion> ForcedMutators = new List<GUIDUnion>();
        public List<ShipRestriction> ShipRestrictions = new List<ShipRestriction>();
    }

    // One set of loadouts a quest may be flown with.
    public class ShipRestriction
    {
        public List<ShipLoadoutDataDef> Loadouts = new List<ShipLoadoutDataDef>();
    }

    // The game's quest table: the endless quest and its picture.
    public class QuestTable
    {
        public QuestAssetDef EndlessQuest;
        public Texture2D EndlessMoodImage;
    }

    // The ready room's countdown: it runs while enough of the crew sit in the zone.
    public class QuestStartProcess : MonoBehaviour
    {
        public float CountdownSeconds = 5f;

        public float Remaining { get; private set; } = -1f;

        // The count it last heard (what the ready room shows).
        public int PlayersInZone { get; private set; }

        public event Action CountdownFinished;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateQuestProcess(ref int playersInZoneCount)
        {
            PlayersInZone = playersInZoneCount;
            if (playersInZoneCount <= 0)
            {
                Remaining = -1f;
                return;
            }
            if (Remaining < 0f)
            {
                Remaining = CountdownSeconds;
            }
            Remaining -= Time.deltaTime;
            if (Remaining <= 0f)
            {
                Remaining = -1f;
                CountdownFinished?.Invoke();
            }
        }
    }
}

namespace Gameplay.Hub
{
    // The hub's mission terminal: the quest chosen on the host and how the run starts.
    public class HubQuestManager : PunSingleton<HubQuestManager>
    {
        public enum SessionStartType
        {
            NewRun,
            SavedRun,
            LoadIntoMission,
        }

        public QuestAssetDef SelectedQuest { get; private set; }
        public SessionStartType QuestStartType { get; private set; }
        public int QuestSeed;
        public int ChallengeSeed;

        public event Action<QuestAssetDef, SessionStartType, int, int> QuestStarted;
        public event Action<QuestAssetDef> QuestSelected;

        private void Awake()
        {
            Instance = this;
        }

        // Asked of the host; everyone hears the choice.
        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectQuest(GUIDUnion questGuid)
        {
            if (photonView != null)
            {
                photonView.RPC(nameof(NotifyNewQuestSelected), RpcTarget.All, questGuid.AsIntArray());
            }
            else
            {
                NotifyNewQuestSelected(questGuid.AsIntArray());
            }
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyNewQuestSelected(int[] questGuid)
        {
            GUIDUnion guid = questGuid != null && questGuid.Length == 4 ? new GUIDUnion(questGuid) : GUIDUnion.Empty();
            SelectedQuest = guid.IsNull ? null : QuestAssetContainer.Instance.GetItem(guid);
            QuestStartType = SessionStartType.NewRun;
            QuestSelected?.Invoke(SelectedQuest);
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyPreservedQuestSelected()
        {
            QuestStartType = SessionStartType.SavedRun;
        }

        // The host loads the mission: a saved run continues the preserved session, else a new session
        // for the quest, flown with the terminal's loadout.
        public void StartQuest(QuestAssetDef quest, SessionStartType startType, int questSeed, int challengeSeed)
        {
            QuestStarted?.Invoke(quest, startType, questSeed, challengeSeed);
            GameSessionManager manager = GameSessionManager.Instance;
            if (!PhotonNetwork.IsMasterClient || manager == null)
            {
                return;
            }
            PreservedGameSession preserved = startType == SessionStartType.SavedRun ? GameSessionManager.PreservedSession : null;
            HubShipManager ships = HubShipManager.Instance;
            GameSession session = preserved != null ? preserved.Session
                : quest != null ? GameLoading.NewMission(quest, ships != null ? ships.CurrentShipSelected : null) : null;
            if (session == null)
            {
                return;
            }
            if (preserved == null)
            {
                session.QuestSeed = questSeed;
            }
            manager.SetNextGameSession(new GameSessionLoadPromise(session, preserved));
            Singleton<GameStateMachine>.Instance.ChangeState<GSLoadingGame>();
        }
    }

    // The hub's mutator menu: the mutators chosen on the host.
    public class HubMutatorManager : PunSingleton<HubMutatorManager>
    {
        public List<GUIDUnion> SelectedMutators { get; } = new List<GUIDUnion>();

        private void Awake()
        {
            Instance = this;
        }

        // A player's pick, asked of the host.
        public void AddMutator(GUIDUnion guid)
        {
            Ask(nameof(AddMutator), guid);
        }

        public void RemoveMutator(GUIDUnion guid)
        {
            Ask(nameof(RemoveMutator), guid);
        }

        private void Ask(string method, GUIDUnion guid)
        {
            if (photonView != null)
            {
                photonView.RPC(method, RpcTarget.MasterClient, guid.AsIntArray());
            }
            else if (method == nameof(AddMutator))
            {
                AddMutator(guid.AsIntArray());
            }
            else
            {
                RemoveMutator(guid.AsIntArray());
            }
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddMutator(int[] guid)
        {
            GUIDUnion mutator = new GUIDUnion(guid);
            if (!SelectedMutators.Contains(mutator))
            {
                SelectedMutators.Add(mutator);
            }
            Share();
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveMutator(int[] guid)
        {
            SelectedMutators.Remove(new GUIDUnion(guid));
            Share();
        }

        private void Share()
        {
            if (photonView != null && PhotonNetwork.IsMasterClient)
            {
                photonView.RPC(nameof(UpdateMutatorList), RpcTarget.Others, GUIDUnion.ToIntArray(SelectedMutators));
            }
        }

        // The host's list, four ints per mutator.
        [PunRPC]
        public void UpdateMutatorList(int[] guids)
        {
            SelectedMutators.Clear();
            for (int i = 0; guids != null && i + 3 < guids.Length; i += 4)
            {
                SelectedMutators.Add(new GUIDUnion(guids[i], guids[i + 1], guids[i + 2], guids[i + 3]));
            }
        }
    }
}
