/*
 * Registers the kit's content from the MenuData rows through Jotunn. CreateItems clones each item
 * row from its base prefab, fills its shared item data from the row (with "$vmenu_<id>" name and
 * description tokens and their texts), strips the base's models and builds the row's loose look in
 * their place, fitted to its drop scale. CreatePlaceables makes a hammer piece "piece_<id>" for
 * every item row with a served look, built from that look and fitted to its table scale; the
 * piece costs the item itself. CreateRecipes registers the rows whose flags pass MenuKit.FlagOk:
 * "cook" rows become cooking-station conversions from their first input to their output, all
 * others recipes at their station, named by their name column or "Recipe_<output>"; those at the
 * butcher block are kept in ButcherRecipes under that name. Icons come from the bundle by id;
 * RenderRuntimeIcons renders the rest from the registered look.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TorneLia
{
    internal static class MenuItems
    {
        public const string ButcherBlock = "piece_vm_butcherblock";
        public static readonly Dictionary<string, GameObject> ItemPrefabs = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, RecipeRow> ButcherRecipes = new Dictionary<string, RecipeRow>();
        private static readonly Dictionary<string, Piece> Placeables = new Dictionary<string, Piece>();

        public static int CreateItems()
        {
            var texts = new Dictionary<string, string>();
            foreach (var r in MenuData.Items)
            {
                var ci = new CustomItem(r.Id, r.Base);
                var sh = ci.ItemDrop.m_itemData.m_shared;
                sh.m_name = MenuText.Tok(r.Id);
                sh.m_description = sh.m_name + "_desc";
                texts["vmenu_" + r.Id] = r.Name;
                texts["vmenu_" + r.Id + "_desc"] = r.Desc;
                if (System.Enum.TryParse(r.IType, out ItemDrop.ItemData.ItemType type)) sh.m_itemType = type;
                sh.m_food = r.Hp; sh.m_foodStamina = r.St; sh.m_foodEitr = r.Eitr; sh.m_foodBurnTime = r.Burn; sh.m_foodRegen = r.Regen;
                if (r.Stack > 0) sh.m_maxStackSize = r.Stack;
                sh.m_weight = r.Weight;
                var icon = MenuUi.Sprite(r.Id);
                if (icon != null) sh.m_icons = new[] { icon };
                var go = ci.ItemPrefab;
                foreach (Transform t in go.transform.Cast<Transform>().ToList())
                    if (t.GetComponentInChildren<Renderer>(true) != null) Object.DestroyImmediate(t.gameObject);
                MenuVisuals.StripVisuals(go, false);
                MenuVisuals.FitTo(MenuVisuals.Build(go.transform, r.Loose, "visual", Color.white), r.Id);
                ItemManager.Instance.AddItem(ci);
                ItemPrefabs[r.Id] = go;
                if (MenuKit.Verbose()) MenuKit.Log.LogInfo($"{MenuKit.ModName} item {r.Id} from {r.Base}");
            }
            MenuText.Register(texts);
            return ItemPrefabs.Count;
        }

        public static int CreatePlaceables()
        {
            foreach (var r in MenuData.Items.Where(r => !string.IsNullOrEmpty(r.Served) && ItemPrefabs.ContainsKey(r.Id)))
            {
                var cp = new CustomPiece("piece_" + r.Id, true, new PieceConfig
                {
                    Name = MenuText.Tok(r.Id), Description = MenuText.Tok(r.Id) + "_desc", PieceTable = "_HammerPieceTable",
                    Category = "Furniture", Icon = Icon(r.Id), Requirements = new[] { new RequirementConfig(r.Id, 1, 0, true) },
                });
                var go = cp.PiecePrefab;
                var vis = MenuVisuals.Build(go.transform, r.Served, "visual", Color.white);
                MenuVisuals.FitTo(vis, r.Id, true);
                var b = MenuVisuals.LocalBounds(vis.transform, go.transform);
                var col = new GameObject("collider") { layer = LayerMask.NameToLayer("piece") };
                col.transform.SetParent(go.transform, false);
                var box = col.AddComponent<BoxCollider>();
                box.center = b.center;
                box.size = b.size;
                PieceManager.Instance.AddPiece(cp);
                Placeables[r.Id] = cp.Piece;
            }
            return Placeables.Count;
        }

        public static void CreateRecipes(out int recipes, out int conversions)
        {
            recipes = conversions = 0;
            foreach (var r in MenuData.Recipes.Where(r => MenuKit.FlagOk(r.Flags)))
            {
                if (r.Kind == "cook")
                {
                    var cc = new CookingConversionConfig { Station = r.Station, FromItem = r.Inputs[0].Key, ToItem = r.Output, CookTime = r.Time };
                    if (ItemManager.Instance.AddItemConversion(new CustomItemConversion(cc))) conversions++;
                    continue;
                }
                string name = string.IsNullOrEmpty(r.Name) ? "Recipe_" + r.Output : r.Name;
                ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
                {
                    Name = name, Item = r.Output, Amount = Mathf.Max(1, r.Amount), CraftingStation = r.Station, MinStationLevel = Mathf.Max(1, r.Level),
                    Requirements = r.Inputs.Select(kv => new RequirementConfig(kv.Key, kv.Value, 0, true)).ToArray(),
                }));
                if (r.Station == ButcherBlock) ButcherRecipes[name] = r;
                recipes++;
            }
        }

        /// <summary>The icon of an item or piece id: its item's first icon, else the bundle's sprite of that name.</summary>
        public static Sprite Icon(string id) =>
            ItemPrefabs.TryGetValue(id, out var go) && go.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.FirstOrDefault() is Sprite s ? s : MenuUi.Sprite(id);

        public static void RenderRuntimeIcons()
        {
            foreach (var kv in ItemPrefabs)
            {
                var sh = kv.Value.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (sh.m_icons.Length == 0) sh.m_icons = new[] { RenderManager.Instance.Render(kv.Value, Quaternion.Euler(20f, -150f, 0f)) };
            }
            foreach (var kv in Placeables) if (kv.Value.m_icon == null) kv.Value.m_icon = Icon(kv.Key);
        }
    }
}
