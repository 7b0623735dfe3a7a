using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;

namespace AutoFeed
{
    // The mod's start: the loader adds it to a game object, and its Awake binds the settings and patches the game
    [BepInPlugin(GUID, "Auto Feed", "1.0.0")]
    public class BepInExPlugin : BaseUnityPlugin
    {
        public const string GUID = "AutoFeed";

        /// <summary>This plugin, whose config the console command reloads.</summary>
        public static BepInExPlugin context;
        public static ManualLogSource Log;
        /// <summary>The settings, bound and described in Awake.</summary>
        public static ConfigEntry<bool> modEnabled, isOn, requireMove, requireOnlyFood;
        public static ConfigEntry<float> containerRange, moveProximity;
        public static ConfigEntry<string> containerNameStartsWith, feedDisallowTypes, animalDisallowTypes;

        // Binds the settings and applies the patches, as the loader's first call into the mod
        private void Awake()
        {
            context = this;
            Log = Logger;
            modEnabled = Config.Bind("General", "Enabled", true, "Enable this mod");
            isOn = Config.Bind("Options", "IsOn", true, "Hungry tame animals feed from chests");
            containerRange = Config.Bind("Options", "ContainerRange", 10f, "Metres within which animals look for chests");
            moveProximity = Config.Bind("Options", "MoveProximity", 2f, "Metres from a chest within which animals eat");
            requireMove = Config.Bind("Options", "RequireMove", true, "Animals walk to chests; off, they eat from where they stand");
            requireOnlyFood = Config.Bind("Options", "RequireOnlyFood", false, "Feed only from chests holding nothing but food");
            containerNameStartsWith = Config.Bind("Options", "ContainerNameStartsWith", "piece_chest", "Comma-separated name prefixes of chests to eat from");
            feedDisallowTypes = Config.Bind("Options", "FeedDisallowTypes", "", "Comma-separated item prefab names not to eat");
            animalDisallowTypes = Config.Bind("Options", "AnimalDisallowTypes", "", "Comma-separated animal prefab names that never eat from chests");
            new Harmony(GUID).PatchAll();
        }

        // Writes a debug line to the log
        public static void Dbgl(string str)
        {
            Log.LogDebug(str);
        }

        // A spawned object's name less Unity's "(Clone)" suffix
        public static string GetPrefabName(string name)
        {
            return name.Replace("(Clone)", "");
        }

        // A comma-separated setting as a set of its trimmed, non-empty entries
        public static HashSet<string> ParseList(string list)
        {
            return new HashSet<string>(list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
        }
    }
}
