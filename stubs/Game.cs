/*
 * Stand-in for the game's own classes (global namespace), which need the game to run: only the
 * members DorveRa and its kit call, each doing the plain work the plug-in relies on. Creatures
 * roll their own drops, the cooking station keeps its slots in its ZDO and cooks as game time
 * passes, crafting consumes the recipe's inputs and adds its product. Vanilla.Load builds the few
 * vanilla prefabs that the plug-in clones or names, and the meats its drop rows match on, into
 * ObjectDB and ZNetScene, with blank meshes and materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public int m_level = 1;
    public int GetLevel() => m_level;
}

/// <summary>The local player appears when added to the world.</summary>
public class Player : Character
{
    public static Player m_localPlayer;
    private readonly Inventory m_inventory = new Inventory();
    public string m_playerName = "Player";
    /// <summary>
    /// In this stub any Player becomes the local player when it wakes. In the game, only the player
    /// set up as the local one does.
    /// </summary>
    private void Awake() => m_localPlayer = this;
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Every player gets the fixed ID 1 here, while the game reads each player's own ID.
    /// </summary>
    public long GetPlayerID() => 1L;
    public string GetPlayerName() => m_playerName;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_items;

    /// <summary>Counts by the item's shared (display) name.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Adds a stack of the item prefab of that name; null when no such item exists.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool equipped, bool checkSpace) =>
        AddItem(ObjectDB.instance.GetItemPrefab(name), stack);

    public ItemDrop.ItemData AddItem(GameObject prefab, int stack)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;
        // All of a prefab's items merge into one stack here, with no limit from m_maxStackSize or
        // from free grid space. The game splits items into stacks of at most the maximum size and
        // can run out of room.
        var have = m_items.FirstOrDefault(i => i.m_dropPrefab == prefab);
        if (have == null) m_items.Add(have = new ItemDrop.ItemData { m_shared = drop.m_itemData.m_shared, m_dropPrefab = prefab, m_stack = 0 });
        have.m_stack += stack;
        return have;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var i in m_items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Math.Min(amount, i.m_stack);
            i.m_stack -= n; amount -= n;
            if (i.m_stack == 0) m_items.Remove(i);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        /// <summary>
        /// The stub has only these few names, while the game's enum has many more. The game also
        /// gives Trophy and Misc other numbers, so only parsing by name matches it.
        /// </summary>
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Trophy, Misc }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "", m_description = "";
        public ItemData.ItemType m_itemType = ItemData.ItemType.Material;
        public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen, m_weight = 1f;
        public int m_maxStackSize = 1;
        public Sprite[] m_icons = new Sprite[0];
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public bool m_cultivatedGroundOnly;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true, m_showBasicRecipies = true;
    public float m_useDistance = 2f;
    public Transform m_roofCheckPoint;
    public GameObject m_areaMarker;
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    /// <summary>Rolls each own drop: its chance, then an amount from min to max.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        // Drop chances and amounts here ignore the creature's level. The game scales drops by the
        // creature's level.
        foreach (var d in m_drops)
            if (d.m_prefab && UnityEngine.Random.value < d.m_chance)
                list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1)));
        return list;
    }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    /// <summary>The object is gone: each entry of its own table drops on the chance roll.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        // Here every entry spawns exactly once after a single chance roll, whatever its weight and
        // stack range and the table's m_dropMin, m_dropMax and m_oneOfEach. The game draws that
        // many entries by weight and rolls a stack size for each.
        if (UnityEngine.Random.value >= m_dropWhenDestroyed.m_dropChance) return;
        foreach (var d in m_dropWhenDestroyed.m_drops) UnityEngine.Object.Instantiate(d.m_item, transform.position, Quaternion.identity);
    }
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private T Get<T>(string key, T def) => m_values.TryGetValue(key, out var v) && v is T t ? t : def;
    public string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
    public void Set(string key, string value) => m_values[key] = value;
    public void Set(string key, int value) => m_values[key] = value;
    public void Set(string key, float value) => m_values[key] = value;
}

/// <summary>An object spawned into the world gets its ZDO when it wakes.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

/// <summary>
/// Slots live in the ZDO as "slotN" (item), "slotstatusN" and "slotcookedN". A raw item turns into
/// its conversion's product after the cook time, and that product into m_overCookedItem after
/// the same time again.
/// </summary>
public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public int m_slotCount = 2;

    private ZDO Zdo => GetComponent<ZNetView>() is ZNetView z && z.IsValid() ? z.GetZDO() : null;

    /// <summary>Puts a raw item in the first empty slot; false when it cannot be cooked or all are full.</summary>
    public bool AddItem(string itemName)
    {
        var zdo = Zdo;
        if (zdo == null || !m_conversion.Any(c => c.m_from.name == itemName)) return false;
        for (int i = 0; i < m_slotCount; i++)
            if (zdo.GetString("slot" + i) == "") { SetSlot(i, itemName, 0f, Status.NotDone); return true; }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        var zdo = Zdo;
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slotcooked" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
    }

    public string GetSlot(int slot, out Status status)
    {
        status = (Status)Zdo.GetInt("slotstatus" + slot);
        return Zdo.GetString("slot" + slot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemDone(string itemName) =>
        m_overCookedItem != null && itemName == m_overCookedItem.name || m_conversion.Any(c => c.m_to.name == itemName);

    /// <summary>Takes the first done item off its slot and hands back its name; null when none is done.</summary>
    public string RemoveDoneItem()
    {
        for (int i = 0; i < m_slotCount; i++)
        {
            string item = GetSlot(i, out _);
            if (item != "" && IsItemDone(item)) { SetSlot(i, "", 0f, Status.NotDone); return item; }
        }
        return null;
    }

    /// <summary>
    /// This stub cooks whether or not a fire is burning under the station. The game's cooking
    /// station cooks only over a lit fire.
    /// </summary>
    protected override void Update()
    {
        var zdo = Zdo;
        if (zdo == null) return;
        for (int i = 0; i < m_slotCount; i++)
        {
            string item = GetSlot(i, out var status);
            if (item == "" || status == Status.Burnt) continue;
            float t = zdo.GetFloat("slotcooked" + i) + Time.deltaTime;
            zdo.Set("slotcooked" + i, t);
            var raw = m_conversion.FirstOrDefault(c => c.m_from.name == item);
            var cooked = m_conversion.FirstOrDefault(c => c.m_to.name == item);
            if (raw != null && t >= raw.m_cookTime) SetSlot(i, raw.m_to.name, t, Status.Done);
            else if (cooked != null && m_overCookedItem != null && t >= 2f * cooked.m_cookTime) SetSlot(i, m_overCookedItem.name, t, Status.Burnt);
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    private Recipe m_craftRecipe;

    /// <summary>Crafts the selected recipe once: consumes its inputs and adds its product, or does nothing when an input is short.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var r = m_craftRecipe;
        var inv = player.GetInventory();
        if (r == null || r.m_resources.Any(q => inv.CountItems(q.m_resItem.m_itemData.m_shared.m_name) < q.m_amount)) return;
        foreach (var q in r.m_resources) inv.RemoveItem(q.m_resItem.m_itemData.m_shared.m_name, q.m_amount);
        inv.AddItem(r.m_item.gameObject, r.m_amount);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
    public static MessageHud instance;
    private void Awake() => instance = this;
    /// <summary>
    /// The message is printed to the console here instead of being shown on the screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[MessageHud {type}] {text}");
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab, m_hideWhenPicked;
    public int m_amount = 1;
    public string m_overrideName = "";
    public Skills.SkillType m_pickRaiseSkill;
    public float m_maxLevelBonusChance, m_respawnTimeMinutes;
    public DropTable m_extraDrops = new DropTable();
}

public class Plant : MonoBehaviour
{
    private GameObject m_healthy, m_unhealthy, m_healthyGrown, m_unhealthyGrown;
    public string m_name = "";
    public float m_growTime, m_growTimeMax, m_growRadius, m_minScale = 1f, m_maxScale = 1f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public bool m_needCultivatedGround, m_tolerateCold, m_tolerateHeat;
    public Heightmap.Biome m_biome;
}

public class Heightmap
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16 }
}

public class Skills
{
    public enum SkillType { None, Farming }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class Utils
{
    /// <summary>The prefab's name: an instance's "(Clone)" suffix removed.</summary>
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i < 0 ? name : name.Substring(0, i)).Trim();
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

/// <summary>Builds the vanilla prefabs the plug-in clones or names, each a blank model.</summary>
public static class Vanilla
{
    private static readonly Shader Solid = new Shader("Standard", "_MainTex", "_Color", "_BumpMap", "_BumpScale", "_Metallic", "_Glossiness", "_EmissionColor", "_EmissionMap");
    private static readonly Shader Plants = new Shader("Custom/Vegetation", "_MainTex", "_Color", "_Cutoff", "_Cull", "_TwoSidedNormals", "_SwayDistance", "_SwaySpeed", "_Glossiness");

    public static void Load()
    {
        ObjectDB.instance = new ObjectDB();
        ZNetScene.instance = new ZNetScene();
        foreach (var n in new[] { "RawMeat", "CookedMeat", "SwordIron", "Club", "Coal", "Wood", "AxeStone", "LeatherScraps",
            "DeerMeat", "NeckTail", "TrollHide", "BjornMeat", "ChickenMeat", "WolfMeat", "LoxMeat", "AsksvinMeat", "VoltureMeat" })
        {
            var go = Model(n, Solid);
            go.AddToAsset<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + n.ToLowerInvariant();
            ObjectDB.instance.m_items.Add(go);
        }
        var bench = Model("piece_workbench", Solid);
        bench.AddToAsset<Piece>();
        bench.AddToAsset<WearNTear>().m_new = bench.transform.GetChild(0).gameObject;
        bench.AddToAsset<ZNetView>();
        var st = bench.AddToAsset<CraftingStation>();
        st.m_areaMarker = Model("areamarker", Solid);
        st.m_areaMarker.transform.SetParent(bench.transform, false);
        st.m_roofCheckPoint = new GameObject("roof").transform;
        st.m_roofCheckPoint.SetParent(bench.transform, false);
        var cook = Model("piece_cookingstation", Solid);
        cook.AddToAsset<Piece>();
        cook.AddToAsset<ZNetView>();
        var cs = cook.AddToAsset<CookingStation>();
        cs.m_overCookedItem = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
        cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat"), m_cookTime = 25f });
        var carrot = Model("Pickable_Carrot", Plants);
        carrot.AddToAsset<Pickable>();
        var dandelion = Model("Pickable_Dandelion", Plants);
        dandelion.AddToAsset<Pickable>();
        var sapling = Model("sapling_carrot", Plants);
        sapling.AddToAsset<Piece>();
        var plant = sapling.AddToAsset<Plant>();
        foreach (var f in new[] { "m_healthy", "m_unhealthy", "m_healthyGrown", "m_unhealthyGrown" })
        {
            var stage = Model(f.Substring(2), Plants);
            stage.transform.SetParent(sapling.transform, false);
            typeof(Plant).GetField(f, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(plant, stage);
        }
        ZNetScene.instance.m_prefabs.AddRange(ObjectDB.instance.m_items.Concat(new[] { bench, cook, carrot, dandelion, sapling }));
    }

    private static ItemDrop Item(string n) => ObjectDB.instance.GetItemPrefab(n).GetComponent<ItemDrop>();

    /// <summary>A root with one child model: a blank cube mesh, its renderer, LOD group and collider.</summary>
    private static GameObject Model(string name, Shader shader)
    {
        var go = new GameObject(name);
        var m = new GameObject("model");
        m.transform.SetParent(go.transform, false);
        var mesh = new Mesh { name = name };
        mesh.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 1, 0.5f), new Vector3(0.5f, 0, -0.5f) };
        mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
        m.AddToAsset<MeshFilter>().sharedMesh = mesh;
        m.AddToAsset<MeshRenderer>().sharedMaterials = new[] { new Material(shader) { name = name + "_mat" } };
        m.AddToAsset<LODGroup>();
        m.AddToAsset<BoxCollider>();
        return go;
    }
}
