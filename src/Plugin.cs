/*
 * Runs a small party system with a HUD panel. The local player adds a teammate by looking at them
 * and pressing a key, and the mod shows a draggable, scalable panel with each member's name, HP,
 * stamina and selected power. Party state lives in _members, keyed by player id, plus _order for
 * drawing and saving. LoadSavedParty fills it at startup, ToggleLookedAt and the RPC handlers
 * change it, and SaveParty writes it back after each change. Update registers three routed RPCs
 * once per ZRoutedRpc instance and broadcasts a packed snapshot of the local player every 0.25 s,
 * which OnSync accepts only for ids already in the party. OnGUI rebuilds the rows on each repaint,
 * preferring live values from players loaded in the world, and passes other GUI events to
 * HandleEdit while edit mode is on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterBetterUI
{
    /// <summary>
    /// Registers the class with BepInEx under the constants below; BepInEx names the plugin's
    /// config file after the GUID, so changing it starts a fresh config.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "renrinex.betterbetterui";
        public const string PluginName = "Better Better UI";
        public const string PluginVersion = "1.3.6";

        /// <summary>
        /// RPC names must be identical on every client running the mod. Sync and Add carry the
        /// string built by PackSelf, and Remove carries the sender's player id as a long.
        /// </summary>
        private const string RpcSync = "IcyBetterBetterUI_Sync";
        private const string RpcAdd = "IcyBetterBetterUI_Add";
        private const string RpcRemove = "IcyBetterBetterUI_Remove";
        internal static ManualLogSource Log;

        // ---------------------------------------------------------------------
        // Configuration
        // ---------------------------------------------------------------------
        private ConfigEntry<KeyboardShortcut> _addKey;
        private ConfigEntry<KeyboardShortcut> _editKey;
        private ConfigEntry<KeyboardShortcut> _togglePanelKey;
        private ConfigEntry<bool> _partyEnabled, _showSelf, _showHp, _showStamina, _showPower, _showOffline, _partyFrameEnabled;
        /// <summary>
        /// Runtime only and never saved, so the panel is visible again after a restart.
        /// </summary>
        private bool _panelHidden;
        /// <summary>
        /// _panelY is stored negated: the panel's top edge is -_panelY, so the default -200 puts it
        /// 200 px below the top of the screen.
        /// </summary>
        private ConfigEntry<float> _lookRange, _panelX, _panelY, _panelScale;
        private ConfigEntry<string> _savedParty;

        // ---------------------------------------------------------------------
        // Party data
        // ---------------------------------------------------------------------
        private class Member
        {
            /// <summary>
            /// Game player id, used as the key in _members and in the saved party string.
            /// </summary>
            public long PlayerId;
            /// <summary>
            /// Network peer that RPCs for this member are addressed to; 0 means not yet known, and
            /// then no remove notice is sent.
            /// </summary>
            public long PeerId;
            public string Name = "";
            public float Health, MaxHealth, Stamina, MaxStamina;
            public string Power = "";
            public bool Dead;
            public Vector3 Pos;
            /// <summary>
            /// Starts far in the past so a member who has never synced or been seen counts as stale
            /// in DrawRow and is drawn greyed out.
            /// </summary>
            public float LastSync = -999f;
            /// <summary>
            /// Only members that have synced at least once can drop off the panel as offline, so
            /// saved members stay listed until they first report.
            /// </summary>
            public bool HasSync;
        }
        /// <summary>
        /// _members and _order always hold the same ids; _order keeps the order they were added,
        /// which sets the row order and the save order.
        /// </summary>
        private readonly Dictionary<long, Member> _members = new Dictionary<long, Member>();
        private readonly List<long> _order = new List<long>();
        /// <summary>
        /// Cleared and refilled on every repaint in OnGUI, and then drawn top to bottom.
        /// </summary>
        private readonly List<Member> _rows = new List<Member>();
        /// <summary>
        /// Rebuilt on each repaint from Player.GetAllPlayers before RefreshFromWorld reads it, so
        /// it only holds players loaded in the current world.
        /// </summary>
        private readonly Dictionary<long, Player> _playerLookup = new Dictionary<long, Player>();
        /// <summary>
        /// Also caches null when no status effect matches, so an unknown power name is looked up
        /// only once.
        /// </summary>
        private readonly Dictionary<string, Sprite> _powerIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Holds the ZRoutedRpc instance the handlers were registered on; when the instance
        /// changes, EnsureRpc registers again on the new one.
        /// </summary>
        private ZRoutedRpc _registeredRpc;
        private float _nextBroadcast;

        // ---------------------------------------------------------------------
        // Editor state
        // ---------------------------------------------------------------------
        private bool _editMode;
        private bool _dragging;
        /// <summary>
        /// Mouse position minus the panel's top-left corner at press time, so a drag moves the
        /// panel without snapping its corner to the cursor.
        /// </summary>
        private Vector2 _dragOffset;
        private Texture2D _white;
        private GUIStyle _nameStyle, _barStyle, _hintStyle, _hpStyle;
        /// <summary>
        /// A single shared GUIContent that DrawRow refills for each CalcSize measurement.
        /// </summary>
        private static readonly GUIContent _measure = new GUIContent();

        // ---------------------------------------------------------------------
        // Startup
        // ---------------------------------------------------------------------
        private void Awake()
        {
            // Assigned first so that LoadSavedParty and the other methods below can log.
            Log = Logger;

            _partyEnabled = Config.Bind("Party", "Enabled", true, "Enables the party system and party HUD panel.");
            _showHp = Config.Bind("Party", "ShowHpBar", true, "Show the HP bar for each party member.");
            _showStamina = Config.Bind("Party", "ShowStaminaBar", true, "Show the stamina bar for each party member.");
            _showPower = Config.Bind("Party", "ShowGuardianPower", true, "Show each member's selected Forsaken power icon next to their name.");
            _showOffline = Config.Bind("Party", "ShowOfflineMembers", false, "Keep offline members listed greyed out instead of hiding them after 30 seconds.");
            _togglePanelKey = Config.Bind("Party", "TogglePanelKey", new KeyboardShortcut(KeyCode.None), "Optional key that shows/hides the party panel (None = not bound).");
            _addKey = Config.Bind("Party", "InviteKey", new KeyboardShortcut(KeyCode.J), "Look at a teammate and press to add them instantly (no invite/accept). Press again looking at a member to remove them.");
            _showSelf = Config.Bind("Party", "ShowSelf", true, "Show your own row in the panel (on for now so the party bar can be tested solo).");

            _editKey = Config.Bind("HudEditor", "EditModeKey", new KeyboardShortcut(KeyCode.F7), "Toggle HUD edit mode: drag elements to move, scroll to resize.");
            _partyFrameEnabled = Config.Bind("HudEditor", "PartyFrame.Enabled", true, "Party frame movable/scalable in F7 edit mode.");
            // The accepted range, 5 to 60, bounds the distance check in LookedAtPlayer.
            _lookRange = Config.Bind("Party", "LookRange", 25f, new ConfigDescription("How far away a teammate can be when you look at them and press the add key.", new AcceptableValueRange<float>(5f, 60f)));
            _panelX = Config.Bind("HudEditor", "PartyFrame.OffsetX", 20f, "Party frame horizontal offset (BetterUI PartyFrame).");
            _panelY = Config.Bind("HudEditor", "PartyFrame.OffsetY", -200f, "Party frame vertical offset (BetterUI PartyFrame; -200 = 200px from top).");
            _panelScale = Config.Bind("HudEditor", "PartyFrame.Scale", 1f, new ConfigDescription("Party frame scale.", new AcceptableValueRange<float>(0.6f, 2f)));
            _savedParty = Config.Bind("Party", "SavedParty", "", "Party members remembered between sessions (playerId:name pairs). Managed by the mod.");
            // Must run after _savedParty is bound, since it reads that entry's value.
            LoadSavedParty();
            Features.Init(Config);
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded (look at a teammate, press {_addKey.Value.MainKey} - instant add, no invite).");
        }

        /// <summary>Restore remembered party (by player id/name) on startup.</summary>
        private void LoadSavedParty()
        {

            // Any parse failure is logged and leaves already-restored members in place.
            try
            {
                if (string.IsNullOrEmpty(_savedParty.Value)) return;
                // The stored format is "id:name" pairs joined by ';', as written by SaveParty.
                foreach (string pair in _savedParty.Value.Split(';'))
                {
                    // Splits at the first ':' only, so "123:Ann;bad;0:Bo" restores just 123/Ann:
                    // "bad" has no second part and id 0 is rejected.
                    string[] kv = pair.Split(new[] { ':' }, 2);
                    long id;
                    if (kv.Length == 2 && long.TryParse(kv[0], out id) && id != 0)
                        EnsureMember(id, kv[1]);
                }
            }
            catch (Exception e) { Log.LogWarning("Saved party load failed: " + e.Message); }
        }
        /// <summary>
        /// Serialises _order into the SavedParty entry; any exception is swallowed, so a failed
        /// save leaves the previous value.
        /// </summary>
        private void SaveParty()
        {

            try
            {
                List<string> parts = new List<string>();
                foreach (long id in _order)
                {
                    Member m = _members[id];
                    // Strips ';' and ':' from names so that a name can never break the split in
                    // LoadSavedParty; ids are written in invariant culture to match long.TryParse.
                    parts.Add(id.ToString(CultureInfo.InvariantCulture) + ":" + m.Name.Replace(";", "").Replace(":", ""));
                }
                _savedParty.Value = string.Join(";", parts);
            }
            catch { }
        }
        /// <summary>
        /// Returns the existing member or creates one and appends it to _order. An existing name is
        /// only overwritten by a non-empty one, and a null name becomes "".
        /// </summary>
        private Member EnsureMember(long playerId, string name)
        {

            Member m;
            if (!_members.TryGetValue(playerId, out m))
            {
                m = new Member { PlayerId = playerId, Name = name ?? "" };
                _members[playerId] = m;
                _order.Add(playerId);
            }
            else if (!string.IsNullOrEmpty(name)) m.Name = name;
            return m;
        }
        private void RemoveMember(long playerId)
        {

            // Removes from both collections together so _order never refers to a missing key;
            // SaveParty still runs when the id was not present.
            if (_members.Remove(playerId)) _order.Remove(playerId);
            SaveParty();
        }

        // ---------------------------------------------------------------------
        // Party sync
        // ---------------------------------------------------------------------
        private void EnsureRpc()
        {

            // Compared by reference, so registration happens once per instance. If Register
            // throws, _registeredRpc stays unchanged and registration is retried on the next
            // frame.
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null || ReferenceEquals(r, _registeredRpc)) return;
            try
            {
                r.Register<string>(RpcSync, OnSync);
                r.Register<string>(RpcAdd, OnAdd);
                r.Register<long>(RpcRemove, OnRemove);
                _registeredRpc = r;
            }
            catch (Exception e) { Log.LogWarning("Party RPC register failed: " + e.Message); }
        }

        /// <summary>
        /// Needs Player.m_localPlayer to be non-null, which both callers ensure before calling.
        /// </summary>
        private string PackSelf()
        {

            Player p = Player.m_localPlayer;
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Base64 keeps a '|' in a player name from shifting the fields when Unpack splits on
            // '|'.
            string nameB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(p.GetPlayerName() ?? ""));
            // playerId | nameBase64 | hp | maxHp | stamina | maxStamina | power | dead | x | y | z
            string[] fields = new string[11];
            fields[0] = p.GetPlayerID().ToString(ci);
            fields[1] = nameB64;
            // The "R" round-trip format with invariant culture lets float.Parse in Unpack recover
            // the exact value on any locale.
            fields[2] = p.GetHealth().ToString("R", ci);
            fields[3] = p.GetMaxHealth().ToString("R", ci);
            fields[4] = p.GetStamina().ToString("R", ci);
            fields[5] = p.GetMaxStamina().ToString("R", ci);
            fields[6] = p.GetGuardianPowerName() ?? "";
            fields[7] = p.IsDead() ? "1" : "0";
            fields[8] = p.transform.position.x.ToString("R", ci);
            fields[9] = p.transform.position.y.ToString("R", ci);
            fields[10] = p.transform.position.z.ToString("R", ci);
            return string.Join("|", fields);
        }

        private void Broadcast()
        {

            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            // Addressed to peer 0, the routed-RPC broadcast target, so every peer receives it and
            // OnSync on each side filters by party membership.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSync, PackSelf()); }
            catch { }
        }

        /// <summary>
        /// Expects the 11 fields written by PackSelf and throws on short or malformed input; both
        /// callers catch. It updates an existing member in place, or returns a new Member that it
        /// does not add to _members.
        /// </summary>
        private Member Unpack(long senderPeer, string data)
        {

            string[] f = data.Split('|');
            CultureInfo ci = CultureInfo.InvariantCulture;
            long id = long.Parse(f[0], ci);
            string name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(f[1]));
            Member m = _members.TryGetValue(id, out Member existing) ? existing : new Member { PlayerId = id };
            m.PeerId = senderPeer;
            m.Name = name;
            m.Health = float.Parse(f[2], ci);
            m.MaxHealth = float.Parse(f[3], ci);
            m.Stamina = float.Parse(f[4], ci);
            m.MaxStamina = float.Parse(f[5], ci);
            m.Power = f[6];
            m.Dead = f[7] == "1";
            m.Pos = new Vector3(float.Parse(f[8], ci), float.Parse(f[9], ci), float.Parse(f[10], ci));
            // Stamps the receive time, which DrawRow (3 s) and OnGUI (30 s) compare against to
            // decide staleness.
            m.LastSync = Time.realtimeSinceStartup;
            m.HasSync = true;
            return m;
        }

        private void OnSync(long sender, string data)
        {

            try
            {
                // Only the id is parsed first, so snapshots from players outside the party are
                // dropped without decoding the rest.
                long id = long.Parse(data.Split('|')[0], CultureInfo.InvariantCulture);
                if (!_members.ContainsKey(id)) return; // only members of MY party sync to me
                Unpack(sender, data);
            }
            catch { }
        }

        private void OnAdd(long sender, string pkg)
        {

            try
            {
                // The sender's snapshot arrives with the add, so the adder joins this side's party
                // straight away: adding is mutual with no accept step.
                Member m = Unpack(sender, pkg);
                // Ignores an add that carries this player's own id.
                if (Player.m_localPlayer != null && m.PlayerId == Player.m_localPlayer.GetPlayerID()) return;
                bool isNew = !_members.ContainsKey(m.PlayerId);
                _members[m.PlayerId] = m;
                if (!_order.Contains(m.PlayerId)) _order.Add(m.PlayerId);
                SaveParty();
                if (isNew) Message(m.Name + " joined your party");
                // Replies at once so the adder gets this player's stats without waiting for the
                // next timed broadcast.
                Broadcast();
            }
            catch { }
        }

        /// <summary>
        /// playerId is the id of the player who removed us, as sent by ToggleLookedAt, so the
        /// remover is dropped from this side's party; unknown ids are ignored.
        /// </summary>
        private void OnRemove(long sender, long playerId)
        {

            if (_members.ContainsKey(playerId))
            {
                string n = _members[playerId].Name;
                RemoveMember(playerId);
                Message(n + " left your party");
            }
        }

        private static void Message(string text)
        {

            // Does nothing when the HUD is not available.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }

        private Player LookedAtPlayer()
        {

            Player local = Player.m_localPlayer;
            if (local == null) return null;

            // Hover check first.
            Player hover = local.GetHoverCreature() as Player;
            // A player under the game's hover check wins outright, before any cone search.
            if (hover != null && hover != local) return hover;

            Camera cam = Camera.main;
            if (cam == null) return null;
            Vector3 origin = cam.transform.position;
            Vector3 look = cam.transform.forward;

            // Picks the candidate with the lowest score. A player 5° off-centre at 20 m scores
            // 5*10+20 = 70, and one 2° off-centre at 40 m scores 60, so the second one wins.
            Player best = null;
            float bestScore = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == local) continue;
                // Aims one unit above the player's position instead of at their feet.
                Vector3 d = p.transform.position + Vector3.up - origin;
                float dist = d.magnitude;
                // Skips players beyond LookRange, and anything closer than 0.5 m.
                if (dist > _lookRange.Value || dist < 0.5f) continue;
                float angle = Vector3.Angle(look, d);
                if (angle > 12f) continue;
                RaycastHit hit;
                // The ray stops 0.6 short of the target point, and across all layers ignoring
                // triggers, any hit collider that is not part of p disqualifies them.
                if (Physics.Raycast(origin, d.normalized, out hit, dist - 0.6f, ~0, QueryTriggerInteraction.Ignore)
                    && hit.collider.GetComponentInParent<Player>() != p) continue; // wall between us
                float score = angle * 10f + dist;
                if (score < bestScore) { bestScore = score; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Toggles the player in view: removes them if already in the party, otherwise adds them
        /// and notifies their peer.
        /// </summary>
        private void ToggleLookedAt()
        {

            Player local = Player.m_localPlayer;
            Player target = LookedAtPlayer();
            if (target == null) { Message("Look at a teammate and press " + _addKey.Value.MainKey + " to add them"); return; }

            long id = target.GetPlayerID();
            // Toggle: pressing at someone already in the party removes them.
            if (_members.ContainsKey(id))
            {
                // Read before RemoveMember discards the entry. A member restored from the save who
                // never synced has PeerId 0, so the other side is not told.
                long removePeer = _members[id].PeerId;
                string removeName = target.GetPlayerName();
                RemoveMember(id);
                Message(removeName + " removed from your party");
                if (removePeer != 0 && ZRoutedRpc.instance != null)
                {
                    try { ZRoutedRpc.instance.InvokeRoutedRPC(removePeer, RpcRemove, local.GetPlayerID()); } catch { }
                }
                return;
            }

            // Seeds the row from the live player so it shows correct values before their first
            // sync; stamina stays 0 until then.
            Member m = EnsureMember(id, target.GetPlayerName());
            m.Health = target.GetHealth(); m.MaxHealth = target.GetMaxHealth();
            m.Pos = target.transform.position; m.Dead = target.IsDead();
            SaveParty();
            Message(target.GetPlayerName() + " added to your party");

            ZNetView znv = target.GetComponent<ZNetView>();
            // Uses the owner of the target's ZDO as their peer, or 0 when there is no network
            // view.
            long peer = znv != null && znv.GetZDO() != null ? znv.GetZDO().GetOwner() : 0L;
            m.PeerId = peer;
            if (peer != 0 && ZRoutedRpc.instance != null)
            {
                // Sends our own packed state; the receiver's OnAdd adds us to their party.
                try { ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcAdd, PackSelf()); }
                catch { }
            }
            Broadcast();
        }

        private void LateUpdate()
        {

            Features.LateUpdate();
        }

        // ---------------------------------------------------------------------
        // Update
        // ---------------------------------------------------------------------
        private void Update()
        {
            // Runs before the local-player check, so the handlers are in place before the player
            // spawns.
            EnsureRpc();
            if (Player.m_localPlayer == null) return;

            // HUD visibility toggle — only when something is actually bound (default: none).
            if (_togglePanelKey.Value.MainKey != KeyCode.None && _togglePanelKey.Value.IsDown())
                _panelHidden = !_panelHidden;

            // Leaving edit mode saves the config, which persists any panel moves and resizes made
            // during the session.
            if (_editKey.Value.IsDown())
            {
                _editMode = !_editMode;
                Features.SetEditMode(_editMode);
                if (!_editMode) Config.Save();
                if (_editMode) Features.DumpHierarchy();
                Message(_editMode ? $"HUD edit: drag a highlighted bar or the party panel to move it, scroll to resize, {_editKey.Value.MainKey} to finish" : "HUD locked");
            }

            // The add key is ignored while chat, the console or the inventory is open, or while an
            // IMGUI control holds keyboard focus.
            bool typing = (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || InventoryGui.IsVisible();
            if (_partyEnabled.Value && !_editMode && !typing)
            {
                if (_addKey.Value.IsDown() && GUIUtility.keyboardControl == 0) ToggleLookedAt();
            }

            // Realtime, so the 0.25 s cadence ignores the game's time scale. It runs even when the
            // party feature is off or edit mode is on.
            if (Time.realtimeSinceStartup >= _nextBroadcast)
            {
                _nextBroadcast = Time.realtimeSinceStartup + 0.25f;
                Broadcast();
            }
        }

        /// <summary>Keep a member's values fresh: if they're loaded in our world read live values, else keep the last synced ones.</summary>
        private void RefreshFromWorld(Member m, Player local)
        {

            // Only players in _playerLookup are read live. A member who is not loaded keeps the
            // last synced values and LastSync, so they can go stale.
            if (_playerLookup.TryGetValue(m.PlayerId, out Player p) && p != null)
            {
                m.Name = p.GetPlayerName();
                m.Health = p.GetHealth();
                m.MaxHealth = p.GetMaxHealth();
                m.Dead = p.IsDead() || m.Health <= 0f;
                m.Pos = p.transform.position;
                ZNetView znv = p.GetComponent<ZNetView>();
                if (znv != null && znv.GetZDO() != null)
                    m.Stamina = znv.GetZDO().GetFloat(ZDOVars.s_stamina, m.Stamina);
                // Max stamina and power are read live only for the local player; for others they
                // come from sync.
                if (p == local)
                {
                    m.Stamina = local.GetStamina();
                    m.MaxStamina = local.GetMaxStamina();
                    m.Power = local.GetGuardianPowerName() ?? "";
                }
                // Refreshing the stamp keeps loaded players from ever being treated as stale.
                m.LastSync = Time.realtimeSinceStartup;
            }
        }

        /// <summary>Stable string hash used to key the ObjectDB status effect lookup.</summary>
        private static int StableHash(string str)
        {

            // Runs two shift-add-xor hashes, one over even-indexed and one over odd-indexed
            // characters, then combines them. int overflow wraps. The result is used as the key
            // for ObjectDB.GetStatusEffect, so it has to match the value the game uses for that
            // name.
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                // For odd-length strings, stops after the last character so str[i + 1] is never
                // read; "ab" feeds 'a' into hash1 and 'b' into hash2.
                if (i == str.Length - 1) break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + (hash2 * 1566083941);
        }

        private Sprite PowerIcon(string powerName)
        {

            // Returns null without caching when ObjectDB is not ready yet, so the lookup is
            // retried on a later repaint.
            if (string.IsNullOrEmpty(powerName) || ObjectDB.instance == null) return null;
            if (_powerIcons.TryGetValue(powerName, out Sprite cached)) return cached;
            StatusEffect se = ObjectDB.instance.GetStatusEffect(StableHash(powerName));
            Sprite icon = se != null ? se.m_icon : null;
            _powerIcons[powerName] = icon;
            return icon;
        }

        // ---------------------------------------------------------------------
        // Drawing
        // ---------------------------------------------------------------------
        private void OnGUI()
        {

            // Feature drawing runs for every GUI event, before any of the party checks.
            Features.Draw(_editMode);

            Player local = Player.m_localPlayer;
            if (local == null || !_partyEnabled.Value || _panelHidden) return;

            bool hasParty = _order.Count > 0;
            if (!hasParty && !_editMode) return;

            Event e = Event.current;
            // The panel rect is only computed on repaint, so mouse and scroll events use the rect
            // saved in Features.PartyEditRect on the previous repaint.
            if (e.type != EventType.Repaint)
            {
                if (_editMode && Features.PartyEditRect.width > 0f) HandleEdit(Features.PartyEditRect);
                return;
            }

            // Textures and styles are created lazily here because GUI.skin can only be read inside
            // OnGUI.
            if (_white == null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); }
            if (_nameStyle == null)
            {
                _nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow, normal = { textColor = Color.white } };
                _barStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
                _hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow, normal = { textColor = new Color(1f, 0.85f, 0.3f) } };
                // HP reads right-aligned; with Overflow clipping a long string can never push it across the name.
                _hpStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleRight, wordWrap = false, clipping = TextClipping.Overflow, normal = { textColor = Color.white } };
                // Prefer the game's own Norse-looking font when one is loaded.
                Font norseFont = VanillaFont();
                // Without a matching font, the styles keep the default skin font.
                if (norseFont != null)
                {
                    _nameStyle.font = norseFont;
                    _barStyle.font = norseFont;
                    _hintStyle.font = norseFont;
                    _hpStyle.font = norseFont;
                }
            }

            float s = _panelScale.Value;
            float width = 182f * s;
            // With both bars on at scale 1, a row is 22+16+8+6 = 52 px; with HP only it is 44 px.
            float rowH = (22f + (_showHp.Value ? 16f : 0f) + (_showStamina.Value ? 8f : 0f) + 6f) * s;

            _playerLookup.Clear();
            foreach (Player p in Player.GetAllPlayers())
                if (p != null) _playerLookup[p.GetPlayerID()] = p;

            // Build render list: self (optional) then members who are online or not stale.
            _rows.Clear();
            if (_showSelf.Value)
            {
                // A fresh Member each repaint, filled live by RefreshFromWorld, so self never
                // enters _members or the saved party.
                Member self = new Member { PlayerId = local.GetPlayerID(), Name = local.GetPlayerName() };
                RefreshFromWorld(self, local);
                _rows.Add(self);
            }
            foreach (long id in _order)
            {
                // Skips the local id if it is in _order, since self is handled by ShowSelf.
                if (id == local.GetPlayerID()) continue;
                Member m = _members[id];
                RefreshFromWorld(m, local);
                // Hidden only after 30 s without sync or a live read, and only for members who
                // have synced before.
                bool stale = m.HasSync && Time.realtimeSinceStartup - m.LastSync > 30f;
                if (!_showOffline.Value && stale) continue;
                _rows.Add(m);
            }

            if (_rows.Count == 0 && !_editMode) return;

            // At scale 1, three full rows give 3*52+8 = 164 px. With no rows in edit mode, one
            // row's height is kept so the panel can still be grabbed.
            float height = Mathf.Max(_rows.Count, 1) * rowH + (8f * s);
            Rect panel = new Rect(_panelX.Value, -_panelY.Value, width, height);
            // Cleared outside edit mode, so the width check before HandleEdit fails and no drag
            // handling runs.
            Features.PartyEditRect = _editMode ? panel : default(Rect);

            if (_editMode) HandleEdit(panel);

            // tag outline while dragging it
            if (_editMode)
            {
                bool hover = _dragging || panel.Contains(Event.current.mousePosition);
                if (hover) DrawOutline(panel, new Color(1f, 0.85f, 0.3f, 0.95f), 2f);
                Features.DrawLabelTag(panel, "Party", hover);
            }

            float y = panel.y + (4f * s);
            foreach (Member m in _rows)
            {
                DrawRow(m, local, panel.x, y, width, s);
                y += rowH;
            }
        }

        /// <summary>Drag/scale handling for the party panel in edit mode.</summary>
        private void HandleEdit(Rect panel)
        {
            Event e = Event.current;
            // A left press inside the panel starts a drag and consumes the event.
            if (e.type == EventType.MouseDown && e.button == 0 && panel.Contains(e.mousePosition))
            {
                _dragging = true;
                _dragOffset = e.mousePosition - new Vector2(panel.x, panel.y);
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _dragging)
            {
                // Keeps at least 80 px horizontally and 40 px vertically on screen. With the mouse
                // at (300,150) and an offset of (20,10), X becomes 280 and Y becomes -140.
                _panelX.Value = Mathf.Clamp(e.mousePosition.x - _dragOffset.x, 0f, Screen.width - 80f);
                _panelY.Value = -Mathf.Clamp(e.mousePosition.y - _dragOffset.y, 0f, Screen.height - 40f);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _dragging)
            {
                _dragging = false;
                // Saves once when the drag ends, not on every drag step.
                Config.Save();
            }
            else if (e.type == EventType.ScrollWheel && panel.Contains(e.mousePosition))
            {
                // Each unit of scroll changes scale by 0.05, and scrolling up (negative delta)
                // enlarges. The result is clamped to the config's 0.6 to 2 range.
                _panelScale.Value = Mathf.Clamp(_panelScale.Value - (e.delta.y * 0.05f), 0.6f, 2f);
                Config.Save();
                e.Use();
            }
        }

        private void DrawRow(Member m, Player local, float x, float y, float w, float s)
        {
            // A member is stale after 3 s without a sync or live read. Other players who are stale
            // or more than 80 m away are greyed out and tagged with an arrow.
            bool stale = Time.realtimeSinceStartup - m.LastSync > 3f;
            float dist = Vector3.Distance(local.transform.position, m.Pos);
            bool extrapolate = m.PlayerId != local.GetPlayerID() && (stale || dist > 80f);
            Color tint = (extrapolate || m.Dead) ? new Color(0.65f, 0.65f, 0.65f) : Color.white;

            float iconSz = 16f * s;
            float textX = x;
            // Font sizes are reset for every row because the fitting loop below shrinks
            // _nameStyle.
            _nameStyle.fontSize = Mathf.RoundToInt(18f * s);
            _hpStyle.fontSize = Mathf.RoundToInt(12f * s);

            if (_showPower.Value)
            {
                Sprite icon = PowerIcon(m.Power);
                if (icon != null && icon.texture != null)
                {
                    // Atlas sprites must be drawn with their sub-rect texcoords; the whole atlas otherwise.
                    Rect tc = icon.textureRect;
                    // Converts the sprite's pixel rect into 0..1 texture coordinates for
                    // DrawTextureWithTexCoords.
                    tc.x /= icon.texture.width; tc.width /= icon.texture.width;
                    tc.y /= icon.texture.height; tc.height /= icon.texture.height;
                    GUI.color = tint;
                    GUI.DrawTextureWithTexCoords(new Rect(x, y + (2f * s), iconSz, iconSz), icon.texture, tc);
                    GUI.color = Color.white;
                }
                // Text is shifted right by the icon slot even when no icon is found, so names stay
                // aligned.
                textX += iconSz + 6f * s;
            }

            string tag = m.Dead ? "  ☠" : (extrapolate ? "  →" : "");
            // Max is at least 1 to avoid division by zero. Health 45 of 120 gives frac 0.375, pct
            // 38, text "45 / 120  38%" and an orange bar.
            float max = Mathf.Max(m.MaxHealth, 1f);
            float frac = Mathf.Clamp01(m.Health / max);
            int pct = Mathf.RoundToInt(frac * 100f);
            string hpText = Mathf.CeilToInt(Mathf.Max(m.Health, 0f)) + " / " + Mathf.RoundToInt(max) + "  " + pct + "%";

            // Shrink the name, if it's long, so it can't run over the HP number.
            _measure.text = hpText;
            float hpWidth = _hpStyle.CalcSize(_measure).x;
            // Space left for the name after the icon, the right-aligned HP text and an 8*s gap.
            float nameMax = w - (textX - x) - hpWidth - 8f * s;
            string nameText = m.Name + tag;
            _measure.text = nameText;
            // Shrinks one point at a time until the name fits, or until the size reaches 12*s.
            while (_nameStyle.fontSize > Mathf.RoundToInt(12f * s) && _nameStyle.CalcSize(_measure).x > nameMax)
                _nameStyle.fontSize--;
            // The label width is at least nameMax; Overflow clipping still lets longer text draw
            // past it.
            float nameWidth = Mathf.Max(_nameStyle.CalcSize(_measure).x, nameMax);

            // black drop shadow, then the label — so the members NAME stays readable on any
            // terrain (was white-on-white and invisible over bright ground)
            _nameStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // The shadow is the same label offset by one pixel, drawn before the tinted text.
            GUI.Label(new Rect(textX + 1f, y - (2f * s) + 1f, nameWidth, 24f * s), nameText, _nameStyle);
            _nameStyle.normal.textColor = tint;
            GUI.Label(new Rect(textX, y - (2f * s), nameWidth, 24f * s), nameText, _nameStyle);

            _hpStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // HP text spans the full row width and is right-aligned, so it sits at the row's right
            // edge.
            GUI.Label(new Rect(x + 1f, y + 1f, w, 20f * s), hpText, _hpStyle);
            _hpStyle.normal.textColor = tint;
            GUI.Label(new Rect(x, y, w, 20f * s), hpText, _hpStyle);

            float barY = y + (22f * s);
            // When both bars are disabled, the row is only the text line.
            if (!_showHp.Value && !_showStamina.Value) return;

            // Health: vanilla green (healthy) -> orange (~half) -> dark red (low).
            Color hpFill = frac > 0.5f
                ? new Color(0.11f, 0.73f, 0.05f)              // healthy - vanilla green
                : (frac > 0.25f ? new Color(0.73f, 0.35f, 0.05f)   // ~half - orange
                                : new Color(0.73f, 0.11f, 0.05f)); // low - vanilla dark red
            if (_showHp.Value)
                DrawBar(new Rect(x, barY, w, 14f * s), frac, hpFill, tint);

            if (_showStamina.Value)
            {
                float sMax = Mathf.Max(m.MaxStamina, 1f);
                // When max stamina is unknown (0), the bar shows empty instead of full.
                float sFrac = m.MaxStamina > 0f ? Mathf.Clamp01(m.Stamina / sMax) : 0f;
                // The stamina bar sits 16*s below the HP bar when HP is shown, otherwise in its
                // place.
                DrawBar(new Rect(x, barY + ((_showHp.Value ? 16f : 0f) * s), w, 6f * s), sFrac, new Color(0.85f, 0.73f, 0.11f), tint);
            }
        }

        /// <summary>First Norse-looking font available in the game.</summary>

        internal static Font VanillaFont()
        {

            // Searched once per process; a null result is cached too, so the search is not
            // repeated.
            if (_fontSearched) return _vanillaFont;
            _fontSearched = true;
            try
            {
                Font pick = null;
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null) continue;
                    string n = f.name.ToLowerInvariant();
                    // A font with "norse" in its name wins immediately; otherwise the first font
                    // matching one of the other two name fragments is kept.
                    if (n.Contains("norse")) { pick = f; break; }
                    if (pick == null && (n.Contains("averia") || n.Contains("valheim"))) pick = f;
                }
                _vanillaFont = pick;
            }
            catch { }
            return _vanillaFont;
        }

        private static Font _vanillaFont;
        private static bool _fontSearched;
        /// <summary>
        /// Draws four strips of thickness t inside the rect's edges. It relies on _white, which is
        /// created in OnGUI before any drawing.
        /// </summary>
        private void DrawOutline(Rect r, Color color, float t)
        {

            GUI.color = color;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), _white);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), _white);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), _white);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), _white);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a 65% black background, then a fill frac of the width. The fill is multiplied by
        /// tint so greyed rows get darker bars.
        /// </summary>
        private void DrawBar(Rect r, float frac, Color fill, Color tint)
        {

            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(r, _white);
            GUI.color = fill * tint;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * frac, r.height), _white);
            GUI.color = Color.white;
        }
    }
}
