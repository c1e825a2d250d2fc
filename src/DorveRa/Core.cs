/*
 * Harmony patches that hook this mod into the game's cooking, creature drops and crafting. On a
 * cooking station, a prefix reads what a slot held before the game rewrites it, and the postfix
 * swaps the generic overcooked item for that cut's burnt form; a second patch counts burnt forms
 * as done. The drop patch appends rolled meat cuts to the list a dying creature's drop table
 * built. The crafting patch counts the first input before and after the game crafts, then adds the
 * recipe's extras in proportion to how many inputs were used up. Each patch first checks the
 * shared MenuKit.Active flag and, where it has one, its config switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using TorneLia;

namespace DorveRa
{
    /// <summary>Burnt cuts, from <see cref="MenuData.BurntOf"/> flipped outward.</summary>
    internal static class ButcherBurnt
    {
        /// <summary>
        /// Built on first use, so MenuData.BurntOf must be filled by then. BurntOf maps a burnt
        /// form to its cut, and this flips it to cut → burnt form; two burnt forms for the same cut
        /// would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> _burntFor;
        internal static Dictionary<string, string> BurntFor => _burntFor ??= MenuData.BurntOf.ToDictionary(kv => kv.Value, kv => kv.Key);

        // the cooking station's slot status once an item has overcooked
        private const int StatusBurnt = 2;

        /// <summary>
        /// When a cut of ours overcooks, the station puts its generic overcooked item in the
        /// slot. The prefix remembers what the slot held before; the postfix swaps the generic
        /// item for that cut's own burnt form.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "SetSlot")]
        private static class SetSlotPatch
        {
            /// <summary>
            /// Runs before the game writes the slot, so the ZDO still holds the slot's old item
            /// name, under keys such as "slot1".
            /// </summary>
            private static void Prefix(CookingStation __instance, int slot, out string __state)
            {
                __state = null;
                var z = __instance.GetComponent<ZNetView>();
                if (z != null && z.IsValid())
                    __state = z.GetZDO().GetString("slot" + slot, "");
            }

            private static void Postfix(CookingStation __instance, int slot, string __state)
            {
                // An empty state means the slot was empty before, so there is no cut to trace.
                if (!MenuKit.Active || !ButcherPlugin.BurntCuts.Value || string.IsNullOrEmpty(__state) || __instance.m_overCookedItem == null)
                    return;
                var z = __instance.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) return;
                var zdo = z.GetZDO();
                // only a slot that just turned into the generic overcooked item
                if (zdo.GetInt("slotstatus" + slot, 0) != StatusBurnt || zdo.GetString("slot" + slot, "") != __instance.m_overCookedItem.name)
                    return;
                // A cut with no burnt form keeps the game's generic overcooked item.
                if (BurntFor.TryGetValue(__state, out var burnt))
                    zdo.Set("slot" + slot, burnt);
            }
        }

        /// <summary>
        /// The burnt forms have no cooking recipe of their own, so count them as done.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "IsItemDone")]
        private static class IsItemDonePatch
        {
            private static void Postfix(string itemName, ref bool __result)
            {
                // Only turns false into true; items the game already treats as done are left as
                // they are.
                if (!__result && itemName != null && MenuData.BurntOf.ContainsKey(itemName))
                    __result = true;
            }
        }
    }

    /// <summary>
    /// Extra meat drops: each drop row names the creatures it matches, and its roll is added
    /// to the creature's drop list.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class ButcherDrops
    {
        /// <summary>
        /// Case-insensitive substring test, so "boar" also matches a name containing "Boar".
        /// </summary>
        private static bool Has(string s, string w) => s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;

        internal static bool Matches(string match, string name, CharacterDrop cd)
        {
            // True when the creature's own drop table already lists that meat prefab; this lets a
            // row pick up variants by what they drop as well as by name.
            bool Meat(string m) => cd.m_drops.Any(d => d.m_prefab != null && d.m_prefab.name == m);
            // Names starting "GM_" are excluded by most rows; the moose and minion rows match only
            // such names, and only when their config flag is set.
            bool gm = name.StartsWith("GM_");
            if (Has(name, "Klovarg") || Has(name, "ormr")) return false; // never matched by any row
            switch (match)
            {
                case "boar":  return Has(name, "Boar")  && !Has(name, "piggy") && !gm;
                // Here an exact "Deer" matches alone; any other name needs "Deer" in it and
                // DeerMeat in its drops.
                case "deer":  return (name == "Deer"  || Has(name, "Deer")  && Meat("DeerMeat")) && !gm;
                case "moose": return ButcherPlugin.MooseLoaded && name.StartsWith("GM_Moose");
                case "neck":  return (name == "Neck"  || Has(name, "Neck")  && Meat("NeckTail")) && !gm;
                case "troll": return (name == "Troll" || Has(name, "Troll") && Meat("TrollHide")) && !Has(name, "Frost") && !gm;
                case "bjorn":
                    return (Has(name, "Bjorn") || Meat("BjornMeat")) && !UndeadBears.Contains(name) && !gm;
                // This row has no "GM_" check: an exact "Hen" always matches, and any other name
                // needs "Hen", a ChickenMeat drop and no "Chicken" in it.
                case "hen":   return name == "Hen"   || Has(name, "Hen") && Meat("ChickenMeat") && !Has(name, "Chicken");
                case "wolf":  return (name == "Wolf"  || Meat("WolfMeat"))  && !Has(name, "cub")   && !gm;
                case "lox":   return (name == "Lox"   || Meat("LoxMeat"))   && !Has(name, "calf")  && !gm;
                // Exact name only, with no drop-based match.
                case "serpent": return name == "Serpent";
                case "wolf_dark": return ButcherPlugin.MinionsLoaded && name.StartsWith("GM_WolfDark") && !Has(name, "pup") && !Has(name, "cub");
                case "lox_woolly": return ButcherPlugin.MinionsLoaded && name.StartsWith("GM_LoxWoolly") && !Has(name, "calf");
                case "asksvin": return (name == "Asksvin" || Meat("AsksvinMeat")) && !Has(name, "hatchling") && !gm;
                case "volture": return (name == "Volture" || Has(name, "Volture") && Meat("VoltureMeat")) && !gm;
            }
            return false;
        }

        /// <summary>
        /// Bears with these exact names are excluded from the bjorn row even though it matches them
        /// by name or by their bear meat.
        /// </summary>
        internal static readonly HashSet<string> UndeadBears = new HashSet<string> { "Unbjorn", "BjornUndead" };

        /// <summary>
        /// Adds every matching drop row's roll to the list the game built, scaled by the
        /// creature's level.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (!MenuKit.Active || !ButcherPlugin.DropsEnabled.Value || __result == null) return;
                // GetPrefabName removes the clone suffix from the instance name, so it can be
                // compared with prefab names.
                string name = Utils.GetPrefabName(__instance.gameObject.name);
                var ch = __instance.GetComponent<Character>();
                // A creature without a Character component rolls as level 1.
                int lv = ch ? Mathf.Max(0, ch.GetLevel() - 1) : 0; // 0..2 for levels 1..3
                foreach (var d in MenuData.Drops)
                {
                    // Every matching row adds its own roll, so a creature can receive several
                    // extra cuts.
                    if (!Matches(d.Match, name, __instance)) continue;
                    if (!MenuItems.ItemPrefabs.TryGetValue(d.Item, out var pref)) continue;
                    int n = MenuRoll.Roll(d, lv, ButcherPlugin.DropChanceScale.Value);
                    if (ButcherPlugin.VerboseLog.Value) ButcherPlugin.Log.LogInfo($"Butcher drop {name} L{lv + 1} {d.Item}: {n}");
                    // Rolls of zero add nothing, and the game's own entries stay in the list.
                    if (n > 0) __result.Add(new KeyValuePair<GameObject, int>(pref, n));
                }
            }
            catch (Exception e) { ButcherPlugin.Log.LogWarning("Butcher drops: " + e.Message); }
        }
    }

    /// <summary>
    /// Butcher recipes only: each craft adds the recipe's extras on top of the product.
    /// The amount is the drop in the first input's inventory count across the vanilla
    /// method, so a craft that consumed nothing gives nothing. Never blocks the craft.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class ButcherExtras
    {
        /// <summary>
        /// Reads the GUI's private current recipe, which is not exposed publicly.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

        private static void Prefix(InventoryGui __instance, Player player, out KeyValuePair<RecipeRow, int> __state)
        {
            // Every path starts with an empty state, so the postfix can tell a butcher craft from
            // any other craft by the null row.
            __state = new KeyValuePair<RecipeRow, int>(null, 0);
            if (!MenuKit.Active) return;
            var r = CraftRecipe.Invoke(__instance);
            if (r == null || player == null || !MenuItems.ButcherRecipes.TryGetValue(r.name, out var row)) return;
            // Counted by the shared item name, the same name the postfix counts by, so the before
            // and after figures compare like with like.
            var input = MenuItems.ItemPrefabs[row.Inputs[0].Key].GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            __state = new KeyValuePair<RecipeRow, int>(row, player.GetInventory().CountItems(input, -1, true));
        }

        private static void Postfix(Player player, KeyValuePair<RecipeRow, int> __state)
        {
            var row = __state.Key;
            if (row == null || player == null) return;
            var input = MenuItems.ItemPrefabs[row.Inputs[0].Key].GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // With 10 before and 7 after, 3 were spent; an extra of 2 per unit then adds 6. A
            // craft that consumed nothing, or one that was blocked, gives 0 and adds nothing.
            int spent = __state.Value - player.GetInventory().CountItems(input, -1, true);
            if (spent <= 0) return;
            // Extras are added after the game's own product, and scale with the number of inputs
            // consumed, not with the number of crafts.
            foreach (var kv in row.Extras)
                player.GetInventory().AddItem(kv.Key, kv.Value * spent, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, true);
        }
    }
}
