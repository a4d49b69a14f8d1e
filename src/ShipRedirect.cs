/*
 * Lets the game's single "player ship" give a different answer for each ship when several player
 * ships fly at once. A stack of overrides decides what the ClientGame.PlayerShip getter returns
 * while a given ship's code runs. Prefixes push onto it and finalizers pop it; when the stack is
 * empty, the getter's postfix falls back to the active view ship and then to the game's own value.
 * Transpilers rewrite reads of that getter in many game methods into calls that pick the ship
 * owning the reading object, the nearest ship, or the scanner's own field. Sector twists, black
 * holes, spawners, scenario actions and builds are wrapped so they run once per ship, on the
 * nearest ship, or in turn across the fleet, and every push is matched by exactly one pop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CG;
using CG.Game;
using CG.Game.SpaceObjects.Controllers;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Scanning;
using CG.Space;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Points every use of "the player ship" at the crewmate's own ship.
    ///
    /// The getter of ClientGame.PlayerShip answers with the ship whose code
    /// is running, when a patch has said so, and otherwise with the active
    /// view ship. Where neither is known, the original getter answers.
    ///
    /// Transpilers swap the game's reads of that getter for a choice made
    /// from the reading object itself: the ship that owns it, or, for some
    /// readers, the ship nearest to it.
    /// </summary>
    internal static class ShipRedirect
    {
        /// <summary>
        /// Passed as the first argument of every GamePatch attribute in this class and to
        /// Patcher.NothingReplaced when a transpiler finds nothing to rewrite.
        /// </summary>
        public const string Feature = "Several player ships";

        /// <summary>
        /// The ship that should answer "which player ship", when it can be
        /// said: the ship whose code is on the stack. The postfix on the
        /// getter reads this.
        /// </summary>
        private static PlayerControlledShip _override;
        /// <summary>
        /// True while EveryShipPrefix is invoking the original once per ship. The re-entrant call
        /// of the same patched method sees it set and lets the original body run instead of fanning
        /// out again.
        /// </summary>
        private static bool _everyShip;

        /// <summary>
        /// The ships whose code is currently running, innermost last. Not a
        /// single slot: one ship's code can reach into another's, and the
        /// outer override has to come back when the inner one ends.
        /// </summary>
        private static readonly List<PlayerControlledShip> Overrides = new List<PlayerControlledShip>();

        public static void BeginOverride(PlayerControlledShip ship)
        {
            // A null ship repeats the current top, which may itself be null. Callers can therefore
            // always push and later pop once without checking what they chose, and the getter
            // keeps answering as it did before the push.
            if (ship == null)
            {
                ship = _override;
            }

            // The list and _override move together: _override always mirrors the last list entry,
            // or is null when the list is empty.
            Overrides.Add(ship);
            _override = ship;
        }

        public static void EndOverride()
        {
            // Popping an empty list would throw. Instead a warning is logged once and the call
            // does nothing; _override is already null in that state.
            if (Overrides.Count == 0)
            {
                Log.WarnOnce("override underflow",
                    "A patch ended a \"player ship\" it never set; ignored (a Fleet patch is out of step).");
                return;
            }

            Overrides.RemoveAt(Overrides.Count - 1);
            // The outer ship comes back into force. For example, Begin(A), Begin(B), End() leaves
            // A as the answer, and a second End() leaves null, so the view ship answers again.
            _override = Overrides.Count > 0 ? Overrides[Overrides.Count - 1] : null;
        }

        [GamePatch(Feature, "CG.Game.ClientGame", "get_PlayerShip", PatchKind.Postfix)]
        private static void PlayerShipPostfix(ref PlayerControlledShip __result)
        {
            try
            {
                // Priority: a running override comes first, then the active view ship; otherwise
                // the getter's original value is left as it is. GameAnswer and
                // ModuleDisablerOffPrefix read the getter too, so they also get this choice rather
                // than the raw game value.
                if (_override != null)
                {
                    __result = _override;
                    return;
                }

                // Without an override, code that is not running under any ship's push reads the
                // ship currently in view.
                PlayerControlledShip view = FleetShips.ActiveViewShip;
                if (view != null)
                {
                    __result = view;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and __result keeps the value the original getter
                // produced, so the game still gets a ship.
                Log.Failure("Choosing the player ship", ex);
            }
        }

        // ------------------------------------------------------------------
        // "The player ship", answered from what is running
        // ------------------------------------------------------------------

        /// <summary>
        /// The ship a stationary patch should treat as its own. Context is
        /// whatever the patched object itself is: a module, a socket, a
        /// lever, a mediator. "Whose" is "which ship owns it".
        /// </summary>
        public static PlayerControlledShip Redirect(ClientGame game, object context)
        {
            // The owner is looked up only with the fleet active and an object to inspect.
            // Otherwise, and whenever no owner is found, the answer falls through to the getter.
            if (context != null && FleetShips.Active)
            {
                // A component is its own context; an iterator's state machine
                // answers through the component that started it.
                Component component = context as Component ?? OuterComponent(context);
                // OwnerOf receives only a Component. A state machine with no <>4__this field, or a
                // reading object that is not a Component, gives null here, and the getter's answer
                // is used.
                PlayerControlledShip own = component != null ? FleetShips.OwnerOf(component) : null;
                if (own != null)
                {
                    return own;
                }
            }

            // This call goes through the patched getter, so a running override or the view ship
            // still wins over the game's own value.
            return GameAnswer(game);
        }

        /// <summary>
        /// What the game itself would have answered.
        /// </summary>
        private static PlayerControlledShip GameAnswer(ClientGame game)
        {
            // The cast to object makes this a plain reference test, bypassing any == overload on
            // ClientGame. A null game gives a null ship instead of throwing.
            return (object)game != null ? game.PlayerShip : null;
        }

        /// <summary>
        /// Like Redirect, but in co-op, when the object belongs to no ship
        /// and no override is running, the ship nearest the object answers.
        /// </summary>
        public static PlayerControlledShip RedirectNearest(ClientGame game, object context)
        {
            if (context != null && FleetShips.Active)
            {
                Component component = context as Component ?? OuterComponent(context);
                if (component != null)
                {
                    PlayerControlledShip own = FleetShips.OwnerOf(component);
                    if (own != null)
                    {
                        return own;
                    }

                    // The nearest-ship fallback applies only in co-op and only when no override is
                    // running. A ship whose code is on the stack therefore still answers for
                    // objects that have no owner.
                    if (_override == null && FleetSession.Mode == FleetMode.Coop)
                    {
                        PlayerControlledShip near;
                        try
                        {
                            // Errors from reading the transform position or from NearestShip are
                            // swallowed. The getter then answers, exactly as in Redirect.
                            near = NearestShip(component.transform.position);
                        }
                        catch
                        {
                            near = null;
                        }

                        if (near != null)
                        {
                            return near;
                        }
                    }
                }
            }

            return GameAnswer(game);
        }

        /// <summary>
        /// Which ship an object answers for: its own, when the mod knows
        /// which that is, and the game's answer when it does not.
        /// </summary>
        public static PlayerControlledShip OwnShip(object context)
        {
            // ClientGame.Current supplies the game, so this fits rewritten reads where only the
            // reading object is loaded as an argument.
            return Redirect(ClientGame.Current, context);
        }

        /// <summary>
        /// The scanner's own ship while the fleet is active; otherwise the
        /// game's answer.
        /// </summary>
        public static PlayerControlledShip ScannerShip(ClientGame game, PlayerControlledShip own)
        {
            // The rewritten scanner passes its _playerShip field as own. While that field is null,
            // or the fleet is inactive, the getter's answer is used instead.
            if (FleetShips.Active && own != null)
            {
                return own;
            }

            return GameAnswer(game);
        }

        /// <summary>
        /// The ship nearest a point in space, skipping ships that have
        /// started dying or have no platform.
        /// </summary>
        public static PlayerControlledShip NearestShip(Vector3 point)
        {
            PlayerControlledShip nearest = null;
            // Starting from the largest float, the first eligible ship always wins the first
            // comparison. With no eligible ship, including an empty list, the result stays null.
            float best = float.MaxValue;

            // Reads FleetShips.All directly rather than a copy; nothing in this loop changes the
            // list.
            List<PlayerControlledShip> ships = FleetShips.All;
            for (int i = 0; i < ships.Count; i++)
            {
                PlayerControlledShip ship = ships[i];
                // Dying ships and ships without a platform are never picked, even when they are
                // the only ships present.
                if (ship == null || ship.StartedDeath || ship.Platform == null)
                {
                    continue;
                }

                // Squared distance ranks ships the same as distance without taking a square root.
                // Ships at 3 and 4 units give 9 and 16, so the first one wins.
                float distance = (ship.Platform.Position - point).sqrMagnitude;
                // Strict less-than keeps the earlier ship in FleetShips.All on an exact tie.
                if (distance < best)
                {
                    best = distance;
                    nearest = ship;
                }
            }

            return nearest;
        }

        /// <summary>
        /// The Component an iterator method is the enumerator of: the
        /// compiler keeps the enclosing instance in a field of the state
        /// machine.
        /// </summary>
        internal static Component OuterComponent(object context)
        {
            Type type = context.GetType();

            FieldInfo field;
            // Lookups are cached per runtime type, null results included, so a type without the
            // field is searched only once.
            if (!OuterThisFields.TryGetValue(type, out field))
            {
                // <>4__this is the field in which a C# iterator's state machine keeps the instance
                // whose method started it.
                field = AccessTools.Field(type, "<>4__this");
                OuterThisFields[type] = field;
            }

            if (field == null)
            {
                return null;
            }

            // A failed GetValue and a value that is not a Component both give null, which callers
            // treat as "no owner".
            try
            {
                return field.GetValue(context) as Component;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A delegate to an internal method that may not exist in this build;
        /// null when it does not.
        /// </summary>
        internal static T Bind<T>(MethodInfo method) where T : class
        {
            if (method == null)
            {
                return null;
            }

            try
            {
                // The false argument makes CreateDelegate return null instead of throwing when the
                // method does not fit the delegate. The catch covers the other exceptions it can
                // raise, so callers only ever test for null.
                return Delegate.CreateDelegate(typeof(T), method, false) as T;
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        // The stationary patches
        //
        // Every read of ClientGame.PlayerShip is a call to its one getter, so
        // a transpiler swaps the call for the per-reader choice. Patches
        // marked optional are skipped where this version of the game lacks
        // the method.
        // ------------------------------------------------------------------

        private static readonly MethodInfo PlayerShipGetter =
            GameMember.Property(typeof(ClientGame), "PlayerShip")?.GetGetMethod(true);

        /// <summary>
        /// GetGetMethod(true) also finds non-public getters. As with the ClientGame getter above, a
        /// missing property leaves this field null; ReplaceCalls then matches nothing and reports
        /// the method.
        /// </summary>
        private static readonly MethodInfo SignatureShipGetter =
            GameMember.Property(typeof(SignatureComponent), "PlayerShip")?.GetGetMethod(true);

        // The scanner's own ship, read in place of the getter by the
        // scanner's transpiler.
        private static readonly FieldInfo ScannerShipField =
            GameMember.Field(typeof(ScanComponent), "_playerShip");

        /// <summary>
        /// Taking .Method from a delegate binds each replacement by its signature rather than by a
        /// name string, so a mismatch fails to build instead of failing at patch time.
        /// </summary>
        private static readonly MethodInfo RedirectMethod =
            ((Func<ClientGame, object, PlayerControlledShip>) Redirect).Method;

        private static readonly MethodInfo RedirectNearestMethod =
            ((Func<ClientGame, object, PlayerControlledShip>) RedirectNearest).Method;

        private static readonly MethodInfo OwnShipMethod =
            ((Func<object, PlayerControlledShip>) OwnShip).Method;

        private static readonly MethodInfo ScannerShipMethod =
            ((Func<ClientGame, PlayerControlledShip, PlayerControlledShip>) ScannerShip).Method;

        /// <summary>
        /// Keyed by state-machine type. It is filled lazily by OuterComponent and never cleared.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> OuterThisFields = new Dictionary<Type, FieldInfo>();

        /// <summary>
        /// For the entries marked Coroutine, the rewritten body belongs to the iterator. Ldarg_0
        /// therefore loads the state machine, and Redirect reaches the component that started it
        /// through OuterComponent.
        /// </summary>
        [GamePatch(Feature, "CG.Client.Ship.Airlock", "Awake",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.AirlockButtonPanel", "Initialize",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.Modules.Mediators.HelmMediator", "OnChairFreed",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.Modules.Mediators.TacticalScannerMediator", "Awake",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Objects.AbstractEnvironmentalObject", "get_Ship",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Objects.CarryableObject", "get_Ship",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Objects.CarryableObject", "UpdateSector",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Hull.AbstractDoor", "Awake",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Hull.BuildSocket", "SetModule",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Hull.CarryablesSocket", "get_Ship",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.AutoMechanicModule", "Awake",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.LifeSupportModule", "Start",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.Shield.ShieldModule", "ToggleShield",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBooster", "Awake",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBooster", "Start",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "GetReferences",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Object.InteractiveCarryableModuleUpgrader", "Start",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.PlayerShipCollider", "get_MyObject",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.PlayerShipCollider", "Start",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "Awake",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "CanBeTargetLocked",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "IsTargetLockValidMissileTarget",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.CompositeWeapons.CompositeWeaponModule", "get_Ship",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.Ship.ShipAutoTilt", "Awake",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "RuntimeAssets.PlayerShipVisualsLoader", "OnPlayerShipSet",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "RuntimeAssets.PlayerShipVisualsLoader", "TryLoadVisuals",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "PlayerShipDeathSequence", "DeathRoutine",
            PatchKind.Transpiler, Coroutine = true)]
        [GamePatch(Feature, "PlayerShipDeathSequence", "DisableShipShields",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "AbstractOrbitObjectEffect", "GetObjectOwner",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "AreasOfEffectPlayershipMaterialApplier", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "AudioAlarmTrigger", "OnDangerProximity",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CameraShakeEffectTrigger", "TriggerCameraShake",
            PatchKind.Transpiler, Arguments = new[] { "System.Single" }, Optional = true)]
        [GamePatch(Feature, "CentralComputerPoweredEvents", "OnDestroy",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CentralComputerPoweredEvents", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Client.Audio.ShipAmbienceController", "OnDestroy",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Client.Ship.Views.AbstractModuleDiodes", "get_playerShip",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Client.Ship.Views.DefenceTerminalDiodes", "UpdateDiodes",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Client.Ship.Views.WindowBlindsEffect", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Hull.CarryablesSocket", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "EnterStateOff",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "EnterStateOn",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Modules.Helm", "HandleAnalytics",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Modules.JammerModule", "LaunchFromOwner",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterController", "OnThrusterBoostActivatePressed",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterController", "UpdateBoosters",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterControllerPun", "Awake",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterStationModule", "get_IsInUse",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "UpdateSignatureAmount",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Scanning.EnemyScanComponent", "OnOrbitObjectArrivedAtDestination",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Shield.Effects.ShieldEmitterAnimatorEffect", "OnShieldDirectionChanged",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Status.ShipStatusNotificationController", "InitializeShipStatusEvents",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "OnOrbitObjectScanChanged",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "OnSpaceObjectDestroyed",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "OnWarp",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Space.Bombs.TimedBombEffects", "Update",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "Client.Player.Interactions.ModuleStatsContextModifierData", "GetTarget",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CoopBuddyStatsSync", "ChairFreed",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CoopBuddyStatsSync", "ChairTaken",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "Gameplay.AstralMap.AstralMapPUN", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "Gameplay.Defects.PlayerShipDefectDamageController", "GetHullHealthFraction",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "Gameplay.Helm.ShipExternalCamera", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "ModuleUpgraderEffects", "StartBeingCarried",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "MovementSpeedParticleScaler", "Update",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "PlayerShipMovementAudio", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "PlayerShipMovementEffects", "GetModules",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "PlayerShipMovementEffects", "Update",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "SilentMode", "Awake",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "Awake",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "OnSpaceObjectDestroyed",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "OnSpaceObjectSectorChanged",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "OnSpaceObjectSpawned",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "Update",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "UpdateDangerFactor",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "UI.AstralMap.AstralMapController", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "Init",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnDisable",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "SubscribeToEvents",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "UI.PilotHUD.LaunchersDisplayer", "Start",
            PatchKind.Transpiler, Coroutine = true, Optional = true)]
        [GamePatch(Feature, "UI.PilotHUD.PilotHUD", "Awake",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "UI.PilotHUD.ShieldAbsorptionDisplay", "OnEnable",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "UI.PilotHUD.ShieldDisplayer", "Start",
            PatchKind.Transpiler, Coroutine = true, Optional = true)]
        [GamePatch(Feature, "UI.Ping.PingableItem", "get_DisplayText",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VFX.OrbitObjectDeathEffect", "OnTriggerDestroyEffects",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VFX.OrbitObjectSpawnSimpleDebrisOnDeath", "OnTriggerDestroyEffects",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VFX.PlayerShipHitEffectObserver", "SubscribeToPlayerShipLoop",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VFX.ThrusterEffectPlayerInput", "InitializeBoosterEffect",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VoidDriveEnginePart", "Awake",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VoidDriveEnginePart", "OnImpulseDriveEngineStateChanged",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VoidDriveEnginePart", "Update",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VoidJumpChargeMeter", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VoidJumpFlow", "SetUp",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "VolumetricEffectApplier", "GetVolumetricNoiseDirection",
            PatchKind.Transpiler, Optional = true)]
        private static IEnumerable<CodeInstruction> RedirectTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // A read of game.PlayerShip in an instance method becomes Redirect(game, this). In a
            // static method it becomes Redirect(game, null), which simply calls the getter.
            return ReplacePlayerShip(instructions, original, RedirectMethod);
        }

        /// <summary>
        /// The methods whose ship, when their object belongs to none, is the
        /// one nearest to it.
        /// </summary>
        [GamePatch(Feature, "CarryableSummonConsumptionEffect", "SummonUnits",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.AimForShipSpaceCraftController", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.ScanningEnemyController", "get_playerShip",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.Scout.ScoutController", "get_PlayerShip",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.SwarmController", "DroneShouldBreakAttack",
            PatchKind.Transpiler, Optional = true)]
        private static IEnumerable<CodeInstruction> NearestTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Same rewrite as RedirectTranspiler but with RedirectNearest. In co-op with no
            // override running, a reader that no ship owns gets the ship closest to its own
            // transform.
            return ReplacePlayerShip(instructions, original, RedirectNearestMethod);
        }

        /// <summary>
        /// The scanner's methods answer from the scanner's own ship field.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Scanning.ScanComponent", "GetScanFlags",
            PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Scanning.ScanComponent", "ScanObjectInternal",
            PatchKind.Transpiler)]
        private static IEnumerable<CodeInstruction> ScannerTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            if (ScannerShipField == null)
            {
                // Without the field, the scanner answers for the ship that
                // owns it.
                return ReplacePlayerShip(instructions, original, RedirectMethod);
            }

            // The getter call consumed the ClientGame already on the stack. ScannerShip takes that
            // same value plus this._playerShip, loaded by Ldarg_0 and Ldfld, so the stack stays
            // balanced.
            return ReplaceCalls(instructions, original, PlayerShipGetter, ScannerShipMethod,
                "the player ship", new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, ScannerShipField),
                });
        }

        /// <summary>
        /// The ship a reading asks for is the one its own object is on.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Scanning.SignatureComponent", "Start",
            PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "CG.Ship.Scanning.SignatureComponent", "Update",
            PatchKind.Transpiler, Optional = true)]
        private static IEnumerable<CodeInstruction> SignatureTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Reads of SignatureComponent.PlayerShip become OwnShip(this), which finds the game
            // itself through ClientGame.Current. When that getter does not exist, nothing is
            // replaced and the method is reported.
            return ReplaceCalls(instructions, original, SignatureShipGetter, OwnShipMethod,
                "its ship", new[] { new CodeInstruction(OpCodes.Ldarg_0) });
        }

        private static IEnumerable<CodeInstruction> ReplacePlayerShip(
            IEnumerable<CodeInstruction> instructions, MethodBase original, MethodInfo replacement)
        {
            // A static reader has no object to read from, so it passes no
            // context.
            return ReplaceCalls(instructions, original, PlayerShipGetter, replacement,
                "the player ship", new[]
                {
                    new CodeInstruction(original.IsStatic ? OpCodes.Ldnull : OpCodes.Ldarg_0),
                });
        }

        /// <summary>
        /// Swaps every call of <paramref name="getter"/> for a call of
        /// <paramref name="replacement"/> over the instruction - plus the
        /// arguments it needs, laid in where the call was, carrying its
        /// branch targets.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceCalls(
            IEnumerable<CodeInstruction> instructions, MethodBase original,
            MethodInfo getter, MethodInfo replacement, string what, params CodeInstruction[] loads)
        {
            // Counts rewritten calls only so that a method where the expected read never appears
            // can be reported.
            int replaced = 0;

            // The method is an iterator, so this loop and the report below run only while Harmony
            // enumerates the result.
            foreach (CodeInstruction instruction in instructions)
            {
                // Both call and callvirt are matched, since a property getter can be reached
                // either way. Comparing the operand with the cached MethodInfo picks out exactly
                // this getter.
                if (getter != null
                    && (instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                    && instruction.operand is MethodInfo called && called == getter)
                {
                    // i runs one past the loads. Indices 0 to n-1 copy the argument loads, and
                    // index n emits the replacement call, so with one load each getter call
                    // becomes two instructions.
                    for (int i = 0; i <= loads.Length; i++)
                    {
                        // Fresh copies, so no instruction is emitted twice
                        // when several calls are replaced.
                        CodeInstruction step = i < loads.Length
                            ? new CodeInstruction(loads[i].opcode, loads[i].operand)
                            : new CodeInstruction(OpCodes.Call, replacement);
                        // Labels and exception-block markers move to the first emitted step.
                        // Branches that jumped to the old call now land on its argument loads, and
                        // try/catch bounds stay in place, because the old call instruction itself
                        // is dropped.
                        if (i == 0)
                        {
                            step.labels.AddRange(instruction.labels);
                            step.blocks.AddRange(instruction.blocks);
                        }

                        yield return step;
                    }

                    replaced++;
                }
                else
                {
                    yield return instruction;
                }
            }

            // A zero count is only reported, not thrown. The method then keeps all its original
            // instructions.
            if (replaced == 0)
            {
                Patcher.NothingReplaced(Feature, original, "reads " + what);
            }
        }

        // ------------------------------------------------------------------
        // The quest twists
        // ------------------------------------------------------------------

        /// <summary>
        /// Runs the twist's method once for every ship, each time with that
        /// ship as the player ship, rather than for the one ship alone.
        /// </summary>
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ApplyPlayerShipModifier", "RunModifierToPlayerShip",
            PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ApplyPlayerShipModifier", "RemovePlayerShipModifier",
            PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ScorchingPulse", "RunModifierToPlayerShip",
            PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ScorchingPulse", "RemovePlayerShipModifier",
            PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ModuleDisabler", "DeactivateAllModulesOfType",
            PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.Interference", "ToggleRandomSystem",
            PatchKind.Prefix, Optional = true)]
        private static bool EveryShipPrefix(object __instance, MethodBase __originalMethod, object[] __args)
        {
            // The original runs unchanged when the fleet is inactive or when this call is the
            // per-ship re-entry from the loop below.
            if (_everyShip || !FleetShips.Active)
            {
                return true;
            }

            // Walk a copy, in case the list of ships changes meanwhile.
            List<PlayerControlledShip> ships = new List<PlayerControlledShip>(FleetShips.All);

            // Set before the loop, because __originalMethod.Invoke runs the patched method and so
            // comes back through this prefix.
            _everyShip = true;
            try
            {
                foreach (PlayerControlledShip ship in ships)
                {
                    if (ship == null)
                    {
                        continue;
                    }

                    // Each run reads this ship as the player ship.
                    BeginOverride(ship);
                    try
                    {
                        // The same __args array is passed on every run, so a run that writes to it
                        // is seen by the next one. A ship whose run throws is logged, and the
                        // remaining ships still run.
                        __originalMethod.Invoke(__instance, __args);
                    }
                    catch (Exception ex)
                    {
                        Log.Failure(
                            "Running " + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name
                            + " for " + FleetShips.Describe(ship), ex);
                    }
                    finally
                    {
                        // Popped in finally, so the override stack stays balanced even when a run
                        // throws.
                        EndOverride();
                    }
                }
            }
            finally
            {
                // Cleared in finally, so a throw cannot leave later calls stuck running the
                // original body for one ship only.
                _everyShip = false;
            }

            // false skips the original call, since it has already run once for every ship.
            return false;
        }

        /// <summary>
        /// Gives every ship a random defect, from the owner of the twist's
        /// network view only, instead of the one player ship.
        /// </summary>
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.Interference", "ActivateRandomDefect",
            PatchKind.Prefix, Optional = true)]
        private static bool InterferenceDefectPrefix(Component __instance)
        {
            if (!FleetShips.Active)
            {
                return true;
            }

            try
            {
                Photon.Pun.PhotonView view = __instance.GetComponent<Photon.Pun.PhotonView>();
                // Clients that do not own the view skip the original as well, so only the owner
                // rolls defects, one per ship.
                if (view == null || !view.IsMine)
                {
                    return false;
                }

                // Iterates a copy of the ship list, as EveryShipPrefix does.
                foreach (PlayerControlledShip ship in new List<PlayerControlledShip>(FleetShips.All))
                {
                    Gameplay.Defects.PlayerShipDefectDamageController defects = ship != null
                        ? ship.GetComponent<Gameplay.Defects.PlayerShipDefectDamageController>()
                        : null;
                    if (defects != null)
                    {
                        defects.ActivateRandomDefect();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Giving every ship an interference defect", ex);
            }

            // Returned even after an error, so the original single-ship defect never runs while
            // the fleet is active.
            return false;
        }

        /// <summary>
        /// Switches a module disabler's malfunction effect off on every other
        /// ship's target modules as well; the original handles the player
        /// ship.
        /// </summary>
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ModuleDisabler", "OnDisable",
            PatchKind.Prefix, Optional = true)]
        private static void ModuleDisablerOffPrefix(CG.Client.Utils.CsObjectReference ___moduleTarget)
        {
            // This prefix never skips anything: the original still runs afterwards and handles the
            // player ship.
            if (!FleetShips.Active || ___moduleTarget == null)
            {
                return;
            }

            try
            {
                ClientGame game = ClientGame.Current;
                // Reading the getter here passes through PlayerShipPostfix and gives the same ship
                // the original will read, which is why that ship is skipped below.
                PlayerControlledShip viewShip = game != null ? game.PlayerShip : null;

                foreach (PlayerControlledShip ship in new List<PlayerControlledShip>(FleetShips.All))
                {
                    if (ship == null || ship == viewShip)
                    {
                        // The original clears the player ship itself.
                        continue;
                    }

                    // Each ship resolves the disabler's module reference against its own modules.
                    foreach (CellModule module in ship.GetModules(___moduleTarget))
                    {
                        VFX.MalfunctionEffect effect = module != null
                            ? module.GetComponent<VFX.MalfunctionEffect>()
                            : null;
                        if (effect != null)
                        {
                            effect.ToggleMalfunctionEffect(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Clearing a module disabler's effect on every ship", ex);
            }
        }

        /// <summary>
        /// On the master client, points a black hole at the ship nearest to
        /// it and runs its update with that ship as the player ship.
        /// </summary>
        [GamePatch(Feature, "Gameplay.SectorGameplay.BlackHole", "FixedUpdate",
            PatchKind.Prefix, Optional = true)]
        private static void BlackHolePrefix(Component __instance, out bool __state)
        {
            // __state stays false on every early return, so the finalizer pops only what this
            // prefix pushed.
            __state = false;
            // Only the master client retargets the black hole; on other clients FixedUpdate runs
            // untouched.
            if (!FleetShips.Active
                || !Photon.Pun.PhotonNetwork.IsMasterClient
                || BlackHolePlatformField == null)
            {
                return;
            }

            try
            {
                PlayerControlledShip ship = NearestShip(__instance.transform.position);
                if (ship == null)
                {
                    return;
                }

                // Keyed by instance ID, so each black hole remembers the ship its platform field
                // was last set to, and the field is written only when that ship changes.
                int key = __instance.GetInstanceID();
                PlayerControlledShip previous;
                if (!BlackHoleShips.TryGetValue(key, out previous) || !ReferenceEquals(previous, ship))
                {
                    // The comparison is by reference: the platform is set
                    // again whenever the nearest ship is another object.
                    BlackHolePlatformField.SetValue(__instance, ship.Platform);
                    // Example: with 32 black holes cached, a 33rd new one empties the dictionary
                    // first. The others simply set their platform once more on their next update.
                    if (BlackHoleShips.Count >= 32 && !BlackHoleShips.ContainsKey(key))
                    {
                        // Keeps the cache bounded.
                        BlackHoleShips.Clear();
                    }

                    BlackHoleShips[key] = ship;
                }

                // Pushed after the platform is written, so the getter reads inside FixedUpdate
                // return the ship that owns that platform.
                BeginOverride(ship);
                __state = true;
            }
            catch (Exception ex)
            {
                Log.Failure("Pointing a black hole at the nearest ship", ex);
            }
        }

        [GamePatch(Feature, "Gameplay.SectorGameplay.BlackHole", "FixedUpdate",
            PatchKind.Finalizer, Optional = true)]
        private static void BlackHoleFinalizer(bool __state)
        {
            // A finalizer runs even when FixedUpdate throws, so the override pushed by the prefix
            // is always popped.
            if (__state)
            {
                EndOverride();
            }
        }

        /// <summary>
        /// Null when the field is missing, which turns the black-hole prefix into a no-op.
        /// </summary>
        private static readonly FieldInfo BlackHolePlatformField =
            GameMember.Field("Gameplay.SectorGameplay.BlackHole", "_playerShipPlatform");

        private static readonly Dictionary<int, PlayerControlledShip> BlackHoleShips =
            new Dictionary<int, PlayerControlledShip>();

        /// <summary>
        /// A twist's spawn goes to the next alive ship in turn, so the spawns
        /// are spread over the fleet.
        /// </summary>
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.AsteroidRain", "SpawnAsteroid",
            PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.NearPlayerSpawner", "SpawnConfiguredObjects",
            PatchKind.Prefix, Optional = true)]
        private static void TwistSpawnPrefix(Component __instance, out bool __state)
        {
            __state = false;

            PlayerControlledShip ship = null;
            try
            {
                if (FleetShips.Active && __instance != null)
                {
                    ship = NextTwistShip(__instance.GetInstanceID());
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Choosing the ship a sector twist spawns at", ex);
            }

            // Always pushed, even when no ship was chosen or choosing failed. A null push repeats
            // the current override, so the finalizer can pop unconditionally.
            BeginOverride(ship);
            __state = true;
        }

        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.AsteroidRain", "SpawnAsteroid",
            PatchKind.Finalizer, Optional = true)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.NearPlayerSpawner", "SpawnConfiguredObjects",
            PatchKind.Finalizer, Optional = true)]
        private static void TwistSpawnFinalizer(bool __state)
        {
            if (__state)
            {
                EndOverride();
            }
        }

        /// <summary>
        /// The turns taken so far, per twist instance.
        /// </summary>
        private static readonly Dictionary<int, int> TwistTurns = new Dictionary<int, int>();

        /// <summary>
        /// Buffer passed to FleetShips.AliveSlots on each turn, so no new list is made per spawn.
        /// </summary>
        private static readonly List<int> TwistSlots = new List<int>();

        private static PlayerControlledShip NextTwistShip(int twist)
        {
            FleetShips.AliveSlots(TwistSlots);
            if (TwistSlots.Count == 0)
            {
                return null;
            }

            // A twist seen for the first time starts at turn 0. When the table already holds 64
            // twists and a new one arrives, it is emptied, which restarts every twist at 0.
            int last;
            if (!TwistTurns.TryGetValue(twist, out last) && TwistTurns.Count >= 64)
            {
                TwistTurns.Clear();
            }

            // Example: with three alive slots, turns 0, 1, 2 and 3 pick the slots at positions 0,
            // 1, 2 and 0. If the number of alive slots changes, the same turn count maps to a
            // different position.
            TwistTurns[twist] = last + 1;
            // & int.MaxValue clears the sign bit. After last + 1 wraps past int.MaxValue into a
            // negative number, the index still stays non-negative.
            return FleetShips.BySlot(TwistSlots[(last & int.MaxValue) % TwistSlots.Count]);
        }

        /// <summary>
        /// A near-player spawner keeps its objects while they are near any
        /// ship, not only the reference ship, and despawns the rest.
        /// </summary>
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.SpawnedObjectTracker", "UpdateTrackedObjects",
            PatchKind.Prefix, Optional = true)]
        private static bool TrackedObjectsPrefix(
            CG.Client.Quests.SectorTwists.SpawnedObjectTracker __instance,
            OrbitObject referenceObject, Queue<OrbitObject> ___trackedObjects,
            float ___maximumDespawnRange)
        {
            // Defers to the original unless the reference object is a player ship and both game
            // methods were bound.
            if (!FleetShips.Active || !(referenceObject is PlayerControlledShip)
                || ___trackedObjects == null || Trackable == null || DespawnTracked == null)
            {
                return true;
            }

            // Compared with squared distances below, so a range of 100 becomes 10000.
            float range = ___maximumDespawnRange * ___maximumDespawnRange;
            // count is fixed before the loop. Each tracked object is dequeued exactly once, and
            // objects re-enqueued during this pass are not visited again.
            for (int count = ___trackedObjects.Count, i = 0; i < count; i++)
            {
                OrbitObject spawned = ___trackedObjects.Dequeue();
                try
                {
                    // An untrackable object is not enqueued again, so it drops out of tracking.
                    if (!Trackable(spawned))
                    {
                        continue;
                    }

                    // A range of zero or less never despawns anything by distance; such objects
                    // are always kept.
                    if (___maximumDespawnRange > 0
                        && !NearAnyShip(spawned.WorldPosition, range))
                    {
                        DespawnTracked(__instance, spawned);
                    }
                    else
                    {
                        ___trackedObjects.Enqueue(spawned);
                    }
                }
                catch (Exception ex)
                {
                    // On failure the object is put back, so it is checked again on the next
                    // update.
                    ___trackedObjects.Enqueue(spawned);
                    Log.Failure("Checking what a near-player spawner spawned", ex);
                }
            }

            // The original is skipped, since every tracked object has already been handled here.
            return false;
        }

        private static bool NearAnyShip(Vector3 point, float rangeSquared)
        {
            List<PlayerControlledShip> ships = FleetShips.All;
            for (int i = 0; i < ships.Count; i++)
            {
                PlayerControlledShip ship = ships[i];
                // Measured from each ship's WorldPosition, and inclusive at the edge of the range.
                // Any single ship in range is enough to keep the object.
                if (ship != null
                    && (ship.WorldPosition - point).sqrMagnitude <= rangeSquared)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Bound once, when the type initialises. It is null when IsTrackable is missing or does
        /// not fit the delegate, which makes TrackedObjectsPrefix defer to the original.
        /// </summary>
        private static readonly Func<OrbitObject, bool> Trackable = Bind<Func<OrbitObject, bool>>(
            GameMember.Method(typeof(CG.Client.Quests.SectorTwists.SpawnedObjectTracker), "IsTrackable"));

        /// <summary>
        /// Bound the same way; a missing or mismatched Despawn likewise leaves the original tracker
        /// logic in charge.
        /// </summary>
        private static readonly Action<CG.Client.Quests.SectorTwists.SpawnedObjectTracker, OrbitObject>
            DespawnTracked = Bind<Action<CG.Client.Quests.SectorTwists.SpawnedObjectTracker, OrbitObject>>(
                GameMember.Method(typeof(CG.Client.Quests.SectorTwists.SpawnedObjectTracker), "Despawn"));

        // ------------------------------------------------------------------
        // Scenario rules
        // ------------------------------------------------------------------

        /// <summary>
        /// The ship a scenario rule acts on in co-op: the ship nearest the
        /// rule's target point when the context gives one, otherwise the
        /// leader's ship.
        /// </summary>
        private static PlayerControlledShip ScenarioShip(CG.Game.Scenarios.Classifier.ClassifierContext context)
        {
            // Returns null outside co-op. ScenarioPrefix then pushes null, which keeps whatever
            // override is already running.
            if (!FleetShips.Active || FleetSession.Mode != FleetMode.Coop)
            {
                return null;
            }

            object target;
            object position;
            // Both keys must be present: ObjectPosition only needs a non-null value, while Target
            // must be a Vector3, and that point is what distance is measured from.
            if (context != null
                && context.TryGetValue(CG.Game.Scenarios.Classifier.ClassifierContextParameter.ObjectPosition,
                    out position) && position != null
                && context.TryGetValue(CG.Game.Scenarios.Classifier.ClassifierContextParameter.Target,
                    out target) && target is UnityEngine.Vector3 point)
            {
                PlayerControlledShip near = NearestShip(point);
                if (near != null)
                {
                    return near;
                }
            }

            // Falls back to the ship in VoidJumpLink.LeaderSlot, including when NearestShip
            // skipped every ship.
            return FleetShips.BySlot(VoidJumpLink.LeaderSlot);
        }

        /// <summary>
        /// Runs a scenario action with its ship as the player ship.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Scenarios.Actions.DamageShip", "Invoke",
            PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "CG.Game.Scenarios.Actions.NpcCommandMove", "Invoke",
            PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "CG.Game.Scenarios.Actions.PositioningModeExtensions", "GetPosition",
            PatchKind.Prefix, Optional = true)]
        private static void ScenarioPrefix(CG.Game.Scenarios.Classifier.ClassifierContext context,
            out bool __state)
        {
            __state = false;

            PlayerControlledShip ship = null;
            try
            {
                ship = ScenarioShip(context);
            }
            catch (Exception ex)
            {
                Log.Failure("Choosing the ship a scenario rule acts on", ex);
            }

            // Pushed unconditionally, a null ship included, so ScenarioFinalizer pops exactly once
            // per call.
            BeginOverride(ship);
            __state = true;
        }

        /// <summary>
        /// A spawned object's rotation is worked out against the ship
        /// nearest its spawn position.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Scenarios.Actions.OrientationModeExtensions", "GetRotation",
            PatchKind.Prefix, Optional = true)]
        private static void PointAtPrefix(UnityEngine.Vector3 spawnPosition, out bool __state)
        {
            __state = false;

            PlayerControlledShip ship = null;
            try
            {
                // Outside co-op, ship stays null and the push below keeps the current override.
                if (FleetShips.Active && FleetSession.Mode == FleetMode.Coop)
                {
                    ship = NearestShip(spawnPosition);
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Choosing the ship a spawned object points at", ex);
            }

            BeginOverride(ship);
            __state = true;
        }

        /// <summary>
        /// One finalizer serves both ScenarioPrefix and PointAtPrefix. Each of them sets __state to
        /// true right after its push, and the finalizer pops even if the original throws.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Scenarios.Actions.DamageShip", "Invoke",
            PatchKind.Finalizer, Optional = true)]
        [GamePatch(Feature, "CG.Game.Scenarios.Actions.NpcCommandMove", "Invoke",
            PatchKind.Finalizer, Optional = true)]
        [GamePatch(Feature, "CG.Game.Scenarios.Actions.PositioningModeExtensions", "GetPosition",
            PatchKind.Finalizer, Optional = true)]
        [GamePatch(Feature, "CG.Game.Scenarios.Actions.OrientationModeExtensions", "GetRotation",
            PatchKind.Finalizer, Optional = true)]
        private static void ScenarioFinalizer(bool __state)
        {
            if (__state)
            {
                EndOverride();
            }
        }

        /// <summary>
        /// When the game finds no socket for a module, looks for it among
        /// the sockets of the ship that owns the module.
        /// </summary>
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.BuildSocketController", "GetSocketForModule",
            PatchKind.Postfix, Optional = true)]
        private static void SocketForModulePostfix(CellModule module, ref BuildSocket __result)
        {
            // Acts only when the game's own search found nothing, so an answer the game already
            // gave is never replaced.
            if (__result != null || module == null || !FleetShips.Active)
            {
                return;
            }

            try
            {
                // Looks up the module's owner first, then that ship's BuildSocketController. A
                // module with no known owner leaves the result null.
                PlayerControlledShip ship = FleetShips.OwnerOf(module);
                BuildSocketController controller = ship != null
                    ? ship.GetComponent<BuildSocketController>()
                    : null;
                if (controller == null || controller.Sockets == null)
                {
                    return;
                }

                // Sockets are matched by the identity of the installed module, and the first
                // socket holding it wins.
                foreach (BuildSocket socket in controller.Sockets)
                {
                    if (socket != null && socket.InstalledModule == module)
                    {
                        __result = socket;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Finding a module's socket on its own ship", ex);
            }
        }

        /// <summary>
        /// A build process runs with the ship that owns its socket as the
        /// player ship.
        /// </summary>
        [GamePatch(Feature, "CG.Client.Player.Interactions.Build.BuildProcess", "Run",
            PatchKind.Prefix, Optional = true)]
        private static void BuildProcessPrefix(CG.Client.Player.Interactions.Build.BuildProcess __instance,
            out bool __state)
        {
            __state = false;

            PlayerControlledShip ship = null;
            try
            {
                if (FleetShips.Active && __instance != null
                    && __instance.Socket != null)
                {
                    // The ship that owns the socket, not the view ship, becomes the player ship
                    // for the whole build.
                    ship = FleetShips.OwnerOf(__instance.Socket);
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Choosing the ship a module is built on", ex);
            }

            BeginOverride(ship);
            __state = true;
        }

        [GamePatch(Feature, "CG.Client.Player.Interactions.Build.BuildProcess", "Run",
            PatchKind.Finalizer, Optional = true)]
        private static void BuildProcessFinalizer(bool __state)
        {
            // Run by Harmony even when Run throws, so the build's push is always undone.
            if (__state)
            {
                EndOverride();
            }
        }

    }
}
