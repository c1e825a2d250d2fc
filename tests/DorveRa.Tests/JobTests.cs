/*
 * One test for each job the mod does, each through the plug-in as the loader and the game join it.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using TorneLia;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DorveRa.Tests
{
    /// <summary>
    /// Every test begins with Host.Boot, so each one starts from reset static state and reads only
    /// its own log.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void LoadBindsConfigLoadsTablesRegistersTextsAndPatches()
        {
            var cfg = Host.NewDir();
            Host.Boot(cfg);
            Assert.Contains("DorveRa 0.1.4: 12 items, 5 recipes, 21 drop rules.", Host.Log.ToString());
            var file = File.ReadAllText(Path.Combine(cfg, ButcherPlugin.Guid + ".cfg"));
            Assert.Contains("ChanceScale = 1", file);
            Assert.Contains("MenuSettingsCopied = true", file);
            Assert.Equal("Butcher block", LocalizationManager.Instance.GetLocalization().TryTranslate("$vmenu_butcherblock"));
            Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterDrop), "GenerateDropList")).Postfixes.Count);
        }

        [Fact]
        public void LoadWithoutBundleLogsAnErrorAndRegistersNothing()
        {
            Host.Boot(pluginDir: Host.NewDir());
            Assert.Contains("asset bundle not found", Host.Log.ToString());
            Assert.False(MenuKit.Active);
            Assert.Empty(MenuItems.ItemPrefabs);
            Assert.False(Harmony.HasAnyPatches(ButcherPlugin.Guid));
        }

        [Fact]
        public void FirstRunCopiesOnlyMenuDropsSettingsClampedAndOnce()
        {
            var cfg = Host.NewDir();
            var menu = Path.Combine(cfg, ButcherPlugin.MenuGuid + ".cfg");
            File.WriteAllText(menu, "[Other]\nEnabled = false\n[Drops]\n# ChanceScale = 0.1\nChanceScale = 5\nMinionsInsects = false\n");
            Host.Boot(cfg);
            Assert.Equal(3f, ButcherPlugin.DropChanceScale.Value);
            Assert.True(ButcherPlugin.DropsEnabled.Value);
            Assert.False(ButcherPlugin.InsectDrops.Value);
            File.WriteAllText(menu, "[Drops]\nChanceScale = 0.5\n");
            Host.Boot(cfg);
            Assert.Equal(3f, ButcherPlugin.DropChanceScale.Value);
        }

        [Fact]
        public void OldMenuMakesThePluginStandDownAndTellThePlayerOnce()
        {
            Host.Boot(null, null, ButcherPlugin.MenuGuid + "=0.1.0");
            Assert.False(MenuKit.Active);
            Assert.Empty(MenuItems.ItemPrefabs);
            Assert.DoesNotContain("vm_", Host.DieMany("Boar", 1, 20));
            new GameObject("Hud").AddComponent<MessageHud>();
            new GameObject("Player").AddComponent<Player>();
            // The notice waits for both the HUD and the local player, so it is created before the
            // clock is advanced.
            Time.Advance(20f);
            var shown = Host.Log.ToString().Split('\n').Where(l => l.StartsWith("[MessageHud Center]")).ToList();
            Assert.Single(shown);
            Assert.Contains("Renvitro Menu 0.1.0", shown[0]);
        }

        [Fact]
        public void VanillaPrefabsBuildItemsBlockPlaceablesRecipesAndIcons()
        {
            Host.Boot(null, null, Host.Minions, ButcherPlugin.MenuGuid + "=0.2.0");
            Assert.Contains("registered 12 items, 1 placeable, 3 recipes, 2 station conversions; herbs recipes on, garden recipes on, elk/moose drops on.", Host.Log.ToString());
            var block = PieceManager.Instance.GetPieceTable("_HammerPieceTable").m_pieces.Single(p => p.name == ButcherPlugin.ButcherBlock);
            Assert.Equal(Piece.PieceCategory.Crafting, block.GetComponent<Piece>().m_category);
            var st = block.GetComponent<CraftingStation>();
            Assert.Equal("stn_butcher_block", st.m_icon.name);
            Assert.False(st.m_craftRequireFire);
            Assert.Equal(2, block.GetComponentsInChildren<Renderer>().Length);
            Assert.NotNull(st.m_areaMarker.GetComponentInChildren<Renderer>());
            Assert.Same(st.m_areaMarker.transform.parent, block.transform);
            var box = block.transform.Find("collider").GetComponent<BoxCollider>();
            Assert.Equal(1f, box.size.y, 3);
            Assert.Equal(1.1f, st.m_roofCheckPoint.localPosition.y, 3);
            var cooked = MenuItems.ItemPrefabs["vm_BoarChopCooked"];
            Assert.Equal("$vmenu_vm_BoarChopCooked", cooked.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.Equal("tex_meat~C08070~cooked", cooked.transform.Find("visual").GetComponentInChildren<MeshRenderer>().sharedMaterial.mainTexture.name);
            Assert.Equal("vm_Offal", MenuItems.Icon("vm_Offal").name);
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.name == "Recipe_vm_MeatPie" && r.m_craftingStation.name == "piece_workbench");
            Assert.Contains(PieceManager.Instance.GetPieceTable("_HammerPieceTable").m_pieces, p => p.name == "piece_vm_MeatPie");
        }

        [Fact]
        public void DyingAnimalGainsItsLevelScaledCutsUnlessDropsAreOff()
        {
            Host.Boot();
            var drops = Host.DieMany("Boar", 3).Split(';');
            Assert.All(drops, d => Assert.Contains(d, new[] { "", "vm_BoarHamx3" }));
            Assert.Contains("vm_BoarHamx3", drops);
            Assert.Equal("RawMeat", Host.Die("Boar", 1, "RawMeat").Split(',')[0].Replace("x1", ""));
            ButcherPlugin.DropsEnabled.Value = false;
            Assert.DoesNotContain("vm_", Host.DieMany("Boar", 3));
        }

        [Fact]
        public void InsectRulesNeedMinionsWhileSeekerRulesAlwaysApply()
        {
            Host.Boot();
            Assert.DoesNotContain("vm_", Host.DieMany("GM_VafaQueen"));
            Assert.Contains("vm_SeekerGland", Host.DieMany("Seeker"));
            Host.Boot(null, null, Host.Minions);
            Assert.Contains("vm_ChitinPlatex", Host.DieMany("GM_VafaQueen"));
            ButcherPlugin.InsectDrops.Value = false;
            Assert.DoesNotContain("vm_", Host.DieMany("GM_VafaQueen"));
        }

        [Fact]
        public void DestroyedMinionsEggSpawnsItsItemHalfAMetreAbove()
        {
            Host.Boot(null, null, Host.Minions);
            var egg = new GameObject("GM_VafaEgg");
            egg.transform.position = new Vector3(1f, 2f, 3f);
            var spawned = Enumerable.Range(0, 30).SelectMany(_ =>
            {
                int before = GameObject.Scene.Count;
                // A new DropOnDestroyed component is added on each pass, and OnDestroyed is called
                // on it directly.
                egg.AddComponent<DropOnDestroyed>().OnDestroyed();
                return GameObject.Scene.Skip(before).ToList();
            }).ToList();
            Assert.InRange(spawned.Count, 5, 25);
            Assert.All(spawned, s => Assert.Equal("vm_InsectEgg(Clone) (1.00, 2.50, 3.00)", s.name + " " + s.transform.position));
        }

        [Fact]
        public void OvercookedCutBecomesItsBurntFormOnlyWithBurntCuts()
        {
            Host.Boot();
            ButcherPlugin.BurntCuts.Value = true;
            Assert.Equal(("vm_BoarChopBurnt", "vm_BoarChopBurnt"), Host.Cook("vm_BoarChop", 45f));
            Assert.Equal(("Coal", "Coal"), Host.Cook("vm_Venison", 60f));
            ButcherPlugin.BurntCuts.Value = false;
            Assert.Equal(("Coal", "Coal"), Host.Cook("vm_BoarChop", 45f));
            Assert.Equal(("vm_BoarChop", null), Host.Cook("vm_BoarChop", 5f));
        }

        [Fact]
        public void ButcherCraftAddsExtrasPerInputUsedAndNoneWhenBlocked()
        {
            Host.Boot(null, null, ButcherPlugin.GardenGuid + "=1.0.0");
            Assert.Equal("vm_BoarChopx4,vm_BoarHamx1,vm_Bonesx4", Host.Craft("Recipe_vm_BoarChop", 2, "vm_BoarHam:5"));
            Assert.Equal("vm_BoarChopx1", Host.Craft("Recipe_vm_BoarChop", 1, "vm_BoarChop:1"));
            Assert.Equal("vm_MeatPiex1", Host.Craft("Recipe_vm_MeatPie", 1, "vm_Venison:1", "CookedMeat:1"));
        }

        [Fact]
        public void KitCropRowBecomesPickableWildCloneAndSapling()
        {
            Host.Boot();
            MenuData.Crops.Add(new CropRow { Crop = "onion", Item = "vm_Venison", Seed = "vm_Offal", Pick = "Pickable_Onion", Wild = "Pickable_OnionWild",
                Sapling = "sapling_onion", S0 = "mdl_Egg", S1 = "mdl_Egg", S2 = "mdl_Pie", Yield = 2, Extra = "vm_Bones:1:2:0.5", Biome = 1 });
            Assert.Equal(1, MenuCrops.CreateCrops());
            var pick = PrefabManager.Instance.GetPrefab("Pickable_Onion").GetComponent<Pickable>();
            Assert.Equal("vm_Venison", pick.m_itemPrefab.name);
            Assert.Equal(0.5f, pick.m_extraDrops.m_dropChance);
            var wild = ZoneManager.Instance.Vegetation.Single().Prefab.GetComponent<Pickable>();
            Assert.Equal(300f, wild.m_respawnTimeMinutes);
            Assert.Same(wild.transform.Find("visual").gameObject, wild.m_hideWhenPicked);
            var sapling = PieceManager.Instance.GetPieceTable(MenuCrops.Cultivator).m_pieces.Single().GetComponent<Plant>();
            Assert.Same(pick.gameObject, sapling.m_grownPrefabs.Single());
            // The sapling's private healthy model is expected to carry the row's stage model under
            // its visual child.
            Assert.Equal("mdl_Egg", AccessTools.FieldRefAccess<Plant, GameObject>("m_healthy")(sapling).transform.Find("visual").GetChild(0).name);
        }
    }
}
