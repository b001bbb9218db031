// Stand-in for Valheim's own classes that the mod uses: the character with its equipment,
// appearance, skills and statistics, items with their icons, the player prefab, network data
// objects, the game, its word table and its console.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum PlayerStatType
{
    Deaths, EnemyKills, BossKills, PlayerKills, Builds, Crafts, TreeChops, MineHits, FishCaught,
    CreatureTamed, FoodEaten, PortalsUsed, DistanceTraveled, DistanceSail, ArrowsShot, Jumps,
    MapExplored, BiomesFound,
}

public sealed class PlayerStats
{
    public readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
}

public sealed class PlayerProfile
{
    private readonly string m_playerName;
    /// <summary>The statistics of this character, the first set being its own.</summary>
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public PlayerProfile(string playerName) => m_playerName = playerName;
    public string GetName() => m_playerName;
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;

    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

/// <summary>The word table: "$word" gives its text, an unknown word comes back in brackets.</summary>
public sealed class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text[0] != '$') return text ?? "";
        string word = text.Substring(1);
        return m_words.TryGetValue(word, out string found) ? found : "[" + word + "]";
    }
}

/// <summary>The game's console: prints, and runs the command whose name is typed first.</summary>
public sealed class Console : MonoBehaviour
{
    public static Console instance;
    private static readonly Dictionary<string, (string Help, Action<string[]> Run)> Commands = new Dictionary<string, (string, Action<string[]>)>();

    private void Awake() => instance = this;

    public static void AddCommand(string name, string help, Action<string[]> run) => Commands[name] = (help, run);

    /// <summary>
    /// The text goes to standard output, not to an in-game console window as in the game.
    /// </summary>
    public void Print(string text) => System.Console.Out.WriteLine(text);

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (Commands.TryGetValue(words[0], out var cmd)) cmd.Run(words.Skip(1).ToArray());
        else Print("Unknown command: " + words[0]);
    }
}

public sealed class World
{
    public string m_name;
    public World(string name) => m_name = name;
}

public static class ZDOVars
{
    /// <summary>
    /// Unlike the game, which uses a stable hash for these keys, string.GetHashCode can give other
    /// values in another .NET Core process.
    /// </summary>
    public static readonly int s_modelIndex = "ModelIndex".GetHashCode();
    public static readonly int s_skinColor = "SkinColor".GetHashCode();
    public static readonly int s_hairColor = "HairColor".GetHashCode();
}

/// <summary>An object's network data.</summary>
public sealed class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();

    public int GetInt(int hash, int defaultValue) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, Vector3 value) => m_vecs[hash] = value;
}

public sealed class ZNetView : MonoBehaviour
{
    /// <summary>Set while a copy of a network object wakes, so it gets no network data.</summary>
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = new ZDO();
    }

    public ZDO GetZDO() => m_zdo;
}

/// <summary>Holds the network prefabs; they sit under an inactive holder, so none of them wakes.</summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        // Only a Player prefab is registered, so GetPrefab returns null for every other name; the
        // game holds all of its network prefabs.
        instance = this;
        var holder = new GameObject("_NetScenePrefabs");
        holder.SetActive(false);

        var player = new GameObject("Player");
        player.transform.SetParent(holder.transform, false);
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>();
        var vis = player.AddComponent<VisEquipment>();
        player.AddComponent<Player>();

        var visual = new GameObject("Visual");
        visual.transform.SetParent(player.transform, false);
        Animator animator = visual.AddComponent<Animator>();
        animator.parameters = new[] { "onGround", "inWater", "encumbered", "crouching", "dead", "falling" }
            .Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Bool })
            .Concat(new[] { "forward_speed", "sideway_speed", "turn_speed", "statef" }
                .Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Float }))
            .Append(new AnimatorControllerParameter { name = "statei", type = AnimatorControllerParameterType.Int }).ToArray();
        Renderer body = visual.AddComponent<Renderer>();
        var skin = new Material(Shader.Find("Custom/Player")) { name = "PlayerBody" };
        skin.SetColor(VisEquipment.SkinColorId, Color.white);
        body.sharedMaterials = new[] { skin };
        vis.m_bodyModel = body;

        m_prefabs[player.name] = player;
    }

    public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out GameObject p) ? p : null;
}

/// <summary>What a character shows: model, colours and one model per equipped item.</summary>
public sealed class VisEquipment : MonoBehaviour
{
    internal static readonly int SkinColorId = Shader.PropertyToID("_SkinColor");
    public Renderer m_bodyModel;
    internal Dictionary<string, (string Prefab, int Variant)> m_items = new Dictionary<string, (string, int)>();
    private List<GameObject> m_itemModels = new List<GameObject>();
    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;

    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;

    private void UpdateVisuals()
    {
        var block = new MaterialPropertyBlock();
        block.SetColor(SkinColorId, new Color(m_skinColor.x, m_skinColor.y, m_skinColor.z));
        m_bodyModel.SetPropertyBlock(block);
        foreach (GameObject old in m_itemModels) DestroyImmediate(old);
        m_itemModels.Clear();
        foreach (var item in m_items.Where(i => !string.IsNullOrEmpty(i.Value.Prefab)))
        {
            var model = new GameObject(item.Value.Prefab);
            model.transform.SetParent(m_bodyModel.transform, false);
            model.AddComponent<Renderer>().sharedMaterials = new[] { new Material(m_bodyModel.sharedMaterials[0].shader) { name = item.Value.Prefab } };
            m_itemModels.Add(model);
        }
    }

    internal override void OnCloned()
    {
        m_items = new Dictionary<string, (string, int)>(m_items);
        m_itemModels = new List<GameObject>();
    }
}

public class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
        public enum ItemType { Helmet, Chest, Legs, Shoulder, Utility, Trinket, OneHandedWeapon, Shield }

        public sealed class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            /// <summary>One icon per variant.</summary>
            public Sprite[] m_icons = new Sprite[0];
        }

        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public int m_variant;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)];
    }
}

public class Character : MonoBehaviour
{
    /// <summary>
    /// Both checks always answer false here, whereas the game's character reports its real state.
    /// </summary>
    public virtual bool IsDead() => false;
    public virtual bool IsTeleporting() => false;
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem,
        m_shoulderItem, m_utilityItem, m_trinketItem, m_hiddenLeftItem, m_hiddenRightItem;
    public string m_beardItem = "";
    public string m_hairItem = "";

    public void EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
        }
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        foreach (var f in Slots()) if (f.GetValue(this) == item) f.SetValue(this, null);
    }

    /// <summary>Dresses a VisEquipment as this character is dressed.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        foreach (var f in Slots())
        {
            var item = (ItemDrop.ItemData)f.GetValue(this);
            visEq.m_items[f.Name] = (item?.m_dropPrefab?.name, item?.m_variant ?? 0);
        }
        visEq.m_items["hair"] = (m_hairItem, 0);
        visEq.m_items["beard"] = (m_beardItem, 0);
    }

    private static IEnumerable<System.Reflection.FieldInfo> Slots() =>
        typeof(Humanoid).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Where(f => f.FieldType == typeof(ItemDrop.ItemData));
}

public sealed class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting }

    public sealed class SkillDef
    {
        public SkillType m_skill;
    }

    public sealed class Skill
    {
        public SkillDef m_info;
        public float m_level;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    /// <summary>The skill, added at level 0 when the character has not had it.</summary>
    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill s))
            m_skillData[type] = s = new Skill { m_info = new SkillDef { m_skill = type } };
        return s;
    }

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    private Skills m_skills = new Skills();

    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;

    internal override void OnCloned() => m_skills = new Skills();
}
