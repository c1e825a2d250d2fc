/*
 * Loads typed rows from embedded tab-separated resources into shared static lists and
 * dictionaries. Read splits each resource into header-keyed dictionaries. Load converts those
 * dictionaries into item, recipe, drop, crop, scale and model rows. Columns read with the indexer
 * must exist in the header, while G makes a column optional. Items are loaded first because
 * cuts.tsv joins shapes.tsv to the already-loaded items and rewrites their Loose spec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorneLia
{
    // All content is read at startup from embedded tab-separated tables; every feature is built from these rows.
    internal class ItemRow
    {
        public string Id, Kind, Name, Desc, Base, IType, Loose, Served, Stand;
        public float Hp, St, Eitr, Burn, Regen, Weight;
        public int Stack;
        public HashSet<string> Flags = new HashSet<string>();
    }
    internal class RecipeRow
    {
        public string Kind, Station, Output, Flags, Name;
        public int Level, Amount;
        public float Time;
        public List<KeyValuePair<string, int>> Inputs = new List<KeyValuePair<string, int>>();
        public List<KeyValuePair<string, int>> Extras = new List<KeyValuePair<string, int>>();
    }
    internal class DropRow
    {
        public string Match, Item, Rule, Flags; public float Chance; public int Min, Max;
    }
    internal class CropRow
    {
        public string Crop, Item, Seed, Name, Extra, WildExtra;
        public bool Perennial, Cultivated, Tree;
        /// <summary>
        /// Model specs: S0 and S1 for the sapling's young and grown stages, S2 for the harvestable
        /// plant.
        /// </summary>
        public string S0, S1, S2, Fruit, Veg, Sapling, Pick, Wild;
        public float GrowMin, GrowMax, Radius, Respawn;
        public int Biome, Yield;
    }
    internal class ScaleRow
    {
        public string Id, Category;
        public float Drop, Table;
    }
    internal static class MenuData
    {
        public static List<ItemRow> Items = new List<ItemRow>();
        public static List<RecipeRow> Recipes = new List<RecipeRow>();
        public static List<DropRow> Drops = new List<DropRow>();
        public static List<CropRow> Crops = new List<CropRow>();
        public static Dictionary<string, ScaleRow> Scales = new Dictionary<string, ScaleRow>();
        public static Dictionary<string, Dictionary<string, string[]>> ModelTex = new Dictionary<string, Dictionary<string, string[]>>(); // model → object → slot names

        /// <summary>
        /// An empty cell reads as 0; invariant culture makes "0.5" parse the same under every
        /// locale.
        /// </summary>
        private static float F(string s) => string.IsNullOrEmpty(s) ? 0f : float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Parses as a float and truncates, so "2.9" becomes 2 and "-1.5" becomes -1.
        /// </summary>
        private static int I(string s) => string.IsNullOrEmpty(s) ? 0 : (int)F(s);
        /// <summary>
        /// A column absent from the header reads as an empty string instead of throwing.
        /// </summary>
        private static string G(Dictionary<string, string> d, string k) => d.TryGetValue(k, out var v) ? v : "";

        private static List<Dictionary<string, string>> Read(string res)
        {
            var rows = new List<Dictionary<string, string>>();
            // The resource name must match the manifest name as given; a missing resource yields
            // no rows.
            using (Stream s = typeof(MenuData).Assembly.GetManifestResourceStream(res))
            {
                if (s == null) return rows;
                using (StreamReader sr = new StreamReader(s))
                {
                    // Removing carriage returns lets CRLF files parse; blank lines are dropped,
                    // and the first remaining line is the header.
                    var lines = sr.ReadToEnd().Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToArray();
                    string[] head = lines[0].Split('\t');
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string[] col = lines[i].Split('\t');
                        var row = new Dictionary<string, string>();
                        // Short rows are padded with empty cells; cells beyond the header are
                        // ignored.
                        for (int c = 0; c < head.Length; c++) row[head[c]] = c < col.Length ? col[c] : "";
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// "a:2;b:1" yields [(a, 2), (b, 1)]. Each entry needs a colon and an integer count.
        /// </summary>
        private static List<KeyValuePair<string, int>> Pairs(string s)
        {
            var o = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrEmpty(s)) return o;
            foreach (string p in s.Split(';'))
            {
                string[] kv = p.Split(':');
                o.Add(new KeyValuePair<string, int>(kv[0], int.Parse(kv[1])));
            }
            return o;
        }

        public static void Load()
        {
            foreach (var d in Read("items.tsv"))
            {
                ItemRow it = new ItemRow
                {
                    Id = d["id"], Kind = d["kind"], Name = d["name"], Desc = d["desc"], Base = d["base"], IType = d["itype"],
                    Hp = F(d["hp"]), St = F(d["st"]), Eitr = F(d["eitr"]), Burn = F(d["burn"]), Regen = F(d["regen"]),
                    Stack = I(d["stack"]), Weight = F(d["weight"]), Loose = d["loose"], Served = d["served"], Stand = d["stand"]
                };
                // Flags are comma-separated; empty pieces, such as from a blank cell, are dropped.
                foreach (string f in d["flags"].Split(',')) if (f.Length > 0) it.Flags.Add(f);
                Items.Add(it);
            }
            foreach (var d in Read("recipes.tsv"))
                Recipes.Add(new RecipeRow { Kind = d["kind"], Station = d["station"], Level = I(d["level"]), Output = d["output"],
                    Amount = I(d["amount"]), Inputs = Pairs(d["inputs"]), Extras = Pairs(d["extras"]), Flags = d["flags"], Time = F(G(d, "time")), Name = G(d, "name") });
            foreach (var d in Read("drops.tsv"))
                Drops.Add(new DropRow { Match = d["match"], Item = d["item"], Chance = F(d["chance"]), Rule = d["rule"], Min = I(d["min"]), Max = I(d["max"]), Flags = d["flags"] });
            foreach (var d in Read("crops.tsv"))
                Crops.Add(new CropRow { Crop = d["crop"], Item = d["item"], Seed = d["seed"], Name = d["name"], Perennial = d["perennial"] == "1",
                    GrowMin = F(d["grow_min"]), GrowMax = F(d["grow_max"]), Radius = F(d["radius"]), Biome = I(d["biome"]), Cultivated = d["cultivated"] == "1",
                    Yield = I(d["yield_n"]), Extra = d["extra"], WildExtra = d["wild_extra"], Respawn = F(d["respawn"]),
                    S0 = d["s0"], S1 = d["s1"], S2 = d["s2"], Fruit = d["fruit"], Veg = d["veg"], Tree = d["tree"] == "1", Sapling = d["sapling"], Pick = d["pickable"], Wild = d["wild"] });
            // Shape names and item ids must be unique, because ToDictionary throws on a repeated
            // key.
            var shapes = Read("shapes.tsv").ToDictionary(d => d["shape"], d => d);
            var items = Items.ToDictionary(i => i.Id);
            foreach (var d in Read("cuts.tsv"))
                if (shapes.TryGetValue(d["shape"], out var sh) && items.TryGetValue(d["id"], out var it))
                {
                    string sc = string.IsNullOrEmpty(d["scale"]) ? "1" : d["scale"];
                    // Shape "m" and texture "t" with empty tint, state "s" and empty scale give
                    // "m|t~-~s|0|0|0|1|0".
                    it.Loose = sh["model"] + "|" + sh["tex"] + "~" + (string.IsNullOrEmpty(d["tint"]) ? "-" : d["tint"]) + "~" + d["state"] + "|0|0|0|" + sc + "|0";
                    CutIds.Add(it.Id);
                    if (!string.IsNullOrEmpty(G(d, "burnt_of"))) BurntOf[it.Id] = d["burnt_of"];
                }
            foreach (var d in Read("scale.tsv"))
                Scales[d["id"]] = new ScaleRow { Id = d["id"], Category = G(d, "category"), Drop = F(G(d, "drop_m")), Table = F(G(d, "table_m")) };
            foreach (var d in Read("models.tsv"))
            {
                // Groups slot lists by model, then by object name within that model.
                if (!ModelTex.TryGetValue(d["model"], out var obj)) ModelTex[d["model"]] = obj = new Dictionary<string, string[]>();
                obj[d["obj"]] = d["slots"].Split(',');
            }
        }

        /// <summary>
        /// Filled only by Load, from cut rows that matched both a shape and an item.
        /// </summary>
        public static HashSet<string> CutIds = new HashSet<string>();              // the loose cut pieces
        public static Dictionary<string, string> BurntOf = new Dictionary<string, string>(); // burnt cut → its meat
    }
}
