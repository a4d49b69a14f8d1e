/*
 * Keeps a dynamic stat modifier from being shared by ships that need it to react differently. The
 * ApplyModifier(s) hooks push the StatTagCollection being changed onto Changing, and the modifiers
 * are swapped before the game sees them. A modifier that is not yet set up has a pristine deep
 * copy kept as a template. When a set-up modifier reaches another ship's stats while its home
 * collection still holds it, that ship gets a cached copy of the template. If the home no longer
 * holds it, the modifier is torn down so the game sets it up again. The Init hooks record the
 * chosen ship and wrap Init in a ShipRedirect override. Copies are dropped when their ship is
 * destroyed or the session ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CG.Game.Player;
using CG.Space;
using Gameplay.SpacePlatforms;
using Gameplay.Utilities;
using Client.Utils;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Player = CG.Game.Player.Player;
namespace VoidCrewFleet
{
    // ---------------------------------------------------------------
    // Stat modifiers that react to the ship they are on
    //
    // A dynamic modifier is set up once, for the ship whose stats it was first applied to.
    // When it is applied to another ship's stats while the first still holds it, that ship
    // gets a copy of its own, made from the modifier as it was before it was set up; one that
    // moved to another ship is set up again for that ship.
    // ---------------------------------------------------------------
    internal static class ShipStatRules
    {
        /// <summary>
        /// This is the same name as ShipSpawn.Feature.
        /// </summary>
        public const string Feature = "Several player ships";
        // The stat collections being changed, the innermost last.
        static readonly List<StatCollection> Changing = new List<StatCollection>();

        // The ship each dynamic rule was set up for, and where each modifier was set up,
        // held weakly so they are let go with the rules.
        static readonly ConditionalWeakTable<object, PlayerControlledShip> RuleShips
            = new ConditionalWeakTable<object, PlayerControlledShip>();
        /// <summary>
        /// Written by Choose when a dynamic rule is set up. ForShip may later move Stats to the
        /// collection the modifier now sits in.
        /// </summary>
        sealed class Home { public PlayerControlledShip Ship; public StatCollection Stats; }
        static readonly ConditionalWeakTable<StatMod, Home> Homes = new ConditionalWeakTable<StatMod, Home>();
        /// <summary>
        /// The deep copy is made with the sources removed, and the sources are kept here to be put
        /// back into every copy.
        /// </summary>
        sealed class Pristine { public StatMod Template; public IModifierSource Source, Information; }
        static readonly ConditionalWeakTable<StatMod, Pristine> Templates = new ConditionalWeakTable<StatMod, Pristine>();
        sealed class ShipCopy { public StatMod Original; public PlayerControlledShip Ship; public StatMod Copy; }
        /// <summary>
        /// A plain list holding strong references, searched linearly and emptied only by
        /// DropCopies.
        /// </summary>
        static readonly List<ShipCopy> Copies = new List<ShipCopy>();
        // Only modifiers whose rules all come from the game's own assembly are copied.
        static readonly Assembly GameAssembly = typeof(ModDynamicCondition).Assembly;
        // Copies made for other ships, which are not copied again.
        static readonly ConditionalWeakTable<StatMod, object> CopyMarks = new ConditionalWeakTable<StatMod, object>();
        /// <summary>
        /// Only a key's presence in CopyMarks matters. The value is this shared object.
        /// </summary>
        static readonly object CopyMark = new object();
        /// <summary>
        /// Resolved once by reflection and null when the property or its setter is not found; a
        /// null setter makes SetUpAgain do nothing.
        /// </summary>
        static readonly MethodInfo ConditionSetUp = Setter(GameMember.Property(typeof(ModDynamicCondition), "IsInitialized"));
        static readonly MethodInfo ValueSetUp = Setter(GameMember.Property(typeof(ModDynamicValue), "IsInitialized"));

        static MethodInfo Setter(PropertyInfo property)
        {
            try { return property != null ? property.GetSetMethod(true) : null; }
            catch { return null; }
        }

        // The ship a rule was set up for, or null.
        public static PlayerControlledShip RuleShip(object rule)
        {
            // Unity's != null also turns a destroyed ship into null.
            return rule != null && RuleShips.TryGetValue(rule, out PlayerControlledShip ship) && ship != null ? ship : null;
        }

        // Picks the ship a rule is set up for and remembers it with the rule and its modifier.
        static PlayerControlledShip Choose(object rule, StatMod mod)
        {
            try
            {
                // With fewer than two ships nothing is recorded, and Init runs with no ship
                // chosen.
                if (FleetSession.ShipCount < 2) return null;
                PlayerControlledShip ship = ShipOf(mod);
                if (mod != null)
                {
                    // Remove comes before Add because ConditionalWeakTable.Add throws on a key
                    // that already exists.
                    Homes.Remove(mod);
                    // Stats is the innermost collection being changed, or null when Init runs
                    // outside ApplyModifier(s).
                    Homes.Add(mod, new Home { Ship = ship, Stats = Changing.Count > 0 ? Changing[Changing.Count - 1] : null });
                }
                // The home is recorded even when no ship is found, so ForShip can still tell
                // collections apart.
                if (ship == null) return null;
                RuleShips.Remove(rule);
                RuleShips.Add(rule, ship);
                return ship;
            }
            catch (Exception e) { Log.Failure("Choosing the ship of an item's stat rule", e); return null; }
        }

        // The ship of the stats being changed; failing that, the ship of the modifier's own sources.
        static PlayerControlledShip ShipOf(StatMod mod)
        {
            PlayerControlledShip ship = Changing.Count > 0 ? ShipOfTree(Changing[Changing.Count - 1]) : null;
            // When the stats yield no ship, the information source is tried first and then the
            // source.
            if (ship != null || mod == null || mod.Mod == null) return ship;
            ship = ShipOfSource(mod.Mod.InformationSource);
            return ship != null ? ship : ShipOfSource(mod.Mod.Source);
        }

        static PlayerControlledShip ShipOfTree(StatCollection stats)
        {
            StatCollection tree = stats;
            StatTagCollection tags = stats as StatTagCollection;
            // Climbs to the root collection, capped at 16 steps so a cycle of parents cannot loop
            // forever.
            for (int depth = 0; tags != null && tags.ParentCollection != null && depth < 16; depth++)
            {
                tags = tags.ParentCollection;
                tree = tags;
            }
            PlayerControlledShip ship = ShipOfStats(tree);
            // The root's holder is tried first, then the holder of the starting collection.
            return ship != null ? ship : (tree != stats ? ShipOfStats(stats) : null);
        }

        static PlayerControlledShip ShipOfStats(StatCollection stats)
        {
            IStatCollectionHolder holderOwner = stats != null ? stats.Holder : null;
            if (holderOwner == null) return null;
            Transform holder;
            try { holder = holderOwner.HolderTransform; }
            catch { return null; }
            if (holder == null) return null;
            Player player = holder.GetComponentInParent<Player>();
            // Stats held under a Player follow that player's ship. Any other holder belongs to the
            // ship that FleetShips.OwnerOf finds for it.
            if (player == null) return FleetShips.OwnerOf(holder);
            return ShipOfPlayer(player);
        }

        static PlayerControlledShip ShipOfSource(object source)
        {
            Player player = source as Player;
            if (player != null) return ShipOfPlayer(player);
            Component component = source as Component;
            return component != null ? FleetShips.OwnerOf(component) : null;
        }

        static PlayerControlledShip ShipOfPlayer(Player player)
        {
            PlayerControlledShip ship = FleetShips.AboardShip(player);
            // The ship the player is aboard comes first. Otherwise the ship of the view owner's
            // actor is used, with -1 when there is no view or owner.
            return ship != null ? ship
                : FleetShips.ShipOfActor(player.photonView != null && player.photonView.Owner != null ? player.photonView.Owner.ActorNumber : -1);
        }

        // A ship's copy of each rule, or the rule itself when no copy is needed. A copy replaces
        // the rule in the same pass, in the same position.
        [GamePatch(Feature, "Gameplay.Utilities.StatTagCollection", "ApplyModifier", PatchKind.Prefix, Optional = true)]
        static void ApplyOnePrefix(StatTagCollection __instance, ref StatMod mod, out bool __state)
        {
            // The push happens before any early return, and the finalizer pops once for each call,
            // so Changing stays balanced.
            Changing.Add(__instance);
            __state = true;
            // Only dynamic modifiers may need a ship of their own.
            if (mod == null || !mod.IsDynamic || FleetSession.ShipCount < 2) return;
            try
            {
                PlayerControlledShip ship = null;
                bool shipKnown = false;
                // Assigning through ref makes the game apply the ship's copy in place of the
                // original.
                mod = ForShip(mod, __instance, ref ship, ref shipKnown);
            }
            catch (Exception e) { Log.Failure("Giving a ship its own stat rule", e); }
        }

        [GamePatch(Feature, "Gameplay.Utilities.StatTagCollection", "ApplyModifiers", PatchKind.Prefix, Optional = true)]
        static void ApplyManyPrefix(StatTagCollection __instance, ref IEnumerable<StatMod> mods, out bool __state)
        {
            Changing.Add(__instance);
            __state = true;
            if (mods == null || FleetSession.ShipCount < 2) return;
            try { mods = ForShip(mods, __instance); }
            catch (Exception e) { Log.Failure("Giving a ship its own stat rules", e); }
        }

        [GamePatch(Feature, "Gameplay.Utilities.StatTagCollection", "ApplyModifier", PatchKind.Finalizer, Optional = true)]
        [GamePatch(Feature, "Gameplay.Utilities.StatTagCollection", "ApplyModifiers", PatchKind.Finalizer, Optional = true)]
        static void ApplyFinalizer(bool __state)
        {
            // Finalizers run even when the game method throws, so an exception cannot leave a
            // stale collection on the stack.
            if (__state && Changing.Count > 0) Changing.RemoveAt(Changing.Count - 1);
        }

        // Each dynamic condition and value is set up for one ship.
        [GamePatch(Feature, "Gameplay.Utilities.ModDynamicCondition", "Init", PatchKind.Prefix, Optional = true)]
        static void ConditionInitPrefix(ModDynamicCondition __instance, StatMod mod, out bool __state)
        {
            // A ship is chosen only for a rule that is not yet set up, so a set-up rule keeps the
            // ship it has. The override starts even with null, and InitFinalizer always ends it.
            ShipRedirect.BeginOverride(__instance != null && !__instance.IsInitialized ? Choose(__instance, mod) : null);
            __state = true;
        }
        [GamePatch(Feature, "Gameplay.Utilities.ModDynamicValue", "Init", PatchKind.Prefix, Optional = true)]
        static void ValueInitPrefix(ModDynamicValue __instance, StatMod statMod, out bool __state)
        {
            ShipRedirect.BeginOverride(__instance != null && !__instance.IsInitialized ? Choose(__instance, statMod) : null);
            __state = true;
        }
        [GamePatch(Feature, "Gameplay.Utilities.ModDynamicCondition", "Init", PatchKind.Finalizer, Optional = true)]
        [GamePatch(Feature, "Gameplay.Utilities.ModDynamicValue", "Init", PatchKind.Finalizer, Optional = true)]
        static void InitFinalizer(bool __state) { if (__state) ShipRedirect.EndOverride(); }

        // SpeedCheck reads the ship its rule was set up for.
        [GamePatch(Feature, "Gameplay.Utilities.ModValueShipSpeed", "SpeedCheck", PatchKind.Prefix, Optional = true)]
        static void SpeedCheckPrefix(object __instance, out bool __state)
        {
            // Uses the ship that Choose recorded for this rule, or null when the fleet is inactive
            // or nothing was recorded.
            ShipRedirect.BeginOverride(FleetShips.Active ? RuleShip(__instance) : null);
            __state = true;
        }
        [GamePatch(Feature, "Gameplay.Utilities.ModValueShipSpeed", "SpeedCheck", PatchKind.Finalizer, Optional = true)]
        static void SpeedCheckFinalizer(bool __state) { if (__state) ShipRedirect.EndOverride(); }

        // One copy per ship and rule. The list is copied only when a rule in it is replaced.
        static IEnumerable<StatMod> ForShip(IEnumerable<StatMod> mods, StatCollection stats)
        {
            IList<StatMod> list = mods as IList<StatMod>;
            // An enumerable that is not an IList passes through unchanged.
            if (list == null) return mods;
            List<StatMod> changed = null;
            PlayerControlledShip ship = null;
            // The ship is looked up at most once per list and shared by every modifier in it
            // through ref.
            bool shipKnown = false;
            for (int i = 0; i < list.Count; i++)
            {
                StatMod mod = list[i];
                if (mod == null || !mod.IsDynamic) continue;
                StatMod kept = ForShip(mod, stats, ref ship, ref shipKnown);
                if (kept == mod) continue;
                // Copy-on-write: the caller's list is never changed. For [a, b, c] where b gets
                // copy b', a new list [a, b', c] is returned.
                if (changed == null) changed = new List<StatMod>(list);
                changed[i] = kept;
            }
            return changed != null ? (IEnumerable<StatMod>)changed : mods;
        }

        static StatMod ForShip(StatMod mod, StatCollection stats, ref PlayerControlledShip ship, ref bool shipKnown)
        {
            // A copy passes through unchanged, so copies never breed further copies.
            if (CopyMarks.TryGetValue(mod, out _)) return mod;
            // One that calls out to other mods' assemblies may have side effects a copy cannot have.
            if (!GameRules(mod)) return mod;

            // A modifier not set up yet is kept as the template of the copies other ships get.
            if (!IsSetUp(mod)) { KeepPristine(mod); return mod; }

            Home home;
            // A modifier with no recorded home, or one applied again to its own home collection,
            // is left alone.
            if (!Homes.TryGetValue(mod, out home) || home.Stats == stats) return mod;
            if (!shipKnown) { ship = ShipOfTree(stats); shipKnown = true; }
            if (ship == null) return mod;

            bool hadShip = !ReferenceEquals(home.Ship, null);
            // hadShip uses ReferenceEquals while alive uses Unity's ==, so hadShip without alive
            // means the home ship has been destroyed.
            bool alive = hadShip && home.Ship != null;
            // A rule that moved from one ship's stats to another's is set up again: its cached
            // rules react to the ship it was first set up for.
            bool held = (!hadShip || alive) && Holds(home.Stats, mod);
            // Same ship, different collection: the modifier is kept. Its home moves here only when
            // the old collection no longer holds it and is not itself being changed.
            if (alive && home.Ship == ship) { if (!held && !Changing.Contains(home.Stats)) home.Stats = stats; return mod; }
            if (held)
            {
                StatMod copy = CopyFor(mod, ship);
                // Suppose a modifier was set up in ship A's stats X and is applied to ship B while
                // X still holds it. B gets its own copy, or the shared original when no template
                // exists.
                return copy ?? mod;
            }
            // When it is not held, because it moved or its home ship is gone, it is reset. The
            // game's next Init makes Choose record the new ship.
            SetUpAgain(mod);
            return mod;
        }

        static bool GameRules(StatMod mod)
        {
            Assembly game = GameAssembly;
            // Every part, from the modifier itself to its dynamic value, must have a type from the
            // game's assembly.
            return mod != null && mod.GetType().Assembly == game
                && (mod.Mod == null || mod.Mod.GetType().Assembly == game)
                && (mod.TagConfiguration == null || mod.TagConfiguration.GetType().Assembly == game)
                && (mod.DynamicCondition == null || mod.DynamicCondition.GetType().Assembly == game)
                && (mod.DynamicValue == null || mod.DynamicValue.GetType().Assembly == game);
        }

        static bool IsSetUp(StatMod mod)
        {
            return (mod.DynamicCondition != null && mod.DynamicCondition.IsInitialized)
                || (mod.DynamicValue != null && mod.DynamicValue.IsInitialized);
        }

        static bool Holds(StatCollection stats, StatMod mod)
        {
            if (stats == null) return false;
            // Both active and inactive modifiers count as held.
            if (stats.ActiveModifiers != null && stats.ActiveModifiers.Contains(mod)) return true;
            StatTagCollection tags = stats as StatTagCollection;
            return tags != null && tags.InactiveModifiers != null && tags.InactiveModifiers.Contains(mod);
        }

        // The rule's dynamic rules are torn down and its condition and value marked as not set
        // up, so the game sets them up again for the ship it is now on.
        static void SetUpAgain(StatMod mod)
        {
            // If a needed setter is missing, nothing is torn down, so the modifier is never left
            // half reset.
            if ((mod.DynamicCondition != null && ConditionSetUp == null) || (mod.DynamicValue != null && ValueSetUp == null))
                return;
            mod.DestroyDynamicRules();
            // Clearing IsInitialized lets the next Init run in full instead of being skipped.
            if (mod.DynamicCondition != null) ConditionSetUp.Invoke(mod.DynamicCondition, new object[] { false });
            if (mod.DynamicValue != null) ValueSetUp.Invoke(mod.DynamicValue, new object[] { false });
            Log.Verbose("A stat rule that moved to another ship's stats is set up again for that ship.");
        }

        // The template is a deep copy of the modifier before it is set up, made without its
        // sources and target, which are kept beside it.
        static void KeepPristine(StatMod mod)
        {
            // Only the first template is kept for a modifier. A modifier without Mod gets none, so
            // CopyFor returns null for it later.
            if (mod.Mod == null || Templates.TryGetValue(mod, out Pristine stored)) return;
            IModifierSource source = mod.Mod.Source, information = mod.Mod.InformationSource;
            ModifiablePrimitive affected = mod.Mod.AffectedMod;
            // The copy must not carry the game's live objects along.
            mod.Mod.Source = null; mod.Mod.InformationSource = null; mod.Mod.AffectedMod = null;
            StatMod template;
            try { template = DeepCopy(mod); }
            finally { mod.Mod.Source = source; mod.Mod.InformationSource = information; mod.Mod.AffectedMod = affected; }
            // AffectedMod is not stored, so every copy starts with no AffectedMod.
            if (template != null) Templates.Add(mod, new Pristine { Template = template, Source = source, Information = information });
        }

        static StatMod DeepCopy(StatMod mod)
        {
            return ObjectExtensions.DeepCopy(mod);
        }

        static StatMod CopyFor(StatMod mod, PlayerControlledShip ship)
        {
            for (int i = 0; i < Copies.Count; i++)
                if (ReferenceEquals(Copies[i].Original, mod) && ReferenceEquals(Copies[i].Ship, ship)) return Copies[i].Copy;
            if (!Templates.TryGetValue(mod, out Pristine stored)) return null;
            // Each copy is a fresh deep copy of the template, so copies share no dynamic state.
            // Only the two sources are put back.
            StatMod copy = DeepCopy(stored.Template);
            if (copy == null || copy.Mod == null) return null;
            copy.Mod.Source = stored.Source;
            copy.Mod.InformationSource = stored.Information;
            // Marked so that ForShip never copies it again.
            CopyMarks.Add(copy, CopyMark);
            Copies.Add(new ShipCopy { Original = mod, Ship = ship, Copy = copy });
            Log.Verbose("A stat rule several ships use gets a copy of its own for " + FleetShips.Describe(ship) + ".");
            return copy;
        }

        // A ship's copies go with the ship.
        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "OnDestroy", PatchKind.Prefix, Optional = true)]
        static void ShipDestroyPrefix(PlayerControlledShip __instance)
        {
            if (Copies.Count == 0 || __instance == null) return;
            DropCopies(__instance);
        }

        // The end of the session drops every copy.
        [GamePatch(Feature, "GameSession", "OnSessionEnd", PatchKind.Postfix, Optional = true)]
        static void SessionEndPostfix()
        {
            if (Copies.Count > 0) DropCopies(null);
        }

        static void DropCopies(PlayerControlledShip ship)
        {
            // Walking backwards keeps RemoveAt from skipping entries. A null ship matches every
            // entry.
            for (int i = Copies.Count - 1; i >= 0; i--)
            {
                ShipCopy copy = Copies[i];
                if (ship != null && !ReferenceEquals(copy.Ship, ship)) continue;
                Copies.RemoveAt(i);
                // The entry is removed before teardown, so a teardown that throws still leaves it
                // out of the cache.
                try { if (IsSetUp(copy.Copy)) copy.Copy.DestroyDynamicRules(); }
                catch (Exception e) { Log.Failure("Removing a ship's copy of a stat rule", e); }
            }
        }
    }
}
