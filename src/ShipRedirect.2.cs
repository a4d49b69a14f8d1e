/*
 * Harmony patches that let game code written for a single player ship work with several fleet
 * ships. A postfix on ClientGame.PlayerShip answers with the innermost override if there is one,
 * and otherwise with FleetShips.ViewShip, cached once per frame. A transpiler rewrites many game
 * methods so each read of that getter goes through Redirect, which answers with the ship owning
 * the object doing the work and falls back to the getter's answer. Prefixes run some sector-twist
 * methods once per ship under an override, give every ship its own defect, clear malfunction
 * effects on the other ships, and aim a black hole at the nearest living ship. The override stack
 * needs each BeginOverride paired with an EndOverride, and _everyShip stops the per-ship rerun
 * from starting itself again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CG.Game;
using CG.Space;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet
{
    // Routes the game's existing "the player's ship" logic onto whichever fleet ship applies,
    // instead of editing every one of these places.
    //
    // Every scene object links to its PlayerControlledShip, so the getter and the methods that
    // read it can answer with the ship that owns the object being worked on.
    internal static class ShipRedirect
    {
        /// <summary>
        /// Passed as the first argument of every GamePatch attribute in this class, so all these
        /// patches share one feature name.
        /// </summary>
        public const string Feature = "Two player ships";

        // The ship the getter answers with when nothing overrides it, refreshed once per frame.
        private static PlayerControlledShip _viewShip;

        // The innermost override. It outranks _viewShip.
        private static PlayerControlledShip _override;

        // Set while something runs once per ship, so that the calls made for each ship run the
        // original instead of starting the round again.
        private static bool _everyShip;

        /// <summary>
        /// Pushes a ship onto the override stack. Until the matching EndOverride, every read of the
        /// getter answers this ship, even when FleetShips is not active. Each caller here pairs it
        /// with EndOverride in a finally block or a finalizer, so an exception cannot leave the
        /// stack unbalanced.
        /// </summary>
        public static void BeginOverride(PlayerControlledShip ship)
        {
            // Pushing onto the list, rather than only setting the field, is what lets an inner
            // override end and restore the one around it.
            Overrides.Add(ship);
            _override = ship;
        }

        /// <summary>
        /// Pops the innermost override and makes the next one out current. Once the stack is empty
        /// the getter falls back to the per-frame view ship.
        /// </summary>
        public static void EndOverride()
        {
            // An EndOverride with nothing on the stack does nothing instead of throwing on
            // RemoveAt(-1).
            if (Overrides.Count == 0)
            {
                return;
            }
            Overrides.RemoveAt(Overrides.Count - 1);
            // Example: BeginOverride(A), BeginOverride(B), then EndOverride leaves _override as A.
            // A second EndOverride leaves it null.
            _override = Overrides.Count > 0 ? Overrides[Overrides.Count - 1] : null;
        }

        // ----- 1. The getter, which every method reads.
        [GamePatch(Feature, "CG.Game.ClientGame", "get_PlayerShip", PatchKind.Postfix)]
        private static void PlayerShipPostfix(ref PlayerControlledShip __result)
        {
            // This check comes before the Active check, so an override takes effect even while the
            // fleet feature is inactive.
            if (_override != null)
            {
                __result = _override;
                return;
            }
            // With the fleet inactive and no override, the game's own answer passes through
            // unchanged.
            if (!FleetShips.Active)
            {
                return;
            }
            // The view ship is read from FleetShips at most once per frame, however many reads of
            // the getter the frame makes.
            int frame = Time.frameCount;
            // A cached null is not kept for the rest of the frame. While the view ship is null,
            // every call asks FleetShips again.
            if (frame != _viewFrame || _viewShip == null)
            {
                _viewFrame = frame;
                // Only this path updates _viewFrame. An override or an inactive fleet leaves the
                // cache as it was.
                _viewShip = FleetShips.ViewShip;
            }
            // When FleetShips has no view ship, the game's own result is returned instead of null.
            if (_viewShip != null)
            {
                __result = _viewShip;
            }
        }

        // ----- 2. Methods whose whole subject is one object.
        //
        // A method that receives the object being changed answers the question here, from that
        // object, rather than from whatever the getter currently returns.
        public static PlayerControlledShip Redirect(ClientGame game, object context)
        {
            // This goes through the patched getter, so the fallback already reflects any override
            // or the view ship. It is evaluated even when an owner is found later. Where the
            // replaced getter call needed a ClientGame, a null game here gives a null fallback
            // instead.
            PlayerControlledShip original = game != null ? game.PlayerShip : null;
            // The transpiler passes null as context from static methods, so those always get the
            // getter's answer.
            if (context == null || !FleetShips.Active)
            {
                return original;
            }

            // Some of these receivers are not the object at all, but a compiler-generated class that captured the object, so the owner link is taken from the captured instance.
            Component subject = context as Component ?? OuterComponent(context);
            // Neither a Component nor something holding one in its captured-instance field, such
            // as a plain object or a struct, so there is no owner to ask about.
            if (subject == null)
            {
                return original;
            }
            // The object may have no owning ship, for example something in open space. In that
            // case the getter's answer, including any override, still applies.
            PlayerControlledShip owner = FleetShips.OwnerOf(subject);
            if (owner == null)
            {
                return original;
            }
            return owner;
        }

        // The outer instance a compiled lambda or local function captured.
        private static readonly Dictionary<Type, FieldInfo> OuterThisFields =
            new Dictionary<Type, FieldInfo>();

        internal static Component OuterComponent(object context)
        {
            // The field lookup is keyed by the runtime type, because each iterator or lambda class
            // has its own field.
            Type type = context.GetType();
            FieldInfo field;
            // A missing field is cached as null too, so a type without one is searched once and
            // not on every call.
            if (!OuterThisFields.TryGetValue(type, out field))
            {
                // This is the field in which a C# iterator or closure class keeps the instance it
                // was created from. Those are the MoveNext targets and the classes named with
                // <...>d__ in the patch list.
                field = AccessTools.Field(type, "<>4__this");
                OuterThisFields[type] = field;
            }
            // Types with no such field, such as closures that did not capture the instance, give
            // no component.
            if (field == null)
            {
                return null;
            }
            // Any failure reading the field counts as "no component", so Redirect falls back to
            // the getter instead of throwing inside game code.
            try
            {
                return field.GetValue(context) as Component;
            }
            catch
            {
                return null;
            }
        }

        // ----- 3. Methods that read the player's ship directly, each rewritten instead of
        // written out.
        [GamePatch(Feature, "AbstractOrbitObjectEffect", "GetObjectOwner", PatchKind.Transpiler)]
        [GamePatch(Feature, "AreasOfEffectPlayershipMaterialApplier", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "AudioAlarmTrigger", "OnDangerProximity", PatchKind.Transpiler)]
        [GamePatch(Feature, "CameraShakeEffectTrigger", "TriggerCameraShake", PatchKind.Transpiler, Arguments = new string[] { "System.Single" })]
        [GamePatch(Feature, "CarryableSummonConsumptionEffect", "SummonUnits", PatchKind.Transpiler)]
        [GamePatch(Feature, "CentralComputerPoweredEvents", "OnDestroy", PatchKind.Transpiler)]
        [GamePatch(Feature, "CentralComputerPoweredEvents", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Audio.ShipAmbienceController", "OnDestroy", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Audio.SnapshotController", "OnPlatformSet", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Audio.VoiceController", "FindHomunculusCarryable", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Audio.VoiceController+<PlayMessageRoutine>d__23", "MoveNext", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Player.HUD.HUD_WeaponControlScreen", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Player.Interactions.Build.BuildProcessController", "get_BuildSocketController", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Player.Interactions.Build.BuildProcessController", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ApplyPlayerShipModifier", "RemovePlayerShipModifier", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ApplyPlayerShipModifier", "RunModifierToPlayerShip", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.AsteroidRain", "GetVolumetricNoiseDirection", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.AsteroidRain", "SetRandomSpawnDirection", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.AsteroidRain", "SpawnAsteroid", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.AsteroidRain", "UpdateConstantTwist", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.Interference", "GetModuleTargets", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.Interference", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ModuleDisabler", "DeactivateAllModulesOfType", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ModuleDisabler", "OnDisable", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.NearPlayerSpawner", "FixedUpdate", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.NearPlayerSpawner", "OnDrawGizmos", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.NearPlayerSpawner", "SpawnConfiguredObjects", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.NearPlayerSpawner", "TryGetSpawnPosition", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ScorchingPulse", "RemovePlayerShipModifier", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ScorchingPulse", "RunModifierToPlayerShip", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.Airlock", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.AirlockButtonPanel", "Initialize", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.Modules.Mediators.HelmMediator", "OnChairFreed", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.Modules.Mediators.TacticalScannerMediator", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.Views.AbstractModuleDiodes", "get_playerShip", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.Views.DefenceTerminalDiodes", "UpdateDiodes", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Client.Ship.Views.WindowBlindsEffect", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.OrbitEffect.LimitedVerticalMovementOrbitEffect", "TriggerLowerLimitDamage", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.OrbitEffect.LimitedVerticalMovementOrbitEffect", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.OrbitEffect.NearSunOrbitEffect", "CheckAndTriggerTemperatureWarnings", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.OrbitEffect.NearSunOrbitEffect", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.Scenarios.WavesSpawnManager", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.AimForShipSpaceCraftController", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.ImpulseJumping.NpcImpulseJumper", "JumpToPlayerSectorPosition", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.ImpulseJumping.NpcImpulseJumper", "TEST_SetCommand_PingPongToPlayerSector", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.ProximityMineController", "NetworkNotifyTargetSet", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.ReinforcementCalling.NpcReinforcementCaller", "OnEnable", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.ScanningEnemyController", "get_playerShip", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.Scout.ScoutController", "get_PlayerShip", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.SwarmController", "DroneShouldBreakAttack", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Objects.AbstractEnvironmentalObject", "get_Ship", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Objects.CarryableObject", "get_Ship", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Objects.CarryableObject", "UpdateSector", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Hull.AbstractDoor", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Hull.BuildSocket", "SetModule", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Hull.CarryablesSocket", "get_Ship", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Hull.CarryablesSocket", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.AutoMechanicModule", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "EnterStateOff", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "EnterStateOn", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.Helm", "HandleAnalytics", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.JammerModule", "LaunchFromOwner", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.LifeSupportModule", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.Shield.ShieldModule", "ToggleShield", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBooster", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBooster", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterController", "OnThrusterBoostActivatePressed", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterController", "UpdateBoosters", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterControllerPun", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterStationModule", "get_IsInUse", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "GetReferences", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "UpdateSignatureAmount", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Object.InteractiveCarryableModuleUpgrader", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.PlayerShipCollider", "get_MyObject", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.PlayerShipCollider", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Scanning.EnemyScanComponent", "OnOrbitObjectArrivedAtDestination", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Scanning.ScanComponent", "GetScanFlags", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Scanning.ScanComponent", "ScanObjectInternal", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Scanning.SignatureComponent", "get_PlayerShip", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Shield.Effects.ShieldEmitterAnimatorEffect", "OnShieldDirectionChanged", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Status.ShipStatusNotificationController", "InitializeShipStatusEvents", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "CanBeTargetLocked", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "IsTargetLockValidMissileTarget", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "OnOrbitObjectScanChanged", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "OnSpaceObjectDestroyed", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.TargetLocking.TargetLockComponent", "OnWarp", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Space.Bombs.TimedBombEffects", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "Client.Player.Interactions.ModuleStatsContextModifierData", "GetTarget", PatchKind.Transpiler)]
        [GamePatch(Feature, "CoopBuddyStatsSync", "ChairFreed", PatchKind.Transpiler)]
        [GamePatch(Feature, "CoopBuddyStatsSync", "ChairTaken", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.AstralMap.AstralMapPUN", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.CompositeWeapons.CompositeWeaponModule", "get_Ship", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.Defects.PlayerShipDefectDamageController", "GetHullHealthFraction", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.Helm.ShipExternalCamera", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.Loot.LootManager", "SectorOrbitObjectAdded", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "SpawnUnitEntry", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.SectorGameplay.BlackHole", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.SectorGameplay.BlackHole", "FixedUpdate", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.SectorGameplay.BlackHole", "PointHasLOSToPlayerShip", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.SectorGameplay.BlackHoleCalamity", "FindPointWithLOS", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.SectorGameplay.VoidRift", "DamagePlayers", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.SectorGameplay.VoidRift", "OnDestroy", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.SectorGameplay.VoidRift", "OnTriggerEnter", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.Ship.ShipAutoTilt", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "ModuleUpgraderEffects", "StartBeingCarried", PatchKind.Transpiler)]
        [GamePatch(Feature, "MovementSpeedParticleScaler", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "PlayerShipMovementAudio", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "PlayerShipMovementEffects", "GetModules", PatchKind.Transpiler)]
        [GamePatch(Feature, "PlayerShipMovementEffects", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "RuntimeAssets.PlayerShipVisualsLoader", "OnPlayerShipSet", PatchKind.Transpiler)]
        [GamePatch(Feature, "RuntimeAssets.PlayerShipVisualsLoader", "TryLoadVisuals", PatchKind.Transpiler)]
        [GamePatch(Feature, "SilentMode", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "OnSpaceObjectDestroyed", PatchKind.Transpiler)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "OnSpaceObjectSectorChanged", PatchKind.Transpiler)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "OnSpaceObjectSpawned", PatchKind.Transpiler)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "UpdateDangerFactor", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.AimAssist.AimAssistMarkerViewer", "OnLocalWeaponControlToggled", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.AstralMap.AstralMapController", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.MainHUD.ShipInfoHUD", "OnEnable", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.MainHUD.ShipInfoHUD", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.MainHUD.ThreatPanelController", "CanDisplay", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.MainHUD.ThreatPanelController+<Start>d__20", "MoveNext", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.ObjectMarker.ExitMarkerProvider", "ExitVectorChanged", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.ObjectMarker.ExitMarkerProvider", "ShipCreated", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "get_shouldShowLocksBasedOnPlatform", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "ModeChanged", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "OnLocalGameStateChanged", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer+<Start>d__37", "MoveNext", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "Init", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnDisable", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "SubscribeToEvents", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.PilotHUD.LaunchersDisplayer+<Start>d__8", "MoveNext", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.PilotHUD.PilotHUD", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.PilotHUD.ShieldAbsorptionDisplay", "OnEnable", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.PilotHUD.ShieldDisplayer+<Start>d__12", "MoveNext", PatchKind.Transpiler)]
        [GamePatch(Feature, "UI.Ping.PingableItem", "get_DisplayText", PatchKind.Transpiler)]
        [GamePatch(Feature, "VFX.Calamities.BlackHoleAudioController", "EnsureSharedLoopStarted", PatchKind.Transpiler)]
        [GamePatch(Feature, "VFX.Calamities.BlackHoleAudioController", "ResolveLocalIntensity", PatchKind.Transpiler)]
        [GamePatch(Feature, "VFX.Calamities.BlackHoleCameraShake", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "VFX.ImpulsePreArrivalEffect", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "VFX.OrbitObjectDeathEffect", "OnTriggerDestroyEffects", PatchKind.Transpiler)]
        [GamePatch(Feature, "VFX.OrbitObjectSpawnSimpleDebrisOnDeath", "OnTriggerDestroyEffects", PatchKind.Transpiler)]
        [GamePatch(Feature, "VFX.PlayerShipHitEffectObserver", "SubscribeToPlayerShipLoop", PatchKind.Transpiler)]
        [GamePatch(Feature, "VFX.ThrusterEffectPlayerInput", "InitializeBoosterEffect", PatchKind.Transpiler)]
        [GamePatch(Feature, "VoidDriveEnginePart", "Awake", PatchKind.Transpiler)]
        [GamePatch(Feature, "VoidDriveEnginePart", "OnImpulseDriveEngineStateChanged", PatchKind.Transpiler)]
        [GamePatch(Feature, "VoidDriveEnginePart", "Update", PatchKind.Transpiler)]
        [GamePatch(Feature, "VoidJumpChargeMeter", "Start", PatchKind.Transpiler)]
        [GamePatch(Feature, "VoidJumpFlow", "SetUp", PatchKind.Transpiler)]
        [GamePatch(Feature, "VolumetricEffectApplier", "GetVolumetricNoiseDirection", PatchKind.Transpiler)]
        [GamePatch(Feature, "PlayerShipDeathSequence+<DeathRoutine>d__23", "MoveNext", PatchKind.Transpiler)]
        [GamePatch(Feature, "PlayerShipDeathSequence", "DisableShipShields", PatchKind.Transpiler)]
        private static IEnumerable<CodeInstruction> RedirectTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Counts rewritten call sites, only so a method that no longer contains any can be
            // reported.
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // The ClientGame is already on the stack; the caller's own `this` (null in a static
                // method) is pushed after it, and both go to Redirect instead of the getter.
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                    && instruction.operand is MethodInfo
                    && (MethodInfo)instruction.operand == PlayerShipGetter)
                {
                    // The context is the method's own receiver: argument 0 of an instance method,
                    // which for a MoveNext is the iterator object that OuterComponent unwraps.
                    // Static methods get null.
                    var ldInstance = new CodeInstruction(original.IsStatic ? OpCodes.Ldnull : OpCodes.Ldarg_0);

                    // Jumps and blocks that began at the getter call now begin at the inserted load.
                    ldInstance.labels.AddRange(instruction.labels);
                    // Moving the labels matters. A branch that jumped straight to the getter call
                    // would otherwise skip the pushed context, and the stack would reach the call
                    // one value short. Exception-block markers are moved for the same reason.
                    ldInstance.blocks.AddRange(instruction.blocks);

                    // The getter call itself is not yielded. The load and the call to Redirect
                    // take its place.
                    yield return ldInstance;
                    // Redirect is static, takes (ClientGame, object) and returns a
                    // PlayerControlledShip. It consumes the ClientGame already on the stack plus
                    // the pushed context and leaves one ship, so the stack depth after the call
                    // matches the getter's.
                    yield return new CodeInstruction(OpCodes.Call, RedirectMethod);
                    replaced++;
                    continue;
                }
                // Every other instruction passes through unchanged and in order.
                yield return instruction;
            }
            // This runs only after the last instruction has been yielded, so the warning appears
            // once the whole method has been read. The method is still patched, just without any
            // change.
            if (replaced == 0)
            {
                Log.Warn("Two ships: " + original.DeclaringType.FullName + "." + original.Name +
                    " no longer reads the player ship; the game may have changed.");
            }
        }

        /// <summary>
        /// The exact getter that the transpiler compares against. A call to any other PlayerShip
        /// member, such as one on a different class, is left alone.
        /// </summary>
        private static readonly MethodInfo PlayerShipGetter =
            AccessTools.PropertyGetter(typeof(ClientGame), "PlayerShip");
        /// <summary>
        /// Looked up by name only, and used as the replacement call target.
        /// </summary>
        private static readonly MethodInfo RedirectMethod =
            AccessTools.Method(typeof(ShipRedirect), "Redirect");

        // 4. Things that must run once for each ship.
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ApplyPlayerShipModifier", "RunModifierToPlayerShip", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ApplyPlayerShipModifier", "RemovePlayerShipModifier", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ScorchingPulse", "RunModifierToPlayerShip", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ScorchingPulse", "RemovePlayerShipModifier", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ModuleDisabler", "DeactivateAllModulesOfType", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.Interference", "ToggleRandomSystem", PatchKind.Prefix)]
        private static bool EveryShipPrefix(object __instance, MethodBase __originalMethod, object[] __args)
        {
            // A call made from inside the loop below comes back through this prefix while
            // _everyShip is set, and goes on to run the original. Without this check each per-ship
            // call would start the round over.
            if (_everyShip || !FleetShips.Active)
            {
                return true;
            }
            // The original runs once per ship, with the getter answering that ship each time.
            List<PlayerControlledShip> ships = new List<PlayerControlledShip>(FleetShips.All);
            // While this flag is set, any other patched method reached during the loop also runs
            // just once, under the current ship's override, instead of starting a round of its
            // own.
            _everyShip = true;
            try
            {
                // The loop walks a copy, so FleetShips.All may change while the game method runs
                // without breaking the enumeration.
                foreach (PlayerControlledShip ship in ships)
                {
                    // Null entries are skipped, so a list of only nulls runs the original zero
                    // times.
                    if (ship == null)
                    {
                        continue;
                    }
                    // Inside the call, the transpiled getter reads answer this ship unless the
                    // instance itself belongs to a ship, because Redirect prefers the owner.
                    BeginOverride(ship);
                    try
                    {
                        // Invoking the patched method runs this prefix again. The _everyShip check
                        // lets the original run that time.
                        __originalMethod.Invoke(__instance, __args);
                    }
                    catch (Exception e)
                    {
                        // A failure for one ship is logged with that ship's description, and the
                        // loop goes on to the remaining ships.
                        Log.Failure("Running " + __originalMethod.DeclaringType.Name + "." +
                            __originalMethod.Name + " for " + FleetShips.Describe(ship), e);
                    }
                    finally
                    {
                        // Each ship's override is popped before the next is pushed, so the stack
                        // never holds more than this one extra entry.
                        EndOverride();
                    }
                }
            }
            finally
            {
                // Cleared even if something outside the per-ship try throws, so later calls are
                // not stuck running just the plain original.
                _everyShip = false;
            }
            // Skips the original call, since it has already run once per ship. On return false
            // Harmony leaves any return value unset.
            return false;
        }

        // ----- 5. Every ship gets its own random defect.
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.Interference", "ActivateRandomDefect", PatchKind.Prefix)]
        private static bool InterferenceDefectPrefix(Component __instance)
        {
            // While the fleet is inactive the game's single-ship behaviour runs unchanged.
            if (!FleetShips.Active)
            {
                return true;
            }
            try
            {
                // Found on the same GameObject as the Interference component.
                PhotonView view = __instance.GetComponent<PhotonView>();
                // Only the owner of the view touches the ships' defects.
                if (view == null || !view.IsMine)
                {
                    // On a client that does not own the view, the original is skipped as well, so
                    // no defect is started there.
                    return false;
                }
                // Walks a copy of the fleet list, as EveryShipPrefix does.
                List<PlayerControlledShip> ships = new List<PlayerControlledShip>(FleetShips.All);
                foreach (PlayerControlledShip ship in ships)
                {
                    // A null ship, or one without a defect controller, is skipped.
                    Gameplay.Defects.PlayerShipDefectDamageController defects = ship != null
                        ? ship.GetComponent<Gameplay.Defects.PlayerShipDefectDamageController>() : null;
                    if (defects != null)
                    {
                        // Each controller makes its own random pick, so ships can get different
                        // defects.
                        defects.ActivateRandomDefect();
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the loop, so ships later in the list get no defect this time.
                // It is logged rather than passed on to the game.
                Log.Failure("Giving every ship an interference defect", e);
            }
            // Always false while the fleet is active, including after an exception, so the
            // single-ship original never runs in addition.
            return false;
        }

        // ----- 6. Undoing the same change everywhere.
        [GamePatch(Feature, "CG.Client.Quests.SectorTwists.ModuleDisabler", "OnDisable", PatchKind.Prefix)]
        private static void ModuleDisablerOffPrefix(object ___moduleTarget)
        {
            // This prefix returns nothing, so the original OnDisable still runs after it.
            if (!FleetShips.Active || ___moduleTarget == null)
            {
                return;
            }
            try
            {
                // The ship the getter answers with is skipped further down.
                ClientGame game = ClientGame.Current;
                PlayerControlledShip host = game != null ? game.PlayerShip : null;
                // Found by reflection for the runtime type of the disabler's target. When no
                // GetModules overload takes that type the method returns here and only the
                // original runs.
                MethodInfo getModules = typeof(PlayerControlledShip).GetMethod("GetModules",
                    new Type[] { ___moduleTarget.GetType() });
                if (getModules == null)
                {
                    return;
                }
                // Walks a copy of FleetShips.All, as the other per-ship loops do.
                List<PlayerControlledShip> ships = new List<PlayerControlledShip>(FleetShips.All);
                foreach (PlayerControlledShip ship in ships)
                {
                    // The getter's ship is skipped because the original OnDisable still runs
                    // afterwards. Redirect gives that original the getter's ship unless the
                    // disabler itself belongs to a ship.
                    if (ship == null || ship == host)
                    {
                        continue;
                    }
                    // Returns that ship's modules matching the target. The result is only used
                    // when it can be enumerated.
                    object modules = getModules.Invoke(ship, new object[] { ___moduleTarget });
                    IEnumerable enumerable = modules as IEnumerable;
                    if (enumerable == null)
                    {
                        continue;
                    }
                    foreach (object module in enumerable)
                    {
                        Component component = module as Component;
                        // Elements that are not Components, or have no MalfunctionEffect, are
                        // passed over.
                        VFX.MalfunctionEffect effect = component != null
                            ? component.GetComponent<VFX.MalfunctionEffect>() : null;
                        if (effect != null)
                        {
                            // Turns the malfunction visual off on every matching module of every
                            // other ship.
                            effect.ToggleMalfunctionEffect(false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a reflection failure, is logged and the original
                // OnDisable still runs.
                Log.Failure("Clearing a module disabler's effect on every ship", e);
            }
        }

        // ----- 7. One black hole, aimed at one ship.
        [GamePatch(Feature, "Gameplay.SectorGameplay.BlackHole", "FixedUpdate", PatchKind.Prefix)]
        private static void BlackHolePrefix(Component __instance, out bool __state)
        {
            // Set first so the finalizer knows no override was pushed whenever this prefix returns
            // early or fails.
            __state = false;
            // Only the master client retargets. When the private platform field was not found, the
            // black hole keeps its own target.
            if (!FleetShips.Active || !PhotonNetwork.IsMasterClient || BlackHolePlatformField == null)
            {
                return;
            }
            try
            {
                // Whichever living ship is nearest is the one the black hole closes in on.
                PlayerControlledShip nearest = null;
                // Distances are compared squared, which keeps the same ordering without a square
                // root. Example: ships 3 and 4 units away compare as 9 and 16, so the first wins.
                // On an exact tie the earlier ship in FleetShips.All stays chosen, because the
                // comparison is strict.
                float bestDistance = float.MaxValue;
                Vector3 position = __instance.transform.position;
                foreach (PlayerControlledShip ship in FleetShips.All)
                {
                    // Ships that have begun dying or have no platform are never chosen.
                    if (ship == null || ship.StartedDeath || ship.Platform == null)
                    {
                        continue;
                    }
                    float distance = (ship.Platform.Position - position).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        nearest = ship;
                    }
                }
                // With no living ship, the field and the getter are left as they were and
                // FixedUpdate runs unchanged.
                if (nearest == null)
                {
                    return;
                }
                // The override is ended by the finalizer below.
                BlackHolePlatformField.SetValue(__instance, nearest.Platform);
                // Pushed after the private field is set, so the getter reads in FixedUpdate answer
                // this same ship unless the black hole belongs to a ship.
                BeginOverride(nearest);
                // Only now does __state record that an override was pushed, so the finalizer pops
                // exactly what this prefix pushed.
                __state = true;
            }
            catch (Exception e)
            {
                // Failures are logged and FixedUpdate still runs. The field may already have been
                // changed, but no override is left open.
                Log.Failure("Pointing a black hole at the nearest ship", e);
            }
        }

        /// <summary>
        /// A Harmony finalizer runs even when FixedUpdate throws, so the override pushed by the
        /// prefix is always popped.
        /// </summary>
        [GamePatch(Feature, "Gameplay.SectorGameplay.BlackHole", "FixedUpdate", PatchKind.Finalizer)]
        private static void BlackHoleFinalizer(bool __state)
        {
            // When __state is false, nothing was pushed, and popping here would remove an override
            // that belongs to someone else.
            if (__state)
            {
                EndOverride();
            }
        }

        /// <summary>
        /// Starts below any frame number Time.frameCount can report, so the first read of the
        /// getter always refreshes the cache.
        /// </summary>
        private static int _viewFrame = -1;

        // Nested overrides, innermost last, so that ending one restores the one around it.
        private static readonly List<PlayerControlledShip> Overrides = new List<PlayerControlledShip>();

        /// <summary>
        /// May be null when the lookup fails. BlackHolePrefix then does nothing.
        /// </summary>
        private static readonly FieldInfo BlackHolePlatformField =
            GameMember.Field("Gameplay.SectorGameplay.BlackHole", "_playerShipPlatform");
    }
}
