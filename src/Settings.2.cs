/*
 * Declares the plugin's settings as static configuration entries and binds all of them to a
 * BepInEx config file in one pass. Bind has to run once before anything reads these fields,
 * because each one stays null until then. Each entry gets a section, a key, a default and a
 * description. Where a range or a list of allowed values is attached, BepInEx keeps the stored
 * value inside it. The fields are public and static, so any code in the assembly can read or set
 * an entry's Value.
 */
using BepInEx.Configuration;

namespace VoidCrewFleet
{
    /// <summary>
    /// A static class, so it holds no per-instance state and every caller shares the same entries.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Defaults to true, so a fresh install has the fleet features switched on.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> MaxPlayers;
        public static ConfigEntry<int> Ships;
        /// <summary>
        /// A string entry with an empty default and no validator, so any text is kept as written.
        /// </summary>
        public static ConfigEntry<string> PlayerId;
        public static ConfigEntry<int> PvpShipsPerTeam;
        public static ConfigEntry<float> PvpHullMultiplier;
        public static ConfigEntry<string> PvpShipTypes;
        public static ConfigEntry<float> ShipSpacing;
        public static ConfigEntry<float> PvpStartDistance;
        public static ConfigEntry<float> EnemyMultiplier;
        public static ConfigEntry<int> HackTerminalCost;
        public static ConfigEntry<string> PvpArena;
        public static ConfigEntry<string> PvpShipRules;
        public static ConfigEntry<bool> VerboseLogging;
        /// <summary>
        /// An enum-typed entry. BepInEx writes it to the file by member name, and it starts at
        /// AutoTestMode.Off.
        /// </summary>
        public static ConfigEntry<AutoTestMode> AutoTest;
        public static ConfigEntry<bool> AutoTestJump;
        public static ConfigEntry<int> AutoTestShips;
        public static ConfigEntry<string> AutoTestLoadouts;
        public static ConfigEntry<string> AutoTestDestroy;
        public static ConfigEntry<int> AutoTestCrewShip;
        public static ConfigEntry<bool> AutoTestRespawn;
        public static ConfigEntry<bool> AutoTestReturn;
        public static ConfigEntry<bool> AutoTestFists;

        /// <summary>
        /// Pass the plugin's ConfigFile. Each call either creates the entry with its default or
        /// loads the value already saved under the same section and key.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Turn Void Crew Fleet on or off. When off, rooms you host are the game's own one-ship rooms and the game is untouched.");
            // The range validator clamps values. A file value of 30 is read as 24, and 2 is read
            // as 4.
            MaxPlayers = config.Bind("Lobby", "MaxPlayers", 24, new ConfigDescription("How many players a room you host can hold (8 per ship). The game's own limit is 6.", new AcceptableValueRange<int>(4, 24)));
            PlayerId = config.Bind("Lobby", "PlayerId", "", "When Steam isn't running: the ID that fleet rooms know you by, to give you your place back after a lost connection. Made by itself; leave it as it is.");
            // The field is declared before ShipSpacing and PlayerId but bound after PlayerId. The
            // order of the Bind calls only decides when each field stops being null inside this
            // method.
            Ships = config.Bind("Lobby", "Ships", 1, new ConfigDescription("How many ships the game's own missions start with in rooms you host (the SHIPS button on the FLEET panel at the loadout terminal changes it, and this follows).", new AcceptableValueRange<int>(1, 3)));
            // Stored in the section "Two ships". The section name, not the field name, is what
            // groups the entry in the file.
            ShipSpacing = config.Bind("Two ships", "ShipSpacing", 160f, new ConfigDescription("How far apart, in metres, the ships start and arrive in each sector (centre to centre, side by side).", new AcceptableValueRange<float>(90f, 1000f)));
            EnemyMultiplier = config.Bind("Fleet Pilgrimage", "EnemyMultiplier", 1.6f, new ConfigDescription("How many more enemies the Fleet Pilgrimage sends with two ships than the game would for one ship's crew: enemy group sizes and how many units the AI keeps in the fight are both multiplied by this (a third ship adds as much again). Only the host's setting counts.", new AcceptableValueRange<float>(1f, 4f)));
            // The key in the file is StartDistance under PvP, not the field name. Renaming the key
            // would leave any saved value unread, and the default of 3600 would be used instead.
            PvpStartDistance = config.Bind("PvP", "StartDistance", 3600f, new ConfigDescription("How far apart, in metres, the two teams start in a PvP match (on opposite sides of the arena, facing each other).", new AcceptableValueRange<float>(800f, 9000f)));
            PvpHullMultiplier = config.Bind("PvP", "HullMultiplier", 4f, new ConfigDescription("How many times the game's own hull hit points every ship has in Fleet Battle. Only the host's setting counts.", new AcceptableValueRange<float>(1f, 10f)));
            // Limited to 1–3, the same bounds as Ships.
            PvpShipsPerTeam = config.Bind("PvP", "ShipsPerTeam", 1, new ConfigDescription("Your last Fleet Battle ships per team (set on the lobby screen); a lobby you host starts with it.", new AcceptableValueRange<int>(1, 3)));
            PvpShipTypes = config.Bind("PvP", "ShipTypes", "", "Your last Fleet Battle ship types (set on the lobby screen); a lobby you host starts with them.");
            // An allowed-values list instead of a range. A value that is not in the list,
            // including one with different letter case, is replaced by the first item, "auto".
            PvpArena = config.Bind("PvP", "Arena", "auto", new ConfigDescription("Where Fleet Battle is fought: auto (an asteroid field of the run's solar system), Dz-A (ice field), Or-A (lava and asteroids), Oz-B (asteroids), Defiance (the Survival arena), or off (the empty starting sector). Only the host's setting counts.", new AcceptableValueList<string>("auto", "Dz-A", "Or-A", "Oz-B", "Defiance", "off")));
            // An integer alloy cost clamped to 1–60, with a default of 10.
            HackTerminalCost = config.Bind("PvP", "HackTerminalCost", 10, new ConfigDescription("How many alloys the Airlock Hacking Terminal costs in the fabricator. Only the host's setting counts.", new AcceptableValueRange<int>(1, 60)));
            // Free text with no validator, like ShipTypes, so a malformed value is still stored as
            // written.
            PvpShipRules = config.Bind("PvP", "ShipRules", "", "Your last Fleet Battle ship rules (set them on the lobby screen's SHIP RULES tab); a lobby you host starts with them.");
            // A plain on/off switch in the Diagnostics section. It is off by default.
            VerboseLogging = config.Bind("Diagnostics", "VerboseLogging", false, "Write extra detail to the BepInEx log.");
            // Off is the default, so the self-test runs only when someone changes this in the
            // file.
            AutoTest = config.Bind("Diagnostics", "AutoTest", AutoTestMode.Off, "Developer self-test. Anything but Off makes the game host a private one-player room from the main menu by itself, start a mission with that fleet mode, and log what the fleet looks like (with screenshots in BepInEx\\fleet-autotest). Leave it Off to play.");
            AutoTestJump = config.Bind("Diagnostics", "AutoTestJump", true, "With AutoTest = TwoShips or FleetPilgrimage: also make the lead ship void jump (debug charge) and log the other ships following it.");
            AutoTestShips = config.Bind("Diagnostics", "AutoTestShips", 2, new ConfigDescription("With AutoTest on: how many ships the self-test plans (co-op), or ships per team (PvP).", new AcceptableValueRange<int>(1, 3)));
            // There is no validator, so the GUID format described here is not checked at bind
            // time.
            AutoTestLoadouts = config.Bind("Diagnostics", "AutoTestLoadouts", "", "With AutoTest on: the loadout GUIDs (32 hex digits each, comma-separated) the self-test chooses for ships 2, 3 and so on, e.g. a Ship Customizer CUSTOM loadout. Empty entries keep the default.");
            AutoTestDestroy = config.Bind("Diagnostics", "AutoTestDestroy", "", "With AutoTest on: ship numbers (comma-separated) the self-test destroys one by one after its first reports, e.g. \"2\" or \"1,3\".");
            // The ship number is clamped to 1–3, the same bounds as AutoTestShips.
            AutoTestCrewShip = config.Bind("Diagnostics", "AutoTestCrewShip", 1, new ConfigDescription("With AutoTest = TwoShips or FleetPilgrimage: the ship the test player picks on the crew screen.", new AcceptableValueRange<int>(1, 3)));
            AutoTestRespawn = config.Bind("Diagnostics", "AutoTestRespawn", false, "With AutoTest on: the test player dies once and is re-cloned, and the log says on which ship.");
            AutoTestReturn = config.Bind("Diagnostics", "AutoTestReturn", false, "With AutoTest on: after destroying ships, the host uses RETURN TO HUB and the test waits to be back in the hub.");
            // This flag is false by default, like AutoTestRespawn and AutoTestReturn, so those
            // self-test steps stay off unless set.
            AutoTestFists = config.Bind("Diagnostics", "AutoTestFists", false, "With AutoTest = PvP: the test player raises their fists and punches, with screenshots.");
        }
    }
}
