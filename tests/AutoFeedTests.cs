using AutoFeed;
using BepInEx;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// One class, so that no two tests share the engine's static time and colliders at once
public class AutoFeedTests
{
    private static readonly string configFile;
    private static readonly ItemDrop meat;

    // Loads the plugin once, as the loader does, with its config in a temporary folder
    static AutoFeedTests()
    {
        // This must be set before the plugin is added, since BaseUnityPlugin's constructor builds
        // the config path from it.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        configFile = Path.Combine(Paths.ConfigPath, BepInExPlugin.GUID + ".cfg");
        new GameObject("BepInEx_Manager").AddComponent<BepInExPlugin>();
        meat = World.Item("RawMeat");
    }

    // Puts back the settings that the last test changed
    public AutoFeedTests()
    {
        // xUnit makes a new instance for each test, so this runs before every test and swaps
        // in-memory changes, like modEnabled.Value = false, back to the file's values.
        BepInExPlugin.context.Config.Reload();
    }

    // A new world, with the settings from the file: a hungry tame wolf at the origin
    private static MonsterAI Wolf()
    {
        // Clearing the list drops earlier worlds' chest colliders, so OverlapSphere sees only this
        // world's chests.
        Physics.colliders.Clear();
        // Eats can run many worlds within one test, so each must undo the settings the previous
        // spoil changed.
        BepInExPlugin.context.Config.Reload();
        return World.Animal("Wolf(Clone)", new Vector3(0f, 0f, 0f), meat);
    }

    // A wolf and a chest of two meat 6 m away, changed by spoil; true when the wolf ate from the chest within 5 s
    private static bool Eats(Action<MonsterAI, Container> spoil)
    {
        MonsterAI wolf = Wolf();
        // The collider child keeps this position even if spoil moves the chest, since a child
        // Transform does not follow its parent.
        Container chest = World.Chest("piece_chest_wood(Clone)", new Vector3(6f, 0f, 0f), (meat, 2));
        spoil(wolf, chest);
        for (int step = 0; step < 10; step++) World.Step(wolf, 0.5f);
        // A meal saves the chest, so any save shows that the wolf ate from it.
        return chest.m_saves > 0;
    }

    [Fact]
    public void LoadWritesEveryEntry()
    {
        // Awake binds nine settings, each written as one "Key = value" line, and none of the "## "
        // description lines contain " = ".
        Assert.Equal(9, File.ReadAllLines(configFile).Count(line => line.Contains(" = ")));
    }

    [Fact]
    public void HungryWolfWalksToChestAndEats()
    {
        MonsterAI wolf = null;
        Container chest = null;
        Assert.True(Eats((w, c) => (wolf, chest) = (w, c)));
        // Two meat less the one eaten leaves a stack of one.
        Assert.Equal(1, chest.GetInventory().GetAllItems()[0].m_stack);
        Assert.Equal(1, chest.m_saves);
        Assert.False(wolf.GetComponent<Tameable>().IsHungry());
        Assert.Equal("consume", wolf.GetComponent<ZSyncAnimation>().m_lastTrigger);
        Assert.Equal(1, wolf.GetComponent<Humanoid>().m_consumeItemEffects.m_created);
        Assert.InRange(Utils.DistanceXZ(wolf.transform.position, chest.transform.position), 2f, 2.5f);
    }

    [Fact]
    public void ResetReloadsEditedConfigAndWritesBackMissingEntries()
    {
        string original = File.ReadAllText(configFile);
        // RequireMove is dropped so that Reload keeps its value; the reset must then write it back
        // to the file.
        File.WriteAllText(configFile, original.Replace("IsOn = True", "IsOn = False").Replace("RequireMove = True", ""));
        try
        {
            // The padding and upper case show the command is matched trimmed and without regard to
            // case.
            Assert.Equal(new[] { " AutoFeed RESET ", "Auto Feed config reloaded" }, World.Type(" AutoFeed RESET "));
            Assert.False(BepInExPlugin.isOn.Value);
            Assert.Contains("RequireMove = True", File.ReadAllText(configFile));
        }
        finally
        {
            // Restoring the file here keeps later tests, which reload it, on the defaults even
            // when an assert fails.
            File.WriteAllText(configFile, original);
        }
    }

    [Fact]
    public void ConsoleLeavesOtherInputAndAllInputWhileDisabledToTheGame()
    {
        Assert.Contains("Unknown command: help", World.Type("help"));
        BepInExPlugin.modEnabled.Value = false;
        Assert.Contains("Unknown command: autofeed reset", World.Type("autofeed reset"));
    }

    [Fact]
    public void ChoosesTheNearestChestThatKeepsEveryRule()
    {
        Container far = null;
        // The 7 m chest also holds meat, yet the 6 m one is chosen.
        Assert.True(Eats((w, c) => far = World.Chest("piece_chest(Clone)", new Vector3(-7f, 0f, 0f), (meat, 1))));
        Assert.Equal(0, far.m_saves);
        // "piece_chest, ," parses to the single prefix piece_chest, which the barrel lacks.
        Assert.False(Eats((w, c) => { c.name = "barrel(Clone)"; BepInExPlugin.containerNameStartsWith.Value = "piece_chest, ,"; }));
        Assert.False(Eats((w, c) => c.m_inUse = true));
        Assert.False(Eats((w, c) => c.GetComponent<ZNetView>().m_isOwner = false));
        // Only the chest rises 3.5 m; its collider stays on the ground.
        Assert.False(Eats((w, c) => c.transform.position = new Vector3(6f, 3.5f, 0f)));
        // The chest's collider stays within range while the chest itself lies beyond it.
        Assert.False(Eats((w, c) => c.transform.position = new Vector3(10.5f, 0f, 0f)));
        Assert.False(Eats((w, c) => w.m_consumeItems[0] = World.Item("Fish")));
        Assert.False(Eats((w, c) => BepInExPlugin.feedDisallowTypes.Value = "Wood, RawMeat"));
        Assert.True(Eats((w, c) => World.Put(c, World.Item("Stone"), 1)));
        Assert.False(Eats((w, c) => { BepInExPlugin.requireOnlyFood.Value = true; World.Put(c, World.Item("Stone"), 1); }));
    }

    [Fact]
    public void LeavesAnimalsThatMayNotFeedFromChests()
    {
        Assert.False(Eats((w, c) => w.GetComponent<Humanoid>().m_tamed = false));
        // Fed for 100 s more, the wolf stays not hungry through the 5 s.
        Assert.False(Eats((w, c) => w.GetComponent<Tameable>().m_fedUntil = Time.time + 100f));
        Assert.False(Eats((w, c) => BepInExPlugin.animalDisallowTypes.Value = "Boar, Wolf"));
        Assert.False(Eats((w, c) => BepInExPlugin.isOn.Value = false));
        Assert.False(Eats((w, c) => BepInExPlugin.modEnabled.Value = false));
    }

    [Fact]
    public void GivesUpOnAChestAfter20SecondsAndSkipsItFor30()
    {
        MonsterAI wolf = Wolf();
        // With zero speed the wolf never closes the 6 m gap.
        wolf.m_speed = 0f;
        World.Chest("piece_chest_wood(Clone)", new Vector3(6f, 0f, 0f), (meat, 2));
        float start = Time.time;
        while (Time.time < start + 20.5f) Assert.True(World.Step(wolf, 0.5f));
        while (Time.time < start + 50.5f) Assert.False(World.Step(wolf, 0.5f));
        // Past 50.5 s the chest is no longer skipped, and the wolf is busy again.
        Assert.True(World.Step(wolf, 0.5f));
    }

    [Fact]
    public void PathIsNeededOnlyToWalkBeyondReach()
    {
        Assert.False(Eats((w, c) => w.m_havePath = false));
        // At 2 m the chest is already in reach, so no path is needed.
        Assert.True(Eats((w, c) => { w.m_havePath = false; c.transform.position = new Vector3(2f, 0f, 0f); }));
        // With requireMove off the wolf, which cannot walk, eats from where it stands.
        Assert.True(Eats((w, c) => { w.m_havePath = false; w.m_speed = 0f; BepInExPlugin.requireMove.Value = false; }));
    }
}
