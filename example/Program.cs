/*
 * Plays the host's part for DorveRa on the stand-ins in stubs/: the mod loader creates the
 * plug-in, Jotunn raises the vanilla-prefabs event, and the game raises the events read from
 * standard input, printing what comes back. The plug-in's own log lines print as they come.
 *
 * Arguments: the config folder, then any of: a plug-in folder (where the loader found
 * DorveRa.dll, default beside this program) and loaded companion mods as guid=version.
 * Events, one a line:
 *   die NAME LEVEL [ITEM:MIN-MAX ...]   a creature with its own vanilla drops dies
 *   egg NAME                            an egg is destroyed
 *   cook ITEM SECONDS                   an item cooks on a cooking station, then is taken off
 *   craft RECIPE TIMES [ITEM:COUNT ...] a recipe is crafted from that inventory
 *   enter SECONDS                       the player enters the world and time passes
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DorveRa;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class Program
{
    private static Player player;

    private static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: example CONFIG_DIR [PLUGIN_DIR] [GUID=VERSION ...] < events"); return 2; }
        Paths.ConfigPath = args[0];
        string dir = Path.GetDirectoryName(typeof(ButcherPlugin).Assembly.Location);
        foreach (var a in args.Skip(1))
        {
            var kv = a.Split('=');
            if (kv.Length == 1) { dir = a; continue; }
            Chainloader.PluginInfos[kv[0]] = new PluginInfo { Metadata = new BepInPlugin(kv[0], kv[0], kv[1]) };
            Console.WriteLine($"loaded: {kv[0]} {kv[1]}");
        }
        var meta = new BepInPlugin(ButcherPlugin.Guid, ButcherPlugin.Name, ButcherPlugin.Version);
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = Path.Combine(dir, "DorveRa.dll") };
        new GameObject("BepInEx_Manager").AddComponent<ButcherPlugin>();
        PrefabManager.RaiseVanillaPrefabsAvailable();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            try
            {
                switch (w[0])
                {
                    case "die": Die(w[1], int.Parse(w[2]), w.Skip(3).ToArray()); break;
                    case "egg": Egg(w[1]); break;
                    case "cook": Cook(w[1], float.Parse(w[2])); break;
                    case "craft": Craft(w[1], int.Parse(w[2]), w.Skip(3).ToArray()); break;
                    case "enter": Enter(); Time.Advance(float.Parse(w[1])); break;
                    default: Console.WriteLine("unknown event: " + w[0]); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException) { Console.WriteLine("bad event: " + line); }
        }
        return 0;
    }

    private static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name) ?? throw new FormatException();

    private static void Die(string name, int level, string[] drops)
    {
        var proto = new GameObject(name);
        proto.AddComponent<Character>().m_level = level;
        var cd = proto.AddComponent<CharacterDrop>();
        foreach (var d in drops.Select(d => d.Split(':', '-')))
            cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab(d[0]), m_amountMin = int.Parse(d[1]), m_amountMax = int.Parse(d[2]) });
        var list = Object.Instantiate(proto, Vector3.zero, Quaternion.identity).GetComponent<CharacterDrop>().GenerateDropList();
        Console.WriteLine($"{name} (level {level}) drops: " + (list.Count == 0 ? "nothing" : string.Join(", ", list.Select(kv => $"{kv.Key.name} x{kv.Value}"))));
    }

    private static void Egg(string name)
    {
        var egg = new GameObject(name);
        egg.transform.position = new Vector3(10f, 0f, 5f);
        int before = GameObject.Scene.Count;
        egg.AddComponent<DropOnDestroyed>().OnDestroyed();
        var spawned = GameObject.Scene.Skip(before).ToList();
        Console.WriteLine($"{name} at {egg.transform.position} destroyed: " + (spawned.Count == 0 ? "nothing spawned" : string.Join(", ", spawned.Select(s => $"{s.name} at {s.transform.position}"))));
    }

    private static void Cook(string item, float seconds)
    {
        var station = Object.Instantiate(Prefab("piece_cookingstation"), Vector3.zero, Quaternion.identity).GetComponent<CookingStation>();
        if (!station.AddItem(item)) { Console.WriteLine($"{item} cannot be cooked here"); Object.DestroyImmediate(station.gameObject); return; }
        string last = null;
        for (int s = 0; s <= seconds; s++)
        {
            if (s > 0) Time.Advance(1f);
            string now = station.GetSlot(0, out var status);
            if (now + status != last) Console.WriteLine($"  {s,4}s slot 0: {now} ({status}), can take off: {station.IsItemDone(now)}");
            last = now + status;
        }
        Console.WriteLine("taken off: " + (station.RemoveDoneItem() ?? "nothing (not done)"));
        Object.DestroyImmediate(station.gameObject);
    }

    private static void Craft(string recipe, int times, string[] items)
    {
        var r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.name == recipe);
        if (r == null) { Console.WriteLine("no recipe " + recipe); return; }
        var inv = Enter().GetInventory();
        inv.GetAllItems().Clear();
        foreach (var i in items.Select(i => i.Split(':'))) inv.AddItem(Prefab(i[0]), int.Parse(i[1]));
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe")(gui) = r;
        Console.WriteLine("inventory before: " + Show(inv));
        for (int i = 0; i < times; i++) gui.DoCrafting(player);
        Console.WriteLine("inventory after:  " + Show(inv));
        Object.DestroyImmediate(gui.gameObject);
    }

    private static string Show(Inventory inv) =>
        inv.GetAllItems().Count == 0 ? "empty" : string.Join(", ", inv.GetAllItems().Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}"));

    /// <summary>The player (and the message HUD) in the world, made on first need.</summary>
    private static Player Enter()
    {
        if (player) return player;
        new GameObject("Hud").AddComponent<MessageHud>();
        return player = new GameObject("Player").AddComponent<Player>();
    }
}
