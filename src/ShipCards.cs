/*
 * Puts cards for the other ships on the HUD and refreshes them on every active Tick. Attach must
 * run first: it builds a team strip inside the HUD list and an enemy column on the right side, and
 * Tick does nothing until then. Tick recomputes which slots are friends and foes only when the own
 * slot, the ship count or the team mode changes. It rereads who is aboard each slot only when the
 * crew stamp or the room's player count changes. It then grows the card pools and fills one card
 * per slot, rebuilding text and icons only on change but hull bars and visibility every time.
 */
using System;
using System.Collections.Generic;
using CG.Game.Player;
using CG.Ship.Modules;
using CG.Ship.Repair;
using CG.Space;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // Cards for the other ships: one in the HUD list for each other ship of your
    // side, one on the right side for each enemy ship inside your helm's scan range.
    internal static class ShipCards
    {
        /// <summary>
        /// _root is used by Build for the hull rows and by PlaceEnemies to find the mission list;
        /// _team and _enemies stay null until Attach, which is what Tick checks.
        /// </summary>
        private static UnityEngine.UIElements.VisualElement _root, _list, _team, _enemies, _missionList;
        /// <summary>
        /// Card pools only grow; TeamCards[i] shows TeamSlots[i] and EnemyCards[i] shows
        /// EnemySlots[i], and cards past the slot count are hidden rather than removed.
        /// </summary>
        private static readonly List<Card> TeamCards = new List<Card>();
        private static readonly List<Card> EnemyCards = new List<Card>();
        private static readonly List<int> TeamSlots = new List<int>();
        private static readonly List<int> EnemySlots = new List<int>();
        /// <summary>
        /// Lists here are cleared and refilled, never removed, so a slot key may map to an empty
        /// list.
        /// </summary>
        private static readonly Dictionary<int, List<int>> CrewBySlot = new Dictionary<int, List<int>>();
        /// <summary>
        /// Shared empty list for slots with no crew entry; it is only read, never added to.
        /// </summary>
        private static readonly List<int> NoCrew = new List<int>();
        /// <summary>
        /// Start values no real slot, count or player total can equal, so the first Tick always
        /// rebuilds the slot lists and the first ReadCrews always reads.
        /// </summary>
        private static int _mySlot = int.MinValue, _ships = -1, _players = -1;
        /// <summary>
        /// Compared by reference in ReadCrews, so any new stamp object counts as a change.
        /// </summary>
        private static object _crewStamp;
        private static bool _teams;
        /// <summary>
        /// Caches the hull controller per ship, including a null result, so the child search runs
        /// once per ship until the next Attach.
        /// </summary>
        private static readonly Dictionary<PlayerControlledShip, HullDamageController> Hulls =
            new Dictionary<PlayerControlledShip, HullDamageController>();
        /// <summary>
        /// -1 differs from any real top, so the first PlaceEnemies always writes the style.
        /// </summary>
        private static float _enemiesTop = -1f;
        private static PlayerControlledShip _helmShip;
        private static Helm _helm;

        // Where the name plate starts.
        private const float PlateIndent = 76f;
        private const float CardGap = 6f;
        // Gap between one crew head and the next.
        private const float HeadGap = 3f;
        // The lowest the enemy cards may start, and their distance below the
        // mission list.
        private const float EnemiesTopMin = 150f;
        private const float EnemiesBelowObjectives = 16f;

        /// <summary>
        /// Type and the Text* fields record what the icon and plate were last built from; Heads is
        /// null on enemy cards, which never touch it.
        /// </summary>
        private sealed class Card
        {
            public VisualElement Root;
            public Label Plate;
            public VisualElement Heads;
            public HudHullRow Hull;
            /// <summary>
            /// Starting at Empty means the icon is first set when a slot's type differs from Empty.
            /// </summary>
            public GUIDUnion Type = GUIDUnion.Empty();
            public string Text;
            public int TextSlot = -1;
            public bool TextTeams;
            public string TextType;
            public readonly List<HeadIcon> HeadIcons = new List<HeadIcon>();
        }

        // Stands the cards up on the client's own HUD.
        public static void Attach(VisualElement root, VisualElement list)
        {
            // Attach can run again; the old containers are removed and the pools and caches
            // emptied so every card is rebuilt against the new root, and resetting _mySlot forces
            // the slot lists to be recomputed on the next Tick.
            if (_team != null)
                _team.RemoveFromHierarchy();
            if (_enemies != null)
                _enemies.RemoveFromHierarchy();
            TeamCards.Clear();
            EnemyCards.Clear();
            Hulls.Clear();
            _root = root;
            _list = list;
            _missionList = null;
            _enemiesTop = -1f;
            _mySlot = int.MinValue;
            _helmShip = null;
            _helm = null;

            _team = new VisualElement
            {
                name = "FleetShipCards",
                pickingMode = PickingMode.Ignore
            };
            _team.style.flexDirection = FlexDirection.Column;
            _team.style.marginTop = CardGap;
            // Hidden until Tick finds at least one friendly slot.
            _team.style.display = DisplayStyle.None;
            list.Add(_team);

            // On the right side of the screen; its top follows the mission
            // list's bottom while any enemy card shows.
            var right = root.Q("RightSide") ?? root;
            _enemies = new VisualElement
            {
                name = "FleetEnemyCards",
                pickingMode = PickingMode.Ignore
            };
            // Pinned to the right edge; top starts at the floor and is moved only by PlaceEnemies.
            _enemies.style.position = Position.Absolute;
            _enemies.style.right = 0;
            _enemies.style.top = EnemiesTopMin;
            _enemies.style.flexDirection = FlexDirection.Column;
            _enemies.style.alignItems = Align.FlexEnd;
            _enemies.style.display = DisplayStyle.None;
            right.Add(_enemies);
        }

        /// <summary>
        /// Shifts the strip left by the given indent from a base of 17, e.g. indent 10 gives a
        /// margin of 7 and indent 20 gives -3; it has no effect before Attach.
        /// </summary>
        public static void SetIndent(float indent)
        {
            if (_team != null)
                _team.style.marginLeft = 17f - indent;
        }

        public static void Tick(bool active)
        {
            // Any exception below is logged and swallowed, so a failure hides nothing else and
            // never reaches the caller.
            if (_team == null) return;
            try
            {
                // Inactive only hides the two containers; cards and caches are kept for the next
                // active tick.
                if (!active)
                {
                    _team.style.display = DisplayStyle.None;
                    _enemies.style.display = DisplayStyle.None;
                    return;
                }

                CrewEntry own;
                // The result is not checked, so when no entry exists own keeps its default value
                // and its Slot is used as it stands.
                FleetShips.TryGetEntry(FleetShips.LocalActor, out own);
                int ships = FleetSession.ShipCount;
                bool teams = FleetApi.IsTeamMatch;
                if (own.Slot != _mySlot || ships != _ships || teams != _teams)
                {
                    _mySlot = own.Slot;
                    _ships = ships;
                    _teams = teams;
                    TeamSlots.Clear();
                    TeamSlots.AddRange(CrewRules.OtherShipsOfSide(own.Slot, ships, teams));
                    EnemySlots.Clear();
                    EnemySlots.AddRange(CrewRules.EnemyShips(own.Slot, ships, teams));
                }

                // Must run before the team cards are filled, because ShowTeamShip reads
                // CrewBySlot.
                ReadCrews();

                Ensure(TeamCards, TeamSlots.Count, _team, true);
                for (int i = 0; i < TeamSlots.Count; i++)
                    ShowTeamShip(TeamCards[i], TeamSlots[i], teams);
                _team.style.display = TeamSlots.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // Keep the team strip last in its list, so it draws on top.
                if (_team.parent == _list && _list.IndexOf(_team) != _list.childCount - 1)
                    _team.BringToFront();

                // Looked up once per tick and shared by every enemy range test.
                var helm = LocalHelm();
                Ensure(EnemyCards, EnemySlots.Count, _enemies, false);
                int shown = 0;
                for (int i = 0; i < EnemySlots.Count; i++)
                    if (ShowEnemyShip(EnemyCards[i], EnemySlots[i], helm))
                        shown++;
                _enemies.style.display = shown > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // The mission list position only matters while the column shows, so placement is
                // skipped otherwise.
                if (shown > 0)
                    PlaceEnemies();
            }
            catch (Exception e)
            {
                Log.Failure("Showing the other ships' cards", e);
            }
        }

        // One line per live card, for the debug readout: where it sits, what it
        // carries and how many heads are being dimmed.
        internal static string Describe()
        {
            if (_team == null) return "not set up";
            var lines = new List<string>();
            foreach (var card in TeamCards)
                lines.Add(DescribeCard(card));
            foreach (var card in EnemyCards)
                lines.Add(DescribeCard(card));
            return lines.Count > 0 ? string.Join("; ", lines.ToArray()) : "none";
        }

        private static string DescribeCard(Card card)
        {
            // resolvedStyle reflects the last layout pass, so a card shown this tick can still
            // read as hidden until layout runs.
            if (card.Root.resolvedStyle.display == DisplayStyle.None)
                return card.Root.name + " hidden";
            int dead = 0;
            foreach (var head in card.HeadIcons)
                if (head.Dead) dead++;
            // The trailing flag is true when the hull icon resolved to either a sprite or a
            // texture.
            return card.Root.name + " " + card.Text + " at " + card.Root.worldBound
                + ", " + card.HeadIcons.Count + " heads (" + dead + " dead), icon "
                + (card.Hull.Icon.resolvedStyle.backgroundImage.sprite != null
                   || card.Hull.Icon.resolvedStyle.backgroundImage.texture != null);
        }

        /// <summary>
        /// Names count from 1 in pool order: with one card present and count 3, it builds
        /// FleetShipCard2 and FleetShipCard3; cards below count are shown or hidden by their
        /// caller.
        /// </summary>
        private static void Ensure(List<Card> cards, int count, VisualElement parent, bool team)
        {
            while (cards.Count < count)
            {
                var card = Build(team ? "FleetShipCard" + (cards.Count + 1) : "FleetEnemyCard" + (cards.Count + 1), team);
                cards.Add(card);
                parent.Add(card.Root);
            }
            for (int i = count; i < cards.Count; i++)
                cards[i].Root.style.display = DisplayStyle.None;
        }

        private static Card Build(string name, bool team)
        {
            var card = new Card();
            card.Root = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            card.Root.style.flexDirection = FlexDirection.Column;
            // New cards start hidden until a Show call decides.
            card.Root.style.marginBottom = 15f;
            card.Root.style.display = DisplayStyle.None;

            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = 22;
            // The plate and heads row starts PlateIndent in from the card's left edge.
            row.style.marginLeft = PlateIndent;

            card.Plate = Ui.HudLabel("", 14, Color.white);
            card.Plate.name = name + "Name";
            card.Plate.enableRichText = true;
            card.Plate.style.unityFontStyleAndWeight = FontStyle.Normal;
            card.Plate.style.whiteSpace = WhiteSpace.NoWrap;
            card.Plate.style.unityTextAlign = TextAnchor.MiddleLeft;
            card.Plate.style.flexShrink = 0;
            row.Add(card.Plate);

            if (team)
            {
                card.Heads = new VisualElement { name = name + "Crew", pickingMode = PickingMode.Ignore };
                card.Heads.style.flexDirection = FlexDirection.Row;
                card.Heads.style.alignItems = Align.Center;
                card.Heads.style.marginLeft = 10;
                row.Add(card.Heads);
            }
            card.Root.Add(row);

            // The card's hull bar, tinted as bad for an enemy ship.
            card.Hull = new HudHullRow(_root, name);
            if (!team) card.Hull.FillTint = "ui-tint-color__bad";
            card.Root.Add(card.Hull.Row);
            return card;
        }

        private static void ShowTeamShip(Card card, int slot, bool teams)
        {
            // A lost ship is still shown even when no ship object exists; Hull(null) then yields 0
            // and the lost flag goes to the bar.
            var ship = FleetShips.BySlot(slot);
            bool lost = FleetShips.IsLost(slot);
            if (ship == null && !lost)
            {
                card.Root.style.display = DisplayStyle.None;
                return;
            }

            card.Hull.Show(Hull(ship), Repairable(ship), lost);
            // The type name is part of the text key, so the plate is rebuilt when the ship type's
            // name changes, not only when the slot does.
            string type = FleetSlots.TypeNameOf(slot, false);
            if (TextChanged(card, slot, teams, type))
                SetText(card, "<b>" + FleetSlots.Name(slot, teams) + "</b>"
                    + (string.IsNullOrEmpty(type) ? "" : "  " + type), Color.white);

            // The icon is reloaded only when the type value changes.
            var top = FleetSlots.TypeOf(slot, false);
            if (top != card.Type)
            {
                card.Type = top;
                card.Hull.SetIcon(FleetSlots.TypeIcon(top));
            }

            if (!CrewBySlot.TryGetValue(slot, out List<int> crew))
                crew = NoCrew;
            // A positive HeadsForTest replaces the real crew count.
            int heads = HeadsForTest > 0 ? HeadsForTest : crew.Count;
            while (card.HeadIcons.Count < heads)
            {
                var head = new HeadIcon();
                // Only heads after the first get a left gap, so the row starts flush.
                if (card.HeadIcons.Count > 0) head.style.marginLeft = HeadGap;
                card.HeadIcons.Add(head);
                card.Heads.Add(head);
            }
            // Extra heads are dropped from the end, so existing heads keep their positions.
            while (card.HeadIcons.Count > heads)
            {
                card.HeadIcons[card.HeadIcons.Count - 1].RemoveFromHierarchy();
                card.HeadIcons.RemoveAt(card.HeadIcons.Count - 1);
            }
            for (int i = 0; i < heads; i++)
                card.HeadIcons[i].Dead = HeadsForTest > 0
                    ? i % 3 == 2 : !Alive(crew[i]);

            card.Root.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Returns whether the card shows, so Tick can count visible enemy cards; a missing, lost
        /// or out-of-range ship hides it, and the test flag skips only the range test.
        /// </summary>
        private static bool ShowEnemyShip(Card card, int slot, Helm helm)
        {
            var ship = FleetShips.BySlot(slot);
            if (ship == null || FleetShips.IsLost(slot) || (!EnemiesInRangeForTest && !InRange(ship, helm)))
            {
                card.Root.style.display = DisplayStyle.None;
                return false;
            }

            card.Hull.Show(Hull(ship), Repairable(ship), false);

            // Enemy plates always use team naming and no type name, so only a slot change rebuilds
            // them.
            if (TextChanged(card, slot, true, null))
            {
                Color colour = FleetApi.TeamColor(CrewRules.TeamOf(slot, true));
                // The icon tint follows the plate colour only when the text actually changed.
                if (SetText(card, "<b>" + FleetSlots.Name(slot, true) + "</b>", colour))
                    card.Hull.Icon.style.unityBackgroundImageTintColor = colour;
            }

            var top = FleetSlots.TypeOf(slot, false);
            if (top != card.Type)
            {
                card.Type = top;
                card.Hull.SetIcon(FleetSlots.TypeIcon(top));
            }

            card.Root.style.display = DisplayStyle.Flex;
            return true;
        }

        // The text and the icon only change when the slot does, so they are
        // rebuilt on that; the hull fill and the visibility every tick
        private static bool TextChanged(Card card, int slot, bool teams, string type)
        {
            // The first call always returns true because Text starts null; a true result still
            // leaves SetText to skip an unchanged string.
            if (card.Text != null && slot == card.TextSlot
                && teams == card.TextTeams && string.Equals(type, card.TextType))
                return false;
            card.TextSlot = slot;
            card.TextTeams = teams;
            card.TextType = type;
            return true;
        }

        // Returns true when the text changed, so a caller can follow it with
        // anything that depends on it (the tint that goes with the colour).
        private static bool SetText(Card card, string text, Color colour)
        {
            if (text == card.Text) return false;
            card.Text = text;
            card.Plate.text = text;
            card.Plate.style.color = colour;
            return true;
        }

        private static bool InRange(PlayerControlledShip ship, Helm helm)
        {
            if (helm == null) return false;
            // Strictly inside the helm's scan range.
            float range = helm.ScanRange.Value;
            // Compares squared lengths to avoid a square root: with range 100, a ship 99.9 away is
            // in and one exactly 100 away is out; a null helm shows no enemies at all.
            return (ship.transform.position - helm.transform.position).sqrMagnitude < range * range;
        }

        // The helm of our own ship or, when that is missing or lost, of the
        // ship we are aboard; cached per ship
        private static Helm LocalHelm()
        {
            // If the own ship is absent or lost, the ship the player is aboard stands in;
            // GetModule runs only when that ship changes, and no ship means no helm.
            var own = FleetShips.LocalShip;
            if (own == null || FleetShips.IsLost(FleetShips.Slot(own)))
                own = FleetShips.AboardShip(LocalPlayer.Instance);
            if (own != _helmShip)
            {
                _helmShip = own;
                _helm = own != null ? own.GetModule<Helm>() : null;
            }
            return _helm;
        }

        // The ship's hull as a fraction of its maximum
        private static float Hull(PlayerControlledShip ship)
        {
            if (ship == null) return 0f;
            float max = ship.MaxHitPoints.Value;
            // For example 300 of 1200 hit points gives 0.25; a zero or negative maximum gives 0
            // instead of dividing.
            return max > 0f ? ship.HitPoints / max : 0f;
        }

        // What of the missing hull can be repaired; the controller is cached per ship
        private static float Repairable(PlayerControlledShip ship)
        {
            if (ship == null) return 0f;
            if (!Hulls.TryGetValue(ship, out var controller))
            {
                controller = ship.GetComponentInChildren<HullDamageController>();
                Hulls[ship] = controller;
            }
            // Yields 0 when the ship has no controller or the controller has no state yet.
            return controller != null && controller.State != null ? controller.State.RepairableHpFraction : 0f;
        }

        // Who is aboard each slot, lowest actor numbers first, rebuilt when the
        // crews or the players change.
        private static void ReadCrews()
        {
            object stamp = FleetShips.CrewStamp;
            var room = Photon.Pun.PhotonNetwork.CurrentRoom;
            int players = room != null ? room.PlayerCount : 0;
            // Either a new crew stamp or a change in the number of players in the room triggers a
            // rebuild, since a leaving player drops a head.
            if (stamp == _crewStamp && players == _players)
                return;
            _crewStamp = stamp;
            _players = players;
            foreach (var list in CrewBySlot.Values)
                list.Clear();
            foreach (var entry in FleetShips.Crews().Values)
            {
                // Entries without a slot, still waiting, or whose actor is not in the current room
                // get no head.
                if (entry.Slot < 0 || entry.State == CrewState.Waiting
                    || room == null || room.GetPlayer(entry.Actor, false) == null)
                    continue;
                if (!CrewBySlot.TryGetValue(entry.Slot, out var list))
                    CrewBySlot[entry.Slot] = list = new List<int>();
                list.Add(entry.Actor);
            }
            // Ascending actor order keeps each head in the same place between rebuilds.
            foreach (var list in CrewBySlot.Values)
                list.Sort();
        }

        // Alive means a character is found and is not dead; a player we cannot
        // see at all counts as dead.
        private static bool Alive(int actor)
        {
            // The local actor is looked up through LocalPlayer rather than the character table.
            var character = actor == FleetShips.LocalActor
                ? CG.Game.Player.LocalPlayer.Instance : FleetShips.CharacterOf(actor);
            return character != null && !PlayerLife.IsDead(character);
        }

        // Under the bottom edge of the mission list, with EnemiesTopMin as the floor.
        private static void PlaceEnemies()
        {
            // Re-queried when not cached or when the cached element has left its panel.
            if (_missionList == null || _missionList.panel == null)
                _missionList = _root.Q("MissionList");
            float top = EnemiesTopMin;
            if (_missionList != null && _enemies.parent != null
                && _missionList.resolvedStyle.display != DisplayStyle.None)
            {
                // The mission list's bottom is converted into the column parent's space, e.g. a
                // bottom at 200 puts the column at 216, while a bottom at 100 leaves it at the
                // floor of 150.
                float bottom = _enemies.parent.WorldToLocal(new Vector2(0, _missionList.worldBound.yMax)).y;
                if (!float.IsNaN(bottom))
                    top = Mathf.Max(top, bottom + EnemiesBelowObjectives);
            }
            // Moves under half a unit are ignored so the style is not rewritten on every tick.
            if (Mathf.Abs(top - _enemiesTop) < 0.5f)
                return;
            _enemiesTop = top;
            _enemies.style.top = top;
        }

        // Test hooks
        internal static bool EnemiesInRangeForTest;
        internal static int HeadsForTest;
    }
}
