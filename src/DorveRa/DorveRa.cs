/*
 * Adds extra loot to certain creatures and to GM_ eggs, and registers a butcher block crafting
 * station. The CharacterDrop postfix appends rolled stacks from MenuData.Drops to each generated
 * drop list. The DropOnDestroyed postfix spawns one item when a GM_ egg is destroyed.
 * ButcherPlugin's static config entries and load flags are shared state that both patches read,
 * and MenuKit.Active switches both off. Awake binds settings, copies the Drops settings once,
 * loads the bundle and patches. OnVanillaPrefabs later either stands down or detects companion
 * mods and builds items, the block, placeables and recipes in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using TorneLia;

namespace DorveRa
{
    /// <summary>
    /// Minions insects (GM_*) and seekers drop EXTRA parts on top of their vanilla loot, rolled
    /// from the drop rules when the drop list is generated.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class ButcherInsectDrops
    {
        // Biome word in a Minions name -> home-biome tier. Checked before the family-name fallback.
        private static readonly (string, int)[] BiomeWords =
        {
            ("Frost", 8), ("Ash", 7), ("Mist", 6), ("Heath", 5), ("Crag", 4), ("Bog", 3), ("Dark", 2), ("Meadow", 1),
        };

        // Family -> home-biome tier for the direct drop gate (family-name fallback).
        private static readonly (string, int)[] FamilyHome =
        {
            ("Maurr", 1), ("Thraell", 1), ("Vafa", 1), ("Broddr", 1), ("Byfluga", 1), ("Molfluga", 1),
            ("Spretta", 1), ("Eisi", 1),
            ("Fyla", 3), ("Blodi", 3), ("Vepsi", 3), ("Fjorukrabbi", 3),
            ("Grjotskel", 4), ("Velti", 4),
            ("Kjaftbit", 5), ("Myrfluga", 5), ("Bjalla", 5),
            ("Fetla", 6), ("Dyni", 6), ("Geirfluga", 6), ("Kloberi", 6),
            ("Ginni", 7), ("Hjorthyrna", 7),
            ("Svipi", 8), ("Hornjarl", 8),
        };

        /// <summary>
        /// Any of these case-insensitive substrings keeps a name out of "ins" matches.
        /// </summary>
        private static readonly string[] BroodWords =
            { "Brood", "Hatch", "Young", "Spawn", "Skridling", "Larva" };
        /// <summary>
        /// A "boss" match needs one of these substrings, and an "ins" match needs none of them.
        /// </summary>
        private static readonly string[] BossWords =
            { "Queen", "Broodmother", "Matriarch", "modir", "Patriarch", "Jarl", "Elder" };
        /// <summary>
        /// Used only by "boss:*", which also needs one of these family substrings in the name.
        /// </summary>
        private static readonly string[] InsectFamilies =
        {
            "Vafa", "Maur", "Fetla", "Svipi", "Tordi", "Engling", "skrid", "Thraell", "Fyla",
            "Grasvord", "Falmari", "Hjorthyrna", "Kloberi", "Hornjarl", "Kjaftbit", "Larklo", "Spretta",
            "Eisi", "Blodi", "Dyni", "Geirfluga", "Vepsi", "Molfluga", "Byfluga", "Broddr", "Ginni"
        };

        /// <summary>
        /// Case-insensitive substring test; Any is true when at least one listed word appears.
        /// </summary>
        private static bool Has(string s, string w) => s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
        private static bool Any(string s, string[] w) => w.Any(x => Has(s, x));

        /// <summary>Approximate tier of a Minions creature (for the tier flags).</summary>
        internal static int Tier(string name)
        {
            // The GM_ prefix is stripped and the name is cut at its first underscore. For example,
            // "GM_FrostMaurr_Nami" becomes "FrostMaurr".
            string clean = name.StartsWith("GM_") ? name.Substring(3) : name;
            // An underscore at index 0 leaves the name whole, because only v > 0 cuts it.
            int v = clean.IndexOf('_');
            if (v > 0) clean = clean.Substring(0, v); // drop _Gneisti/_Nami variant suffixes
            // Biome words are tested case-sensitively, in array order, before family names. So
            // "FrostMaurr" gets 8 from Frost, not 1 from Maurr, and a name holding two biome words
            // takes the first one listed. Names matching nothing fall to tier 1.
            foreach (var bw in BiomeWords) if (clean.IndexOf(bw.Item1, StringComparison.Ordinal) >= 0) return bw.Item2;
            foreach (var fh in FamilyHome) if (Has(clean, fh.Item1)) return fh.Item2;
            return 1;
        }

        /// <summary>
        /// Flags are comma-separated and not trimmed, so " +Frost" after a comma is ignored.
        /// Unknown flags also pass. The tier is computed at most once, and only when a tier flag
        /// appears.
        /// </summary>
        private static bool FlagsOk(string flags, string name)
        {
            if (string.IsNullOrEmpty(flags)) return true;
            int tier = -1;
            foreach (var f in flags.Split(','))
            {
                if (f.StartsWith("tier>=") || f.StartsWith("tier<="))
                {
                    if (tier < 0) tier = Tier(name);
                    // For "tier>=5", Substring(6) gives "5" and f[4] is '>'. A tier-4 creature
                    // then fails and a tier-5 one passes. A non-numeric value throws here; the
                    // Postfix catch logs it and no further rules are rolled for that drop list.
                    int v = int.Parse(f.Substring(6));
                    if (f[4] == '>' ? tier < v : tier > v) return false;
                }
                else if (f.StartsWith("+") && !Has(name, f.Substring(1))) return false;
                else if (f.StartsWith("!") && Has(name, f.Substring(1))) return false;
            }
            return true;
        }

        /// <summary>
        /// The "seeker" and "v:" rules return before FlagsOk, so their flags are never checked.
        /// They also work without Minions or the insect setting.
        /// </summary>
        internal static bool Matches(string match, string name, string flags = "")
        {
            if (match == "seeker") return name == "Seeker" || name == "SeekerBrute";
            if (match.StartsWith("v:")) return name == match.Substring(2);
            // All other kinds need Minions loaded, MinionsInsects on and a GM_ name. A match with
            // no colon, or an unknown kind, is false.
            if (!(ButcherPlugin.MinionsLoaded && ButcherPlugin.InsectDrops.Value) || !name.StartsWith("GM_")) return false;
            int i = match.IndexOf(':');
            if (i < 0) return false;
            string kind = match.Substring(0, i), word = match.Substring(i + 1);
            bool ok;
            switch (kind)
            {
                case "name": ok = name == word; break;
                // For example, "ins:Vafa" matches "GM_Vafa" but not "GM_VafaQueen" or a brood-word
                // name.
                case "ins": ok = Has(name, word) && !Any(name, BroodWords) && !Any(name, BossWords); break;
                case "boss":
                    if (!Any(name, BossWords)) ok = false;
                    else ok = word == "*" ? Any(name, InsectFamilies) : Has(name, word);
                    break;
                // "all" ignores brood and boss words, so it covers adults, young and bosses alike.
                case "all": ok = Has(name, word); break;
                default: return false;
            }
            return ok && FlagsOk(flags, name);
        }


        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes on GenerateDropList, so the
        /// extra stacks go onto their finished list.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                // Active is false after a stand-down or a missing bundle.
                if (!MenuKit.Active || !ButcherPlugin.DropsEnabled.Value || __result == null) return;
                string name = Utils.GetPrefabName(__instance.gameObject.name);
                var ch = __instance.GetComponent<Character>();
                // The level passed on is zero-based: level 1 gives 0 and level 3 gives 2. A drop
                // holder without a Character counts as level 0.
                int lv = ch ? Mathf.Max(0, ch.GetLevel() - 1) : 0;
                foreach (var d in MenuData.Drops)
                {
                    // Egg rules are handled only by ButcherEggDrops.
                    if (d.Match.StartsWith("egg:") || !Matches(d.Match, name, d.Flags)) continue;
                    // A rule whose item was never registered is skipped without a log entry.
                    if (!MenuItems.ItemPrefabs.TryGetValue(d.Item, out var prefab)) continue;
                    int n = MenuRoll.Roll(d, lv, ButcherPlugin.DropChanceScale.Value);
                    if (ButcherPlugin.VerboseLog.Value) ButcherPlugin.Log.LogInfo($"Butcher insect drop {name} L{lv + 1} {d.Item}: {n}");
                    // A zero roll adds nothing. Each matching rule adds its own entry, so two
                    // rules for one item give two stacks.
                    if (n > 0) __result.Add(new KeyValuePair<GameObject, int>(prefab, n));
                }
            }
            catch (Exception e) { ButcherPlugin.Log.LogWarning("Butcher insect drops: " + e.Message); }
        }
    }

    /// <summary>
    /// Egg drops do not use a drop list. One item instance is spawned half a metre above the
    /// destroyed egg.
    /// </summary>
    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    internal static class ButcherEggDrops
    {
        // GM_*Egg host the DropOnDestroyed drops
        private static void Postfix(DropOnDestroyed __instance)
        {
            try
            {
                if (!MenuKit.Active || !ButcherPlugin.DropsEnabled.Value || !ButcherPlugin.MinionsLoaded || !ButcherPlugin.InsectDrops.Value) return;
                string name = Utils.GetPrefabName(__instance.gameObject.name);
                // "Egg" is matched case-sensitively here, unlike the rule matching above.
                if (!name.StartsWith("GM_") || name.IndexOf("Egg", StringComparison.Ordinal) < 0) return;
                // Only the first rule whose Match is exactly "egg:*" is used, and only its Item
                // and Chance are read.
                var rule = MenuData.Drops.FirstOrDefault(d => d.Match == "egg:*");
                if (rule == null || !MenuItems.ItemPrefabs.TryGetValue(rule.Item, out var prefab)) return;
                // The scaled chance is capped at 0.9. For example, Chance 0.4 with scale 3 gives
                // 1.2, which is capped to a 90% roll.
                if (UnityEngine.Random.value < Mathf.Min(0.9f, rule.Chance * ButcherPlugin.DropChanceScale.Value))
                {
                    UnityEngine.Object.Instantiate(prefab, __instance.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                }
            }
            catch (Exception e) { ButcherPlugin.Log.LogWarning("Butcher egg drop: " + e.Message); }
        }
    }

    /// <summary>
    /// Minions and World are soft dependencies, so they load first when present. Jotunn's network
    /// check requires every peer to have this mod with a matching minor version.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(MinionsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WorldGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class ButcherPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.anon.dorvera";
        public const string Name = "DorveRa";
        public const string Version = "0.1.4";
        public const string MenuGuid = "com.anon.renvitromenu";
        public const string HerbsGuid = "com.anon.renvitroherbs";
        public const string GardenGuid = "com.anon.renvitrogarden";
        public const string MinionsGuid = "com.anon.renvitrominions";
        public const string WorldGuid = "com.anon.renvitroworld";

        public const string ButcherBlock = "piece_vm_butcherblock";
        /// <summary>
        /// A Renvitro Menu below this version makes the plugin stand down in OnVanillaPrefabs.
        /// </summary>
        private static readonly System.Version MenuSplitVersion = new System.Version(0, 2, 0);

        internal static ButcherPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// These flags stay false until OnVanillaPrefabs sets them. After a stand-down they are
        /// never set.
        /// </summary>
        internal static bool MinionsLoaded;
        internal static bool MooseLoaded;
        internal static bool HerbsLoaded;
        internal static bool GardenLoaded;
        /// <summary>
        /// Set only on stand-down and shown to the player by TellPlayer.
        /// </summary>
        internal static string StandDownReason;

        internal static ConfigEntry<bool> DropsEnabled;
        internal static ConfigEntry<float> DropChanceScale;
        internal static ConfigEntry<bool> VerboseLog;
        internal static ConfigEntry<bool> BurntCuts;
        internal static ConfigEntry<bool> InsectDrops;
        /// <summary>
        /// Hidden from the config browser. Once it is true, CopyMenuSettingsOnce never reads the
        /// Menu config again.
        /// </summary>
        internal static ConfigEntry<bool> MenuSettingsCopied;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            DropsEnabled = Config.Bind("Drops", "Enabled", true,
                new ConfigDescription("Animals drop primal cuts and offal on top of their vanilla loot. Server-synced.", null, admin));
            // The 0–3 range matches the clamp that CopyMenuSettingsOnce applies to copied values.
            DropChanceScale = Config.Bind("Drops", "ChanceScale", 1f,
                new ConfigDescription("Multiplies every Butcher drop chance (caps still apply). Server-synced.", new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            InsectDrops = Config.Bind("Drops", "MinionsInsects", true,
                new ConfigDescription("Renvitro Minions insects drop bug parts (if Minions is installed). Server-synced.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BurntCuts = Config.Bind("Cooking", "BurntCuts", false,
                new ConfigDescription("Overcooked Butcher cuts turn into a burnt (charred) cut instead of vanilla Coal. Off = vanilla Coal. Server-synced.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Unlike the Drops and Cooking entries, this one is not marked admin-only.
            VerboseLog = Config.Bind("Debug", "VerboseLog", false, "Log every registered item, recipe and drop roll.");
            MenuSettingsCopied = Config.Bind("Internal", "MenuSettingsCopied", false,
                new ConfigDescription("Set after the first run copied [Drops] Enabled/ChanceScale from com.anon.renvitromenu.cfg. Leave it.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // This runs after the bindings it writes into and before anything reads them.
            CopyMenuSettingsOnce();

            MenuKit.Log = Log;
            MenuKit.ModName = "Butcher";
            MenuKit.Verbose = () => VerboseLog.Value;
            // An empty flag always passes, and "herbs" and "garden" depend on the load flags. Any
            // other flag value fails.
            MenuKit.FlagOk = f => string.IsNullOrEmpty(f)
                || (f == "herbs" && HerbsLoaded)
                || (f == "garden" && GardenLoaded);

            // The bundle file "dorvera" must sit next to the plugin assembly.
            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), "dorvera");
            MenuKit.Bundle = AssetBundle.LoadFromFile(bundlePath);
            // Returning here skips PatchAll and the prefab callback, so no patch or registration
            // happens at all.
            if (MenuKit.Bundle == null)
            {
                MenuKit.Active = false;
                Log.LogError("DorveRa: asset bundle not found at " + bundlePath + "; nothing registered.");
                return;
            }

            MenuData.Load();
            MenuText.Register(new Dictionary<string, string>
            {
                ["vmenu_butcherblock"] = "Butcher block",
                ["vmenu_butcherblock_desc"] = "A stump and a cleaver. Splits primal cuts into cooking cuts and grinds meat.",
            });

            // The build waits for vanilla prefabs because the block is cloned from
            // piece_workbench.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
            // PatchAll applies both drop patch classes in this assembly.
            new Harmony(Guid).PatchAll(typeof(ButcherPlugin).Assembly);
            Log.LogInfo($"DorveRa {Version}: {MenuData.Items.Count} items, {MenuData.Recipes.Count} recipes, {MenuData.Drops.Count} drop rules.");
        }

        // One-time: the first run copies [Drops] Enabled / ChanceScale / MinionsInsects out of the
        // Menu mod's cfg. Later runs leave Butcher's own values alone (the Menu cfg is never changed).
        private void CopyMenuSettingsOnce()
        {
            // If reading throws, the flag stays false and the copy is tried again next launch.
            if (MenuSettingsCopied.Value) return;
            try
            {
                string path = Path.Combine(BepInEx.Paths.ConfigPath, MenuGuid + ".cfg");
                if (File.Exists(path))
                {
                    string section = "";
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        // Only lines under a "[Drops]" header count. Comment lines and lines
                        // without '=' are skipped, and each line is split at its first '='.
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                        if (section != "Drops" || line.StartsWith("#") || !line.Contains("=")) continue;
                        string key = line.Substring(0, line.IndexOf('=')).Trim();
                        string val = line.Substring(line.IndexOf('=') + 1).Trim();
                        if (key == "Enabled" && bool.TryParse(val, out bool b)) DropsEnabled.Value = b;
                        if (key == "ChanceScale" && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                            DropChanceScale.Value = Mathf.Clamp(f, 0f, 3f);
                        if (key == "MinionsInsects" && bool.TryParse(val, out bool ib)) InsectDrops.Value = ib;
                    }
                    Log.LogInfo($"DorveRa: copied [Drops] Enabled={DropsEnabled.Value} ChanceScale={DropChanceScale.Value} MinionsInsects={InsectDrops.Value} from {MenuGuid}.cfg (once).");
                }
                MenuSettingsCopied.Value = true; // mark even when the cfg was missing: never re-read then
                // Saving writes the flag to disk, so the next launch skips the copy.
                Config.Save();
            }
            catch (Exception e) { Log.LogWarning("DorveRa: could not read the Menu config: " + e.Message); }
        }

        /// <summary>
        /// True when the plugin is loaded and, if min is given, its version is at least min. A null
        /// min accepts any version.
        /// </summary>
        private static bool Has(string guid, System.Version min = null)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info?.Metadata == null) return false;
            return min == null || info.Metadata.Version >= min;
        }

        private void OnVanillaPrefabs()
        {
            // Unsubscribing means the build runs once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;

            // split-aware stand-down: an old Renvitro Menu that still owns the same prefabs
            if (Chainloader.PluginInfos.TryGetValue(MenuGuid, out var menuInfo) && menuInfo?.Metadata != null
                && menuInfo.Metadata.Version < MenuSplitVersion)
            {
                // Nothing is registered, the load flags stay false, and the patches do nothing
                // while Active is false.
                MenuKit.Active = false;
                StandDownReason = $"Renvitro Menu {menuInfo.Metadata.Version} is installed and still owns the butcher items. Update Renvitro Menu to {MenuSplitVersion}+ (Butcher is off until then).";
                Log.LogWarning("DorveRa stands down: " + StandDownReason);
                StartCoroutine(TellPlayer());
                return;
            }

            MinionsLoaded = Has(MinionsGuid);
            // Elk and moose drops are on with Minions, or with World 0.4.0 or later.
            MooseLoaded = MinionsLoaded || Has(WorldGuid, new System.Version(0, 4, 0));
            // Any Menu still loaded at this point is 0.2.0 or later, and it enables the herbs and
            // garden recipe flags.
            HerbsLoaded = Has(MenuGuid) || Has(HerbsGuid);
            GardenLoaded = Has(MenuGuid) || Has(GardenGuid);
            try
            {
                // Init runs ahead of every build step, including the MenuVisuals.Build call in
                // CreateButcherBlock. The block is added before placeables and recipes are
                // created. If a step throws, the full exception is logged and the later steps are
                // skipped.
                MenuVisuals.Init();
                int items = MenuItems.CreateItems();
                CreateButcherBlock();
                int pieces = MenuItems.CreatePlaceables();
                MenuItems.CreateRecipes(out int r, out int conv);
                MenuItems.RenderRuntimeIcons();
                Log.LogInfo($"DorveRa registered {items} items, {pieces} placeable, {r} recipes, {conv} station conversions; herbs recipes {(HerbsLoaded ? "on" : "off")}, garden recipes {(GardenLoaded ? "on" : "off")}, elk/moose drops {(MooseLoaded ? "on" : "off")}.");
            }
            catch (Exception e) { Log.LogError("DorveRa build failed: " + e); }
        }

        /// <summary>
        /// Checks every two seconds until a local player and the message HUD exist. It then waits
        /// four more seconds and shows the reason once, centred on screen.
        /// </summary>
        private IEnumerator TellPlayer()
        {
            while (Player.m_localPlayer == null || MessageHud.instance == null) yield return new WaitForSeconds(2f);
            yield return new WaitForSeconds(4f);
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, StandDownReason);
        }

        /// <summary>
        /// Clones the workbench piece and strips its models, keeping its crafting station. It then
        /// builds the block's own visual, fits a box collider to it and retunes the station.
        /// </summary>
        private static void CreateButcherBlock()
        {
            var cfg = new PieceConfig
            {
                Name = "$vmenu_butcherblock",
                Description = "$vmenu_butcherblock_desc",
                PieceTable = "_HammerPieceTable",
                Category = "Crafting",
                Icon = MenuItems.Icon(ButcherBlock),
                CraftingStation = "piece_workbench",
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 10, 0, true),
                    new RequirementConfig("AxeStone", 1, 0, true),
                    new RequirementConfig("LeatherScraps", 2, 0, true),
                },
            };
            var custom = new CustomPiece(ButcherBlock, "piece_workbench", cfg);
            var prefab = custom.PiecePrefab;
            var station = prefab.GetComponent<CraftingStation>();

            var keep = new HashSet<Transform>();
            // Area-marker transforms are kept, so the station's range marker still renders.
            if (station.m_areaMarker) foreach (var t in station.m_areaMarker.GetComponentsInChildren<Transform>(true)) keep.Add(t);
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                if (!keep.Contains(r.transform) && !(r is ParticleSystemRenderer)) UnityEngine.Object.DestroyImmediate(r);
            foreach (var f in prefab.GetComponentsInChildren<MeshFilter>(true))
                if (!keep.Contains(f.transform)) UnityEngine.Object.DestroyImmediate(f);
            // Every LODGroup is removed, marker ones included.
            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
                if (!keep.Contains(c.transform) && !c.isTrigger) UnityEngine.Object.DestroyImmediate(c);
            var wnt = prefab.GetComponent<WearNTear>();
            // Cleared, so WearNTear has no damage-state objects to switch between.
            if (wnt) wnt.m_new = wnt.m_worn = wnt.m_broken = null;

            var viz = MenuVisuals.Build(prefab.transform, "mdl_ButcherBlock||0|0|0|1|0", "visual", Color.white, false).transform;
            // The bounds are measured in the prefab root's local space, so the box below lines up
            // with the visual.
            var b = MenuVisuals.LocalBounds(viz, prefab.transform);
            // The collider sits on the "piece" layer and matches the new model's bounds.
            var col = new GameObject("collider") { layer = LayerMask.NameToLayer("piece") };
            col.transform.SetParent(prefab.transform, false);
            var box = col.AddComponent<BoxCollider>();
            box.center = b.center;
            box.size = b.size;

            station.m_name = "$vmenu_butcherblock";
            // Falls back to the piece icon when that sprite is missing.
            station.m_icon = MenuUi.Sprite("stn_butcher_block") ?? cfg.Icon;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            // Only recipes tied to this station are listed, not the basic recipes.
            station.m_showBasicRecipies = false;
            station.m_useDistance = 2.5f;
            // The roof check point moves to 0.1 above the model's top.
            if (station.m_roofCheckPoint) station.m_roofCheckPoint.localPosition = new Vector3(0f, b.max.y + 0.1f, 0f);

            // The piece is registered only after all the prefab edits above.
            PieceManager.Instance.AddPiece(custom);
        }
    }
}
