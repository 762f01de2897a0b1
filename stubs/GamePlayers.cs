// Stand-in for the game's own types, which cannot be had here: characters and players, the
// network objects (ZNetView/ZDO, ZNet, ZRoutedRpc delivered in-process between peers), skills and
// the screens and HUD singletons the plugin reads. Plain bodies doing the game's simple part, with
// the members the plugin calls (some by name through reflection).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The game's string hash that keys network values and status effects.</summary>
    public static int GetStableHashCode(this string str)
    {
        int hash1 = 5381, hash2 = hash1;
        for (int i = 0; i < str.Length; i += 2)
        {
            hash1 = ((hash1 << 5) + hash1) ^ str[i];
            if (i == str.Length - 1) break;
            hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
        }
        return hash1 + (hash2 * 1566083941);
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public int m_level = 1;
    public bool m_boss;
    public bool m_tamed;

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_health / m_maxHealth;
    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "";
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public string m_guardianPower = "";
    public Character m_hoverCreature;
    /// <summary>The object under the crosshair.</summary>
    public GameObject m_hovering;
    public readonly Inventory m_inventory = new Inventory(8, 4);
    public readonly Skills m_skills = new Skills();

    /// <summary>The players loaded in this world.</summary>
    public static List<Player> GetAllPlayers() => UnityEngine.Object.FindObjectsOfType<Player>().ToList();
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public string GetGuardianPowerName() => m_guardianPower;
    public Character GetHoverCreature() => m_hoverCreature;
    public Inventory GetInventory() => m_inventory;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType type) => m_skills.GetSkillList().Where(s => s.m_type == type).Select(s => s.m_level).FirstOrDefault();

    /// <summary>Whether the player's keys and mouse move the player: not while a chat, console or inventory is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !InventoryGui.IsVisible();
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    public Character m_targetCreature;
    public bool IsAlerted() => m_alerted;
    public bool HaveTarget() => m_targetCreature != null;
}

public class Tameable : MonoBehaviour
{
    /// <summary>Taming progress in percent.</summary>
    public float m_tameness;
    public float GetTameness() => m_tameness;
}

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Blocking = 6, Axes = 7, Bows = 8, Run = 102 }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        /// <summary>Progress towards the next level, 0 to 1.</summary>
        public float m_progress;
        public float GetLevelPercentage() => m_progress;
    }

    private readonly List<Skill> m_skills = new List<Skill>();
    public List<Skill> GetSkillList() => m_skills;
}

public static class ZDOVars
{
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
}

/// <summary>A networked object's values and the peer that owns it.</summary>
public class ZDO
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public long m_owner;

    public long GetOwner() => m_owner;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();
    public ZDO GetZDO() => m_zdo;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Network time in seconds; the host advances it.</summary>
    public double m_netTime;
    private void Awake() => instance = this;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
}

/// <summary>
/// Remote calls between peers. Every peer of this process is on one network: a call goes to the
/// peer with the target id, or to every other peer for target 0, and runs the handler registered
/// there under the method's name with the caller's peer id.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>The connected peers; the host starts a new network by clearing it.</summary>
    public static readonly List<ZRoutedRpc> Network = new List<ZRoutedRpc>();
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, object>> m_functions = new Dictionary<string, Action<long, object>>();

    public ZRoutedRpc(long peerId)
    {
        m_id = peerId;
        Network.Add(this);
    }

    public long GetSelfPeerID() => m_id;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, arg) => f(sender, (T)arg);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        foreach (ZRoutedRpc peer in Network.ToArray())
            if (peer != this && (targetPeerID == 0L || peer.m_id == targetPeerID) && peer.m_functions.TryGetValue(methodName, out Action<long, object> f))
                f(m_id, parameters[0]);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Messages shown, oldest first.</summary>
    public readonly List<string> m_shown = new List<string>();
    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_shown.Add(text);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public TextMeshProUGUI m_armorText;
    public InventoryGrid m_playerGrid;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>While open, shows the local player's inventory in its grid.</summary>
    private void Update()
    {
        if (m_visible && m_playerGrid != null && Player.m_localPlayer != null)
            m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
    }
}

/// <summary>Something the player can look at: the HUD shows its hover text.</summary>
public interface Hoverable
{
    string GetHoverText();
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_healthBarRoot, m_foodBarRoot, m_gpRoot, m_staminaBar2Root, m_eitrBarRoot, m_adrenalineBarRoot;
    public TextMeshProUGUI m_hoverName;
    private void Awake() => instance = this;

    /// <summary>Shows the hover text of the object the local player looks at.</summary>
    private void Update()
    {
        GameObject hovering = Player.m_localPlayer != null ? Player.m_localPlayer.m_hovering : null;
        if (m_hoverName != null) m_hoverName.text = hovering != null ? hovering.GetComponent<Hoverable>()?.GetHoverText() ?? "" : "";
    }
}

public class StatusEffect : UnityEngine.Object
{
    public Sprite m_icon;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private void Awake() => instance = this;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.name.GetStableHashCode() == nameHash);
}

/// <summary>The game camera locks and hides the cursor every frame while the player plays.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
    private void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public enum PlayerStatType { Deaths, CraftsOrUpgrades, Builds, Jumps, EnemyKills }

public class PlayerProfile
{
    public class PlayerStats
    {
        public readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    }

    public string m_playerName = "";
    public PlayerStats[] m_playerStats = { new PlayerStats() };
}

/// <summary>The start screen; the character select screen shows the selected profile's name.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_characterSelectScreen;
    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    public int m_profileIndex;
    public TextMeshProUGUI m_csName;
    private void Awake() => instance = this;
}
