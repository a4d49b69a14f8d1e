/*
 * Patches each ship's astral map so that it works for the right fleet ship, and gives test helpers
 * that read and drive those maps. The Start prefix and finalizer bracket the map's own Start with
 * ShipRedirect.BeginOverride and EndOverride for its owner. The SectorSet postfix marks the pick
 * and focuses the destination preview while jumps are linked. MapOf finds a ship's map by scanning
 * the scene, and the test helpers use it together with the reflection handles declared at the end
 * to read private fields and call private methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG.Space;
using Gameplay.Ship.VoidJump;
using UI.AstralMap;
using UnityEngine;

namespace VoidCrewFleet
{
	// Each fleet ship's astral map.
	//
	// A map's first wiring is done against the ship that owns it, and while the ships' jumps are linked, the sector
	// picked on a map is shown as the fleet's destination on it.
	internal static class AstralMapLink
	{
		public const string Feature = "Ships jump together";

		// Everything the map's Start wires up is pointed at the ship that owns the map.
		[GamePatch(Feature, "UI.AstralMap.AstralMapController", "Start", PatchKind.Prefix, Optional = true)]
		private static void StartPrefix(AstralMapController __instance, out bool __state)
		{
			// __state becomes true only after BeginOverride returns. The finalizer, which Harmony
			// runs even when Start throws, therefore ends an override only if one began.
			__state = false;

			PlayerControlledShip owner = null;
			try
			{
				// Outside an active fleet, the owner stays null, and BeginOverride is still called
				// with it.
				if (FleetShips.Active)
					owner = FleetShips.OwnerOf(__instance);
			}
			catch (Exception error)
			{
				Log.Failure("Finding the ship of an astral map", error);
			}

			ShipRedirect.BeginOverride(owner);
			__state = true;
		}

		[GamePatch(Feature, "UI.AstralMap.AstralMapController", "Start", PatchKind.Finalizer, Optional = true)]
		private static void StartFinalizer(bool __state)
		{
			if (__state)
				ShipRedirect.EndOverride();
		}

		// After a sector is set on a map while the jumps are linked and no sector is active: the pick is marked on
		// the map's display, and once the map is open and ready, the map is focused on its destination preview
		// (unless the pick is the session's interdiction sector, or the preview is already shown).
		[GamePatch(Feature, "UI.AstralMap.AstralMapController", "SectorSet", PatchKind.Postfix, Optional = true)]
		private static void DestinationPostfix(AstralMapController __instance, GameSessionSector obj, ObjectiveDisplay ____sectorDisplay, bool ____toggled, bool ____mapReady)
		{
			// Does nothing without a display, while jumps aren't linked, or while a sector is
			// active.
			if (____sectorDisplay == null || !VoidJumpLink.Linked || GameSessionManager.ActiveSector != null)
				return;

			try
			{
				// The selected flag follows the pick, so a null sector clears it before returning.
				____sectorDisplay.VectorOrDestinationSelected = obj != null;

				if (obj == null)
					return;

				____sectorDisplay.SetGlowAnimation(false);

				GameSessionSector interdiction = GameSessionManager.ActiveSession != null ? GameSessionManager.ActiveSession.InterdictionSector : null;
				// Focusing needs the map to be open and ready and the private preview method to be
				// found; an interdiction pick is compared by Id.
				if (!____toggled || !____mapReady || DestinationObjective == null || (interdiction != null && obj.Id == interdiction.Id))
					return;

				UIObjective destination = DestinationObjective.Invoke(__instance, null) as UIObjective;
				// Skips focusing when the display already shows this objective, so repeated
				// SectorSet calls don't refocus it.
				if (destination == null || GameMember.Read<UIObjective>(DisplayedField, ____sectorDisplay) == destination)
					return;

				__instance.Focus(destination, true);
			}
			catch (Exception error)
			{
				Log.Failure("Showing the fleet's destination on a ship's astral map", error);
			}
		}

		// The ship's own astral map: the first one in the scene that the ship owns, or null.
		public static AstralMapController MapOf(PlayerControlledShip ship)
		{
			if (ship == null)
				return null;

			// FindObjectsOfType scans the whole scene on every call, and the first owned map in
			// its order is returned.
			foreach (AstralMapController each in UnityEngine.Object.FindObjectsOfType<AstralMapController>())
			{
				if (each != null && FleetShips.OwnerOf(each) == ship)
					return each;
			}
			return null;
		}

		private static ObjectiveDisplay DisplayOf(AstralMapController map)
		{
			return map != null ? GameMember.Read<ObjectiveDisplay>(DisplayField, map) : null;
		}

		#region Test instruments

		// Does every ship's map know which ship it is at: whose jump system its display reads, and what the pick is
		// on it (read off the panel).
		public static string DescribeForTest()
		{
			List<string> parts = new List<string>();
			// One entry per fleet ship, marking whether its display reads its own ship's jump
			// system.
			foreach (PlayerControlledShip ship in FleetShips.All)
			{
				ObjectiveDisplay display = DisplayOf(MapOf(ship));
				if (display == null)
				{
					parts.Add(FleetShips.Describe(ship) + ": no astral map");
					continue;
				}

				VoidJumpSystem reads = GameMember.Read<VoidJumpSystem>(DisplaySystemField, display);
				UIObjective shown = GameMember.Read<UIObjective>(DisplayedField, display);
				parts.Add(
					FleetShips.Describe(ship) + "'s map: works with " + (reads != null ? FleetShips.Describe(reads.PlayerShip) : "no ship")
					+ (reads != null && reads.PlayerShip == ship ? " (its own)" : " (NOT its own)")
					+ ", picked " + display.VectorOrDestinationSelected + ", showing "
					+ (shown != null && shown.Sector != null ? shown.Sector.Name + " (" + shown.Sector.Id + ")" : "nothing"));
			}

			// The session's pinned destination is added at the end, so per-ship picks can be
			// checked against it.
			GameSessionSector pinned = GameSessionSectorManager.Instance != null ? GameSessionSectorManager.Instance.DestinationSector : null;
			return string.Join("; ", parts.ToArray()) + "; destination " + (pinned != null ? pinned.Name + " (" + pinned.Id + ")" : "none");
		}

		// A sector a ship's map lets be picked: the first filled objective on it that isn't the start, an exit
		// or an interdiction.
		public static GameSessionSector PickableForTest(PlayerControlledShip ship)
		{
			AstralMapController map = MapOf(ship);
			if (map == null)
				return null;

			foreach (UIObjective each in map.UIObjectives)
			{
				// Only filled objectives count; start, exit and interdiction entries are skipped.
				if (each != null && each.Sector != null && !each.isExiting && !each.isStarting && !each.IsInterdiction
					&& each.SectorState.Value == UIObjective.MapObjectState.Filled)
				{
					return each.Sector;
				}
			}
			return null;
		}

		// Point the map at a sector (the game's own Focus, the same as a pick) and press its button. A null sector
		// presses the button on whatever the map already points.
		public static bool PressForTest(PlayerControlledShip ship, GameSessionSector pick)
		{
			AstralMapController map = MapOf(ship);
			ObjectiveDisplay display = DisplayOf(map);
			if (display == null || ActionClicked == null)
				return false;

			try
			{
				if (pick != null)
				{
					UIObjective objective = null;
					// The loop has no break, so when several non-exit objectives hold the sector,
					// the last one found is focused.
					foreach (UIObjective each in map.UIObjectives)
					{
						if (each != null && each.Sector == pick && !each.isExiting)
							objective = each;
					}
					if (objective == null)
						return false;
					map.Focus(objective, true);
				}

				// ActionClicked is invoked without arguments, the same as the display's button
				// being pressed.
				ActionClicked.Invoke(display, null);
				return true;
			}
			catch (Exception error)
			{
				Log.Failure("[autotest] Pressing a button on " + FleetShips.Describe(ship) + "'s astral map", error);
				return false;
			}
		}

		#endregion

		/// <summary>
		/// Reflection handles on the game's private members; MapOf and the test helpers return null
		/// or false when the display or button can't be read.
		/// </summary>
		private static readonly FieldInfo DisplayField = GameMember.Field(typeof(AstralMapController), "_sectorDisplay");
		private static readonly FieldInfo DisplayedField = GameMember.Field(typeof(ObjectiveDisplay), "_displayedSector");
		private static readonly FieldInfo DisplaySystemField = GameMember.Field(typeof(ObjectiveDisplay), "_voidJumpSystem");
		private static readonly MethodInfo DestinationObjective = GameMember.Method(typeof(AstralMapController), "GetDestinationPreviewObjective");
		private static readonly MethodInfo ActionClicked = GameMember.Method(typeof(ObjectiveDisplay), "ActionClicked");
	}
}
