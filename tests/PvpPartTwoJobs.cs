// Fleet Battle (PvP), part two (J30 J31 J32 J35 J36), each job started the way the game
// reaches it: a hosted match (Host.StartMission with team picks), the game's own methods that the
// plug-in patched, and the messages the other players send.
using System.Collections.Generic;
using System.Linq;
using CG.Client.Ship;
using CG.Game;
using CG.Game.Player;
using CG.Objects;
using CG.Space;
using CG.Ship.Modules.Weapons;
using Gameplay.Carryables;
using Gameplay.CompositeWeapons;
using Gameplay.Quests;
using Photon.Pun;
using ResourceAssets;
using UI.ObjectMarker;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace VoidCrewFleet.Tests
{
    internal static class PvpMatchSetup
    {
        /// <summary>A hosted match of BLUE 1 (slot 0) against RED 1 (slot 1): the host (actor 1) and
        /// actor 3 fly BLUE 1, actor 2 flies RED 1 (or the given picks of actor to slot).</summary>
        public static void Match(Dictionary<int, int> picks = null)
        {
            picks = picks ?? new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 0 } };
            Host.StartMission(Host.Plan(FleetMode.PvP, Mathf.Max(2, picks.Values.Max() + 1)), picks.Keys.Where(a => a != 1).ToArray(), picks);
        }

        /// <summary>The notices the host sent to one actor since the mark.</summary>
        public static List<string> NoticesTo(int outboxMark, int actor) => Host.Events(outboxMark, Msg.Notice)
            .Where(s => s.TargetActors != null && s.TargetActors.Contains(actor)).Select(s => (string)((object[])s.Content)[1]).ToList();

        /// <summary>A copy of a registered item, spawned by the game in the active sector; it is the
        /// given actor's network object, and that actor's character picks it up.</summary>
        public static CarryableObject GiveItem(int actor, GUIDUnion item)
        {
            Player character = FleetShips.CharacterOf(actor);
            var spawned = CG.Game.Scenarios.Actions.SpawnUtils.Spawn(new CG.Game.Scenarios.Actions.SpawnSetup(new CloneStarObjectRef(item)),
                new CG.Game.Scenarios.Actions.SpawnHandle(GameSessionManager.ActiveSector, character.transform.position, Quaternion.identity));
            var carryable = (CarryableObject)spawned.Single();
            PhotonView view = carryable.photonView;
            view.ViewID = actor * 1000 + 500;
            while (PhotonView.Find(view.ViewID) != view) view.ViewID++;
            view.OwnerActorNr = actor;
            character.Carrier.SetPayload(carryable);
            carryable.Carrier = character;
            return carryable;
        }

        public static Transform OutsidePanel(PlayerControlledShip ship) =>
            ship.GetComponentInChildren<Airlock>().ButtonPanels.Last().transform;
    }

    // J35: the airlock hacking terminal.
    public class HackTerminalJobs
    {
        public HackTerminalJobs() => Host.Reset();

        private static void Plug(int actor, int terminalView, PlayerControlledShip ship) =>
            PhotonHost.Deliver(actor, Net.EventCode, new object[] { (byte)Msg.HackPlug, terminalView, FleetShips.ViewId(ship), 0 });

        [Fact]
        public void BluePlugsATerminalIntoRedsAirlockAndGetsItsDoorsAfterAMinute()
        {
            PvpMatchSetup.Match();
            PlayerControlledShip red = Mission.Ship(1);
            CarryableObject terminal = PvpMatchSetup.GiveItem(3, HackTerminal.Guid);
            FleetShips.CharacterOf(3).transform.position = PvpMatchSetup.OutsidePanel(red).position;
            int outbox = PhotonHost.Outbox.Count, mark = Host.Mark;

            Plug(3, terminal.photonView.ViewID, red);

            Assert.NotNull(Mission.RoomValue("VCF_Hack"));
            Assert.Equal(new[] { terminal.photonView.ViewID }, Mission.RoomInts("VCF_HackUsed"));
            PhotonHost.Sent taken = Host.Events(outbox, Msg.HackTaken).Single();
            Assert.Equal(new[] { 3 }, taken.TargetActors);
            Assert.Equal(terminal.photonView.ViewID, ((object[])taken.Content)[1]);
            Assert.Contains("Player 3 (BLUE) is hacking RED 1's airlock: one minute to pull the terminal out!", Mission.Notices(outbox));
            Assert.False(PvpHack.HasAccess(0, red));

            EngineLoop.Run(61f, 0.25f);
            Assert.Contains("BLUE hacked RED 1's airlock: BLUE can open its doors for five minutes!", Mission.Notices(outbox));
            Assert.True(PvpHack.HasAccess(0, red));
            Assert.False(PvpHack.HasAccess(1, red));
            Assert.True(terminal == null);   // the host took the spent terminal away
            Assert.True(Host.Logged("the host removed it.", mark));

            EngineLoop.Run(300f, 0.25f);
            Assert.Contains("BLUE's door access to RED 1 is over.", Mission.Notices(outbox));
            Assert.False(PvpHack.HasAccess(0, red));
            Assert.Null(Mission.RoomValue("VCF_Hack"));
        }

        // The host refuses a plug, with a notice to the sender, whatever is wrong with it.
        [Fact]
        public void APlugIsRefusedForTheOwnShipWithoutATerminalFromAfarOrTwice()
        {
            PvpMatchSetup.Match();
            PlayerControlledShip blue = Mission.Ship(0), red = Mission.Ship(1);
            CarryableObject terminal = PvpMatchSetup.GiveItem(3, HackTerminal.Guid);
            Player hacker = FleetShips.CharacterOf(3);
            int view = terminal.photonView.ViewID, outbox = PhotonHost.Outbox.Count;

            hacker.transform.position = PvpMatchSetup.OutsidePanel(blue).position;
            Plug(3, view, blue);
            hacker.transform.position = PvpMatchSetup.OutsidePanel(red).position + new Vector3(0f, 0f, -8f);
            Plug(3, view, red);
            hacker.transform.position = PvpMatchSetup.OutsidePanel(red).position;
            PhotonHost.Deliver(3, Net.EventCode, new object[] { (byte)Msg.HackPlug, view, FleetShips.ViewId(red), 5 });
            hacker.Carrier.SetPayload(null);
            Plug(3, view, red);
            Plug(2, view, blue);   // RED's player, with BLUE's terminal
            Assert.Equal(new[]
            {
                "That's your own ship's airlock.", "Get closer to the airlock's outside panel.", "That airlock can't be hacked.",
                "You need to be holding a hacking terminal.", "You need to be holding a hacking terminal.",
            }, PvpMatchSetup.NoticesTo(outbox, 3).Concat(PvpMatchSetup.NoticesTo(outbox, 2)));
            Assert.Null(Mission.RoomValue("VCF_Hack"));

            hacker.Carrier.SetPayload(terminal);
            Plug(3, view, red);
            Plug(3, view, red);
            Assert.Equal("That airlock is being hacked already, or is hacked.", PvpMatchSetup.NoticesTo(outbox, 3).Last());
            Assert.Single(Host.Events(outbox, Msg.HackTaken));
        }

        // Only a defender at the panel pulls a terminal out; the attackers can't, nor can anyone from afar.
        [Fact]
        public void OnlyADefenderAtThePanelPullsTheTerminalOut()
        {
            PvpMatchSetup.Match();
            PlayerControlledShip red = Mission.Ship(1);
            CarryableObject terminal = PvpMatchSetup.GiveItem(3, HackTerminal.Guid);
            FleetShips.CharacterOf(3).transform.position = PvpMatchSetup.OutsidePanel(red).position;
            Plug(3, terminal.photonView.ViewID, red);
            object[] pull = { (byte)Msg.HackPull, FleetShips.ViewId(red), 0 };
            int outbox = PhotonHost.Outbox.Count;

            PhotonHost.Deliver(3, Net.EventCode, pull);
            PhotonHost.Deliver(2, Net.EventCode, pull);
            Assert.NotNull(Mission.RoomValue("VCF_Hack"));

            FleetShips.CharacterOf(2).transform.position = PvpMatchSetup.OutsidePanel(red).position;
            PhotonHost.Deliver(2, Net.EventCode, pull);
            Assert.Null(Mission.RoomValue("VCF_Hack"));
            Assert.Equal(new[] { "Player 2 pulled the hacking terminal out of RED 1's airlock." }, Mission.Notices(outbox));
            EngineLoop.Run(61f, 0.5f);
            Assert.False(PvpHack.HasAccess(0, red));
        }

        // The host defends RED 1 with a terminal of its own in hand: aimed at BLUE's, holding Fire
        // 3 s pulls it out.
        [Fact]
        public void ADefenderHoldingATerminalPullsTheEnemysOut()
        {
            PvpMatchSetup.Match(new Dictionary<int, int> { { 1, 1 }, { 2, 0 }, { 3, 1 } });
            PlayerControlledShip red = Mission.Ship(1);
            CarryableObject theirs = PvpMatchSetup.GiveItem(2, HackTerminal.Guid);
            FleetShips.CharacterOf(2).transform.position = PvpMatchSetup.OutsidePanel(red).position;
            Plug(2, theirs.photonView.ViewID, red);
            PvpMatchSetup.GiveItem(1, HackTerminal.Guid);
            FleetShips.CharacterOf(1).transform.position = PvpMatchSetup.OutsidePanel(red).position;
            Host.Run(0.5f);
            Vector3 model = GameObject.Find("VCF_HackTerminalModel").transform.position;
            Camera.main.transform.SetPositionAndRotation(model + new Vector3(0f, 0f, -1.5f), Quaternion.identity);

            UnityEngine.InputSystem.InputSystem.StandInHold("<Mouse>/leftButton", true);
            try { Host.Run(3.5f); }
            finally { UnityEngine.InputSystem.InputSystem.StandInHold("<Mouse>/leftButton", false); }
            Assert.Null(Mission.RoomValue("VCF_Hack"));
        }

        // PvP fabricators sell the terminal at the plan's price (1 to 60 alloys); other shops don't,
        // no socket but a shelf takes it, and it can't be copied.
        [Fact]
        public void PvpFabricatorsSellTheTerminalAtThePlansPriceAndItStaysOutOfSocketsAndCopiers()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            Assert.Empty(new FabricatorData(null, new CraftData()).CraftingData.Craftables);
            Host.Reset();

            PvpMatchSetup.Match();
            FleetPlan plan = FleetSession.Current;
            UI.LoadoutTerminal.PurchasableItem item = new FabricatorData(null, new CraftData()).CraftingData.Craftables[HackTerminal.Guid];
            Assert.True(item.IsUnlocked);
            Assert.Equal(10, item.CraftingRules.Creation.Amount);
            Assert.True(Host.Logged("PvP fabricators offer the Airlock Hacking Terminal for 10 alloys.", 0));
            try
            {
                foreach (var (cost, price) in new[] { (0, 1), (100, 60), (25, 25) })
                {
                    plan.HackCost = cost;
                    Assert.Equal(price, new FabricatorData(null, new CraftData()).CraftingData.Craftables[HackTerminal.Guid].CraftingRules.Creation.Amount);
                }
            }
            finally
            {
                plan.HackCost = HackTerminal.DefaultCost;
                new FabricatorData(null, new CraftData());
            }

            CarryableObject terminal = PvpMatchSetup.GiveItem(2, HackTerminal.Guid), shard = PvpMatchSetup.GiveItem(2, GameContent.DataShard);
            var socket = new GameObject("Socket").AddComponent<CG.Ship.Hull.CarryablesSocket>();
            var shelf = new GameObject("Shelf").AddComponent<CG.Ship.Hull.CarryablesShelf>();
            var shelved = new GameObject("Shelf socket").AddComponent<CG.Ship.Hull.CarryablesSocket>();
            shelved.transform.SetParent(shelf.transform, false);
            Assert.Equal(new[] { false, true, true }, new[] { socket.DoesAccept(terminal), socket.DoesAccept(shard), shelved.DoesAccept(terminal) });
            var copier = new GameObject("Copier").AddComponent<CG.Ship.Object.InteractiveCarryableItemCopier>();
            Assert.True(copier.GetGuidOfCopyableCarryable(terminal).IsNull);
            Assert.Equal(GameContent.DataShard, copier.GetGuidOfCopyableCarryable(shard));
        }
    }

    // J36: the arena, its mirrored salvage and the supply drops.
    public class ArenaJobs
    {
        public ArenaJobs() => Host.Reset();

        // The session of an endless run with the given seed.
        private static GameSession EndlessRun(int seed)
        {
            GameSession session = Host.MissionSession();
            session.SessionQuestAsset = DataTable<QuestTable>.Instance.EndlessQuest;
            session.QuestSeed = seed;
            return session;
        }

        private static List<OrbitObject> Objects(GUIDUnion asset) =>
            GameSessionManager.ActiveSector.OrbitObjects.Where(o => o != null && o.assetGuid == asset).ToList();

        [Fact]
        public void TheMatchIsInTheChosenArenaWithMirroredSalvageAndASupplyDropEveryFiveMinutes()
        {
            FleetPlan plan = Host.Plan(FleetMode.PvP, 2);
            plan.Arena = "Dz-A";
            int mark = Host.Mark;
            try
            {
                Host.StartMission(plan, new[] { 2 }, new Dictionary<int, int> { { 1, 0 }, { 2, 1 } }, EndlessRun(7));
                Assert.True(Host.Logged("PvP arena: the match is in Ice field (Dz-A) instead of Empty sector.", mark));
                Assert.Equal("Ice field", GameSessionManager.ActiveSector.SectorAsset.name);

                // The teams 3600 m apart on the arena's axis (yaw 15) through its centre, facing each other.
                Vector3 centre = new Vector3(0f, 500f, -3000f), along = Quaternion.Euler(0f, 15f, 0f) * Vector3.forward;
                Assert.True(Vector3.Distance(centre - along * 1800f, Mission.Ship(0).transform.position) < 0.1f);
                Assert.True(Vector3.Distance(centre + along * 1800f, Mission.Ship(1).transform.position) < 0.1f);
                Assert.Equal(195f, Mission.Ship(1).transform.rotation.eulerAngles.y, 1);

                Assert.True(Host.Logged("PvP arena: placed 12 salvage spots, mirrored for both teams.", mark));
                Assert.Equal(GameSessionManager.ActiveSession.GameSessionID, Mission.RoomValue("VCF_ArenaPoi"));
                List<OrbitObject> containers = Objects(GameContent.SuppliesContainer);
                Assert.Equal(2, containers.Count);
                Assert.Equal(new Vector3(-499f, 500f, -5248f), containers[0].transform.position);
                Assert.Equal(new Vector3(499f, 500f, -752f), containers[1].transform.position);
                Assert.Equal(2, Objects(GameContent.VoidFish).Count);

                int outbox = PhotonHost.Outbox.Count;
                EngineLoop.Run(295f, 0.5f);   // the first drop is five minutes after play began
                Assert.Empty(Objects(GameContent.AlloyCluster));
                Assert.True(Host.Logged("PvP arena: BLUE 1 starts clear of the rocks.", mark));
                EngineLoop.Run(6f, 0.5f);
                Assert.Contains("A supply drop of alloys is arriving between the teams. Shoot it open and grab the alloys!", Mission.Notices(outbox));
                Assert.All(Objects(GameContent.AlloyCluster), drop => Assert.Equal(new Vector3(1545f, 800f, -3414f), drop.transform.position));
                Assert.Equal(2, Objects(GameContent.AlloyCluster).Count);
            }
            finally
            {
                Host.Reset();
            }
        }

        // The arena the plan names, else the one of the run's solar system; an unknown name reads as
        // auto, off keeps the starting sector, and so does an arena that can't be loaded.
        [Fact]
        public void TheArenaIsChosenByNameOrByTheRunsSolarSystem()
        {
            GameSession session = Host.MissionSession();
            GameSessionManager.SetActiveSession(session, null);
            FleetPlan plan = Host.Plan(FleetMode.PvP, 2);
            FleetSession.Attach(session, plan);
            string In(string arena, int seed)
            {
                plan.Arena = arena;
                return EndlessQuestGenerator.CreateEndlessQuest(seed).StartSector.SectorAsset.name;
            }
            try
            {
                var bySystem = new Dictionary<string, string> { { "Temperance", "Ice field" }, { "Vigilance", "Lava and asteroids" }, { "Bravery", "Asteroid field" } };
                for (int seed = 0; seed < 6; seed++)
                {
                    string system = EndlessQuestGenerator.CreateEndlessQuest(seed).Context.CurrentSection.SolarSystem.name;
                    Assert.Equal(bySystem[system], In("auto", seed));
                    Assert.Equal(bySystem[system], In("moon", seed));
                }
                Assert.Equal("Survival arena", In("defiance", 0));
                Assert.Equal("Empty sector", In("off", 0));

                string configured = Settings.PvpArena.Value;
                Settings.PvpArena.Value = "moon";
                Assert.Equal("auto", Settings.PvpArena.Value);
                Settings.PvpArena.Value = configured;

                ScriptableObjectDef ice = ScriptableObjectContainer.Instance.GetItem(GameContent.IceField);
                ScriptableObjectContainer.Instance.AssetDescriptions.Remove(ice);
                int mark = Host.Mark;
                try { Assert.Equal("Empty sector", In("Dz-A", 0)); }
                finally { ScriptableObjectContainer.Instance.Add(ice); }
                Assert.True(Host.Logged("PvP arena Dz-A could not be loaded; the match uses the empty starting sector.", mark));
                Assert.False(PvpArena.StartPositions(2000f, out Vector3 blue, out _, out Vector3 red, out _));
                Assert.Equal(new[] { new Vector3(0f, 0f, -1000f), new Vector3(0f, 0f, 1000f) }, new[] { blue, red });

                FleetSession.Attach(session, Host.Plan(FleetMode.Coop, 2));
                Assert.Equal("Empty sector", EndlessQuestGenerator.CreateEndlessQuest(0).StartSector.SectorAsset.name);
            }
            finally
            {
                Host.Reset();
            }
        }
    }

    // J32: point defences and auto-turrets shoot enemy players floating in space.
    public class TurretJobs
    {
        public TurretJobs() => Host.Reset();

        private const string Warning = "The enemy ship's turrets are shooting at you! Get inside or out of their sight.";

        // A part of a ship (or of another part), added where it belongs before it wakes up.
        private static T Part<T>(Component parent, string name) where T : Component
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            return part.AddComponent<T>();
        }

        // A point defence on the ship's hull, its pivot looking along the ship.
        private static KineticPointDefenseModule PointDefense(PlayerControlledShip ship)
        {
            var module = Part<KineticPointDefenseModule>(ship.Hull, "Point defense");
            module.Pivot = Part<WeaponPivot>(module, "Pivot");
            return module;
        }

        // An auto-turret on the ship's hull: a gun with its pivot and barrel, run by its controller.
        private static CompositeWeaponModule AutoTurret(PlayerControlledShip ship)
        {
            var gun = Part<CompositeWeaponModule>(ship.Hull, "Auto-turret");
            gun.Pivot = Part<WeaponPivot>(gun, "Pivot");
            gun.ActiveOutsideElementCollection.Barrels.Add(Part<WeaponBarrelProjectile>(gun.Pivot, "Barrel"));
            Part<AutoShootingTurretController>(gun, "Controller");
            return gun;
        }

        private static void FloatAt(Player character, Vector3 at)
        {
            character.Platform = character.ZonedPlatform = null;
            character.transform.position = at;
        }

        // The hits the host sent to one player since the mark: power and where they came from.
        private static List<object[]> HitsTo(int outboxMark, int actor) => Host.Events(outboxMark, Msg.TurretHit)
            .Where(s => s.TargetActors.SequenceEqual(new[] { actor })).Select(s => (object[])s.Content).ToList();

        // The warning is shown at most every 15 s, also after a hit in an earlier test.
        private static void Quiet() => EngineLoop.Run(16f, 1f);

        [Fact]
        public void RedsPointDefenceShootsTheBlueHostFloatingNearbyWhoIsWarnedEveryFifteenSeconds()
        {
            PvpMatchSetup.Match(new Dictionary<int, int> { { 1, 0 }, { 2, 1 } });
            KineticPointDefenseModule gun = PointDefense(Mission.Ship(1));
            LocalPlayer me = LocalPlayer.Instance;
            Quiet();
            FloatAt(me, gun.transform.position + gun.transform.forward * 100f);
            int mark = Host.Mark;

            Host.Run(1f);
            Assert.True(me.HitPoints < 1f);
            Assert.Single(Host.Since(mark), line => line.Contains(Warning));
        }

        // The host's guns take an enemy in space within 250 m, not one aboard a ship, farther off,
        // or of their own team, and send him his hits.
        [Fact]
        public void TheHostsGunsTargetOnlyEnemiesInSpaceWithinTwoHundredFiftyMetres()
        {
            PvpMatchSetup.Match();
            PlayerControlledShip blue = Mission.Ship(0);
            KineticPointDefenseModule pointDefense = PointDefense(blue);
            Transform ahead = pointDefense.Pivot.transform;
            Player red = FleetShips.CharacterOf(2), mate = FleetShips.CharacterOf(3);
            IDamageReceiver Target()
            {
                Host.Run(0.3f);
                return ProjectileUtils.GetValidPointDefenseTargets(pointDefense.Pivot, 500f, new List<IDamageReceiver>());
            }

            FloatAt(red, ahead.position + ahead.forward * 200f);
            int outbox = PhotonHost.Outbox.Count;
            Assert.Same(red.GetComponentInChildren<CustomCharacterHealth>(), Target());
            object[] hit = HitsTo(outbox, 2).First();
            Assert.InRange((float)hit[1], 0.25f, 1f);
            Assert.Equal(pointDefense.transform.position, (Vector3)hit[2]);

            FloatAt(red, ahead.position + ahead.forward * 260f);
            Assert.Null(Target());
            FloatAt(mate, ahead.position + ahead.forward * 100f);
            red.ZonedPlatform = Mission.Ship(1).Platform;
            Assert.Null(Target());

            // An auto-turret fires at an enemy right ahead in space, and stops once he is aboard.
            pointDefense.IsPowered = false;
            CompositeWeaponModule turret = AutoTurret(blue);
            Transform muzzle = turret.Pivot.transform;
            FloatAt(red, muzzle.position + muzzle.forward * 20f - Vector3.up);
            outbox = PhotonHost.Outbox.Count;
            Host.Run(3f);
            Assert.True(turret.Shooting);
            Assert.NotEmpty(HitsTo(outbox, 2));
            red.ZonedPlatform = Mission.Ship(1).Platform;
            Host.Run(0.5f);
            Assert.False(turret.Shooting);
        }

        // A hit is taken only from the host, by a living player out in space, at most a whole one.
        [Fact]
        public void AHitCountsOnlyFromTheHostOutsideAShipAndAtMostWhole()
        {
            PvpMatchSetup.Match(new Dictionary<int, int> { { 1, 0 }, { 2, 1 } });
            LocalPlayer me = LocalPlayer.Instance;
            Quiet();
            int mark = Host.Mark;
            void Hit(int sender, float power) =>
                PhotonHost.Deliver(sender, Net.EventCode, new object[] { (byte)Msg.TurretHit, power, me.transform.position + Vector3.forward * 50f });

            var taken = new List<float>();
            me.DamageReceived += (damage, point, attacker, type) => taken.Add(damage);
            Hit(2, 0.5f);
            Hit(1, 0f);
            me.InteractionState.SetMode(PlayerInteractionState.Mode.OnBoardShip, true);
            Hit(1, 0.5f);
            Assert.Empty(taken);
            Assert.False(Host.Logged(Warning, mark));

            // Out in space a hit counts, at most a whole one, with the warning at most every 15 s.
            me.InteractionState.SetMode(PlayerInteractionState.Mode.OnBoardShip, false);
            Hit(1, 0.25f);
            Hit(1, 0.25f);
            Assert.Single(Host.Since(mark), line => line.Contains(Warning));
            Quiet();
            Hit(1, 3f);
            Assert.Equal(new[] { 0.25f, 0.25f, 1f }, taken);
            Assert.Equal(2, Host.Since(mark).Count(line => line.Contains(Warning)));
        }
    }

    // J30: markers and name tags show sides, relative to the local player's team.
    public class EnemyMarkerJobs
    {
        public EnemyMarkerJobs() => Host.Reset();

        private static ObjectMarkerData.EAffiliation[] ByFaction(params int[] factions) => factions.Select(faction =>
        {
            var thing = new GameObject("Thing of faction " + faction).AddComponent<OrbitObject>();
            thing.faction = faction;
            return ObjectMarkerHelpers.GetAffiliationBasedOnFaction(thing);
        }).ToArray();

        // A player's name tag on the HUD, over his character.
        private static PlayerMarkerVE NameTag(UIDocument hud, int actor)
        {
            var tag = new PlayerMarkerVE();
            hud.rootVisualElement.Add(tag);
            tag.Data.FollowTarget = FleetShips.CharacterOf(actor).transform;
            tag.Init(PhotonNetwork.CurrentRoom.GetPlayer(actor));
            return tag;
        }

        [Fact]
        public void OtherShipsAreMarkedBySideAndEnemyNameTagsShowOnlyInSightWithinThirtyFiveMetres()
        {
            int mark = Host.Mark;
            PvpMatchSetup.Match();
            PlayerControlledShip blue = Mission.Ship(0), red = Mission.Ship(1);
            SectorMarkersProvider markers = ObjectMarkerViewer.Instance.SectorMarkers;   // the HUD's
            Assert.True(Host.Logged("PvP: RED 1 is marked (enemy).", mark));   // by the pass after the teams were set
            // The fleet enters the next sector: RED is marked as it arrives there, before another frame runs.
            mark = Host.Mark;
            GameSessionSectorManager.Instance.TravelTo(new GameSessionSector { Id = 1, Name = "Sector 2" });
            Assert.True(Host.Logged("PvP: RED 1 is marked (enemy).", mark));
            Assert.False(markers.Markers.ContainsKey(blue));
            Assert.Equal(ObjectMarkerData.EMarkerType.Player, markers.Markers[red].MarkerType);
            Assert.Equal(ObjectMarkerData.EAffiliation.NomadEnemy, markers.Markers[red].Affiliation);
            Assert.Equal(new[] { ObjectMarkerData.EAffiliation.NomadEnemy, ObjectMarkerData.EAffiliation.Self, ObjectMarkerData.EAffiliation.NomadNeutral },
                ByFaction(PvpCombat.RedFaction, PvpCombat.BlueFaction, 0));

            // The host looks along +z from a point in open space; RED's player and a BLUE mate are ahead.
            Camera eye = Camera.main;   // the local character's own camera
            eye.transform.position = new Vector3(0f, 0f, 5000f);
            eye.transform.rotation = Quaternion.identity;
            var hud = new GameObject("HUD").AddComponent<UIDocument>();
            hud.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            PlayerMarkerVE enemy = NameTag(hud, 2), mate = NameTag(hud, 3);
            Player redPlayer = FleetShips.CharacterOf(2), bluePlayer = FleetShips.CharacterOf(3);
            redPlayer.transform.position = new Vector3(0f, 0f, 5020f);
            bluePlayer.transform.position = new Vector3(0f, 0f, 5040f);
            Host.Run(0.5f);
            Assert.Equal(Visibility.Visible, enemy.style.visibility.value);
            Assert.Equal(FleetApi.TeamColor(1), enemy.Q<Label>("PlayerName").style.color.value);
            Assert.Equal(new[] { "RED TEAM", "BLUE TEAM" }, new[] { enemy, mate }.Select(tag => ((Label)tag[0]).text));

            redPlayer.transform.position = new Vector3(0f, 0f, 5040f);   // beyond 35 m
            Host.Run(0.5f);
            Assert.Equal(Visibility.Hidden, enemy.style.visibility.value);
            Assert.Equal(Visibility.Visible, mate.style.visibility.value);
            redPlayer.transform.position = new Vector3(0f, 0f, 4980f);   // near, but behind the camera
            Host.Run(0.5f);
            Assert.Equal(Visibility.Hidden, enemy.style.visibility.value);

            // An enemy's talking indicator stays hidden; a mate's shows.
            enemy.SpeechDetected(true);
            mate.SpeechDetected(true);
            Assert.Equal(new[] { DisplayStyle.None, DisplayStyle.Flex }, new[] { enemy, mate }.Select(tag => tag.Q("Speaking").style.display.value));
        }

        // Before the local player has a team, the game's own markers stand.
        [Fact]
        public void WithoutALocalTeamTheGamesMarkersStand()
        {
            Host.StartMission(Host.Plan(FleetMode.PvP, 2), 2);
            Assert.Equal(-1, PvpCombat.LocalTeam);
            SectorMarkersProvider markers = ObjectMarkerViewer.Instance.SectorMarkers;
            Host.Run(0.5f);
            Assert.Empty(markers.Markers);
            var marker = new OrbitObjectMarker(Mission.Ship(1));
            Assert.Equal(ObjectMarkerData.EMarkerType.Orbit, marker.MarkerType);
            Assert.Equal(ObjectMarkerHelpers.GetAffiliationBasedOnFaction(Mission.Ship(1)), marker.Affiliation);
            ClientGame.Current.PlayerShip.faction = 3;
            Assert.Equal(new[] { ObjectMarkerData.EAffiliation.Self, ObjectMarkerData.EAffiliation.NomadEnemy }, ByFaction(3, PvpCombat.BlueFaction));
        }
    }

    // J31: proximity voice and the chat filter in a match.
    public class ProximityVoiceJobs
    {
        public ProximityVoiceJobs() => Host.Reset();

        private static string Voice(int actor) => VoipService.PlayerToCloudID(PhotonNetwork.CurrentRoom.GetPlayer(actor));

        private static float[] Volumes(params int[] actors) => actors.Select(actor =>
        {
            VivoxTapManager.Instance.FmodEvents[Voice(actor)].getVolume(out float volume);
            return volume;
        }).ToArray();

        // Whether a chat message from that cloud id reaches the local player's chat.
        private static bool Shown(string cloudId)
        {
            string text = "message " + System.Guid.NewGuid();
            Gameplay.Chat.TextChat.Instance.IncomingMessage(cloudId, text);
            return Gameplay.Chat.TextChat.Instance.Log.Any(entry => entry.Message == text);
        }

        // The local volume the voice service gives a player's voice in the room's channel (the
        // voices without an audio tap are turned down there).
        private static int VoiceServiceVolume(int actor)
        {
            string channel = ((VivoxAdapter)VoipService.Instance).AudioChannel;
            return Unity.Services.Vivox.VivoxService.Instance.ActiveChannels[channel].Single(p => p.PlayerId == Voice(actor)).LocalVolume;
        }

        [Fact]
        public void InAMatchVoicesCarryAboardOneShipOrFiftyMetresInSpaceAndTheDeadHearTheDead()
        {
            // BLUE 1: the host; RED 1: actor 2; BLUE 2: actor 3; RED 2: actor 4, whose voice has no audio tap.
            int mark = Host.Mark;
            PvpMatchSetup.Match(new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 2 }, { 4, 3 } });
            foreach (int actor in new[] { 2, 3 }) VivoxTapManager.Instance.CreateTap(Voice(actor));
            // RED 1's player boards BLUE 1 and stands at its gun; the host is in BLUE 1's clone tube.
            Player red = FleetShips.CharacterOf(2);
            Vector3 me = LocalPlayer.Instance.transform.position;
            red.transform.position = Mission.Ship(0).GetComponentInChildren<CompositeWeaponModule>().transform.position;
            Host.Run(0.5f);
            Assert.True(Host.Logged("PvP: proximity voice is on (same ship, or within 50 m in open space).", mark));
            Assert.True(VivoxTapManager.Instance.enabled);
            Assert.Equal(new[] { 1f, 0f }, Volumes(2, 3));
            Assert.Equal(-50, VoiceServiceVolume(4));
            var vivox = (VivoxAdapter)VoipService.Instance;
            vivox.SpeechDetected(Voice(2), true);
            vivox.SpeechDetected(Voice(3), true);
            Assert.Equal(new[] { true, false }, new[] { vivox.IsSpeaking(Voice(2)), vivox.IsSpeaking(Voice(3)) });
            Assert.True(Shown(Voice(2)));

            // He goes out into space, 40 m from where the host will be: the host, aboard, doesn't hear
            // him; out in space too, he does, and not from 60 m.
            red.transform.position = me + new Vector3(40f, 0f, 20f);
            Host.Run(0.5f);
            Assert.Equal(0f, Volumes(2)[0]);
            LocalPlayer.Instance.transform.position = me + new Vector3(0f, 0f, 20f);
            Host.Run(0.5f);
            Assert.Equal(1f, Volumes(2)[0]);
            red.transform.position = me + new Vector3(60f, 0f, 20f);
            Host.Run(0.5f);
            Assert.Equal(0f, Volumes(2)[0]);

            // RED 2 is lost and its player dies: the living don't read or hear him.
            Mission.Ship(3).Kill();
            Host.Run(0.5f);
            FleetShips.CharacterOf(4).State = CG.Ship.Object.LifeState.Dead;
            Assert.False(Shown(Voice(4)));
            Assert.Equal(-50, VoiceServiceVolume(4));

            // BLUE 1 is lost and the host dies: he hears the dead and his team, and reads the dead.
            Mission.Ship(0).Kill();
            Host.Run(0.5f);
            LocalPlayer.Instance.Die(DeathCause.Explosion);
            Host.Run(0.5f);
            Assert.Equal(new[] { 0f, 1f }, Volumes(2, 3));
            Assert.Equal(0, VoiceServiceVolume(4));
            Assert.True(Shown(Voice(4)));

            mark = Host.Mark;
            Host.Reset();
            Assert.True(Host.Logged("PvP: proximity voice is off.", mark));
        }

        // Chat is filtered only in a match once the teams lock; an unknown sender or one's own
        // message is always shown.
        [Fact]
        public void ChatIsFilteredOnlyOnceTheTeamsLockAndNeverForUnknownOrOwnMessages()
        {
            Host.StartMission(Host.Plan(FleetMode.PvP, 2), 2);
            Host.Run(0.3f);
            Assert.True(Shown(Voice(2)));
            Host.Reset();

            // RED 1 is lost (RED 2 flies on, so the match goes on) and its player dies.
            PvpMatchSetup.Match(new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 4, 3 } });
            Mission.Ship(1).Kill();
            Host.Run(0.5f);
            FleetShips.CharacterOf(2).State = CG.Ship.Object.LifeState.Dead;
            Assert.False(Shown(Voice(2)));
            Assert.True(Shown("nobody in this room"));
            Assert.True(Shown(VoipService.PlayerToCloudID(PhotonNetwork.LocalPlayer)));
        }
    }
}
