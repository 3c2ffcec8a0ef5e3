// Stand-in for Valheim's world: ZNetScene (vanilla prefabs built in code, since the game's assets can't
// be had, and zone loading around the local player), Game and its world start, ObjectDB, Localization,
// MessageHud, EnemyHud, GuiBar, the camera, and the building pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Tests: Checks how a spawned wolf is judged, only once, into a Wolfborn companion or left plain.
/// It covers the one-in-five roll set up by World.NextBirth, the flags and variant kept in its ZDO,
/// the variant pair chosen by star count, and the health, damage and scale each level brings. Every
/// test starts from World.Reset in its constructor.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private static GameObject s_prefabRoot;
    public float m_loadRange = 100f;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ObjectDB.instance.m_items.ForEach(AddPrefab);

        GameObject wolf = CreatePrefab("Wolf", typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable));
        wolf.GetComponent<Character>().m_name = "Wolf";
        wolf.GetComponent<Character>().m_health = 80f;
        var fur = new Material("wolf");
        fur.SetColor("_Color", Color.white);
        Child(wolf, "Visual", typeof(Renderer)).GetComponent<Renderer>().sharedMaterials = new[] { fur };

        GameObject ward = CreatePrefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
        ward.GetComponent<Piece>().m_name = "$piece_guardstone";
        Child(ward, "AreaMarker", typeof(CircleProjector));
        var glow = new Material("guard_stone_glow");
        glow.SetColor("_EmissionColor", new Color(1f, 0.6f, 0.2f));
        Child(ward, "model", typeof(Renderer)).GetComponent<Renderer>().sharedMaterials = new[] { new Material("guard_stone"), glow };
        Child(ward, "Point light", typeof(Light));
        Child(ward, "flare", typeof(ParticleSystem));
        ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(ward);

        GameObject player = CreatePrefab("Player", typeof(ZNetView), typeof(Player));
        player.GetComponent<Player>().m_name = "Player";
        foreach (GameObject prefab in new[] { wolf, ward, player, CreatePrefab("vfx_create_tamed_animal", typeof(ParticleSystem), typeof(TimedDestruction)) })
        {
            AddPrefab(prefab);
        }
    }

    /// <summary>A prefab lives under an inactive container, so its components never wake.</summary>
    internal static GameObject CreatePrefab(string name, params Type[] components)
    {
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("_Prefabs");
            s_prefabRoot.SetActive(false);
        }
        return Child(s_prefabRoot, name, components);
    }

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    internal static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject FindInstance(ZDOID id) => m_instances.FirstOrDefault(p => p.Key.m_uid == id).Value?.gameObject;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, view)) m_instances.Remove(zdo);
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        // In this stub the object is always placed with no rotation, whereas Valheim's
        // ZNetScene.CreateObject takes the rotation stored in the ZDO.
        return Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
    }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>Keeps ZDO positions current, unloads objects beyond the load range of the local player and loads ZDOs within it.</summary>
    private void LateUpdate()
    {
        foreach (var pair in m_instances.ToList()) pair.Key.SetPosition(pair.Value.transform.position);
        if (Player.m_localPlayer == null) return;
        Vector3 center = Player.m_localPlayer.transform.position;
        foreach (var pair in m_instances.Where(p => Vector3.Distance(p.Key.GetPosition(), center) > m_loadRange).ToList())
        {
            m_instances.Remove(pair.Key);
            Object.Destroy(pair.Value.gameObject);
        }
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs().Where(z => !m_instances.ContainsKey(z) && Vector3.Distance(z.GetPosition(), center) <= m_loadRange))
        {
            CreateObject(zdo);
        }
    }
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        GameObject player = Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        Player.m_localPlayer = player.GetComponent<Player>();
    }

    /// <summary>Stand-in-only world start: networking, scene, HUDs and Game, the camera, then one frame so Game.Start runs.</summary>
    public static void StartWorld()
    {
        var main = new GameObject("_GameMain", typeof(ZNet), typeof(ObjectDB), typeof(ZNetScene), typeof(MessageHud), typeof(EnemyHud), typeof(Game));
        new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
        EngineLoop.Step(0f);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        var table = ZNetScene.CreatePrefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        foreach (var (name, token) in new[] { ("Wood", "$item_wood"), ("FreezeGland", "$item_freezegland"), ("KnifeButcher", "$item_knife_butcher"), ("Hammer", "$item_hammer") })
        {
            GameObject item = ZNetScene.CreatePrefab(name, typeof(ZNetView), typeof(ItemDrop));
            item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = token;
            m_items.Add(item);
        }
        GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language;

    public static Localization instance => s_instance ??= new Localization();

    private Localization()
    {
        SetupLanguage("English");
    }

    public void SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        // Only these five words are loaded, whatever language is passed, whereas Valheim's
        // SetupLanguage loads the translation table of the chosen language.
        foreach (var (key, word) in new[] { ("item_wood", "Wood"), ("item_freezegland", "Freeze gland"), ("item_knife_butcher", "Butcher knife"), ("item_hammer", "Hammer"), ("piece_guardstone", "Ward") })
        {
            AddWord(key, word);
        }
    }

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Replaces each known $token; unknown ones stay as they are.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { Center = 2 }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// This stub prints the localized text to the console and ignores amount and icon, whereas
    /// Valheim's MessageHud shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => Console.WriteLine($"[Message {type}] {Localization.instance.Localize(text)}");
}

/// <summary>
/// The body is empty here, whereas Valheim's GuiBar has methods that set and draw a bar's value.
/// </summary>
public class GuiBar : MonoBehaviour
{
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    private GameObject m_hudRoot;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private class HudData
    {
        public GameObject m_gui;
        public GuiBar m_healthFast;
    }

    private void Awake()
    {
        instance = this;
        m_hudRoot = new GameObject("EnemyHudRoot", typeof(RectTransform));
    }

    private void LateUpdate()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    /// <summary>Keeps one HUD, with a 100 wide health bar, for each living character near the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.s_characters.ToList())
        {
            if (c == player || c.IsDead() || m_huds.ContainsKey(c) || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            // Each HUD here is only a bare object with one health bar, whereas Valheim's EnemyHud
            // clones a prepared HUD template that also holds the name and other elements.
            var gui = new GameObject("EnemyHud(" + c.name + ")", typeof(RectTransform));
            gui.transform.SetParent(m_hudRoot.transform, false);
            var bar = new GameObject("Health", typeof(RectTransform), typeof(GuiBar));
            bar.transform.SetParent(gui.transform, false);
            ((RectTransform)bar.transform).sizeDelta = new Vector2(100f, 5f);
            m_huds[c] = new HudData { m_gui = gui, m_healthFast = bar.GetComponent<GuiBar>() };
        }
        foreach (var pair in m_huds.ToList())
        {
            Character c = pair.Key;
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                Destroy(pair.Value.m_gui);
                m_huds.Remove(pair.Key);
            }
        }
    }

    /// <summary>Stand-in-only: the HUD object shown for a character, or null.</summary>
    public GameObject GetHudGui(Character c) => m_huds.TryGetValue(c, out HudData hud) ? hud.m_gui : null;
}

/// <summary>Keeps the main camera on the local player.</summary>
public class GameCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.transform.position;
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 2f;

    private void Start()
    {
        Destroy(gameObject, m_timeout);
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Max = 5 }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public bool m_allowedInDungeons;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>
/// The body is empty here, so a ward built from this prefab protects nothing, whereas in Valheim
/// PrivateArea carries the ward's area protection.
/// </summary>
public class PrivateArea : MonoBehaviour
{
}

public class CircleProjector : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
}
