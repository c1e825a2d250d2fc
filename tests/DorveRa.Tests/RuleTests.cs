/*
 * The rules the jobs rest on: match kinds and flags, rolls, table loading and visuals.
 */
using System.Linq;
using TorneLia;
using UnityEngine;
using Xunit;

namespace DorveRa.Tests
{
    /// <summary>
    /// Each test checks one rule directly. Those whose results depend on which mods are loaded call
    /// Host.Boot first.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void TierTakesBiomeWordsBeforeFamiliesCaseSensitively()
        {
            Assert.Equal(8, ButcherInsectDrops.Tier("GM_FrostMaurr_Nami"));
            Assert.Equal(1, ButcherInsectDrops.Tier("GM_frostMaurr"));
            Assert.Equal(5, ButcherInsectDrops.Tier("GM_Kjaftbit"));
            Assert.Equal(8, ButcherInsectDrops.Tier("GM_AshFrostVafa"));
            Assert.Equal(1, ButcherInsectDrops.Tier("GM_Nothing"));
        }

        [Fact]
        public void InsectMatchKindsAndFlags()
        {
            Host.Boot(null, null, Host.Minions);
            bool M(string m, string n, string f = "") => ButcherInsectDrops.Matches(m, n, f);
            Assert.True(M("ins:Vafa", "GM_Vafa", "tier<=3"));
            Assert.False(M("ins:Vafa", "GM_HeathVafa", "tier<=3"));
            Assert.False(M("ins:Vafa", "GM_VafaQueen"));
            Assert.False(M("ins:Vafa", "GM_VafaLarva"));
            Assert.True(M("all:Vafa", "GM_VafaLarva"));
            Assert.True(M("boss:*", "GM_DarkVafaQueen", "tier>=2"));
            Assert.False(M("boss:*", "GM_VafaQueen", "tier>=2"));
            Assert.False(M("boss:*", "GM_WolfQueen"));
            Assert.True(M("all:Maurr", "GM_FrostMaurr", "+Frost,!Nami"));
            Assert.False(M("all:Maurr", "GM_FrostMaurr_Nami", "+Frost,!Nami"));
            Assert.True(M("all:Maurr", "GM_FrostMaurr_Nami", "+Frost, !Nami"));
            Assert.False(M("all:Maurr", "GM_Maurr", "+Frost"));
            Assert.True(M("name:GM_VafaQueen", "GM_VafaQueen"));
            Assert.False(M("name:GM_Vafa", "GM_VafaQueen"));
            Assert.False(M("all:Vafa", "Vafa"));
            Assert.False(M("Vafa", "GM_Vafa"));
            Assert.False(M("odd:Vafa", "GM_Vafa"));
            Assert.True(M("v:Leech", "Leech", "!Leech"));
            Assert.True(M("seeker", "SeekerBrute"));
            Assert.False(M("seeker", "SeekerSoldier"));
            Assert.Throws<System.FormatException>(() => M("all:Vafa", "GM_Vafa", "tier>=x"));
            // Without Minions the name: kind stops matching, while v:Leech still does.
            Host.Boot();
            Assert.False(M("name:GM_VafaQueen", "GM_VafaQueen"));
            Assert.True(M("v:Leech", "Leech"));
        }

        [Fact]
        public void MeatMatchKindsByNameAndByOwnDrops()
        {
            Host.Boot();
            CharacterDrop Cd(params string[] meat)
            {
                var cd = new GameObject("c").AddComponent<CharacterDrop>();
                foreach (var m in meat) cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = new GameObject(m) });
                return cd;
            }
            bool M(string m, string n, params string[] meat) => ButcherDrops.Matches(m, n, Cd(meat));
            Assert.True(M("boar", "BoarRed"));
            Assert.False(M("boar", "Boar_piggy"));
            Assert.False(M("boar", "GM_Boar"));
            Assert.True(M("deer", "Deer"));
            Assert.False(M("deer", "DeerRed"));
            Assert.True(M("deer", "DeerRed", "DeerMeat"));
            Assert.False(M("deer", "Klovarg_Deer", "DeerMeat"));
            Assert.True(M("hen", "GM_Hen", "ChickenMeat"));
            Assert.False(M("hen", "HenChicken", "ChickenMeat"));
            Assert.True(M("bjorn", "CaveBear", "BjornMeat"));
            Assert.False(M("bjorn", "Unbjorn"));
            Assert.False(M("bjorn", "BjornUndead", "BjornMeat"));
            Assert.True(M("wolf", "WolfWinter", "WolfMeat"));
            Assert.False(M("wolf", "Wolf_cub"));
            Assert.False(M("troll", "FrostTroll", "TrollHide"));
            Assert.True(M("serpent", "Serpent"));
            Assert.False(M("serpent", "SerpentSmall"));
            Assert.False(M("moose", "GM_Moose"));
            Assert.False(M("wolf_dark", "GM_WolfDark"));
            Host.Boot(null, null, ButcherPlugin.WorldGuid + "=0.4.0");
            Assert.True(M("moose", "GM_Moose"));
            Assert.False(M("wolf_dark", "GM_WolfDark"));
            Host.Boot(null, null, ButcherPlugin.WorldGuid + "=0.3.9");
            Assert.False(M("moose", "GM_Moose"));
        }

        [Fact]
        public void RollScalesAndCapsTheChanceAndAppliesTheLevelRule()
        {
            var row = new DropRow { Chance = 0.5f, Min = 2, Max = 2, Rule = "chance" };
            Assert.Equal(MenuRoll.ChanceCap, MenuRoll.Chance(row, 0, 3f));
            Assert.Equal(0.3f, MenuRoll.Chance(new DropRow { Chance = 0.1f, Rule = "chance" }, 2, 1f), 4);
            Assert.Equal(0.1f, MenuRoll.Chance(new DropRow { Chance = 0.1f, Rule = "plus" }, 2, 1f), 4);
            Random.InitState(3);
            // With Min = Max = 2 at level 2, a hit gives 6 under "mult", 4 under "plus" and 2
            // under the unknown "odd". The misses (0) show up among 40 rolls with seed 3 even at
            // Chance 1.
            int[] Rolls(string rule) => Enumerable.Range(0, 40).Select(_ => MenuRoll.Roll(new DropRow { Chance = 1f, Min = 2, Max = 2, Rule = rule }, 2, 1f)).Distinct().OrderBy(n => n).ToArray();
            Assert.Equal(new[] { 0, 6 }, Rolls("mult"));
            Assert.Equal(new[] { 0, 4 }, Rolls("plus"));
            Assert.Equal(new[] { 0, 2 }, Rolls("odd"));
            // A scale of 0 makes every roll yield 0.
            Assert.All(Enumerable.Range(0, 40), _ => Assert.Equal(0, MenuRoll.Roll(new DropRow { Chance = 1f, Min = 1, Max = 3 }, 0, 0f)));
        }

        [Fact]
        public void DataTablesLoadPairsOptionalColumnsAndCuts()
        {
            Host.Boot();
            var sausage = MenuData.Recipes.Single(r => r.Output == "vm_Sausage");
            Assert.Equal(new[] { "vm_Offal:1", "vm_BoarChop:1" }, sausage.Inputs.Select(kv => kv.Key + ":" + kv.Value));
            Assert.Equal((0f, "", "herbs"), (sausage.Time, sausage.Name, sausage.Flags));
            Assert.Equal("mdl_Chop|tex_meat~-~burnt|0|0|0|0.8|0", MenuData.Items.Single(i => i.Id == "vm_BoarChopBurnt").Loose);
            Assert.Equal("mdl_Ham|tex_meat~A05050~raw|0|0|0|1|0", MenuData.Items.Single(i => i.Id == "vm_Venison").Loose);
            Assert.Equal("vm_BoarChopCooked", MenuData.BurntOf["vm_BoarChopBurnt"]);
            Assert.Equal("vm_BoarChopBurnt", ButcherBurnt.BurntFor["vm_BoarChopCooked"]);
            Assert.Equal(5, MenuData.CutIds.Count);
            Assert.Equal(new[] { "tex_pie", "tex_meat" }, MenuData.ModelTex["mdl_Pie"]["mdl_Pie"]); // models.tsv has CRLF ends
            Assert.Empty(MenuData.Crops);
        }

        [Fact]
        public void BuildSkipsMissingModelsAndFitsAndBoundsTheRest()
        {
            Host.Boot();
            var root = new GameObject("root");
            var vis = MenuVisuals.Build(root.transform, "mdl_Gone||0|0|0|1|0;mdl_Chop|tex_meat~-~burnt|1|0|0|1/2/1|90", "visual", Color.white);
            Assert.Contains("missing model mdl_Gone", Host.Log.ToString());
            var chop = vis.transform.Find("mdl_Chop");
            Assert.Equal(1, vis.transform.childCount);
            var b = MenuVisuals.LocalBounds(vis.transform, root.transform);
            Assert.Equal("(1.00, 1.00, 0.00) (1.00, 2.00, 1.00)", b.center + " " + b.size);
            Assert.Equal(0.25f, MenuVisuals.FitTo(vis, 0.5f), 4);
            Assert.Equal(0.5f, MenuVisuals.LocalBounds(vis.transform, root.transform).size.y, 4);
            var mat = chop.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Same(mat, MenuVisuals.Mat("tex_meat~-~burnt", Color.white));
            Assert.Equal(0.18f, ((Texture2D)mat.mainTexture).GetPixels()[0].r, 3);
            Assert.Equal("tex_meat_normal", mat.GetTexture("_BumpMap").name);
            Assert.Equal(1f, MenuVisuals.FitTo(vis, "vm_Nothing"));
        }

        [Fact]
        public void RecolourTintsAndShadesACopyAndMissesQuietly()
        {
            Host.Boot();
            var c = MenuRecolour.Make("tex_meat~804000~cooked").GetPixels()[0];
            Assert.Equal((0.502f * 0.72f, 0.251f * 0.5f, 0f), (c.r, c.g, c.b), new Approx());
            Assert.Equal(1f, MenuVisuals.Tex("tex_meat").GetPixels()[0].g);
            Assert.Null(MenuRecolour.Make("tex_gone~-~raw"));
        }

        /// <summary>
        /// Two tuples count as equal when the summed absolute differences are under 0.01.
        /// GetHashCode returns 0 for every tuple, so comparison always falls through to Equals.
        /// </summary>
        private class Approx : System.Collections.Generic.IEqualityComparer<(float, float, float)>
        {
            public bool Equals((float, float, float) a, (float, float, float) b) =>
                System.Math.Abs(a.Item1 - b.Item1) + System.Math.Abs(a.Item2 - b.Item2) + System.Math.Abs(a.Item3 - b.Item3) < 0.01f;
            public int GetHashCode((float, float, float) a) => 0;
        }
    }
}
