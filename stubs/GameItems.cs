// Stand-in for the game's own item, inventory, enemy HUD and hoverable types, which cannot be had
// here: plain bodies doing the game's simple part, so the plugin's patches on UpdateInventory,
// EnemyHud.LateUpdate and the GetHoverText methods have something to act on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire;
        /// <summary>
        /// Only five damage kinds are summed here; the game's DamageTypes also has kinds such as
        /// frost, lightning, poison and spirit, which its total includes.
        /// </summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = "";
        public int m_maxQuality = 1;
        public bool m_useDurability;
        public float m_maxDurability = 100f;
        public float m_movementModifier;
        public float m_weight = 1f;
        public float m_armor;
        public float m_blockPower;
        public HitData.DamageTypes m_damages;
        public Skills.SkillType m_skillType;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public int m_stack = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;

        /// <summary>
        /// Divides by the base maximum whatever the quality; in the game the maximum durability
        /// rises with quality, so a higher-quality item there has a larger divisor.
        /// </summary>
        public float GetDurabilityPercentage() => m_shared.m_maxDurability > 0f ? m_durability / m_shared.m_maxDurability : 1f;
        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack < 0 ? m_stack : stack);
        public float GetArmor() => m_shared.m_armor;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public float GetBaseBlockPower() => m_shared.m_blockPower;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public void AddItem(ItemDrop.ItemData item, int x, int y)
    {
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
}

/// <summary>A fill bar: its m_bar is resized to m_width times the value.</summary>
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public RectTransform m_delayBar;
    public float m_width;
    public float m_value = 1f;

    public void SetValue(float value)
    {
        if (m_width <= 0f) m_width = m_bar.sizeDelta.x;
        m_value = value;
        m_bar.sizeDelta = new Vector2(m_width * value, m_bar.sizeDelta.y);
    }

    public void SetColor(Color color) => m_bar.GetComponent<Image>().color = color;

    /// <summary>A bar object named <paramref name="name"/> holding a filled Image of the given size.</summary>
    public static GuiBar Create(string name, Transform parent, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent);
        ((RectTransform)go.transform).sizeDelta = size;
        var fill = new GameObject("bar", typeof(RectTransform), typeof(Image));
        fill.transform.SetParent(go.transform);
        var fillRt = (RectTransform)fill.transform;
        fillRt.sizeDelta = size;
        fillRt.anchorMin = fillRt.anchorMax = fillRt.pivot = new Vector2(0f, 0.5f);
        fillRt.anchoredPosition = new Vector2(-size.x / 2f, 0f);
        GuiBar bar = go.AddComponent<GuiBar>();
        bar.m_bar = fillRt;
        return bar;
    }
}

/// <summary>An inventory's slots on screen: one element per cell, with its quality text and durability bar.</summary>
public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i Position { get; set; }
        public GameObject m_go;
        public TextMeshProUGUI m_quality;
        public GuiBar m_durability;
    }

    private readonly List<Element> m_elements = new List<Element>();
    public float m_elementSpace = 70f;

    /// <summary>Shows each slot's item: the quality number for items with several qualities, the durability bar for worn items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        if (m_elements.Count != inventory.GetWidth() * inventory.GetHeight()) CreateElements(inventory);
        foreach (Element e in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(e.Position.x, e.Position.y);
            e.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
            e.m_quality.text = e.m_quality.enabled ? item.m_quality.ToString() : "";
            bool worn = item != null && item.m_shared.m_useDurability;
            e.m_durability.gameObject.SetActive(worn);
            if (worn) e.m_durability.SetValue(item.GetDurabilityPercentage());
        }
    }

    private void CreateElements(Inventory inventory)
    {
        foreach (Element e in m_elements) Destroy(e.m_go);
        m_elements.Clear();
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                var go = new GameObject("slot", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(transform);
                ((RectTransform)go.transform).sizeDelta = new Vector2(64f, 64f);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var quality = new GameObject("quality", typeof(RectTransform), typeof(TextMeshProUGUI));
                quality.transform.SetParent(go.transform);
                m_elements.Add(new Element
                {
                    Position = new Vector2i(x, y),
                    m_go = go,
                    m_quality = quality.GetComponent<TextMeshProUGUI>(),
                    m_durability = GuiBar.Create("durability", go.transform, new Vector2(54f, 10f)),
                });
            }
    }
}

/// <summary>Name plates with health bars over the characters near the local player.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public GuiBar m_healthFast;
        public RectTransform m_level2, m_level3;
    }

    public static EnemyHud instance;
    public GameObject m_baseHud;
    public float m_maxShowDistance = 10f;
    public float m_maxShowDistanceBoss = 100f;
    public float m_hoverShowDuration = 60f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
        m_baseHud = new GameObject("EnemyHudBase", typeof(RectTransform));
        m_baseHud.transform.SetParent(transform);
        m_baseHud.SetActive(false);
        Child("Name", m_baseHud.transform, new Vector2(200f, 24f), typeof(TextMeshProUGUI)).anchoredPosition = new Vector2(0f, 16f);
        RectTransform health = Child("Health", m_baseHud.transform, new Vector2(100f, 6f), typeof(Image));
        Child("Background", health, new Vector2(104f, 10f), typeof(Image));
        GuiBar.Create("health_fast", health, new Vector2(100f, 6f));
        Child("level_2", m_baseHud.transform, new Vector2(16f, 16f), typeof(Image));
        Child("level_3", m_baseHud.transform, new Vector2(16f, 16f), typeof(Image));
    }

    private static RectTransform Child(string name, Transform parent, Vector2 size, Type graphic)
    {
        var go = new GameObject(name, typeof(RectTransform), graphic);
        go.transform.SetParent(parent);
        ((RectTransform)go.transform).sizeDelta = size;
        return (RectTransform)go.transform;
    }

    /// <summary>Adds a plate for each living character within show distance, updates its health and drops the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player local = Player.m_localPlayer;
        foreach (Character c in FindObjectsOfType<Character>())
        {
            if (c is Player || local == null || c.IsDead()) continue;
            float show = c.IsBoss() ? m_maxShowDistanceBoss : m_maxShowDistance;
            if (Vector3.Distance(local.transform.position, c.transform.position) > show) continue;
            if (!m_huds.TryGetValue(c, out HudData hud))
            {
                GameObject gui = Instantiate(m_baseHud, transform);
                gui.SetActive(true);
                hud = new HudData
                {
                    m_character = c,
                    m_gui = gui,
                    m_name = gui.transform.Find("Name").GetComponent<TextMeshProUGUI>(),
                    m_healthFast = gui.transform.Find("Health").Find("health_fast").GetComponent<GuiBar>(),
                    m_level2 = (RectTransform)gui.transform.Find("level_2"),
                    m_level3 = (RectTransform)gui.transform.Find("level_3"),
                };
                hud.m_name.text = c.m_name;
                hud.m_level2.gameObject.SetActive(c.GetLevel() == 2);
                hud.m_level3.gameObject.SetActive(c.GetLevel() == 3);
                m_huds[c] = hud;
            }
            hud.m_healthFast.SetValue(c.GetHealthPercentage());
        }
        foreach (KeyValuePair<Character, HudData> kv in m_huds.ToList())
        {
            Character c = kv.Key;
            if (c != null && local != null && !c.IsDead() && Vector3.Distance(local.transform.position, c.transform.position) <= (c.IsBoss() ? m_maxShowDistanceBoss : m_maxShowDistance)) continue;
            Destroy(kv.Value.m_gui);
            m_huds.Remove(c);
        }
    }
}

public class Container : MonoBehaviour, Hoverable
{
    public string m_name = "Chest";
    public Inventory m_inventory = new Inventory(5, 4);
    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// The text is fixed here, whatever the chest holds; the game's hover text is built from
    /// localization tokens and also marks an empty chest.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Open";
}

public class Fermenter : MonoBehaviour, Hoverable
{
    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    /// <summary>Network time when the current batch went in.</summary>
    public DateTime m_startTime;

    /// <summary>Seconds the current batch has been fermenting.</summary>
    private float GetFermentationTime() => (float)(ZNet.instance.GetTime() - m_startTime).TotalSeconds;

    /// <summary>
    /// Always reports fermenting here; in the game the text follows the fermenter's state, such as
    /// empty or ready.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (Fermenting)";
}

public class CookingStation : MonoBehaviour, Hoverable
{
    public class Slot
    {
        public string m_item;
        public float m_cookedTime;
    }

    public string m_name = "Cooking station";
    public Slot[] m_slots = { new Slot(), new Slot() };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
}

/// <summary>A planted crop; its ZDO keeps the network time it was planted at, in ticks.</summary>
public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Sapling";
    public float m_growTime = 3000f;

    /// <summary>Planting records the time, when the plant's network object has none yet.</summary>
    private void Awake()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && ZNet.instance != null && zdo.GetLong(ZDOVars.s_plantTime) == 0L) zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    private float GetGrowTime() => m_growTime;

    /// <summary>
    /// Always reports Healthy here; in the game the plant's text follows its growth status.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (Healthy)";
}
