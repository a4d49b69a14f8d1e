// Plain stand-in for the game's player profile, cloud sync and Photon helpers (CG.Profile, CG.Cloud, CG.Utils, Extensions), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Photon.Pun;

namespace CG.Utils
{
    public static class PhotonUtil
    {
        // The players of the current room, by actor number.
        public static List<Photon.Realtime.Player> GetPlayers() =>
            PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber).ToList();

        // Blocked players: the ones the host's part lists.
        public static readonly HashSet<string> BlockedUserIds = new HashSet<string>();

        public static Task<bool> IsPlayerBlocked(Photon.Realtime.Player player) =>
            Task.FromResult(player != null && player.UserId != null && BlockedUserIds.Contains(player.UserId));
    }
}

namespace Extensions
{
    public static class PhotonPlayerExtensions
    {
        // The nickname to show; empty names become "Player <actor>".
        public static void GetValidNickname(this Photon.Realtime.Player player, Action<string> callback)
        {
            if (player == null || callback == null)
            {
                return;
            }
            callback(string.IsNullOrWhiteSpace(player.NickName) ? "Player " + player.ActorNumber : player.NickName);
        }
    }
}

namespace CG.Profile
{
    // The rewards and XP a player gets from missions.
    public class PlayerRewardsCollection
    {
        public readonly List<GUIDUnion> Items = new List<GUIDUnion>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItem(GUIDUnion item) => Items.Add(item);
    }

    public class PlayerAchievements
    {
        public readonly HashSet<string> Completed = new HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAchievementComplete(string achievementId) => Completed.Add(achievementId);
    }

    public class PlayerProfileData
    {
        public readonly Dictionary<GUIDUnion, int> QuestProgress = new Dictionary<GUIDUnion, int>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddQuestProgress(GUIDUnion quest, int progress)
        {
            QuestProgress.TryGetValue(quest, out int old);
            QuestProgress[quest] = old + progress;
        }
    }

    // Daily and weekly quests; SetQuestComplete says whether it was newly completed.
    public class PlayerMetaquestData
    {
        public readonly HashSet<GUIDUnion> Completed = new HashSet<GUIDUnion>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetQuestComplete(GUIDUnion quest) => Completed.Add(quest);
    }

    public class PhotonPlayerDataSync
    {
        public readonly Dictionary<GUIDUnion, int> QuestProgress = new Dictionary<GUIDUnion, int>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddQuestProgress(GUIDUnion quest, int progress)
        {
            QuestProgress.TryGetValue(quest, out int old);
            QuestProgress[quest] = old + progress;
        }
    }

    public class CloudPlayerMetaquestSync
    {
        public readonly HashSet<GUIDUnion> Completed = new HashSet<GUIDUnion>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetQuestComplete(GUIDUnion quest) => Completed.Add(quest);
    }
}

namespace CG.Cloud
{
    public class CloudRewardsProfileSync
    {
        public readonly List<GUIDUnion> Items = new List<GUIDUnion>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItem(GUIDUnion item) => Items.Add(item);
    }

    public class CloudPlayerAchievementsSync
    {
        public readonly HashSet<string> Completed = new HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAchievementComplete(string achievementId) => Completed.Add(achievementId);
    }

    public class CloudPlayerProfileDataSync
    {
        public readonly Dictionary<GUIDUnion, int> QuestProgress = new Dictionary<GUIDUnion, int>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddQuestProgress(GUIDUnion quest, int progress)
        {
            QuestProgress.TryGetValue(quest, out int old);
            QuestProgress[quest] = old + progress;
        }
    }
}
