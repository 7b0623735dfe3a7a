// Example host: does the mod loader's and the game's part, since neither can run here
using AutoFeed;
using System;
using System.Linq;
using UnityEngine;

public static class World
{
    // An item prefab, by prefab name
    public static ItemDrop Item(string name)
    {
        ItemDrop item = new GameObject(name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        item.m_itemData.m_dropPrefab = item.gameObject;
        return item;
    }

    // A tame, hungry animal at the position that eats the given foods
    public static MonsterAI Animal(string name, Vector3 position, params ItemDrop[] foods)
    {
        GameObject animal = new GameObject(name);
        animal.transform.position = position;
        animal.AddComponent<ZNetView>();
        animal.AddComponent<Humanoid>().m_tamed = true;
        animal.AddComponent<ZSyncAnimation>();
        animal.AddComponent<Tameable>();
        MonsterAI ai = animal.AddComponent<MonsterAI>();
        ai.m_consumeItems.AddRange(foods);
        return ai;
    }

    // A chest at the position, with its collider on a child, holding the given stacks
    public static Container Chest(string name, Vector3 position, params (ItemDrop item, int stack)[] stacks)
    {
        GameObject chest = new GameObject(name);
        GameObject collider = new GameObject("collider") { layer = LayerMask.NameToLayer("piece") };
        chest.transform.position = collider.transform.position = position;
        collider.transform.parent = chest.transform;
        collider.AddComponent<Collider>();
        chest.AddComponent<ZNetView>();
        Container container = chest.AddComponent<Container>();
        foreach ((ItemDrop item, int stack) in stacks) Put(container, item, stack);
        return container;
    }

    // Adds a stack of the item to the chest
    public static void Put(Container chest, ItemDrop item, int stack)
    {
        chest.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = item.m_itemData.m_shared, m_dropPrefab = item.gameObject, m_stack = stack });
    }

    // Advances the game's time and runs the animal's hunt for food once; true when the mod kept the animal busy
    public static bool Step(MonsterAI ai, float dt)
    {
        Time.time += dt;
        return ai.UpdateConsumeItem(ai.GetComponent<Humanoid>(), dt);
    }

    // Types the line into a console and returns the lines it shows
    public static System.Collections.Generic.List<string> Type(string line)
    {
        Terminal console = new GameObject("Console").AddComponent<Terminal>();
        console.m_input.text = line;
        console.InputText();
        return console.m_lines;
    }
}

public static class Program
{
    // Loads the mod, lets a hungry wolf feed for ten seconds, then types each argument into the console
    public static void Main(string[] args)
    {
        new GameObject("BepInEx_Manager").AddComponent<BepInExPlugin>();
        ItemDrop meat = World.Item("RawMeat");
        MonsterAI wolf = World.Animal("Wolf(Clone)", new Vector3(0f, 0f, 0f), meat);
        Container near = World.Chest("piece_chest_wood(Clone)", new Vector3(6f, 0f, 1f), (meat, 2), (World.Item("Wood"), 10));
        World.Chest("piece_chest(Clone)", new Vector3(-9f, 0f, 3f), (World.Item("Stone"), 20));
        for (int step = 0; step < 20; step++)
        {
            bool busy = World.Step(wolf, 0.5f);
            string held = string.Join(", ", near.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
            Console.WriteLine(Time.time.ToString("0.0") + " s: wolf at " + wolf.transform.position + (busy ? ", busy" : ", idle") + "; near chest holds " + held);
        }
        foreach (string line in args.SelectMany(World.Type))
        {
            Console.WriteLine("console: " + line);
        }
    }
}
