/*
 * Stand-in for the Jotunn mod library, which needs the game to run: only the members DorveRa and
 * its kit call, each handing on to the game stand-in. Cloned prefabs are copies of vanilla ones;
 * items and recipes go into ObjectDB, pieces into their piece table, conversions into the named
 * cooking station, texts into one English table. RaiseVanillaPrefabsAvailable is the host's part:
 * the game loads its vanilla prefabs afresh and the event fires. RenderManager draws nothing: an
 * icon is a blank sprite named after what it shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// The arguments are discarded in this stub, whereas Jotunn keeps them to compare the mod
        /// and its version between clients and server.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public bool? Browsable;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }

        internal Piece.Requirement Make() => new Piece.Requirement
        { m_resItem = Managers.PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>(), m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class RecipeConfig
    {
        public string Name, Item, CraftingStation;
        public int Amount = 1, MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class CookingConversionConfig
    {
        public string Station = "piece_cookingstation", FromItem, ToItem;
        public float CookTime = 10f;
    }

    public class VegetationConfig
    {
        public Heightmap.Biome Biome;
        public bool BlockCheck;
        public float Min, Max, GroupRadius, MinAltitude, MaxTerrainDelta, MinTilt, MaxTilt;
        public int GroupSizeMin, GroupSizeMax;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }
    }

    /// <summary>A piece cloned from a base piece (or made empty), with the config applied.</summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        public CustomPiece(string name, string basePieceName, PieceConfig config) :
            this(Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePieceName), config) { }

        public CustomPiece(string name, bool addZNetView, PieceConfig config) : this(new GameObject(name), config)
        {
            if (addZNetView) PiecePrefab.AddToAsset<ZNetView>();
        }

        private CustomPiece(GameObject prefab, PieceConfig config)
        {
            PiecePrefab = prefab;
            Config = config;
            Piece = prefab.GetComponent<Piece>() ?? prefab.AddToAsset<Piece>();
            Piece.m_name = config.Name;
            Piece.m_description = config.Description;
            Piece.m_icon = config.Icon;
            if (Enum.TryParse(config.Category, out Piece.PieceCategory cat)) Piece.m_category = cat;
            Piece.m_craftingStation = Managers.PrefabManager.Instance.GetPrefab(config.CraftingStation ?? "")?.GetComponent<CraftingStation>();
            Piece.m_resources = config.Requirements.Select(r => r.Make()).ToArray();
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        public CustomRecipe(RecipeConfig c)
        {
            var get = Managers.PrefabManager.Instance;
            Recipe = new Recipe
            {
                name = c.Name ?? "Recipe_" + c.Item, m_item = get.GetPrefab(c.Item)?.GetComponent<ItemDrop>(), m_amount = c.Amount,
                m_craftingStation = get.GetPrefab(c.CraftingStation ?? "")?.GetComponent<CraftingStation>(), m_minStationLevel = c.MinStationLevel,
                m_resources = c.Requirements.Select(r => r.Make()).ToArray(),
            };
        }
    }

    public class CustomItemConversion
    {
        public CookingConversionConfig Config { get; }
        public CustomItemConversion(CookingConversionConfig config) { Config = config; }
    }

    public class CustomVegetation
    {
        public GameObject Prefab { get; }
        public VegetationConfig Config { get; }
        /// <summary>
        /// fixReference is ignored in this stub, whereas Jotunn uses it to resolve mock references
        /// inside the prefab.
        /// </summary>
        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig config) { Prefab = prefab; Config = config; }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> langs = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(string language, Dictionary<string, string> texts)
        {
            if (!langs.TryGetValue(language, out var d)) langs[language] = d = new Dictionary<string, string>();
            foreach (var kv in texts) d[kv.Key] = kv.Value;
        }

        /// <summary>The English text of a "$token", or the token itself.</summary>
        public string TryTranslate(string token) =>
            langs.TryGetValue("English", out var d) && d.TryGetValue(token.TrimStart('$'), out var s) ? s : token;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> added = new Dictionary<string, GameObject>();

        /// <summary>Host's part: the game loads afresh, then the event fires.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            Instance.added.Clear();
            PieceManager.Instance.Tables.Clear();
            ZoneManager.Instance.Vegetation.Clear();
            Vanilla.Load();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name) =>
            added.TryGetValue(name, out var go) ? go : ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            var go = UnityEngine.Object.Instantiate(baseObject);
            go.name = name;
            return go;
        }

        public void AddPrefab(GameObject prefab)
        {
            added[prefab.name] = prefab;
            ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        internal readonly Dictionary<string, PieceTable> Tables = new Dictionary<string, PieceTable>();

        public PieceTable GetPieceTable(string name)
        {
            if (!Tables.TryGetValue(name, out var t)) Tables[name] = t = new GameObject(name).AddToAsset<PieceTable>();
            return t;
        }

        public bool AddPiece(CustomPiece piece)
        {
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            GetPieceTable(piece.Config.PieceTable).m_pieces.Add(piece.PiecePrefab);
            return true;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>
        /// The stub adds the item to ObjectDB.instance at once and reports true, whereas Jotunn
        /// queues it, registers it when the game's ObjectDB wakes, and returns false for an invalid
        /// or duplicate item.
        /// </summary>
        public bool AddItem(CustomItem item)
        {
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            ObjectDB.instance.m_recipes.Add(recipe.Recipe);
            return true;
        }

        /// <summary>Hands the conversion to the named station's CookingStation; false when an end is missing.</summary>
        public bool AddItemConversion(CustomItemConversion conversion)
        {
            var c = conversion.Config;
            var pm = PrefabManager.Instance;
            var station = pm.GetPrefab(c.Station)?.GetComponent<CookingStation>();
            var from = pm.GetPrefab(c.FromItem)?.GetComponent<ItemDrop>();
            var to = pm.GetPrefab(c.ToItem)?.GetComponent<ItemDrop>();
            if (station == null || from == null || to == null) return false;
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = c.CookTime });
            return true;
        }
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();
        public readonly List<CustomVegetation> Vegetation = new List<CustomVegetation>();
        public bool AddCustomVegetation(CustomVegetation customVegetation) { Vegetation.Add(customVegetation); return true; }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization english = new CustomLocalization();
        public CustomLocalization GetLocalization() => english;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        /// <summary>
        /// The rotation argument is ignored here.
        /// </summary>
        public Sprite Render(GameObject target, Quaternion rotation) => Sprite.Create(new Texture2D(64, 64), target.name);
    }
}
