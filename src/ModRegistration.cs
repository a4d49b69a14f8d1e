/*
 * Marks rooms that use the plugin as needing it by registering a mod id and a marker asset with
 * the game's runtime asset register. Register runs once at start. When the hook is ready, it
 * registers with no effect, and the two postfixes add VersionChange only for rooms that Required
 * accepts. Otherwise the registration itself carries VersionChange for every session. IsFleetRoom
 * and the room-created postfix share the remembered room name that the host-side checks rely on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewFleet
{
    // Registers this mod and a marker asset with the game, and adds both to the game's
    // required lists for the rooms that use this mod, so those rooms are marked as needing it.
    internal static class ModRegistration
    {
        /// <summary>
        /// Passed both to the readiness check in Register and to every GamePatch below.
        /// </summary>
        public const string Feature = "Modded-session rules";

        // The mod's id and its marker asset's id.
        public static readonly GUIDUnion ModId = new GUIDUnion("f1ee7c0de5f1ee7c0de5f1ee7c0de5a1");
        public static readonly GUIDUnion MarkerId =
            new GUIDUnion("f1ee7c0de5f1ee7c0de5f1ee7c0de5" + 134.ToString("x2"));

        /// <summary>
        /// A room property that marks a room as ours only when present with an int value.
        /// </summary>
        const string FleetChoicesKey = "VCF_On";
        const SessionModificationEffect Effect = SessionModificationEffect.VersionChange;

        static bool _dynamic;
        /// <summary>
        /// The name of the room last recognised as ours; set when IsFleetRoom finds it or when this
        /// client creates a room.
        /// </summary>
        static string _fleetRoom;

        public static void Register()
        {
            _dynamic = Patcher.IsReady(Feature);
            SessionModificationEffect registeredEffect = _dynamic
                ? SessionModificationEffect.None
                : SessionModificationEffect.VersionChange;

            string version = "VoidCrewFleet 0.4.7";
            var register = RuntimeAssetsRegister.Instance;
            // Both checks keep Register from adding the mod or the marker twice if it runs again.
            if (!register.GetRegisteredModIds().Contains(ModId))
            {
                register.RegisterExternalMod(
                    ModId,
                    registeredEffect,
                    new RuntimeAssetInfo { Name = version, DisplayName = "Void Crew Fleet" });
            }
            if (!register.HasAsset(MarkerId))
            {
                var marker = ScriptableObject.CreateInstance<FleetMarker>();
                marker.name = "VoidCrewFleet";
                // Hidden, never saved and not unloaded as an unused asset, so the marker lives on
                // as a registered runtime asset.
                marker.hideFlags = HideFlags.HideAndDontSave;
                register.RegisterAsset(
                    MarkerId,
                    marker,
                    registeredEffect,
                    new RuntimeAssetInfo { Name = "Void Crew Fleet 0.4.7 (BepInEx plugin)", DisplayName = "Void Crew Fleet" });
            }
            ModdingUtils.RegisterSessionMod();

            Log.Info(_dynamic
                ? "Rooms you host are marked [mod_session] and need Void Crew Fleet; you can still join rooms without it."
                : "Rooms you host are marked [mod_session] and need Void Crew Fleet. (The plugin could not hook the game's mod check, so it also only joins rooms that use it.)");
        }

        // Our rooms are spotted two ways: a session that lists this mod, and the room's own
        // label. Once found, the room's name is remembered.
        public static bool IsFleetRoom
        {
            get
            {
                try
                {
                    var room = Photon.Pun.PhotonNetwork.InRoom ? Photon.Pun.PhotonNetwork.CurrentRoom : null;
                    if (room == null) return false;
                    // The lookups run only while the current room differs from the remembered one;
                    // once a room matches, later reads just compare names. Any exception reads as
                    // not ours.
                    if (room.Name != _fleetRoom && (SessionListsFleet() || HasFleetChoices(room))) _fleetRoom = room.Name;
                    return room.Name == _fleetRoom;
                }
                catch { return false; }
            }
        }

        static bool SessionListsFleet()
        {
            GameSession session = GameSessionManager.ActiveSession;
            return session != null && session.ExternalMods != null && session.ExternalMods.ContainsKey(ModId);
        }

        static bool HasFleetChoices(Photon.Realtime.Room room)
        {
            // The property table is read through RoomInfo as a plain dictionary; missing
            // properties or a missing key give false.
            return ((Photon.Realtime.RoomInfo)room).CustomProperties != null
                && ((Dictionary<object, object>)((Photon.Realtime.RoomInfo)room).CustomProperties).TryGetValue(FleetChoicesKey, out object flag)
                && flag is int;
        }

        [GamePatch(Feature, "PhotonService", "OnCreatedRoom", PatchKind.Postfix)]
        static void CreatedRoomPostfix()
        {
            // The host's own new room is remembered at once, so it counts as ours before any
            // session lists the mod.
            try { if (Photon.Pun.PhotonNetwork.CurrentRoom != null) _fleetRoom = Photon.Pun.PhotonNetwork.CurrentRoom.Name; }
            catch (Exception e) { Log.Failure("Noting the room you created", e); }
        }

        // Whether the session this client is in requires the plugin: outside a room always, for
        // the host when it is a fleet room, and for anyone else when the session lists this mod.
        static bool Required()
        {
            // Outside a room the answer is true, so required lists built then include the mod.
            if (!Photon.Pun.PhotonNetwork.InRoom) return true;
            // Read before the host test, so the getter also records the room name for non-host
            // clients.
            bool ours = IsFleetRoom;
            if (!Photon.Pun.PhotonNetwork.IsMasterClient) return SessionListsFleet();
            return ours;
        }


        // Whether the current, modded session uses this mod.
        public static bool SessionUsesFleet
        {
            get
            {
                try
                {
                    if (!Photon.Pun.PhotonNetwork.InRoom) return false;
                    if (!ModdingUtils.IsCurrentSessionModded()) return false;
                    // Host and guest decide as in Required, but a session the game does not report
                    // as modded never counts.
                    return Photon.Pun.PhotonNetwork.IsMasterClient
                        ? IsFleetRoom
                        : SessionListsFleet();
                }
                catch { return false; }
            }
        }

        [GamePatch(Feature,
                   "ResourceAssets.RuntimeAssetsRegister",
                   "GetRequiredExternalMods",
                   PatchKind.Postfix)]
        static void RequiredModsPostfix(Dictionary<GUIDUnion, SessionModificationEffect> __result)
        {
            try
            {
                // Harmony passes the patched method's return value as __result. Indexing adds the
                // ModId entry or overwrites an existing one. When _dynamic is false nothing is
                // added, because the registration already carries VersionChange.
                if (_dynamic && __result != null && Required())
                {
                    __result[ModId] = Effect;
                }
            }
            catch (Exception e) { Log.Failure("Listing Void Crew Fleet as a required mod", e); }
        }

        // The marker asset is listed as required alongside the mod id.
        [GamePatch(Feature, "ResourceAssets.RuntimeAssetsRegister", "GetRequiredAssets", PatchKind.Postfix)]
        static void RequiredAssetsPostfix(Dictionary<GUIDUnion, SessionModificationEffect> __result)
        {
            try
            {
                // Same condition as for the mod id, so the marker is listed exactly when the mod
                // is.
                if (_dynamic && __result != null && Required())
                    __result[MarkerId] = Effect;
            }
            catch (Exception e) { Log.Failure("Listing Void Crew Fleet as a required asset", e); }
        }
    }

}
