/*
 * Test host: plays the loader's and the game's part as the example does, after putting the
 * plug-in's static state back to a fresh start, so no test depends on another's order.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using DorveRa;
using HarmonyLib;
using Jotunn.Managers;
using TorneLia;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DorveRa.Tests
{
    /// <summary>
    /// Helpers that play the loader's and the game's part for the tests. Boot rewrites shared
    /// static state (plug-in flags, tables, the console writer, config path and loader registry),
    /// so the assembly attribute above runs the tests one at a time rather than in parallel.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Boot replaces this writer and points the console at it, so it holds only what was
        /// written since the last Boot.
        /// </summary>
        public static StringWriter Log = new StringWriter();
        /// <summary>
        /// Written in the guid=version form that Boot's mods parameter splits on '='.
        /// </summary>
        public const string Minions = ButcherPlugin.MinionsGuid + "=0.3.0";
        /// <summary>
        /// Boot uses this as the plug-in's folder unless given another; JobTests passes an empty
        /// temp folder here to make the asset bundle lookup fail.
        /// </summary>
        public static string PluginDir => Path.GetDirectoryName(typeof(ButcherPlugin).Assembly.Location);

        /// <summary>
        /// Each call makes a fresh, uniquely named temp folder (the GUID in "N" form has no
        /// dashes); nothing here removes it afterwards.
        /// </summary>
        public static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorvera-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Resets the static state, loads the plug-in with the given mods (guid=version) and raises the vanilla event.</summary>
        public static void Boot(string cfg = null, string pluginDir = null, params string[] mods)
        {
            // Drops patches left by an earlier Boot so they do not pile up; the load test expects
            // exactly two postfixes on GenerateDropList.
            new Harmony(ButcherPlugin.Guid).UnpatchAll(ButcherPlugin.Guid);
            // Turned back on first because a failed or stood-down load is expected to leave it
            // false.
            MenuKit.Active = true;
            MenuData.Items.Clear(); MenuData.Recipes.Clear(); MenuData.Drops.Clear(); MenuData.Crops.Clear();
            MenuData.Scales.Clear(); MenuData.ModelTex.Clear(); MenuData.CutIds.Clear(); MenuData.BurntOf.Clear();
            MenuItems.ItemPrefabs.Clear(); MenuItems.ButcherRecipes.Clear();
            // These two private statics are reached by reflection. Placeables is emptied in place
            // as an IDictionary and _burntFor is set to null. If either field name stops matching,
            // GetField returns null and the next line throws.
            foreach (var (t, f) in new[] { (typeof(ButcherBurnt), "_burntFor"), (typeof(MenuItems), "Placeables") })
            {
                var fi = t.GetField(f, BindingFlags.Static | BindingFlags.NonPublic);
                if (f == "Placeables") ((System.Collections.IDictionary)fi.GetValue(null)).Clear(); else fi.SetValue(null, null);
            }
            ButcherPlugin.MinionsLoaded = ButcherPlugin.MooseLoaded = ButcherPlugin.HerbsLoaded = ButcherPlugin.GardenLoaded = false;
            ButcherPlugin.StandDownReason = null;
            // With no player or HUD, a stand-down notice cannot be shown until a test creates
            // both.
            Player.m_localPlayer = null; MessageHud.instance = null;
            // Only the mods passed to this Boot, plus the plug-in itself, are visible to the
            // plug-in's version checks.
            Chainloader.PluginInfos.Clear();
            // A fixed seed makes chance-based drops repeat the same way on every run.
            UnityEngine.Random.InitState(7);
            Log = new StringWriter();
            Console.SetOut(Log);
            // A null cfg gives a fresh folder, so no config carries over between tests. Passing
            // the same folder twice lets a test see what a second start does with the file written
            // by the first.
            Paths.ConfigPath = cfg ?? NewDir();
            // "a=0.3.0" splits into guid "a" and version "0.3.0". An entry without '=' would throw
            // when kv[1] is read.
            foreach (var kv in mods.Select(m => m.Split('=')))
                Chainloader.PluginInfos[kv[0]] = new PluginInfo { Metadata = new BepInPlugin(kv[0], kv[0], kv[1]) };
            var meta = new BepInPlugin(ButcherPlugin.Guid, ButcherPlugin.Name, ButcherPlugin.Version);
            // Location names DorveRa.dll inside pluginDir; the file itself is not checked here.
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = Path.Combine(pluginDir ?? PluginDir, "DorveRa.dll") };
            // Adding the plug-in component to a manager object is how the plug-in gets started
            // here, in place of the loader.
            new GameObject("BepInEx_Manager").AddComponent<ButcherPlugin>();
            // Raised after the plug-in has started, so the handlers it registered for the
            // vanilla-prefabs event receive it.
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        /// <summary>A creature with its own vanilla drops dies; what its drop list holds.</summary>
        public static string Die(string name, int level = 1, params string[] own)
        {
            // A fresh prototype is built on every call and then instantiated, so the drop list
            // comes from a clone and not from the prototype itself.
            var proto = new GameObject(name);
            proto.AddComponent<Character>().m_level = level;
            var cd = proto.AddComponent<CharacterDrop>();
            foreach (var o in own) cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = PrefabManager.Instance.GetPrefab(o) });
            var list = Object.Instantiate(proto, Vector3.zero, Quaternion.identity).GetComponent<CharacterDrop>().GenerateDropList();
            // Each entry reads as name, "x", count (e.g. "vm_BoarHamx3"), joined by commas; an
            // empty string means nothing dropped.
            return string.Join(",", list.Select(kv => kv.Key.name + "x" + kv.Value));
        }

        /// <summary>The drop lists of many deaths, joined.</summary>
        public static string DieMany(string name, int level = 1, int times = 60) =>
            string.Join(";", Enumerable.Range(0, times).Select(_ => Die(name, level)));

        /// <summary>Cooks the item for the seconds given; the slot's item, and what could be taken off.</summary>
        public static (string slot, string taken) Cook(string item, float seconds)
        {
            // A new station is made for each call and destroyed at the end, so no slot contents
            // leak into the next call.
            var st = Object.Instantiate(PrefabManager.Instance.GetPrefab("piece_cookingstation"), Vector3.zero, Quaternion.identity).GetComponent<CookingStation>();
            st.AddItem(item);
            Time.Advance(seconds);
            // The slot is read before RemoveDoneItem. When the item is not yet done, the slot
            // still shows it and taken comes back null.
            var slot = st.GetSlot(0, out _);
            var taken = st.RemoveDoneItem();
            Object.DestroyImmediate(st.gameObject);
            return (slot, taken);
        }

        /// <summary>Crafts the recipe from the inventory given (item:count); the inventory after.</summary>
        public static string Craft(string recipe, int times, params string[] items)
        {
            // A new player each call, so inventories start empty.
            var player = new GameObject("Player").AddComponent<Player>();
            foreach (var i in items.Select(i => i.Split(':'))) player.GetInventory().AddItem(PrefabManager.Instance.GetPrefab(i[0]), int.Parse(i[1]));
            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            // Sets the private m_craftRecipe directly. First throws if no recipe has that name.
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe")(gui) = ObjectDB.instance.m_recipes.First(r => r.name == recipe);
            for (int i = 0; i < times; i++) gui.DoCrafting(player);
            // Sorted by prefab name so the string is stable whatever the inventory order, e.g.
            // "vm_BoarChopx4,vm_BoarHamx1,vm_Bonesx4".
            return string.Join(",", player.GetInventory().GetAllItems().OrderBy(i => i.m_dropPrefab.name).Select(i => i.m_dropPrefab.name + "x" + i.m_stack));
        }
    }
}
