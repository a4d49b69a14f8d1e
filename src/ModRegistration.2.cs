/*
 * Marks sessions this plugin hosts as modded and as needing it, by registering a mod id and a
 * hidden marker asset with the game's runtime asset register. Register picks one of two modes.
 * When the Feature patches are all in, both are registered with no effect, and the two postfixes
 * add them to the game's required-mod and required-asset lists only when Required allows.
 * Otherwise both carry the full modded, multiplayer effect from the start. SessionUsesFleet tells
 * other code whether the current room runs the plugin.
 */
using HarmonyLib;
using Photon.Pun;
using PlatformAbstractionLayer;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Empty asset type whose only instance is registered under MarkerId.
    /// </summary>
    internal sealed class FleetMarker : ScriptableObject
    {
    }

    internal static class ModRegistration
    {
        public const string Feature = "Modded-session rules";

        private const SessionModificationEffect Effect = SessionModificationEffect.ModSession | SessionModificationEffect.Multiplayer;

        public static readonly GUIDUnion ModId = new GUIDUnion("f1ee7c0de5f1ee7c0de5f1ee7c0de5a1");

        /// <summary>
        /// Shares the first 30 hex digits of ModId and ends with 132 written as two lowercase hex
        /// digits, which gives the marker its own id.
        /// </summary>
        public static readonly GUIDUnion MarkerId = new GUIDUnion("f1ee7c0de5f1ee7c0de5f1ee7c0de5" + 132.ToString("x2"));

        /// <summary>
        /// Set by Register and read by the postfixes; since it comes from Patcher.IsReady, Register
        /// has to run after the patches are applied.
        /// </summary>
        private static bool _dynamic;

        public static void Register()
        {
            _dynamic = Patcher.IsReady(Feature);
            SessionModificationEffect effect = _dynamic ? SessionModificationEffect.None : Effect;
            string version = ModInfo.Name + " " + ModInfo.Version;
            RuntimeAssetsRegister register = RuntimeAssetsRegister.Instance;

            // Each registration is skipped when its id is already known, so repeated calls add
            // nothing twice.
            if (!register.GetRegisteredModIds().Contains(ModId))
            {
                register.RegisterExternalMod(ModId, effect, new RuntimeAssetInfo
                {
                    Name = version,
                    DisplayName = "Void Crew Fleet",
                });
            }

            if (!register.HasAsset(MarkerId))
            {
                FleetMarker marker = ScriptableObject.CreateInstance<FleetMarker>();
                marker.name = "VoidCrewFleet";
                // Kept out of the hierarchy and never saved with a scene, since it exists only to
                // be listed.
                marker.hideFlags = HideFlags.HideAndDontSave;
                register.RegisterAsset(MarkerId, marker, effect, new RuntimeAssetInfo
                {
                    Name = "Void Crew Fleet 0.4.0 (BepInEx plugin)",
                    DisplayName = "Void Crew Fleet",
                });
            }

            ModdingUtils.RegisterSessionMod();
            Log.Info(_dynamic
                ? "Rooms you host are marked [mod_session] and need Void Crew Fleet; you can still join rooms without it."
                : "Rooms you host are marked [mod_session] and need Void Crew Fleet. (The plugin could not hook the game's mod check, so it also only joins rooms that use it.)");
        }

        /// <summary>
        /// True outside a room and for the host. A joined client lists the plugin only when the
        /// host's session already names ModId among its external mods, so joining an unmodded room
        /// does not demand the plugin.
        /// </summary>
        private static bool Required()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                return true;
            }

            GameSession session = GameSessionManager.ActiveSession;
            return session != null && session.ExternalMods != null && session.ExternalMods.ContainsKey(ModId);
        }

        public static bool SessionUsesFleet
        {
            get
            {
                try
                {
                    if (!PhotonNetwork.InRoom)
                    {
                        return false;
                    }

                    if (!ModdingUtils.IsCurrentSessionModded())
                    {
                        return false;
                    }

                    GameSession session = GameSessionManager.ActiveSession;
                    // The host decides the session, so once the session is modded the plugin
                    // counts as in use without checking the mod list.
                    if (PhotonNetwork.IsMasterClient)
                    {
                        return true;
                    }

                    return session != null && session.ExternalMods != null && session.ExternalMods.ContainsKey(ModId);
                }
                catch
                {
                    // Any failure while reading room or session state reports the plugin as not in
                    // use.
                    return false;
                }
            }
        }

        [GamePatch(Feature, "ResourceAssets.RuntimeAssetsRegister", "GetRequiredExternalMods", PatchKind.Postfix)]
        private static void RequiredModsPostfix(System.Collections.Generic.Dictionary<GUIDUnion, SessionModificationEffect> __result)
        {
            try
            {
                // With _dynamic false the register already carries the full effect, so a postfix
                // that went in while its partner failed adds nothing.
                if (_dynamic && __result != null && Required())
                {
                    __result[ModId] = Effect;
                }
            }
            catch (System.Exception e)
            {
                Log.Failure("Listing Void Crew Fleet as a required mod", e);
            }
        }

        [GamePatch(Feature, "ResourceAssets.RuntimeAssetsRegister", "GetRequiredAssets", PatchKind.Postfix)]
        private static void RequiredAssetsPostfix(System.Collections.Generic.Dictionary<GUIDUnion, SessionModificationEffect> __result)
        {
            try
            {
                if (_dynamic && __result != null && Required())
                {
                    __result[MarkerId] = Effect;
                }
            }
            catch (System.Exception e)
            {
                Log.Failure("Listing Void Crew Fleet as a required asset", e);
            }
        }
    }
}
