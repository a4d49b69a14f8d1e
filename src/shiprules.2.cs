/*
 * Keeps PvP ship rules as one compact JSON string in a room custom property, so every client
 * parses the same text. Current parses that string again only when it changes. Shown lets the host
 * see its own edit before the room echoes it back. Change edits a copy of Shown, normalizes it,
 * puts the JSON in the room and saves it to settings. PublishSaved puts those saved rules into a
 * room that has none, but only if they restrict anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VoidCrewFleet
{
    // ============= Ship rules =============
    // PvP can run under rules: which levels of hull plates are allowed, which item families are
    // blocked outright, and how many alloys each diver arrives with.
    // The host picks the rules; the room carries them, every client reads them from there.
    internal static class ShipRules
    {
        /// <summary>
        /// OptIn serializes only the four JsonProperty fields, under their one-letter keys.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        internal sealed class Rules
        {
            [JsonProperty("t")] public string Tiers = "123";
            [JsonProperty("c")] public List<string> BlockedCategories = new List<string>();
            [JsonProperty("b")] public List<string> Banned = new List<string>();
            [JsonProperty("a")] public int MaxAlloys = int.MaxValue;

            /// <summary>
            /// Tiers outside 1 to 3 always pass; tier 2 looks for the character '2', so Tiers "13"
            /// rejects it.
            /// </summary>
            public bool TierAllowed(int tier) => tier <= 0 || tier > 3 || Tiers.IndexOf((char)('0' + tier)) >= 0;

            public int HighestTier
            {
                // Falls back to 1 when no tier passes, which Normalized rules out by never leaving
                // Tiers empty.
                get { for (var t = 3; t >= 1; t--) if (TierAllowed(t)) return t; return 1; }
            }

            /// <summary>
            /// Matches the upper-case form Normalized stores; null or empty categories always pass.
            /// </summary>
            public bool CategoryAllowed(string category) => string.IsNullOrEmpty(category) || !BlockedCategories.Contains(category.Trim().ToUpperInvariant());
            /// <summary>
            /// Items are compared in lower case, matching Normalized; null or empty codes always
            /// pass.
            /// </summary>
            public bool ItemAllowed(string code) => string.IsNullOrEmpty(code) || !Banned.Contains(code.Trim().ToLowerInvariant());

            /// <summary>
            /// Compares against the field defaults, which works because Normalized sorts tiers, so
            /// "321" becomes "123" first.
            /// </summary>
            public bool Restricts => Tiers != "123" || BlockedCategories.Count > 0 || Banned.Count > 0 || MaxAlloys != int.MaxValue;

            /// <summary>
            /// New lists keep edits to the copy away from the cached _room and _pending objects.
            /// </summary>
            public Rules Copy() => new Rules { Tiers = Tiers, BlockedCategories = new List<string>(BlockedCategories), Banned = new List<string>(Banned), MaxAlloys = MaxAlloys };

            public Rules Normalized()
            {
                var t = "";
                // Keeps only the digits 1 to 3, once each and in ascending order: "31x3" becomes
                // "13". An empty result becomes "1".
                for (var c = '1'; c <= '3'; c++) if (Tiers != null && Tiers.IndexOf(c) >= 0) t += c;
                Tiers = t.Length > 0 ? t : "1";
                // Trims, upper-cases, drops empties and duplicates and sorts, so equal rule sets
                // serialize to equal JSON.
                BlockedCategories = (BlockedCategories ?? new List<string>()).Where(c => !string.IsNullOrEmpty(c)).Select(c => c.Trim().ToUpperInvariant()).Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).ToList();
                Banned = (Banned ?? new List<string>()).Where(c => !string.IsNullOrEmpty(c)).Select(c => c.Trim().ToLowerInvariant()).Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).ToList();
                // Every negative cap collapses to -1, which AlloysText shows as the game default;
                // int.MaxValue stays as no limit.
                if (MaxAlloys != int.MaxValue) MaxAlloys = Math.Max(-1, MaxAlloys);
                return this;
            }

            public string ToJson() => JsonConvert.SerializeObject(this);

            public static Rules FromJson(string json)
            {
                if (string.IsNullOrEmpty(json)) return new Rules();
                // Deserializing "null" gives null, which becomes defaults; any exception is logged
                // and also gives defaults.
                try { return (JsonConvert.DeserializeObject<Rules>(json) ?? new Rules()).Normalized(); }
                catch (Exception e) { Log.Warn("Ignoring unreadable ship rules (" + e.Message + ")."); return new Rules(); }
            }
        }

        private const string Key = "VCF_Rules";
        // Alloy amounts offered on the rules screen.
        public static readonly int[] AlloyChoices = { int.MaxValue, -1, 100, 250, 500, 1000 };

        /// <summary>
        /// The raw room string last parsed and its result; a change in the string triggers a new
        /// parse.
        /// </summary>
        private static string _roomJson;
        private static Rules _room = new Rules();
        private static Rules _pending;            // host: optimistic mirror between setting the property and seeing it
        private static string _pendingJson;
        private static float _pendingSince;

        private static string RoomJson()
        {
            object raw;
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(Key, out raw)
                ? raw as string : null;
        }

        public static Rules Current
        {
            get
            {
                var json = RoomJson();
                if (json != _roomJson) { _roomJson = json; _room = Rules.FromJson(json); }
                return _room;
            }
        }

        public static string CurrentJson => RoomJson() ?? "";

        public static Rules Shown
        {
            get
            {
                if (_pending != null)
                {
                    // The mirror is dropped once the room holds exactly the pending JSON or after
                    // five unscaled seconds, so an update that never arrives stops showing.
                    if (RoomJson() == _pendingJson || Time.unscaledTime - _pendingSince > 5f) _pending = null;
                    else return _pending;
                }
                return Current;
            }
        }

        public static bool CanEdit => PhotonNetwork.IsMasterClient && PvpTeams.HubChoosing && FleetApi.IsTeamMatch;

        public static void Change(Action<Rules> change)
        {
            if (!CanEdit || PhotonNetwork.CurrentRoom == null) return;
            // Starting from Shown lets quick successive edits build on each other before the room
            // echoes the first one.
            var rules = Shown.Copy();
            change(rules);
            rules.Normalized();
            var json = rules.ToJson();
            _pending = rules; _pendingJson = json; _pendingSince = Time.unscaledTime;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { Key, json } });
            // Saved so PublishSaved can restore these rules in a later room.
            Settings.PvpShipRules.Value = json;
            Log.Info("Ship rules: " + Describe(rules) + ".");
        }

        // The host's own client puts the rules saved last time in the room when nothing else did.
        public static void PublishSaved()
        {
            try
            {
                // Leaves any existing value in place, even one that cannot be parsed.
                if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null || RoomJson() != null) return;
                var saved = Rules.FromJson(Settings.PvpShipRules.Value);
                // Unrestricted rules are not published; a missing key already reads as default
                // rules.
                if (!saved.Restricts) return;
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { Key, saved.ToJson() } });
                Log.Info("Ship rules from last time: " + Describe(saved) + ".");
            }
            catch (Exception e) { Log.Failure("Restoring the last ship rules", e); }
        }

        public static string TierName(int tier)
        {
            switch (tier) { case 1: return "MK I"; case 2: return "MK II"; case 3: return "MK III"; default: return "-"; }
        }

        public static string AlloysText(int maxAlloys)
        {
            if (maxAlloys == int.MaxValue) return "NO LIMIT";
            if (maxAlloys < 0) return "GAME DEFAULT";
            return "UP TO " + maxAlloys;
        }

        public static string Describe(Rules rules)
        {
            if (rules == null || !rules.Restricts) return "none";
            var parts = new List<string>();
            if (rules.Tiers != "123")
                parts.Add(string.Join(" + ", rules.Tiers.Select(c => TierName(c - '0')).ToArray()) + (rules.Tiers.Length == 1 ? " only" : ""));
            if (rules.BlockedCategories.Count > 0)
                parts.Add(rules.BlockedCategories.Count <= 2 ? string.Join(", ", rules.BlockedCategories.ToArray()) + " blocked" : rules.BlockedCategories.Count + " categories blocked");
            if (rules.Banned.Count > 0) parts.Add(rules.Banned.Count + (rules.Banned.Count == 1 ? " item banned" : " items banned"));
            if (rules.MaxAlloys != int.MaxValue) parts.Add("starting alloys: " + AlloysText(rules.MaxAlloys).ToLowerInvariant());
            return string.Join(", ", parts.ToArray());
        }
    }
}
