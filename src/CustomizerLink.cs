/*
 * Links at run time, by reflection only, to the optional Customizer plugin's API type, so this
 * plugin builds and runs without it. Look finds the plugin through BepInEx's Chainloader, checks
 * its ApiVersion field, resolves each API method by exact name and parameter types, and drops any
 * with an unexpected return type. The results are cached in static MethodInfo fields, and _getDef
 * is set last, so Linked is true only after every required ship-2 member was found. The public
 * wrappers use the per-ship members when the full set exists, otherwise fall back to the ship-2
 * members, and give null, -1 or a message instead of throwing.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CG.Ship;
using HarmonyLib;
using ResourceAssets;

namespace VoidCrewFleet
{
    /// <summary>
    /// Optional link to Ship Customizer. It is never required, and changes nothing
    /// when it is absent or too old.
    /// Without its API a ship can run a copy of ship 1, and ship 2 alone can get its
    /// own CUSTOM loadout. With Customizer 0.9.0 it is per ship.
    /// </summary>
    internal static class CustomizerLink
    {
        public const string PluginGuid = "com.dalvevel.voidcrew.shipcustomizer";
        private const string ApiTypeName = "VoidCrewShipCustomizer.ShipCustomizerApi";
        private const int ApiVersion = 1;

        private static bool _looked;
        /// <summary>
        /// Set once the plugin is found by its GUID, even if its API then proves unusable, so
        /// Installed can be true while Linked is false.
        /// </summary>
        private static bool _installed;
        private static MethodInfo _getDef;
        private static MethodInfo _getStandIn;
        private static MethodInfo _setTerminalShip;

        // v1 Customizer (0.8.x), ship 2 only. Still used as the fallback.
        private static MethodInfo _checkShip2;
        private static MethodInfo _setShip2;
        private static MethodInfo _buildShip2;
        private static MethodInfo _getShip2Alloys;
        private static MethodInfo _getRuleOptions;

        // 0.9.0: any ship. Null when absent, which falls back to the above.
        private static MethodInfo _checkShip;
        private static MethodInfo _setShip;
        private static MethodInfo _buildShip;
        private static MethodInfo _getShipAlloys;
        private static MethodInfo _getDefaultLoadout;

        public static bool Installed
        {
            get { Look(); return _installed; }
        }

        public static bool Linked
        {
            get { Look(); return _getDef != null; }
        }

        private static void Look()
        {
            if (_looked) return;
            // _looked is set only after the game is ready, so an earlier call caches nothing and
            // the lookup runs again later; once set, the lookup never reruns, even when linking
            // failed.
            if (!FleetRuntime.GameReady) return;
            _looked = true;

            try
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out info) || info == null)
                {
                    Log.Verbose("Ship Customizer is not installed.");
                    return;
                }
                _installed = true;

                Type api = FindApi(info);
                FieldInfo version = api != null ? api.GetField("ApiVersion", BindingFlags.Public | BindingFlags.Static) : null;
                // A missing field or a value below 1 means the API can't be used; a field that
                // isn't an int makes the cast throw, and the catch below then leaves the link off.
                if (version == null || (int)version.GetValue(null) < ApiVersion)
                {
                    Log.Info("Ship Customizer is installed without its API for a second ship: ship 2 can be a copy of ship 1 (CUSTOM included), but can't have a CUSTOM loadout of its own until the Customizer is updated.");
                    return;
                }

                MethodInfo getDef = api.GetMethod("GetDef", new[] { typeof(GUIDUnion) });
                _getStandIn = api.GetMethod("GetStandIn", new[] { typeof(GUIDUnion) });
                _setTerminalShip = api.GetMethod("SetTerminalShip", new[] { typeof(int) });
                _checkShip2 = api.GetMethod("CheckShip2", new[] { typeof(GUIDUnion), typeof(int) });
                _setShip2 = api.GetMethod("SetShip2", new[] { typeof(GUIDUnion) });
                _buildShip2 = api.GetMethod("BuildShip2", new[] { typeof(GUIDUnion) });
                _getShip2Alloys = api.GetMethod("GetShip2Alloys", new[] { typeof(GUIDUnion) });
                _getRuleOptions = api.GetMethod("GetRuleOptions", Type.EmptyTypes);
                // A member that matches by name and parameters but has another return type is
                // dropped and treated as absent.
                if (_getRuleOptions != null && _getRuleOptions.ReturnType != typeof(string[])) _getRuleOptions = null;
                if (_getShip2Alloys != null && _getShip2Alloys.ReturnType != typeof(int)) _getShip2Alloys = null;

                // These six are required; _getRuleOptions and _getShip2Alloys are optional and
                // only make HasRules false or GetShipAlloys return -1.
                if (getDef == null || _getStandIn == null || _setTerminalShip == null
                    || _checkShip2 == null || _setShip2 == null || _buildShip2 == null)
                {
                    Log.Warn("Ship Customizer's API is missing members, so ship 2 can't use CUSTOM of its own.");
                    return;
                }

                _checkShip = api.GetMethod("CheckShip", new[] { typeof(int), typeof(GUIDUnion), typeof(int) });
                _setShip = api.GetMethod("SetShip", new[] { typeof(int), typeof(GUIDUnion) });
                _buildShip = api.GetMethod("BuildShip", new[] { typeof(int), typeof(GUIDUnion) });
                _getShipAlloys = api.GetMethod("GetShipAlloys", new[] { typeof(int), typeof(GUIDUnion) });
                _getDefaultLoadout = api.GetMethod("GetDefaultLoadout", new[] { typeof(GUIDUnion) });
                if (_checkShip != null && _checkShip.ReturnType != typeof(string)) _checkShip = null;
                if (_buildShip != null && _buildShip.ReturnType != typeof(ShipLoadout)) _buildShip = null;
                if (_getShipAlloys != null && _getShipAlloys.ReturnType != typeof(int)) _getShipAlloys = null;
                if (_getDefaultLoadout != null && _getDefaultLoadout.ReturnType != typeof(ShipLoadoutDataDef)) _getDefaultLoadout = null;
                // The per-ship trio is all or nothing: if any one is missing, all three are
                // cleared, so PerShip is false and the wrappers fall back to the ship-2 members.
                // GetShipAlloys and GetDefaultLoadout stay optional on their own.
                if (_checkShip == null || _setShip == null || _buildShip == null)
                {
                    _checkShip = null;
                    _setShip = null;
                    _buildShip = null;
                }

                // Assigned only here, after every check, which is what makes Linked true; any
                // earlier return leaves it null.
                _getDef = getDef;
                ListenForCancels(api);
                Log.Info(PerShip
                    ? "Ship Customizer found: every ship can use a CUSTOM loadout of its own."
                    : "Ship Customizer found: ship 2 can use its own CUSTOM loadout. Ships 3-6 need Ship Customizer 0.9.0 for CUSTOM of their own.");
            }
            catch (Exception e)
            {
                // An exception anywhere above turns the link off even if it was already set, and
                // since _looked stays true there is no retry.
                _getDef = null;
                Log.Failure("Linking to Ship Customizer", e);
            }
        }

        private static Type FindApi(PluginInfo info)
        {
            // Looks first in the plugin instance's own assembly, then scans every loaded assembly,
            // skipping any whose GetType throws; null if none holds the type.
            if (info.Instance != null)
            {
                Type t = info.Instance.GetType().Assembly.GetType(ApiTypeName);
                if (t != null) return t;
            }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = a.GetType(ApiTypeName, false); }
                catch { continue; }
                if (t != null) return t;
            }
            return null;
        }

        public static ShipLoadoutDataDef GetDef(GUIDUnion loadout)
        {
            // A null GUID is answered without calling the Customizer.
            if (loadout.IsNull) return null;
            return Call(() => _getDef, loadout) as ShipLoadoutDataDef;
        }

        public static bool IsCustom(GUIDUnion loadout)
        {
            // True only when linked and the Customizer returns a definition for this GUID; a
            // failed call reads as not custom.
            return GetDef(loadout) != null;
        }

        public static ShipLoadoutDataDef GetStandIn(GUIDUnion loadout)
        {
            return Call(() => _getStandIn, loadout) as ShipLoadoutDataDef;
        }

        public static bool PerShip
        {
            get { return Linked && _setShip != null; }
        }

        /// <summary>
        /// A ship CUSTOM can be set for, by the host. Ship 1 always (unchanged).
        /// Ship 2 with 0.8.x, ships 2-6 with 0.9.0.
        /// </summary>
        public static bool CanCustomize(int ship)
        {
            // Ship 1 passes even when not linked. Example: linked without the per-ship members,
            // ship 2 gives true and ship 3 false; with them, ship 3 gives true.
            return ship == 1 || (Linked && (ship == 2 || PerShip));
        }

        public static void SetTerminalShip(int ship)
        {
            Call(() => _setTerminalShip, ship);
        }

        public static string CheckShip(int ship, GUIDUnion loadout, int actor)
        {
            if (!Linked) return "Ship Customizer is not available.";
            // ShipLabel is given the ship number minus one, so ship 3 is passed as 2.
            if (!CanCustomize(ship)) return "CUSTOM on " + HubFleet.ShipLabel(ship - 1) + " needs Ship Customizer 0.9.0 or later on the host's PC.";
            try
            {
                // Invoked directly rather than through Call, so a thrown exception gives a message
                // string instead of null; a null from the Customizer itself is passed on as null.
                if (PerShip) return _checkShip.Invoke(null, new object[] { ship, loadout, actor }) as string;
                return _checkShip2.Invoke(null, new object[] { loadout, actor }) as string;
            }
            catch (Exception e)
            {
                Log.Failure("Calling Ship Customizer (CheckShip)", e);
                return "CUSTOM could not be checked (see the BepInEx log).";
            }
        }

        public static void SetShip(int ship, GUIDUnion loadout)
        {
            if (PerShip)
            {
                Call(() => _setShip, ship, loadout);
                return;
            }
            // Without the per-ship members only ship 2 is forwarded; a request for any other ship
            // is dropped with no message.
            if (ship != 2) return;
            Call(() => _setShip2, loadout);
        }

        public static ShipLoadout BuildShip(int ship, GUIDUnion loadout)
        {
            // Null when unlinked, on a failed call, or for any ship but 2 without the per-ship
            // members.
            if (PerShip) return Call(() => _buildShip, ship, loadout) as ShipLoadout;
            if (ship != 2) return null;
            return Call(() => _buildShip2, loadout) as ShipLoadout;
        }

        /// <summary>Ship Customizer's alloy cost for that loadout, or -1 if it can't say.</summary>
        public static int GetShipAlloys(int ship, GUIDUnion loadout)
        {
            // The per-ship path needs both PerShip and its own optional member; otherwise only
            // ship 2 is answered. Example: ship 4 without per-ship members gives null, so -1.
            object r = PerShip && _getShipAlloys != null
                ? Call(() => _getShipAlloys, ship, loadout)
                : (ship == 2 ? Call(() => _getShip2Alloys, loadout) : null);
            return r is int ? (int)r : -1;
        }

        /// <summary>The loadout that ship ships as unless the host has chosen another, or null.</summary>
        public static ShipLoadoutDataDef GetDefaultLoadout(GUIDUnion type)
        {
            if (!Linked || _getDefaultLoadout == null) return null;
            return Call(() => _getDefaultLoadout, type) as ShipLoadoutDataDef;
        }

        /// <summary>
        /// Tell us when the host presses Cancel on the CUSTOM screen. The per-ship
        /// event names the ship; the older ship 2 event maps onto ship 2.
        /// </summary>
        private static void ListenForCancels(Type api)
        {
            try
            {
                EventInfo perShip = api.GetEvent("ShipCustomCancelled", BindingFlags.Public | BindingFlags.Static);
                // The handler type must match exactly, and the return means only one of the two
                // events is ever subscribed.
                if (perShip != null && perShip.EventHandlerType == typeof(Action<int>))
                {
                    perShip.AddEventHandler(null, new Action<int>(HubFleet.ShipCustomCancelled));
                    return;
                }
                EventInfo ship2 = api.GetEvent("Ship2CustomCancelled", BindingFlags.Public | BindingFlags.Static);
                if (ship2 != null && ship2.EventHandlerType == typeof(Action))
                {
                    // The older event carries no ship number, so it is adapted to report ship 2.
                    ship2.AddEventHandler(null, new Action(delegate { HubFleet.ShipCustomCancelled(2); }));
                }
            }
            catch (Exception e)
            {
                Log.Failure("Listening to Ship Customizer's CUSTOM notices", e);
            }
        }

        /// <summary>Whether Ship Customizer offers installable rules.</summary>
        public static bool HasRules
        {
            get { return Linked && _getRuleOptions != null; }
        }

        /// <summary>Ship Customizer's installable rules, if it has any. Empty otherwise.</summary>
        public static string[] GetRuleOptions()
        {
            object r = Call(() => _getRuleOptions);
            // Never null: no link, no member, a failed call or a non-array result all give an
            // empty array.
            return r as string[] ?? new string[0];
        }

        /// <summary>
        /// The member comes as a function so the field is read after Linked has run Look; passing
        /// the field itself would read it before the first lookup and get null. Failures are logged
        /// and give null, which each caller maps to its own default.
        /// </summary>
        private static object Call(Func<MethodInfo> member, params object[] args)
        {
            if (!Linked) return null;
            MethodInfo m = member();
            if (m == null) return null;
            try { return m.Invoke(null, args); }
            catch (Exception e)
            {
                Log.Failure("Calling Ship Customizer (" + m.Name + ")", e);
                return null;
            }
        }
    }
}
