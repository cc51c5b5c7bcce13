/*
 * Declares the mod's balance settings as static BepInEx config entries and fills them all in Bind
 * from the given config file. Every field stays null until Bind runs, so Bind has to run before
 * Items.Init, which subscribes to SettingChanged on the recipe, station, level and eitr entries.
 * Recipes are strings of "Item:amount" pairs separated by commas. Stations are prefab names, where
 * an empty value means no station. Numeric entries carry acceptable ranges.
 */
using BepInEx.Configuration;

namespace FarmingTools
{
    // Balance values.
    public static class Cfg
    {
        /// <summary>
        /// Recipe and station strings are kept raw here. They are parsed and resolved to prefabs
        /// only by whoever reads them, as Items.ApplyConfig does for the bag and the staff.
        /// </summary>
        public static ConfigEntry<string> PloughRecipe, PloughStation;
        public static ConfigEntry<string> DrillRecipe, DrillStation;
        public static ConfigEntry<string> ReaperRecipe, ReaperStation;
        /// <summary>
        /// Stamina per metre of pulling with the shares lowered, bound to the range 0 to 10.
        /// </summary>
        public static ConfigEntry<float> PloughStamina;

        public static ConfigEntry<string> BagRecipe, BagStation;
        /// <summary>
        /// The station level needed to craft the bag. Items clamps it to at least 1 again through
        /// Math.Max.
        /// </summary>
        public static ConfigEntry<int> BagStationLevel;

        public static ConfigEntry<string> StaffRecipe, StaffStation;
        public static ConfigEntry<int> StaffStationLevel;
        /// <summary>
        /// Copied into the primary (harvest) and secondary (sowing) attack's eitr cost when
        /// Items.AddStaff builds the staff. Later changes reach the staff through
        /// StaffOfPlenty.ApplyConfig.
        /// </summary>
        public static ConfigEntry<float> StaffEitr, StaffSowEitr;
        /// <summary>
        /// Radii in metres. The harvest radius runs from StaffRadius at farming skill 0 to
        /// StaffRadiusMaster at skill 100.
        /// </summary>
        public static ConfigEntry<float> StaffRadius, StaffRadiusMaster, StaffSowRadius;
        public static ConfigEntry<bool> StaffWild;
        /// <summary>
        /// Both hold comma separated pickable prefab names. Exclude defaults to one entry and
        /// include defaults to empty.
        /// </summary>
        public static ConfigEntry<string> StaffExclude, StaffInclude;

        /// <summary>
        /// Each Bind call returns the entry for its section and key. A value already in the file
        /// wins over the default shown here.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // One attributes object is shared by every entry below, so all of them carry
            // IsAdminOnly.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // The default is a comma separated list of item prefab names with amounts.
            // Items.ApplyConfig skips names it cannot find with a warning.
            PloughRecipe = c.Bind("1 - Implements", "PloughRecipe",
                "FineWood:12,Iron:8,IronNails:10", new ConfigDescription(
                    "Build cost of the iron plough, \"Item:amount,Item:amount\" (item prefab names).", null, admin));
            PloughStation = c.Bind("1 - Implements", "PloughStation", "forge", new ConfigDescription(
                "Crafting station that has to be near when building the iron plough (prefab name, empty for none).", null, admin));
            // The AcceptableValueRange keeps the value between 0 and 10. A value outside that
            // range is clamped to the nearest bound, not rejected.
            PloughStamina = c.Bind("1 - Implements", "PloughStamina", 1f, new ConfigDescription(
                "Stamina per metre the plough is pulled through the ground with its shares lowered. "
                + "Without stamina the shares do not bite.",
                new AcceptableValueRange<float>(0f, 10f), admin));

            DrillRecipe = c.Bind("1 - Implements", "SeedDrillRecipe",
                "YggdrasilWood:20,MechanicalSpring:4,Copper:10,BlackMetal:6", new ConfigDescription(
                    "Build cost of the Dvergr seed drill, \"Item:amount,Item:amount\" (item prefab names).", null, admin));
            DrillStation = c.Bind("1 - Implements", "SeedDrillStation", "blackforge", new ConfigDescription(
                "Crafting station that has to be near when building the Dvergr seed drill (prefab name, empty for none).", null, admin));

            ReaperRecipe = c.Bind("1 - Implements", "ReaperRecipe",
                "Blackwood:20,FlametalNew:10,CharredCogwheel:2,MechanicalSpring:4", new ConfigDescription(
                    "Build cost of the reaper, \"Item:amount,Item:amount\" (item prefab names).", null, admin));
            ReaperStation = c.Bind("1 - Implements", "ReaperStation", "blackforge", new ConfigDescription(
                "Crafting station that has to be near when building the reaper (prefab name, empty for none).", null, admin));

            // The seed bag and staff sections reuse the plain keys "Recipe", "Station" and
            // "StationLevel". Keys only need to be unique within their section.
            BagRecipe = c.Bind("2 - Seed bag", "Recipe", "LinenThread:6,LeatherScraps:6,DeerHide:2",
                new ConfigDescription("Crafting cost of the seed bag, \"Item:amount,Item:amount\" (item prefab names).", null, admin));
            BagStation = c.Bind("2 - Seed bag", "Station", "piece_workbench",
                new ConfigDescription("Crafting station of the seed bag (prefab name, empty for none).", null, admin));
            // Levels are limited to 1 to 10. The value is written into the recipe's
            // m_minStationLevel.
            BagStationLevel = c.Bind("2 - Seed bag", "StationLevel", 3, new ConfigDescription(
                "Level the crafting station needs for the seed bag.", new AcceptableValueRange<int>(1, 10), admin));

            StaffRecipe = c.Bind("3 - Staff of Plenty", "Recipe", "Frostwood:10,Gold:6,NornThread:4,GemstoneGreen:1",
                new ConfigDescription("Crafting cost of the Staff of Plenty, \"Item:amount,Item:amount\" (item prefab names).", null, admin));
            StaffStation = c.Bind("3 - Staff of Plenty", "Station", "piece_magetable",
                new ConfigDescription("Crafting station of the Staff of Plenty (prefab name, empty for none).", null, admin));
            StaffStationLevel = c.Bind("3 - Staff of Plenty", "StationLevel", 3, new ConfigDescription(
                "Level the crafting station needs for the Staff of Plenty.", new AcceptableValueRange<int>(1, 10), admin));
            // An eitr cost of 0 is allowed by the range, which makes the cast free of eitr.
            StaffEitr = c.Bind("3 - Staff of Plenty", "HarvestEitr", 40f, new ConfigDescription(
                "Eitr for one cast that gathers everything ripe around you.",
                new AcceptableValueRange<float>(0f, 200f), admin));
            StaffSowEitr = c.Bind("3 - Staff of Plenty", "SowEitr", 30f, new ConfigDescription(
                "Eitr for one cast that sows around you (secondary attack).",
                new AcceptableValueRange<float>(0f, 200f), admin));
            // Allowed range is 1 to 30 metres at skill 0. The master radius has its own, wider
            // range of 1 to 40.
            StaffRadius = c.Bind("3 - Staff of Plenty", "HarvestRadius", 6f, new ConfigDescription(
                "Harvest radius in metres at farming skill 0. It grows with the skill, as the scythe's does.",
                new AcceptableValueRange<float>(1f, 30f), admin));
            StaffRadiusMaster = c.Bind("3 - Staff of Plenty", "HarvestRadiusMaster", 12f, new ConfigDescription(
                "Harvest radius in metres at farming skill 100.",
                new AcceptableValueRange<float>(1f, 40f), admin));
            StaffSowRadius = c.Bind("3 - Staff of Plenty", "SowRadius", 5f, new ConfigDescription(
                "Radius in metres in which the secondary cast sows on cultivated soil.",
                new AcceptableValueRange<float>(1f, 20f), admin));
            // A bool toggle. Its description lists the regrowing berry plants it adds to what the
            // scythe takes.
            StaffWild = c.Bind("3 - Staff of Plenty", "HarvestWild", true, new ConfigDescription(
                "Besides what the scythe takes, the staff also picks the plants that bear food again after picking: "
                + "raspberries, blueberries, cloudberries, lingonberries, vineberries.", null, admin));
            // A default of a single prefab name. Further names are added after commas.
            StaffExclude = c.Bind("3 - Staff of Plenty", "NeverHarvest", "Pickable_RoyalJelly", new ConfigDescription(
                "Pickables the staff leaves alone, comma separated prefab names.", null, admin));
            // Empty by default, so nothing beyond the built-in set is added until names are
            // entered here.
            StaffInclude = c.Bind("3 - Staff of Plenty", "AlsoHarvest", "", new ConfigDescription(
                "Further pickables the staff takes, comma separated prefab names (for plants of other mods).", null, admin));
        }
    }
}
