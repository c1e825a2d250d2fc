/*
 * Turns each crop row into three registered game objects. A planted pickable is cloned from the
 * vanilla carrot pickable and given a rebuilt model and collider. A wild clone of that pickable is
 * spread as vegetation. A Cultivator piece cloned from the carrot sapling has Plant stage models
 * rebuilt from the row and grows into the planted pickable. Order matters: the planted pickable
 * must exist before the wild clone is made from it and before the Plant lists it as its grown
 * prefab. MenuData.Crops and MenuItems.ItemPrefabs must already be filled.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;


namespace TorneLia
{
    // CROPS: built entirely from data (crops.tsv). Each crop gets its own pickable, a wild clone of it
    // spread as vegetation, and a sapling cloned from the vanilla carrot sapling with rebuilt stage models.
    internal static class MenuCrops
    {
        public const string Cultivator = "_CultivatorPieceTable"; // vanilla PieceTable name

        /// <summary>
        /// Counts only the rows that CreateCrop accepted; a rejected row is skipped and does not
        /// stop the rest.
        /// </summary>
        public static int CreateCrops()
        {
            int n = 0;
            foreach (CropRow c in MenuData.Crops)
                if (CreateCrop(c)) n++;
            return n;
        }

        /// <summary>
        /// Expects all four colon fields of "item:min:max:chance". An empty spec or an item missing
        /// from ItemPrefabs yields an empty table with chance 0, so nothing extra drops.
        /// "X:1:3:0.5" gives one to three X with a 50% chance.
        /// </summary>
        private static DropTable Table(string spec)
        {
            DropTable t = new DropTable { m_drops = new List<DropTable.DropData>(), m_dropMin = 1, m_dropMax = 1, m_dropChance = 0f, m_oneOfEach = true };
            if (string.IsNullOrEmpty(spec)) return t; // item:min:max:chance
            string[] p = spec.Split(':');
            if (!MenuItems.ItemPrefabs.TryGetValue(p[0], out GameObject go)) return t;
            t.m_drops.Add(new DropTable.DropData { m_item = go, m_stackMin = int.Parse(p[1]), m_stackMax = int.Parse(p[2]), m_weight = 1f });
            t.m_dropChance = float.Parse(p[3], CultureInfo.InvariantCulture);
            return t;
        }

        // pieces stand on their root; move the collider to the model's feet (preserving trigger state)
        private static void ReplaceColliders(GameObject go, Bounds b, float shrink, int layer, bool trig)
        {
            // Includes inactive children, and destroys at once, so the prefab ends up with only
            // the new box.
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            GameObject colGo = new GameObject("collider") { layer = layer };
            colGo.transform.SetParent(go.transform, false);
            BoxCollider bc = colGo.AddComponent<BoxCollider>(); bc.isTrigger = trig;
            // The centre is at least half the shrunk height, so the box never dips below the root.
            // With bounds centre y 0.1, height 1 and shrink 0.8, the centre is max(0.1, 0.4) = 0.4
            // and the box spans 0 to 0.8.
            bc.center = new Vector3(0, Mathf.Max(b.center.y, b.size.y * 0.5f * shrink), 0);
            // A flat model still gets 0.05 of height before shrinking, and the final box is never
            // smaller than 0.25 × 0.2 × 0.25.
            bc.size = Vector3.Max(new Vector3(b.size.x * shrink, Mathf.Max(b.size.y, 0.05f) * shrink, b.size.z * shrink), new Vector3(0.25f, 0.2f, 0.25f));
        }

        // without a base this builds the planted pickable; with one it clones it (the wild variant when flagged)
        private static GameObject MakePickable(CropRow c, string name, GameObject baseGo, bool wild)
        {
            // The wild variant is cloned from the finished planted pickable, so it inherits
            // everything set in the branch below.
            GameObject go = baseGo != null ? PrefabManager.Instance.CreateClonedPrefab(name, baseGo)
                                           : PrefabManager.Instance.CreateClonedPrefab(name, "Pickable_Carrot");
            Pickable p = go.GetComponent<Pickable>();

            if (baseGo == null)
            {   // create the planted one from the grown stage model
                // Layer and trigger flag are read from the carrot's collider before its children
                // are destroyed, then passed on to the new box.
                Collider om = go.GetComponentInChildren<Collider>(true);
                int layer = om ? om.gameObject.layer : go.layer;
                bool trig = om && om.isTrigger;
                // Snapshots the children with ToList before destroying any. Only children holding
                // a renderer are removed.
                foreach (Transform t in go.transform.Cast<Transform>().ToList()) if (t.GetComponentInChildren<Renderer>(true) != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
                MenuVisuals.StripVisuals(go, false);
                // The suffix follows the pipe layout that MenuData builds for cut items: an empty
                // texture field and 1 in the scale slot.
                GameObject stage = MenuVisuals.Build(go.transform, c.S2 + "||0|0|0|1|0", "visual", Color.white, true);
                MenuVisuals.FitTo(stage, c.S2, false);
                Bounds b = MenuVisuals.LocalBounds(stage.transform, go.transform);
                // Trees keep a narrow box (35% of the model's bounds) while other crops take 80%.
                ReplaceColliders(go, b, c.Tree ? 0.35f : 0.8f, layer, trig);

                p.m_itemPrefab = MenuItems.ItemPrefabs[c.Item];
                p.m_amount = c.Yield;
                p.m_overrideName = MenuText.Tok("pickable_" + c.Crop);
                p.m_pickRaiseSkill = Skills.SkillType.Farming;
                p.m_maxLevelBonusChance = 0.25f;
                // Defaults for a non-perennial crop: nothing is hidden and the respawn time stays
                // 0.
                p.m_hideWhenPicked = null;
                p.m_respawnTimeMinutes = 0f;
                if (c.Perennial)
                {
                    p.m_respawnTimeMinutes = c.Respawn;
                    // Fruit names a transform inside the built stage model. If the name is empty
                    // or not found, nothing is hidden when picked.
                    Transform ft = string.IsNullOrEmpty(c.Fruit) ? null : stage.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == c.Fruit);
                    p.m_hideWhenPicked = ft ? ft.gameObject : null;
                }
                p.m_extraDrops = Table(c.Extra);
            }
            if (wild) // the wild variant: respawns in 5 h, its own drops
            {
                p.m_respawnTimeMinutes = 300f;
                // When the planted crop hides no fruit part, the wild one hides its whole "visual"
                // child instead.
                if (p.m_hideWhenPicked == null) p.m_hideWhenPicked = go.transform.Find("visual")?.gameObject;
                p.m_extraDrops = Table(c.WildExtra);
            }
            return go;
        }

        // tint for the unhealthy stages
        private static readonly Color Unhealthy = new Color(0.62f, 0.48f, 0.3f);
        // the four stage models of the vanilla Plant, reached by field name
        private static readonly AccessTools.FieldRef<Plant, GameObject> PlantHealthy = AccessTools.FieldRefAccess<Plant, GameObject>("m_healthy");
        private static readonly AccessTools.FieldRef<Plant, GameObject> PlantUnhealthy = AccessTools.FieldRefAccess<Plant, GameObject>("m_unhealthy");
        private static readonly AccessTools.FieldRef<Plant, GameObject> PlantHealthyGrown = AccessTools.FieldRefAccess<Plant, GameObject>("m_healthyGrown");
        private static readonly AccessTools.FieldRef<Plant, GameObject> PlantUnhealthyGrown = AccessTools.FieldRefAccess<Plant, GameObject>("m_unhealthyGrown");

        private static bool CreateCrop(CropRow c)
        {
            // Both the harvest item and the seed must already be registered; otherwise nothing is
            // created and the crop is not counted.
            if (!MenuItems.ItemPrefabs.ContainsKey(c.Item) || !MenuItems.ItemPrefabs.ContainsKey(c.Seed))
            { MenuKit.Log.LogError(MenuKit.ModName + " crop " + c.Crop + ": missing item/seed"); return false; }

            GameObject pickGo = MakePickable(c, c.Pick, null, false);
            // Only the planted pickable is added here; the wild clone is handed to ZoneManager
            // below.
            PrefabManager.Instance.AddPrefab(pickGo);

            GameObject wildGo = MakePickable(c, c.Wild, pickGo, true);

            // Any Veg value other than "BlackForest" places wild plants in Meadows.
            Heightmap.Biome landb = c.Veg == "BlackForest" ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
            // Trees spawn singly at half density. Perennials come in groups of 1–3 over a radius
            // of 6, and other crops in groups of 2–5 over a radius of 3.
            VegetationConfig vc = new VegetationConfig
            {
                Biome = landb,
                BlockCheck = true, Min = 0f,
                Max = c.Tree ? 0.5f : 1f,
                GroupSizeMin = c.Tree ? 1 : (c.Perennial ? 1 : 2),
                GroupSizeMax = c.Tree ? 1 : (c.Perennial ? 3 : 5),
                GroupRadius = c.Perennial ? 6f : 3f,
                MinAltitude = 1f, MaxTerrainDelta = 2f, MinTilt = 0f, MaxTilt = 25f
            };
            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(wildGo, false, vc));

            PieceConfig pc = new PieceConfig // name + requirement only; never the ground filter
            {
                Name = MenuText.Tok("sapling_" + c.Crop), Description = MenuText.Tok("sapling_" + c.Crop) + "_desc",
                PieceTable = Cultivator, Icon = MenuItems.Icon(c.Sapling),
                Requirements = new[] { new RequirementConfig(c.Seed, 1, 0, false) }
            };
            // Clones the vanilla "sapling_carrot" under the row's sapling name, carrying over its
            // Plant component.
            CustomPiece cp = new CustomPiece(c.Sapling, "sapling_carrot", pc);
            GameObject sg = cp.PiecePrefab;
            Plant plant = sg.GetComponent<Plant>();
            // Young stages take S0 and grown stages take S1; each unhealthy twin uses the same
            // model with the brown tint.
            foreach ((GameObject stage, string spec, Color gtint) in new[] {
                    (PlantHealthy(plant), c.S0, Color.white),
                    (PlantUnhealthy(plant), c.S0, Unhealthy),
                    (PlantHealthyGrown(plant), c.S1, Color.white),
                    (PlantUnhealthyGrown(plant), c.S1, Unhealthy) })
            {
                if (stage == null) continue;
                // Unlike the pickable, every child of the stage is removed, not only those with
                // renderers.
                foreach (Transform t in stage.transform.Cast<Transform>().ToList()) UnityEngine.Object.DestroyImmediate(t.gameObject);
                MenuVisuals.StripVisuals(stage, false);
                MenuVisuals.FitTo(MenuVisuals.Build(stage.transform, spec + "||0|0|0|1|0", "visual", gtint, true), spec, false);
            }
            plant.m_name = MenuText.Tok("sapling_" + c.Crop);
            plant.m_growTime = c.GrowMin; plant.m_growTimeMax = c.GrowMax;
            // The sapling always grows into the planted pickable, never into the wild variant.
            plant.m_grownPrefabs = new[] { pickGo }; plant.m_growRadius = c.Radius;
            // The biome column is cast directly to the Heightmap.Biome flags value.
            plant.m_needCultivatedGround = c.Cultivated; plant.m_biome = (Heightmap.Biome)c.Biome;
            plant.m_tolerateCold = false; plant.m_tolerateHeat = false;
            plant.m_minScale = 0.9f; plant.m_maxScale = 1.1f;
            // Keeps the Piece placement rule matching the Plant's own requirement for cultivated
            // ground.
            sg.GetComponent<Piece>().m_cultivatedGroundOnly = c.Cultivated;

            PieceManager.Instance.AddPiece(cp);
            return true;
        }
    }
}
