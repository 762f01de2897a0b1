/*
 * Adds several independent interface changes to the game through Harmony patches and per-frame
 * calls, all driven by settings bound in Init. Init binds every config entry, registers one BarDef
 * per movable HUD element, and patches inventory grids, the enemy HUD, mouse capture, player input
 * and four hover-text methods; it skips any patch whose target is absent or refused. LateUpdate
 * then reapplies each element's saved offset and scale every frame. Draw runs inside IMGUI event
 * processing and paints the character-select stats, the armor tooltip addition and the XP bar; in
 * edit mode it also draws outlines and handles the drag and scroll input that writes back into the
 * same config entries. Game internals are read through cached reflection helpers. Most features
 * keep per-object state in dictionaries keyed by Unity instance IDs, so UI is only rewritten when
 * a value changes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

// Better Better UI: multiple independent quality of life features, each toggled and
// configured in the BepInEx config:
//  - HUD editor: F7 edit mode (drag or scroll to move/resize health, stamina,
//    food, eitr, adrenaline, guardian power, status effects, hotbar, minimap, etc.).
//  - ItemLevelStars: item quality as gold stars on the inventory icon.
//  - DurabilityColor: durability bars colored by remaining percentage, hidden at 100%.
//  - EnemyLevelDisplay: enemy level as a text star prefix, HP numbers, name color, tame percentage.
//  - HoverText: container fullness, fermenter/cooking times, and plant grow time lines.
//  - CharacterSelectStats: kills/deaths/crafts/builds under the character name.
//  - CombinedStatsTooltip: combined equipment summary on the armor tooltip.
//  - CharacterLevel: combined level (sum of all skills) as a XP bar at the bottom of
//    the HUD, with a level-up message when it increases.
namespace BetterBetterUI
{
    /// <summary>
    /// All members are static, so state lasts for the life of the process. The config fields stay
    /// null until Init runs, and LateUpdate and Draw dereference them, so Init has to come first.
    /// </summary>
    internal static class Features
    {
        // --- Toggles / settings (BepInEx config) ---
        private static ConfigEntry<bool> _hudEditor;
        private static ConfigEntry<bool> _qualityStars;
        private static ConfigEntry<bool> _hotbarStars;
        private static ConfigEntry<bool> _coloredDurability;
        private static ConfigEntry<bool> _extraHover;
        private static ConfigEntry<bool> _skillXpBar;
        private static ConfigEntry<bool> _charSelectStats;
        private static ConfigEntry<bool> _combinedTooltip;
        private static ConfigEntry<bool> _plantGrow;
        private static ConfigEntry<bool> _enemyShowHp;
        private static ConfigEntry<bool> _enemyColorAlert;
        private static ConfigEntry<bool> _enemyHideBg;
        private static ConfigEntry<bool> _enemyShowTame;
        private static ConfigEntry<bool> _autoDetect;
        private static ConfigEntry<bool> _dumpHierarchy;
        private static ConfigEntry<float> _xpX;
        private static ConfigEntry<float> _xpBottom;
        private static ConfigEntry<float> _xpScale;
        private static ConfigEntry<int> _starsFont;
        private static ConfigEntry<int> _hotbarStarsFont;
        private static ConfigEntry<int> _csFont;
        private static ConfigEntry<int> _hoverContainer;
        private static ConfigEntry<int> _hoverFermenter;
        private static ConfigEntry<int> _hoverCooking;
        private static ConfigEntry<int> _enemyStyle;
        private static ConfigEntry<int> _enemyHpFont;
        private static ConfigEntry<int> _enemyBossHpFont;
        private static ConfigEntry<float> _csYOffset;
        private static ConfigEntry<float> _enemyDistMult;
        private static ConfigEntry<float> _enemyBarScale;
        private static ConfigEntry<float> _enemyBarHeightScale;
        private static ConfigEntry<float> _enemyNameY;
        private static ConfigEntry<float> _enemyHpGap;
        private static ConfigEntry<float> _enemyAlwaysShow;
        /// <summary>
        /// Split on commas and trimmed once in Init, so newly added custom names only become bars
        /// after Init runs again. _excludedNames, by contrast, is re-read on each FindHud call.
        /// </summary>
        private static ConfigEntry<string> _customTargets;
        private static ConfigEntry<string> _excludedNames;

        // ===================== HUD editor =====================
        private class BarDef
        {
            /// <summary>
            /// Name is the config key prefix, such as "HealthBar" or "Custom:crosshair". Label is
            /// the display text from FriendlyLabel, shown in the edit overlay.
            /// </summary>
            public string Name, Label;
            /// <summary>
            /// Resolver that looks the element up on the live Hud. It may return null while the HUD
            /// is still being built, and LateUpdate retries it.
            /// </summary>
            public Func<Hud, RectTransform> Get;
            /// <summary>
            /// Offsets are in canvas units relative to the vanilla anchoredPosition. Scale
            /// multiplies the element's captured default localScale and is bound with a 0.5 to 2.5
            /// range.
            /// </summary>
            public ConfigEntry<float> OX, OY, Scale;
            public ConfigEntry<bool> Enabled;
            /// <summary>
            /// Offset currently added to Rt.anchoredPosition. Subtracting it recovers the
            /// unmodified position, so each frame replaces the offset instead of adding to it
            /// again.
            /// </summary>
            public Vector2 LastApplied = Vector2.zero;
            /// <summary>Scale last applied; while it isn't 1 the default scale still has to be put back.</summary>
            public float LastScale = 1f;
            /// <summary>
            /// HasDefault and DefaultScale hold the localScale captured when the element is
            /// resolved. The configured scale multiplies this captured value, not the current one,
            /// so it doesn't compound from frame to frame.
            /// </summary>
            public bool HasDefault;
            public Vector3 DefaultScale = Vector3.one;
            /// <summary>
            /// Cached element. A destroyed Unity object compares equal to null, which sends
            /// LateUpdate back to resolving it.
            /// </summary>
            public RectTransform Rt;
            /// <summary>
            /// realtimeSinceStartup value before which a missing element is not looked up again.
            /// </summary>
            public float NextResolve;
            /// <summary>
            /// Parallel lists filled by CacheGraphics: GraphicRts[i] is the RectTransform of
            /// Graphics[i], and RefreshVisible indexes both with the same i.
            /// </summary>
            public readonly List<Component> Graphics = new List<Component>();
            public readonly List<RectTransform> GraphicRts = new List<RectTransform>();
            /// <summary>
            /// Scale factor of the enclosing Canvas, used to turn mouse pixels into
            /// anchoredPosition units while dragging.
            /// </summary>
            public float CanvasScale = 1f;
            /// <summary>
            /// Union of the visible graphics in GUI coordinates (origin top-left, y down),
            /// meaningful only while HasRect is true. Visible additionally gates picking and
            /// drawing.
            /// </summary>
            public Rect ScreenRect;
            public bool HasRect, Visible;
            /// <summary>
            /// Throttle deadline for RefreshVisible while edit mode is on.
            /// </summary>
            public float NextVisibleCheck;
        }

        /// <summary>
        /// Kept in registration order from Init. PickBar keeps the earlier bar when areas tie,
        /// because only a strictly smaller area replaces the current best.
        /// </summary>
        private static readonly List<BarDef> Bars = new List<BarDef>();
        /// <summary>
        /// Bar held between MouseDown and MouseUp, or null. While set, it keeps its outline and
        /// gets a visibility refresh every frame.
        /// </summary>
        private static BarDef _dragBar;
        /// <summary>
        /// True while the XP bar is being dragged. It excludes _dragBar, because MouseDown sets it
        /// only when no bar was hit.
        /// </summary>
        private static bool _dragXp;
        /// <summary>
        /// Mouse position at the previous drag event, so each MouseDrag applies only the movement
        /// since then.
        /// </summary>
        private static Vector2 _lastMouse;
        private static bool _editActive;          // F7 edit mode on (drawn, overlays, GUI gets input and mouse)
        /// <summary>
        /// Kept so edits can be written to disk after each drag end or scroll step.
        /// </summary>
        private static ConfigFile _config;
        // Rect of the party box in the edit menu this frame, so its drag wins over any bar under it
        internal static Rect PartyEditRect;

        // Turns the F7 edit mode on or off
        internal static void SetEditMode(bool on)
        {
            // Drag state is cleared on every toggle, so a drag cut short by leaving edit mode does
            // not resume when edit mode reopens.
            _editActive = on;
            _dragBar = null;
            _dragXp = false;
            // A zero-width rect makes HandleEdit's overParty test false until the rect is set
            // again.
            if (!on)
                PartyEditRect = new Rect(0, 0, 0, 0);
        }

        /// <summary>
        /// Binds the settings, registers the movable elements, then applies the patches. Each call
        /// appends a fresh set of entries to Bars.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            _config = config;
            _skillXpBar = config.Bind("CharacterLevel", "Enabled", true, "Combined character level (sum of all skills) as a yellow XP bar at the bottom of the HUD, with a level-up message.");
            _charSelectStats = config.Bind("CharacterSelectStats", "Enabled", true, "Show kills/deaths/crafts/builds under the character name on the character select screen.");
            _csFont = config.Bind("CharacterSelectStats", "FontSize", 22, "Font size of the character-select stats line.");
            _csYOffset = config.Bind("CharacterSelectStats", "YOffset", 22f, "Moves the character name (and stats line under it) up by this many UI pixels.");
            _combinedTooltip = config.Bind("CombinedStatsTooltip", "Enabled", true, "Hovering the armor value shows a combined weapon damage/block/armor/movement summary.");
            _coloredDurability = config.Bind("DurabilityColor", "Enabled", true, "Durability bars colored green/yellow/orange/red by remaining percentage, hidden entirely at 100%.");
            // The code below treats 1 as hiding the vanilla level icons, and any value of 1 or
            // more as adding the text star prefix. 0 leaves the name and icons as vanilla set
            // them.
            _enemyStyle = config.Bind("EnemyLevelDisplay", "Style", 1, "How enemy level is shown. 0 = vanilla star icons only, 1 = text star prefix instead of vanilla icons, 2 = both.");
            _enemyShowHp = config.Bind("EnemyLevelDisplay", "ShowHpText", true, "Show a current/max HP number on enemy health bars, under the nameplate.");
            _enemyHpFont = config.Bind("EnemyLevelDisplay", "HpTextFontSize", 11, "Font size of the HP number on regular enemy health bars.");
            _enemyBossHpFont = config.Bind("EnemyLevelDisplay", "BossHpTextFontSize", 18, "Font size of the HP number on the boss health bar.");
            // This and AlwaysShowDistance are read by EnemyHudPrefix before every enemy HUD
            // update, so changes take effect without a restart.
            _enemyDistMult = config.Bind("EnemyLevelDisplay", "DistanceMultiplier", 1.0f, "Multiplies how far away enemy HUDs become visible. 1 = vanilla default.");
            _enemyColorAlert = config.Bind("EnemyLevelDisplay", "ColorNameByAlertState", true, "Tint the enemy name white/yellow/red by aware/alerted state.");
            // Width uses this multiplier. Height uses it times HealthBarHeightScale, so the
            // defaults 1.1 and 1.5 give a bar 1.1 times as wide and 1.65 times as tall.
            _enemyBarScale = config.Bind("EnemyLevelDisplay", "HealthBarScale", 1.1f, "Scale multiplier for the enemy health bar (width and height).");
            _enemyBarHeightScale = config.Bind("EnemyLevelDisplay", "HealthBarHeightScale", 1.5f, "Extra height-only scale for the enemy health bar, on top of HealthBarScale.");
            _enemyNameY = config.Bind("EnemyLevelDisplay", "NameYOffset", 2f, "Moves the enemy name up by this many UI pixels.");
            // The HP text is placed at y = -(gap - 11). The default 11 leaves it at the centre of
            // its parent, and 15 moves it 4 units down.
            _enemyHpGap = config.Bind("EnemyLevelDisplay", "HpTextGap", 11f, "Vertical gap between the enemy name and the HP text below it.");
            _enemyHideBg = config.Bind("EnemyLevelDisplay", "HideBarBackground", true, "Hide the dark background panel behind the enemy health bar.");
            _enemyAlwaysShow = config.Bind("EnemyLevelDisplay", "AlwaysShowDistance", 30f, "Enemy HUD always shown within this distance instead of only while aimed at. 0 = vanilla hover-only.");
            _enemyShowTame = config.Bind("EnemyLevelDisplay", "ShowTamePercent", true, "While an animal is being tamed, show its tame percentage under its health bar.");
            _extraHover = config.Bind("HoverText", "Enabled", true, "Extra info lines for container/fermenter/cooking station/plant hover text.");
            // Any value above 0 other than 1 and 2 falls through to the free-slots text in
            // HoverExtraLine.
            _hoverContainer = config.Bind("HoverText", "ContainerStyle", 3, "Chest fullness: 0 = off, 1 = % used, 2 = items/max, 3 = free slots.");
            _hoverFermenter = config.Bind("HoverText", "FermenterStyle", 2, "Fermenter progress: 0 = off, 1 = % done, 2 = mm:ss remaining.");
            _plantGrow = config.Bind("HoverText", "PlantGrowTime", true, "Planted crops/saplings show time left until fully grown.");
            _hoverCooking = config.Bind("HoverText", "CookingStationStyle", 2, "Cooking progress per slot: 0 = off, 1 = % done, 2 = mm:ss remaining.");
            _qualityStars = config.Bind("ItemLevelStars", "Enabled", true, "Item quality as gold stars on the icon in the inventory grid.");
            _hotbarStars = config.Bind("ItemLevelStars", "HotbarEnabled", true, "Also show quality stars on the hotbar (slots 1-8).");
            _starsFont = config.Bind("ItemLevelStars", "InventoryFontSize", 11, "Font size of quality stars in the inventory grid.");
            _hotbarStarsFont = config.Bind("ItemLevelStars", "HotbarFontSize", 11, "Font size of quality stars on the hotbar.");
            // Reserved: kept so existing configs don't break, but intentionally not wired up.
            config.Bind("UpgradePreviewTooltip", "Enabled", true, "Reserved: upgrade old->new preview is not implemented yet in this mod.");
            _autoDetect = config.Bind("HudEditor", "AutoDetectHudElements", true, "F7 edit mode also moves/scales auto-detected HUD elements (guardian power, status effects, hotbar, minimap, crosshair, key hints, event bar, save icon, etc.).");
            _dumpHierarchy = config.Bind("HudEditor", "DumpHudHierarchyOnEdit", false, "Log HUD element names when entering F7 edit mode (for CustomTargetNames).");
            _customTargets = config.Bind("HudEditor", "CustomTargetNames", "", "Comma-separated extra HUD element names F7 edit mode can move/scale.");
            _excludedNames = config.Bind("HudEditor", "AutoDetectExcludedNames", "", "Comma-separated auto-detected element names to exclude from F7 edit mode.");
            _hudEditor = config.Bind("HudEditor", "Enabled", true, "F7 edit mode moves/scales HUD elements (drag to move, scroll to resize).");
            _xpX = config.Bind("HudEditor", "XPBar.OffsetX", 0f, "XP bar horizontal offset (bar spans full width).");
            _xpBottom = config.Bind("HudEditor", "XPBar.OffsetY", 0f, "XP bar distance from the bottom edge (0 = flush, BetterUI style).");
            // AcceptableValueRange makes BepInEx clamp stored values. The scroll handler in
            // HandleEdit uses the same 0.6 to 2 bounds.
            _xpScale = config.Bind("HudEditor", "XPBar.Scale", 1.0f, new ConfigDescription("XP bar height scale.", new AcceptableValueRange<float>(0.6f, 2f)));
            config.Bind("HudEditor", "XPBar.Enabled", true, "XP bar movable in F7 edit mode.");

            // Each AddBar binds four more entries named after the element. The resolver lambdas
            // run later from LateUpdate, not here, so the Hud does not need to exist yet.
            AddBar(config, "HealthBar", h => h.m_healthBarRoot);
            // These roots are read by field name through reflection, so a missing field yields
            // null and the bar simply stays unresolved.
            AddBar(config, "StaminaBar", h => GetField(h, "m_staminaBar2Root") as RectTransform);
            AddBar(config, "FoodBar", h => h.m_foodBarRoot);
            AddBar(config, "EitrBar", h => GetField(h, "m_eitrBarRoot") as RectTransform);
            AddBar(config, "AdrenalineBar", h => GetField(h, "m_adrenalineBarRoot") as RectTransform);
            AddBar(config, "GuardianPower", h => h.m_gpRoot);
            // Matched by name instead of a fixed field
            AddBar(config, "StatusEffects", h => FindHud(h, "StatusEffects", "status_effects", "StatusEffectList"));
            AddBar(config, "Hotbar", h => FindHud(h, "Hotbar", "hotbar", "HotBar"));
            AddBar(config, "Minimap", h => FindHud(h, "Minimap", "minimap", "Map"));
            // Default list of extra element names. Each gets a "Custom:" config prefix, which
            // FriendlyLabel strips again for display.
            foreach (string n in new[] { "Inventory tip", "crosshair", "KeyHints", "EventBar", "action_progress", "SaveIcon", "BadConnectionIcon", "CDEV_QuickSlots", "CDEV_QuickSlotKeyConflicts", "InventoryHelper_Label" })
            {
                // Copied per iteration, so each resolver searches its own name.
                string name = n;
                AddBar(config, "Custom:" + n, h => FindHud(h, name));
            }
            // Empty pieces, from an empty setting or doubled commas, are skipped. Whitespace
            // around each name is trimmed before it becomes a bar.
            foreach (string part in (_customTargets.Value ?? "").Split(','))
            {
                string n = part.Trim();
                if (n.Length == 0) continue;
                AddBar(config, "Custom:" + n, h => FindHud(h, n));
            }
            // One Harmony instance applies every patch. Handlers are private static methods of
            // this class named by string, so a handler renamed without updating its string makes
            // that patch fail with a logged warning.
            var harmony = new Harmony("renrinex.betterbetterui.features");
            Patch(harmony, typeof(InventoryGrid), "UpdateInventory", "InventoryGridPostfix");
            // Both patches target the same LateUpdate. The prefix adjusts the show distances
            // before vanilla decides which HUDs to display, and the postfix restyles the HUDs
            // vanilla has just updated.
            PatchPrefix(harmony, typeof(EnemyHud), "LateUpdate", "EnemyHudPrefix");
            Patch(harmony, typeof(EnemyHud), "LateUpdate", "EnemyHudPostfix");
            // GUI input: unlock + show the cursor (GameCamera.UpdateMouseCapture) and kill player movement
            // (Player.TakeInput -> false) while the HUD editor is open, so the mouse drags bars instead of aiming the camera.
            Patch(harmony, typeof(GameCamera), "UpdateMouseCapture", "MouseCapturePostfix");
            Patch(harmony, typeof(Player), "TakeInput", "TakeInputPostfix");
            // If another mod already patches these methods and Harmony refuses the combination,
            // the feature is skipped with a warning instead of taking the whole mod down.
            Patch(harmony, typeof(Container), "GetHoverText", "ContainerHoverPostfix");
            Patch(harmony, typeof(Fermenter), "GetHoverText", "FermenterHoverPostfix");
            Patch(harmony, typeof(CookingStation), "GetHoverText", "CookingHoverPostfix");
            Patch(harmony, typeof(Plant), "GetHoverText", "PlantHoverPostfix");
        }

        // Finds a HUD element whose name matches any of the candidates, searching the
        // Hud.m_rootObject children first and falling back to a whole-scene Find
        private static RectTransform FindHud(Hud hud, params string[] names)
        {
            // Returns null at once when auto-detection is off, so name-matched bars stay
            // unresolved and LateUpdate keeps retrying every 2s.
            if (!_autoDetect.Value || hud == null) return null;
            // Exclusions are parsed on each call. Checks against them are exact and
            // case-sensitive, while the name match below ignores case.
            HashSet<string> excluded = new HashSet<string>();
            foreach (string part in (_excludedNames.Value ?? "").Split(','))
                excluded.Add(part.Trim());
            GameObject root = hud.m_rootObject;
            if (root == null) return null;
            // Searches inactive children too, in hierarchy order, and returns the first transform
            // whose name equals any candidate. A plain Transform falls back to its RectTransform
            // component.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                foreach (string n in names)
                    if (string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase) && !excluded.Contains(t.name))
                        return t as RectTransform ?? t.GetComponent<RectTransform>();
            // Scene-wide fallback by exact name. GameObject.Find only returns active objects, so
            // an inactive element outside the HUD root is not found.
            foreach (string n in names)
            {
                GameObject go = GameObject.Find(n);
                if (go != null && !excluded.Contains(n)) return go.GetComponent<RectTransform>();
            }
            return null;
        }

        // Logs every Hud.m_rootObject child while entering F7 edit mode, so
        // custom HUD element names can be found
        internal static void DumpHierarchy()
        {
            // Does nothing unless DumpHudHierarchyOnEdit is on. Inactive children are included, so
            // hidden elements are listed too.
            if (!_dumpHierarchy.Value || Hud.instance == null || Hud.instance.m_rootObject == null) return;
            foreach (Transform t in Hud.instance.m_rootObject.GetComponentsInChildren<Transform>(true))
                Plugin.Log.LogInfo("HUD element: " + t.name);
        }

        private static string FriendlyLabel(string name)
        {
            // Strips the 7-character "Custom:" prefix before the lookup. Names without a case
            // below, including user-added ones, are shown as written.
            string n = name.StartsWith("Custom:") ? name.Substring(7) : name;
            switch (n)
            {
                case "HealthBar": return "Health Bar";
                case "StaminaBar": return "Stamina Bar";
                case "FoodBar": return "Food Bar";
                case "EitrBar": return "Eitr Bar";
                case "AdrenalineBar": return "Adrenaline Bar";
                case "GuardianPower": return "Boss Power";
                case "StatusEffects": return "Status Effects";
                case "crosshair": return "Crosshair";
                case "KeyHints": return "Key Hints";
                case "EventBar": return "Event Bar";
                case "action_progress": return "Action Progress";
                case "SaveIcon": return "Save Icon";
                case "BadConnectionIcon": return "Bad Connection Icon";
                case "CDEV_QuickSlots": return "Quick Slots";
                case "CDEV_QuickSlotKeyConflicts": return "Quick Slot Conflicts";
                case "InventoryHelper_Label": return "Inventory Helper";
                case "Inventory tip": return "Inventory Tip";
                default: return n;
            }
        }

        /// <summary>
        /// Binds Enabled, OffsetX, OffsetY and Scale under HudEditor, keyed by the element name.
        /// Offsets default to 0 and scale to 1, which LateUpdate treats as leaving the element
        /// untouched.
        /// </summary>
        private static void AddBar(ConfigFile config, string name, Func<Hud, RectTransform> get)
        {
            Bars.Add(new BarDef
            {
                Name = name,
                Label = FriendlyLabel(name),
                Get = get,
                Enabled = config.Bind("HudEditor", name + ".Enabled", true, name + " movable/scalable in F7 edit mode."),
                OX = config.Bind("HudEditor", name + ".OffsetX", 0f, name + " horizontal offset from its vanilla position."),
                OY = config.Bind("HudEditor", name + ".OffsetY", 0f, name + " vertical offset from its vanilla position."),
                Scale = config.Bind("HudEditor", name + ".Scale", 1f, new ConfigDescription(name + " scale.", new AcceptableValueRange<float>(0.5f, 2.5f))),
            });
        }

        /// <summary>
        /// Applies a postfix. A missing target or any Harmony exception is logged and swallowed, so
        /// one failed patch leaves the other features running.
        /// </summary>
        private static void Patch(Harmony harmony, Type type, string method, string postfix)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, method);
                if (target == null)
                {
                    Plugin.Log.LogWarning("Better Better UI: " + type.Name + "." + method + " not found, that feature is off.");
                    return;
                }
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(Features), postfix));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Better Better UI: patching " + type.Name + "." + method + " failed (" + ex.Message + "), that feature is off.");
            }
        }

        /// <summary>
        /// Same as Patch, but a missing target returns without logging anything.
        /// </summary>
        private static void PatchPrefix(Harmony harmony, Type type, string method, string prefix)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, method);
                if (target == null) return;
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(Features), prefix));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Better Better UI: prefixing " + type.Name + "." + method + " failed (" + ex.Message + ").");
            }
        }

        // While the HUD editor is open, keep the cursor unlocked and visible.
        private static void MouseCapturePostfix()
        {
            // Runs after the vanilla mouse-capture update and overrides its cursor state, but only
            // while edit mode is on. Exceptions from the Cursor API are ignored.
            if (!_editActive) return;
            try
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            catch { }
        }

        // Block player input while the HUD editor is open so a bar drag
        // (or its scroll) doesn't also move the player or camera.
        private static void TakeInputPostfix(ref bool __result)
        {
            // Forcing false makes the game treat the player as not taking input for as long as
            // edit mode lasts.
            if (_editActive) __result = false;
        }

        // ===================== shared game-type access =====================
        // Members resolved once per type and name, cached
        private static readonly Dictionary<string, FieldInfo> _fieldCache = new Dictionary<string, FieldInfo>();
        private static readonly Dictionary<string, PropertyInfo> _propCache = new Dictionary<string, PropertyInfo>();
        private static readonly Dictionary<string, MethodInfo> _methodCache = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// The cache key is the full type name plus the member name. Null results are cached too,
        /// so a missing field costs one reflection lookup per type. Only instance fields are
        /// searched, and Type.GetField does not return private fields declared on a base class.
        /// </summary>
        private static FieldInfo CachedField(Type t, string name)
        {
            string k = t.FullName + "|" + name;
            if (!_fieldCache.TryGetValue(k, out FieldInfo fi))
            {
                fi = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _fieldCache[k] = fi;
            }
            return fi;
        }

        /// <summary>
        /// Looks up the runtime type, so the same name on different game types gets separate cache
        /// entries. Returns null for a null object or a missing field.
        /// </summary>
        private static object GetField(object obj, string name)
        {
            if (obj == null) return null;
            FieldInfo fi = CachedField(obj.GetType(), name);
            return fi != null ? fi.GetValue(obj) : null;
        }

        /// <summary>
        /// Does nothing when the field is missing. FieldInfo.SetValue throws if the value can't be
        /// assigned to the field type, and callers' try blocks absorb that.
        /// </summary>
        private static void SetField(object obj, string name, object value)
        {
            if (obj == null) return;
            FieldInfo fi = CachedField(obj.GetType(), name);
            if (fi != null) fi.SetValue(obj, value);
        }

        /// <summary>
        /// Same caching scheme as CachedField, applied to properties.
        /// </summary>
        private static PropertyInfo CachedProp(Type t, string name)
        {
            string k = t.FullName + "|" + name;
            if (!_propCache.TryGetValue(k, out PropertyInfo pi))
            {
                pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _propCache[k] = pi;
            }
            return pi;
        }

        private static object GetProp(object obj, string name)
        {
            if (obj == null) return null;
            PropertyInfo pi = CachedProp(obj.GetType(), name);
            return pi != null ? pi.GetValue(obj, null) : null;
        }

        /// <summary>
        /// Read-only properties are skipped. A value bound for an enum property, such as the plain
        /// 0 passed for overflowMode, is converted with Enum.ToObject first.
        /// </summary>
        private static void SetProp(object obj, string name, object value)
        {
            if (obj == null) return;
            PropertyInfo pi = CachedProp(obj.GetType(), name);
            if (pi == null || !pi.CanWrite) return;
            if (value != null && pi.PropertyType.IsEnum && value.GetType() != pi.PropertyType)
                value = Enum.ToObject(pi.PropertyType, value);
            pi.SetValue(obj, value, null);
        }

        // Invokes the first instance method with the given name and argument count
        private static void Call(object obj, string name, params object[] args)
        {
            // Not cached: every call scans all instance methods and invokes the first whose
            // parameter count matches, whatever the parameter types. A type mismatch throws from
            // Invoke into the caller.
            if (obj == null) return;
            MethodInfo[] methods = obj.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (MethodInfo m in methods)
            {
                if (m.Name != name || m.GetParameters().Length != args.Length) continue;
                m.Invoke(obj, args);
                return;
            }
        }

        // ===================== item quality stars =====================
        private static readonly string[] _starCache = { "", "★", "★★", "★★★", "★★★★", "★★★★★", "★★★★★★", "★★★★★★★", "★★★★★★★★", "★★★★★★★★★", "★★★★★★★★★★" };

        /// <summary>
        /// Clamps into the table's 0 to 10 range. Quality 3 gives three stars, 0 or a negative
        /// value gives an empty string, and anything above 10 gives ten stars.
        /// </summary>
        private static string Stars(int quality)
        {
            return _starCache[Mathf.Clamp(quality, 0, 10)];
        }

        /// <summary>
        /// Last durability fraction applied to each durability-bar instance ID. SetValue and
        /// SetColor only run again when the fraction moves by more than 0.001.
        /// </summary>
        private static readonly Dictionary<int, float> _durabilitySeen = new Dictionary<int, float>();

        /// <summary>
        /// Postfix on InventoryGrid.UpdateInventory. After vanilla refreshes the slot elements, it
        /// restyles the quality text and the durability bar of each slot that holds an item, for
        /// any grid that updates, the hotbar included.
        /// </summary>
        private static void InventoryGridPostfix(InventoryGrid __instance, Inventory inventory)
        {
            try
            {
                if (inventory == null) return;
                if (!_qualityStars.Value && !_coloredDurability.Value) return;
                IEnumerable elements = GetField(__instance, "m_elements") as IEnumerable;
                if (elements == null) return;
                // Lowercased object name plus parent name. The grid counts as the hotbar when
                // either contains "hotbar", which selects the hotbar font size and the
                // HotbarEnabled switch.
                string gridName = (__instance.gameObject.name + " " + (__instance.transform.parent != null ? __instance.transform.parent.name : "")).ToLowerInvariant();
                bool isHotbar = gridName.Contains("hotbar");
                foreach (object elem in elements)
                {
                    // The slot position is read by reflection, and its x and y fields locate the
                    // item in the inventory.
                    object pos = GetProp(elem, "Position");
                    if (pos == null) continue;
                    int x = Convert.ToInt32(GetField(pos, "x"));
                    int y = Convert.ToInt32(GetField(pos, "y"));
                    ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                    if (item == null || item.m_shared == null) continue;
                    // Only items with a maximum quality above 1 get stars. Single-quality items
                    // keep whatever the label already shows.
                    if (_qualityStars.Value && item.m_shared.m_maxQuality > 1 && (!isHotbar || _hotbarStars.Value))
                    {
                        object qualityText = GetField(elem, "m_quality");
                        Behaviour qualityBehaviour = qualityText as Behaviour;
                        // Turns the quality label back on if it was disabled, because the star
                        // text needs it visible.
                        if (qualityBehaviour != null && !qualityBehaviour.enabled) qualityBehaviour.enabled = true;
                        // only restyle when the text actually changes
                        if ((GetProp(qualityText, "text") as string) != Stars(item.m_quality))
                        {
                            // The whole styling block runs only when the text differs. A font size
                            // changed in the config therefore shows on a slot the next time that
                            // slot's star text changes.
                            SetProp(qualityText, "text", Stars(item.m_quality));
                            // Gold tint, RGB 1, 0.84, 0.25.
                            SetProp(qualityText, "color", new Color(1f, 0.84f, 0.25f));
                            SetProp(qualityText, "fontSize", (float)(isHotbar ? _hotbarStarsFont.Value : _starsFont.Value));
                            SetProp(qualityText, "enableWordWrapping", false);
                            SetProp(qualityText, "overflowMode", 0);
                            // Pin to the top-right corner of the slot
                            RectTransform qrt = GetProp(qualityText, "rectTransform") as RectTransform;
                            if (qrt != null)
                            {
                                qrt.anchorMin = new Vector2(1f, 1f);
                                qrt.anchorMax = new Vector2(1f, 1f);
                                qrt.pivot = new Vector2(1f, 1f);
                                // A 52 by 14 box, 2 units left of and 1 unit below the slot's
                                // top-right corner. The right-side pivot makes longer star strings
                                // grow leftwards.
                                qrt.sizeDelta = new Vector2(52f, 14f);
                                qrt.anchoredPosition = new Vector2(-2f, -1f);
                            }
                        }
                    }
                    if (_coloredDurability.Value && item.m_shared.m_useDurability)
                    {
                        object durBar = GetField(elem, "m_durability");
                        Component durComp = durBar as Component;
                        if (durComp == null) continue;
                        float pct = item.GetDurabilityPercentage();
                        // At 0.999 or more, the bar counts as full and its object is deactivated.
                        if (pct >= 0.999f)
                        {
                            if (durComp.gameObject.activeSelf) durComp.gameObject.SetActive(false);
                        }
                        else
                        {
                            if (!durComp.gameObject.activeSelf) durComp.gameObject.SetActive(true);
                            // only recolor when the % actually changed
                            int durKey = durComp.GetInstanceID();
                            // Keyed by the bar component's instance ID. A slot element keeps its
                            // entry when a different item moves in, and it is refreshed only if
                            // the new fraction differs by more than 0.001.
                            if (!_durabilitySeen.TryGetValue(durKey, out float seen) || Mathf.Abs(seen - pct) > 0.001f)
                            {
                                _durabilitySeen[durKey] = pct;
                                // Call invokes the first one-parameter SetValue it finds and
                                // passes the float fraction.
                                Call(durBar, "SetValue", pct);
                                // Bar height capped at 7px so it reads as a bottom strip
                                RectTransform durRt = durComp.GetComponent<RectTransform>();
                                if (durRt != null && durRt.sizeDelta.y > 7f) durRt.sizeDelta = new Vector2(durRt.sizeDelta.x, 7f);
                                // Recolored only while some durability is left
                                if (item.m_durability > 0f)
                                {
                                    // Bands: above 0.5 green, above 0.25 yellow, above 0.10
                                    // orange, otherwise red. For example, 0.3 is yellow and
                                    // exactly 0.25 is orange.
                                    Color durColor = pct > 0.5f ? new Color(0.11f, 0.73f, 0.05f, 0.95f)
                                        : pct > 0.25f ? new Color(0.85f, 0.73f, 0.11f, 0.95f)
                                        : pct > 0.10f ? new Color(0.73f, 0.35f, 0.05f, 0.95f)
                                        : new Color(0.73f, 0.11f, 0.05f, 0.95f);
                                    Call(durBar, "SetColor", durColor);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the pass over this grid's remaining elements and is only
                // logged.
                Plugin.Log.LogWarning("Better Better UI inventory feature failed: " + e.Message);
            }
        }

        // ===================== combined stats tooltip =====================
        private static string TooltipSummary(ItemDrop.ItemData item)
        {
            // Builds one gold line of parts joined by "  |  ". Damage, armor and block appear only
            // when positive, and each is read in its own try, so a throwing getter drops only that
            // part.
            List<string> parts = new List<string>();
            if (item.m_shared.m_maxQuality > 1) parts.Add("Quality " + Stars(item.m_quality));
            float damage = 0f;
            try { damage = item.GetDamage().GetTotalDamage(); } catch { }
            if (damage > 0f) parts.Add("Damage " + damage.ToString("0.#"));
            float armor = 0f;
            try { armor = item.GetArmor(); } catch { }
            if (armor > 0f) parts.Add("Armor " + armor.ToString("0.#"));
            float block = 0f;
            try { block = item.GetBaseBlockPower(); } catch { }
            if (block > 0f) parts.Add("Block " + block.ToString("0.#"));
            if (item.m_shared.m_useDurability)
                parts.Add("Durability " + Mathf.RoundToInt(item.GetDurabilityPercentage() * 100f) + "%");
            parts.Add("Weight " + item.GetWeight(-1).ToString("0.0"));
            // Adds the local player's floored level in the item's skill, e.g. 23.8 shows as 23. It
            // is left out when there is no local player or the skill type is None.
            if (item.m_shared.m_skillType != Skills.SkillType.None && Player.m_localPlayer != null)
            {
                float levelPct = Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType);
                parts.Add(item.m_shared.m_skillType.ToString() + " " + Mathf.FloorToInt(levelPct));
            }
            return "\n<color=#ffd75e>" + string.Join("  |  ", parts) + "</color>";
        }

        // ===================== enemy level + HP =====================
        // Persistent per-enemy UI we could create once: the cloned HP text, the moved health bar rect, and shared GuiBar lists per health bar
        private static readonly Dictionary<int, GameObject> _enemyHpText = new Dictionary<int, GameObject>();
        /// <summary>
        /// Original localScale of each health bar, keyed by the health RectTransform's instance ID.
        /// Scaling is applied relative to this value.
        /// </summary>
        private static readonly Dictionary<int, Vector3> _enemyBarOrigScale = new Dictionary<int, Vector3>();
        /// <summary>
        /// Original sizeDelta, stored together with the transform it came from. An entry whose
        /// stored transform differs from the current one is captured again.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<RectTransform, Vector2>> _enemyBarOrigSize = new Dictionary<int, KeyValuePair<RectTransform, Vector2>>();
        private static readonly Dictionary<int, RectTransform> _enemyHealthRt = new Dictionary<int, RectTransform>();
        /// <summary>
        /// Vanilla y of each name label, so NameYOffset is added to a fixed base instead of piling
        /// up each frame.
        /// </summary>
        private static readonly Dictionary<int, float> _enemyNameY0 = new Dictionary<int, float>();
        /// <summary>
        /// GUI instance IDs whose background has already been hidden. HashSet.Add returns true only
        /// on the first visit.
        /// </summary>
        private static readonly HashSet<int> _enemyBgDone = new HashSet<int>();
        private static readonly Dictionary<int, Component> _enemyHpComp = new Dictionary<int, Component>();
        private static readonly Dictionary<int, string> _enemyHpLine = new Dictionary<int, string>();
        /// <summary>
        /// Last alert state written per GUI (0 idle, 1 has target, 2 alerted), so the name colour
        /// is only set when the state changes.
        /// </summary>
        private static readonly Dictionary<int, int> _enemyAlertState = new Dictionary<int, int>();
        /// <summary>
        /// GuiBar components under each GUI's Health child, found once by type name.
        /// </summary>
        private static readonly Dictionary<int, List<Component>> _enemyGuiBars = new Dictionary<int, List<Component>>();
        /// <summary>
        /// Full-health bar width and original height, keyed by GuiBar instance ID.
        /// </summary>
        private static readonly Dictionary<int, Vector2> _enemyGuiBarOrig = new Dictionary<int, Vector2>();

        // Runs before LateUpdate: scales the show distances and keeps enemy HUDs visible
        // while an always-show distance is set.
        private static void EnemyHudPrefix(EnemyHud __instance)
        {
            try
            {
                // The multiplier is floored at 0.01, so a setting of 0 or below can't zero the
                // show distances.
                float mult = Mathf.Max(_enemyDistMult.Value, 0.01f);
                float alwaysShow = Mathf.Max(_enemyAlwaysShow.Value, 0f);
                // Regular enemies use 10 times the multiplier, raised to AlwaysShowDistance when
                // that is larger; the defaults 1 and 30 give 30. Bosses use 100 times the
                // multiplier. A positive always-show distance sets the hover duration to 99999
                // instead of 60.
                __instance.m_maxShowDistance = Mathf.Max(10.0f * mult, alwaysShow);
                __instance.m_maxShowDistanceBoss = 100.0f * mult;
                __instance.m_hoverShowDuration = alwaysShow > 0f ? 99999f : 60f;
            }
            catch { }
        }

        /// <summary>
        /// Postfix on EnemyHud.LateUpdate. For each non-player enemy HUD, it applies the star
        /// prefix, the alert colour, the name offset, the health-bar scaling, background hiding,
        /// the tame line and the HP text, in that order.
        /// </summary>
        private static void EnemyHudPostfix(EnemyHud __instance)
        {
            try
            {
                // The vanilla HUD map is read as a non-generic IDictionary. Each value is a
                // per-character record whose fields are read by name.
                IDictionary huds = GetField(__instance, "m_huds") as IDictionary;
                if (huds == null) return;
                foreach (DictionaryEntry entry in huds)
                {
                    object hudData = entry.Value;
                    Character character = GetField(hudData, "m_character") as Character;
                    GameObject gui = GetField(hudData, "m_gui") as GameObject;
                    // Skips players, missing or inactive GUIs, and name labels that have no text
                    // yet.
                    if (character == null || gui == null || !gui.activeSelf || character.IsPlayer()) continue;
                    object nameText = GetField(hudData, "m_name");
                    string name = GetProp(nameText, "text") as string;
                    if (string.IsNullOrEmpty(name)) continue;

                    int lvl = character.GetLevel();
                    int style = _enemyStyle.Value;
                    // Style 1 hides both vanilla level icon objects. Style 2 keeps them and still
                    // adds the text prefix below.
                    if (style == 1)
                    {
                        Component level2 = GetField(hudData, "m_level2") as Component;
                        if (level2 != null && level2.gameObject.activeSelf) level2.gameObject.SetActive(false);
                        Component level3 = GetField(hudData, "m_level3") as Component;
                        if (level3 != null && level3.gameObject.activeSelf) level3.gameObject.SetActive(false);
                    }
                    // The prefix has one gold star fewer than the level, so level 3 gets "★★". The
                    // "★" check stops a second prefix while the label still holds last frame's
                    // text; a name that already contains ★ is not prefixed at all.
                    if (style >= 1 && lvl > 1 && !name.Contains("★"))
                        SetProp(nameText, "text", "<color=#ffd75e>" + new string('★', lvl - 1) + "</color> " + name);
                    if (_enemyColorAlert.Value)
                    {
                        // Alert and target state come from zero-argument reflection calls. A
                        // missing method returns null, which counts as false.
                        bool alerted = false, aware = false;
                        try
                        {
                            BaseAI ai = character.GetComponent<BaseAI>();
                            if (ai != null)
                            {
                                object a = CallValue(ai, "IsAlerted");
                                alerted = a is bool && (bool)a;
                                a = CallValue(ai, "HaveTarget");
                                aware = a is bool && (bool)a;
                            }
                        }
                        catch { }
                        // Alerted takes priority over merely having a target: red for 2, yellow
                        // for 1, white for 0.
                        int alertStateNow = alerted ? 2 : (aware ? 1 : 0);
                        int alertKey = gui.GetInstanceID();
                        if (!_enemyAlertState.TryGetValue(alertKey, out int alertStateLast) || alertStateLast != alertStateNow)
                        {
                            _enemyAlertState[alertKey] = alertStateNow;
                            SetProp(nameText, "color", alerted ? new Color(1f, 0.25f, 0.2f) : (aware ? new Color(1f, 0.85f, 0.25f) : Color.white));
                        }
                    }
                    RectTransform nameRt = (nameText as Component)?.GetComponent<RectTransform>();
                    if (nameRt != null)
                    {
                        // Original name position captured once
                        int nameKey = nameRt.GetInstanceID();
                        if (!_enemyNameY0.TryGetValue(nameKey, out float nameY0))
                        {
                            nameY0 = nameRt.anchoredPosition.y;
                            _enemyNameY0[nameKey] = nameY0;
                        }
                        Vector2 npos = nameRt.anchoredPosition;
                        // With a captured base y of 0 and the default offset 2, the label sits at
                        // 2 every frame rather than at 2, 4, 6 and so on.
                        npos.y = nameY0 + _enemyNameY.Value;
                        nameRt.anchoredPosition = npos;
                    }

                    int guiKey = gui.GetInstanceID();
                    // The Health child is looked up once per GUI. A cached transform that has been
                    // destroyed compares equal to null and triggers a new lookup.
                    if (!_enemyHealthRt.TryGetValue(guiKey, out RectTransform healthRt) || healthRt == null)
                    {
                        healthRt = gui.transform.Find("Health") as RectTransform;
                        _enemyHealthRt[guiKey] = healthRt;
                    }
                    float barScale = _enemyBarScale.Value;
                    // The height multiplier includes the width one: the defaults give 1.1 × 1.5 =
                    // 1.65.
                    float heightScale = barScale * _enemyBarHeightScale.Value;
                    if (healthRt != null)
                    {
                        // Scale the health bar from its original size and scale, captured once
                        int healthKey = healthRt.GetInstanceID();
                        if (!_enemyBarOrigSize.TryGetValue(healthKey, out KeyValuePair<RectTransform, Vector2> origSize) || origSize.Key != healthRt)
                        {
                            origSize = new KeyValuePair<RectTransform, Vector2>(healthRt, healthRt.sizeDelta);
                            _enemyBarOrigSize[healthKey] = origSize;
                        }
                        if (!_enemyBarOrigScale.TryGetValue(healthKey, out Vector3 origScale))
                        {
                            origScale = healthRt.localScale;
                            _enemyBarOrigScale[healthKey] = origScale;
                        }
                        // Along a stretched axis, size comes from the anchors, so that axis is
                        // scaled through localScale; a fixed axis is resized through sizeDelta.
                        // Example: a fixed 100 by 6 bar becomes 110 by 9.9 with the defaults.
                        bool stretchX = !Mathf.Approximately(healthRt.anchorMin.x, healthRt.anchorMax.x);
                        bool stretchY = !Mathf.Approximately(healthRt.anchorMin.y, healthRt.anchorMax.y);
                        Vector2 wantSize = origSize.Value;
                        Vector3 wantScale = origScale;
                        if (stretchX) wantScale.x = origScale.x * barScale; else wantSize.x = origSize.Value.x * barScale;
                        if (stretchY) wantScale.y = origScale.y * heightScale; else wantSize.y = origSize.Value.y * heightScale;
                        // Assigned only when the value differs, so an unchanged bar isn't touched
                        // every frame.
                        if (healthRt.sizeDelta != wantSize) healthRt.sizeDelta = wantSize;
                        if (healthRt.localScale != wantScale) healthRt.localScale = wantScale;
                    }

                    // Scale the GuiBar fill width (parent anchors are stretched, so sizeDelta is ignored and width comes from m_width*scale)
                    if (healthRt != null)
                    {
                        // Built once per GUI, inactive children included, by matching the exact
                        // type name "GuiBar".
                        if (!_enemyGuiBars.TryGetValue(guiKey, out List<Component> barList) || barList == null)
                        {
                            barList = new List<Component>();
                            foreach (Component c in healthRt.GetComponentsInChildren<Component>(true))
                                if (c.GetType().Name == "GuiBar") barList.Add(c);
                            _enemyGuiBars[guiKey] = barList;
                        }
                        // percentage computed once per frame for the whole entry, not once per GuiBar fill/delay
                        float pct = Mathf.Clamp01(character.GetHealthPercentage());
                        foreach (Component barComp in barList)
                        {
                            if (barComp == null) continue;
                            RectTransform barRt = GetField(barComp, "m_bar") as RectTransform;
                            if (barRt == null) continue;
                            int barKey = barComp.GetInstanceID();
                            if (!_enemyGuiBarOrig.TryGetValue(barKey, out Vector2 orig))
                            {
                                object mw = GetField(barComp, "m_width");
                                // The full width comes from GuiBar's m_width when it is positive.
                                // Otherwise it is recovered from the current fill: a fill of 60 at
                                // 50% health gives 120. At 1% health or below, the fill width
                                // itself is taken as full width.
                                orig = new Vector2(mw is float && (float)mw > 0f ? (float)mw : (pct > 0.01f ? barRt.sizeDelta.x / pct : barRt.sizeDelta.x), barRt.sizeDelta.y);
                                _enemyGuiBarOrig[barKey] = orig;
                            }
                            float width = orig.x * barScale;
                            // m_width is overwritten with the scaled width each frame. The
                            // unscaled width stays in _enemyGuiBarOrig, so the scaling doesn't
                            // compound.
                            SetField(barComp, "m_width", width);
                            Vector2 fill = barRt.sizeDelta;
                            // Fill equals scaled width times health fraction: 120 × 1.1 × 0.5 =
                            // 66.
                            fill.x = width * pct;
                            fill.y = orig.y * heightScale;
                            if (barRt.sizeDelta != fill) barRt.sizeDelta = fill;
                            // The delay bar's height follows the fill height; its width is left as
                            // it is.
                            RectTransform dly = GetField(barComp, "m_delayBar") as RectTransform;
                            if (dly != null)
                            {
                                Vector2 dd = dly.sizeDelta;
                                dd.y = fill.y;
                                if (dly.sizeDelta != dd) dly.sizeDelta = dd;
                            }
                        }
                    }

                    // One-time per enemy: hide the dark panel behind the health bar
                    if (_enemyHideBg.Value && _enemyBgDone.Add(gui.GetInstanceID()))
                    {
                        // Deactivates every descendant, inactive ones included, whose lowercase
                        // name contains "background" or is exactly "bg". It then disables
                        // Image-type components on the Health object itself.
                        foreach (Transform t in gui.GetComponentsInChildren<Transform>(true))
                        {
                            string n = t.name.ToLowerInvariant();
                            if (n.Contains("background") || n == "bg") t.gameObject.SetActive(false);
                        }
                        if (healthRt != null)
                            foreach (Component c in healthRt.GetComponents<Component>())
                                if (c.GetType().Name.Contains("Image")) SetProp(c, "enabled", false);
                    }

                    // Tame percentage under the bar for animals currently being tamed (state read fresh every frame)
                    UpdateTameLine(character, gui, healthRt, nameText);

                    // HP text: cloned from the name label, positioned under the bar
                    int charKey = character.GetInstanceID();
                    // With HP text off, an existing clone is hidden and the loop moves on. This is
                    // the last step for the entry, so nothing else is skipped.
                    if (!_enemyShowHp.Value)
                    {
                        if (_enemyHpText.TryGetValue(charKey, out GameObject hide) && hide != null) hide.SetActive(false);
                        continue;
                    }
                    // Current HP is floored at 0 and max HP at 1. The text shows current rounded
                    // up over max rounded, e.g. 12.3 of 50 reads "13 / 50".
                    float cur = Mathf.Max(character.GetHealth(), 0f);
                    float max = Mathf.Max(character.GetMaxHealth(), 1f);
                    string txt = Mathf.CeilToInt(cur) + " / " + Mathf.RoundToInt(max);
                    // The clone is keyed by character, not GUI, and parented under the health bar
                    // (or the GUI) so it moves with it. Clearing the text caches forces the fresh
                    // clone to be styled.
                    if (!_enemyHpText.TryGetValue(charKey, out GameObject hpGo) || hpGo == null)
                    {
                        Component nameComp = nameText as Component;
                        if (nameComp == null) continue;
                        Transform parent = healthRt != null ? healthRt : gui.transform;
                        hpGo = UnityEngine.Object.Instantiate(nameComp.gameObject, parent);
                        hpGo.name = "BetterBetterUI_EnemyHp";
                        hpGo.transform.SetAsLastSibling();
                        _enemyHpText[charKey] = hpGo;
                        _enemyHpLine.Remove(charKey);
                        _enemyHpComp.Remove(charKey);
                    }
                    if (!hpGo.activeSelf) hpGo.SetActive(true);
                    // Text and style are written only when the string changes.
                    if (!_enemyHpLine.TryGetValue(charKey, out string hpLast) || hpLast != txt)
                    {
                        _enemyHpLine[charKey] = txt;
                        // cache the text component per enemy and only rewrite on change
                        if (!_enemyHpComp.TryGetValue(charKey, out Component tmp) || tmp == null)
                        {
                            tmp = null;
                            foreach (Component c in hpGo.GetComponents<Component>())
                                if (c.GetType().Name.Contains("Text")) { tmp = c; break; }
                            // The first component whose type name contains "Text" is cached, even
                            // when none is found, and reused until the clone is recreated.
                            _enemyHpComp[charKey] = tmp;
                        }
                        if (tmp != null)
                        {
                            // Boss HUDs use BossHpTextFontSize and others HpTextFontSize.
                            // Auto-sizing is switched off and min, max and size are all set to the
                            // same value, so the size is exact.
                            float fs = (character.IsBoss() ? _enemyBossHpFont.Value : _enemyHpFont.Value);
                            SetProp(tmp, "text", txt);
                            SetProp(tmp, "enableAutoSizing", false);
                            SetProp(tmp, "fontSizeMin", fs);
                            SetProp(tmp, "fontSizeMax", fs);
                            SetProp(tmp, "fontSize", fs);
                            SetProp(tmp, "color", Color.white);
                            SetProp(tmp, "raycastTarget", false);
                            SetProp(tmp, "enableWordWrapping", false);
                            SetProp(tmp, "overflowMode", 0);
                        }
                    }
                    RectTransform hpRt = hpGo.GetComponent<RectTransform>();
                    if (hpRt != null)
                    {
                        // The layout is reasserted every frame: centred in the parent, 160 by 20,
                        // shifted by the gap formula, with unit local scale.
                        hpRt.anchorMin = new Vector2(0.5f, 0.5f);
                        hpRt.anchorMax = new Vector2(0.5f, 0.5f);
                        hpRt.pivot = new Vector2(0.5f, 0.5f);
                        hpRt.sizeDelta = new Vector2(160f, 20f);
                        hpRt.anchoredPosition = new Vector2(0f, -(_enemyHpGap.Value - 11f));
                        hpRt.localScale = Vector3.one;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends this frame's pass over the remaining HUDs and is only logged.
                Plugin.Log.LogWarning("Better Better UI enemy HUD feature failed: " + e.Message);
            }
        }

        /// <summary>
        /// Tameable lookups, cloned tame-text objects, their text components and the last strings
        /// written, each keyed by character instance ID.
        /// </summary>
        private static readonly Dictionary<int, Component> _enemyTameable = new Dictionary<int, Component>();
        private static readonly Dictionary<int, GameObject> _enemyTameText = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, Component> _enemyTameComp = new Dictionary<int, Component>();
        private static readonly Dictionary<int, string> _enemyTameLine = new Dictionary<int, string>();

        // Tame progress line under the health bar while an animal is being tamed
        private static void UpdateTameLine(Character character, GameObject gui, Transform health, object nameText)
        {
            // The Tameable component is looked up once by type name. A null result is cached too,
            // so a character that can't be tamed costs a single lookup.
            int key = character.GetInstanceID();
            if (!_enemyTameable.TryGetValue(key, out Component tameable))
            {
                tameable = character.GetComponent("Tameable");
                _enemyTameable[key] = tameable;
            }
            float pct = 0f;
            bool show = _enemyShowTame.Value && tameable != null;
            if (show)
            {
                // Tameness may come back as a float or an int. Anything else leaves 0, which hides
                // the line.
                object t = CallValue(tameable, "GetTameness");
                if (t is float) pct = (float)t;
                else if (t is int) pct = (int)t;
                object tamed = CallValue(character, "IsTamed");
                // Shown only while the character is not yet tamed and progress is above 0.
                show = !(tamed is bool && (bool)tamed) && pct > 0f;
            }
            if (!show)
            {
                if (_enemyTameText.TryGetValue(key, out GameObject hide) && hide != null && hide.activeSelf)
                    hide.SetActive(false);
                return;
            }
            GameObject txtGo;
            if (!_enemyTameText.TryGetValue(key, out txtGo) || txtGo == null)
            {
                Component nameComp = nameText as Component;
                if (nameComp == null) return;
                Transform parent = health != null ? health : gui.transform;
                txtGo = UnityEngine.Object.Instantiate(nameComp.gameObject, parent);
                txtGo.name = "BetterBetterUI_TamePercent";
                txtGo.transform.SetAsLastSibling();
                _enemyTameText[key] = txtGo;
                _enemyTameLine.Remove(key);
                _enemyTameComp.Remove(key);
            }
            if (!txtGo.activeSelf) txtGo.SetActive(true);
            // Floored and clamped to 0 to 100, e.g. 42.7 shows as "Taming: 42%".
            string txt = "Taming: " + Mathf.Clamp(Mathf.FloorToInt(pct), 0, 100) + "%";
            if (!_enemyTameLine.TryGetValue(key, out string last) || last != txt)
            {
                _enemyTameLine[key] = txt;
                if (!_enemyTameComp.TryGetValue(key, out Component tmp) || tmp == null)
                {
                    tmp = null;
                    foreach (Component c in txtGo.GetComponents<Component>())
                        if (c.GetType().Name.Contains("Text")) { tmp = c; break; }
                    _enemyTameComp[key] = tmp;
                }
                if (tmp != null)
                {
                    // Uses the regular enemy HP font size.
                    float fs = _enemyHpFont.Value;
                    SetProp(tmp, "text", txt);
                    SetProp(tmp, "enableAutoSizing", false);
                    SetProp(tmp, "fontSizeMin", fs);
                    SetProp(tmp, "fontSizeMax", fs);
                    SetProp(tmp, "fontSize", fs);
                    SetProp(tmp, "color", Color.white);
                    SetProp(tmp, "raycastTarget", false);
                    SetProp(tmp, "enableWordWrapping", false);
                    SetProp(tmp, "overflowMode", 0);
                }
            }
            RectTransform rt = txtGo.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                // Top-centre pivot, 10 units below the parent's centre, so the line hangs under
                // the HP text position.
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(160f, 18f);
                rt.anchoredPosition = new Vector2(0f, -10f);
                rt.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// Four-corner buffer reused by ScreenRectOf, so no array is allocated per call.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[4];

        /// <summary>
        /// Takes the bounds of the transform's world corners as screen pixels and flips them into
        /// GUI coordinates with y = Screen.height − top. On a 1080-high screen, corners spanning y
        /// 100 to 140 give a Rect at y 940 with height 40.
        /// </summary>
        private static Rect ScreenRectOf(RectTransform rt)
        {
            rt.GetWorldCorners(_corners);
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (Vector3 c in _corners)
            {
                minX = Mathf.Min(minX, c.x);
                maxX = Mathf.Max(maxX, c.x);
                minY = Mathf.Min(minY, c.y);
                maxY = Mathf.Max(maxY, c.y);
            }
            return new Rect(minX, Screen.height - maxY, maxX - minX, maxY - minY);
        }

        // Image/TextMeshPro graphics under a bar, cached so picking doesn't enumerate components (or look up types by name) every refresh
        private static void CacheGraphics(BarDef bar)
        {
            // Rebuilt from scratch whenever the bar is resolved. Only components whose type name
            // is Image or RawImage, or contains Text, are kept, and only when they have a
            // RectTransform.
            bar.Graphics.Clear();
            bar.GraphicRts.Clear();
            if (bar.Rt == null) return;
            foreach (Component c in bar.Rt.GetComponentsInChildren<Component>(true))
            {
                string ty = c.GetType().Name;
                if (ty != "Image" && ty != "RawImage" && !ty.Contains("Text")) continue;
                RectTransform rt = c.GetComponent<RectTransform>();
                if (rt == null) continue;
                bar.Graphics.Add(c);
                bar.GraphicRts.Add(rt);
            }
            Canvas canvas = bar.Rt.GetComponentInParent<Canvas>();
            // Falls back to 1 when there is no Canvas or its scale factor isn't positive, so drag
            // deltas are not divided by zero.
            bar.CanvasScale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        }

        // Character select screen: a copy of the character-name label holds the selected
        // profile's stats, and the name label is moved up to make room for it
        private static GameObject _csStats;
        /// <summary>
        /// Last stats line written, so the label's text and style are rewritten only when the line
        /// changes.
        /// </summary>
        private static string _csStatsText;
        /// <summary>
        /// The name label, its vanilla y, the y last assigned to it, and whether that assigned y is
        /// currently in effect.
        /// </summary>
        private static RectTransform _csNameRt;
        private static float _csNameOrigY;
        private static float _csNameSetY;
        private static bool _csNameMoved;

        /// <summary>
        /// Falls back to 22 while the entry is not bound yet.
        /// </summary>
        private static float CsStatsYOffset => _csYOffset != null ? _csYOffset.Value : 22f;

        // Puts the shared character-name label back where vanilla had it
        // (kept whenever the character select screen isn't showing this hero)
        private static void RestoreCsName()
        {
            // Writes the vanilla y back only when this code last moved the label, then marks it as
            // not moved.
            if (_csNameMoved && _csNameRt != null)
            {
                Vector2 p = _csNameRt.anchoredPosition;
                p.y = _csNameOrigY;
                _csNameRt.anchoredPosition = p;
            }
            _csNameMoved = false;
        }

        /// <summary>
        /// Shows the selected profile's kill, death, craft and build counts in a cloned name label.
        /// It moves the real name label up by the configured offset and keeps both positioned while
        /// the character select screen is active.
        /// </summary>
        private static void DrawCharacterSelectStats()
        {
            FejdStartup fejd = FejdStartup.instance;
            // Runs on each call, so leaving the screen or turning the feature off hides the stats
            // label and restores the name label.
            if (!_charSelectStats.Value || fejd == null || fejd.m_characterSelectScreen == null || !fejd.m_characterSelectScreen.activeInHierarchy)
            {
                if (_csStats != null) _csStats.SetActive(false);
                RestoreCsName();
                return;
            }
            IList profiles = GetField(fejd, "m_profiles") as IList;
            object idxObj = GetField(fejd, "m_profileIndex");
            // Returns without hiding anything when the profile list can't be read or the selected
            // index is out of range.
            if (profiles == null || !(idxObj is int) || (int)idxObj < 0 || (int)idxObj >= profiles.Count) return;
            PlayerProfile profile = profiles[(int)idxObj] as PlayerProfile;
            if (profile == null) return;
            Component nameComp = GetField(fejd, "m_csName") as Component;
            if (nameComp == null) return;

            float kills = 0f, deaths = 0f, crafts = 0f, builds = 0f;
            // Only the first stats entry of the profile is read. Missing stats leave all four
            // counts at 0.
            PlayerProfile.PlayerStats stats = profile.m_playerStats != null && profile.m_playerStats.Length > 0 ? profile.m_playerStats[0] : null;
            if (stats != null)
                foreach (KeyValuePair<PlayerStatType, float> s in stats.m_stats)
                    switch (s.Key.ToString())
                    {
                        // Stat types are matched by their enum name text. Other types are ignored.
                        case "EnemyKills": kills = s.Value; break;
                        case "Deaths": deaths = s.Value; break;
                        case "CraftsOrUpgrades": crafts = s.Value; break;
                        case "Builds": builds = s.Value; break;
                    }
            // Counts are rounded to whole numbers.
            string line = "Kills: " + Mathf.RoundToInt(kills) + "   Deaths: " + Mathf.RoundToInt(deaths) + "   Crafts: " + Mathf.RoundToInt(crafts) + "   Builds: " + Mathf.RoundToInt(builds);

            // Our own copy of the character-name label holds the stats line; cached, and rebuilt if its parent (and so the layout) changes
            if (_csStats == null || _csStats.transform.parent != nameComp.transform.parent)
            {
                // The old copy is destroyed before cloning, so only one stats label exists.
                // Clearing the text cache makes the new clone, which still shows the name, get
                // rewritten below.
                if (_csStats != null) UnityEngine.Object.Destroy(_csStats);
                _csStats = UnityEngine.Object.Instantiate(nameComp.gameObject, nameComp.transform.parent);
                _csStats.name = "BetterBetterUI_CharacterStats";
                _csStatsText = null;
            }
            _csStats.SetActive(true);
            if (_csStatsText != line)
            {
                _csStatsText = line;
                foreach (Component tmp in _csStats.GetComponents<Component>())
                    if (tmp.GetType().Name.Contains("Text"))
                    {
                        SetProp(tmp, "text", line);
                        SetProp(tmp, "fontSize", (float)_csFont.Value);
                        SetProp(tmp, "color", Color.white);
                        SetProp(tmp, "raycastTarget", false);
                        SetProp(tmp, "enableWordWrapping", false);
                        // The alignment is passed as a plain number; SetProp converts it to the
                        // property's enum type.
                        SetProp(tmp, "alignment", 258);
                    }
            }
            // Move the name label up and place the stats line under it
            RectTransform statsRt = _csStats.GetComponent<RectTransform>();
            RectTransform nameRt = nameComp.GetComponent<RectTransform>();
            if (statsRt != null && nameRt != null)
            {
                // remember the label's vanilla y; re-derive it when the label changed
                // or was moved by something else
                if (_csNameRt != nameRt || !_csNameMoved || Mathf.Abs(nameRt.anchoredPosition.y - _csNameSetY) > 0.01f)
                {
                    // Example with an offset of 22: vanilla y 100 becomes 122 and _csNameSetY is
                    // 122. Next frame the label still reads 122, so this block is skipped and the
                    // base stays 100. If vanilla resets it to 100, the mismatch reads 100 as the
                    // new base. If only the label object changed while still sitting at 122, 22 is
                    // subtracted to get back to 100.
                    _csNameRt = nameRt;
                    _csNameOrigY = nameRt.anchoredPosition.y;
                    // label still sits where we put it: its current y already includes the offset
                    if (_csNameMoved && Mathf.Abs(_csNameOrigY - _csNameSetY) <= 0.01f)
                        _csNameOrigY -= CsStatsYOffset;
                }
                Vector2 p = nameRt.anchoredPosition;
                p.y = _csNameOrigY + CsStatsYOffset;
                nameRt.anchoredPosition = p;
                _csNameSetY = p.y;
                _csNameMoved = true;
                // stats line centred on the name label, hanging from its bottom edge
                float x = p.x + (0.5f - nameRt.pivot.x) * nameRt.rect.width;
                // Bottom edge of the name label. With pivot y 0.5 and a height of 40, it is 20
                // below the label's position, and the stats line hangs 2 units under that.
                float topY = p.y - nameRt.pivot.y * nameRt.rect.height;
                statsRt.anchorMin = nameRt.anchorMin;
                statsRt.anchorMax = nameRt.anchorMax;
                statsRt.pivot = new Vector2(0.5f, 1f);
                // A fixed 900 by 30 box that shares the name label's anchors and scale, so the two
                // stay aligned.
                statsRt.sizeDelta = new Vector2(900f, 30f);
                statsRt.anchoredPosition = new Vector2(x, topY - 2f);
                statsRt.localScale = nameRt.localScale;
            }
        }

        private static bool EditorHidden(BarDef bar)
        {
            // Excludes this one element from picking, outlines and labels. LateUpdate still
            // applies its saved offset and scale.
            return bar.Name == "Custom:CDEV_QuickSlotKeyConflicts";
        }

        // Topmost enabled, visible bar under the cursor (overlapping bars: smallest rect wins)
        private static BarDef PickBar(Vector2 mouse)
        {
            // Among overlapping hits, the smallest area wins, so a small element over a larger one
            // can still be grabbed: a 40 by 40 icon on top of a 400 by 60 bar is picked.
            BarDef best = null;
            float bestArea = float.MaxValue;
            foreach (BarDef bar in Bars)
            {
                if (!bar.Visible || !bar.HasRect || EditorHidden(bar) || bar.Enabled == null || !bar.Enabled.Value) continue;
                if (!bar.ScreenRect.Contains(mouse)) continue;
                float area = bar.ScreenRect.width * bar.ScreenRect.height;
                if (area < bestArea)
                {
                    bestArea = area;
                    best = bar;
                }
            }
            return best;
        }

        /// <summary>
        /// Draws four strips of thickness t along the edges in gold, then resets GUI.color so later
        /// draws aren't tinted. It needs _white from EnsureStyles.
        /// </summary>
        private static void DrawOutline(Rect r, float alpha, float t)
        {
            GUI.color = new Color(1f, 0.85f, 0.3f, alpha);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), _white);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), _white);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), _white);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), _white);
            GUI.color = Color.white;
        }

        // Small name tag above (or below, when near the top) a boxed element
        internal static void DrawLabelTag(Rect r, string label, bool active)
        {
            // Width is estimated at 7 px per character plus 14, capped at 190; "Health Bar" (10
            // characters) gives 84.
            float width = Mathf.Min((label.Length * 7f) + 14f, 190f);
            // Kept on screen horizontally with a 2 px margin. The tag sits 19 px above the box, or
            // 3 px below it when above would put it higher than y 2.
            float x = Mathf.Clamp(r.x, 2f, Screen.width - width - 2f);
            float y = r.y - 19f;
            if (y < 2f) y = r.yMax + 3f;
            Rect box = new Rect(x, y, width, 16f);
            GUI.color = new Color(0f, 0f, 0f, active ? 0.75f : 0.55f);
            GUI.DrawTexture(box, _white);
            GUI.color = Color.white;
            // _boxLabel is shared, so its size and colour are set again on each call.
            _boxLabel.fontSize = 11;
            _boxLabel.normal.textColor = new Color(1f, 0.85f, 0.3f);
            GUI.Label(box, label, _boxLabel);
        }

        // ===================== GUI drawing =====================
        private static GUIStyle _label, _small, _center, _boxLabel;
        /// <summary>
        /// A 1 by 1 white texture, stretched and tinted through GUI.color for every panel, bar and
        /// outline.
        /// </summary>
        private static Texture2D _white;
        /// <summary>
        /// XP bar rect from the last Repaint, reused for mouse events.
        /// </summary>
        private static Rect _lastXpRect;
        /// <summary>
        /// realtimeSinceStartup deadlines that throttle the hover line (0.2s), the armor tooltip
        /// (0.5s) and the skill sum (0.25s).
        /// </summary>
        private static float _nextHoverCheck, _nextArmorCheck, _nextSkillCheck;
        private static string _hoverLine;
        private static float _xpFrac;
        /// <summary>
        /// 0 until the first skill sum, which suppresses a level-up message on that first
        /// computation.
        /// </summary>
        private static int _lastTotalLevel;
        /// <summary>
        /// Object whose line is held in _hoverLine. Hovering a different object forces a new
        /// computation.
        /// </summary>
        private static object _hoverCacheTarget;

        // ===================== extra container/fermenter/cooking/plant hover text =====================
        // Each postfix appends one extra info line to the vanilla hover text.
        private static void ContainerHoverPostfix(Container __instance, ref string __result)
        {
            // Each hover postfix receives the vanilla string by ref and leaves it unchanged when
            // no line applies.
            AppendHoverLine(__instance, ref __result);
        }

        private static void FermenterHoverPostfix(Fermenter __instance, ref string __result)
        {
            AppendHoverLine(__instance, ref __result);
        }

        private static void CookingHoverPostfix(CookingStation __instance, ref string __result)
        {
            AppendHoverLine(__instance, ref __result);
        }

        private static void PlantHoverPostfix(Plant __instance, ref string __result)
        {
            AppendHoverLine(__instance, ref __result);
        }

        private static void AppendHoverLine(object target, ref string result)
        {
            try
            {
                // Empty vanilla text stays empty, so nothing is appended to objects that show no
                // hover text.
                if (!_extraHover.Value || target == null || string.IsNullOrEmpty(result)) return;
                // hover text is rebuilt every frame the object is focused; the derived line
                // is computed at most every 0.2s instead of per redraw
                if (!ReferenceEquals(_hoverCacheTarget, target) || Time.realtimeSinceStartup >= _nextHoverCheck)
                {
                    _hoverCacheTarget = target;
                    _nextHoverCheck = Time.realtimeSinceStartup + 0.2f;
                    _hoverLine = HoverExtraLine(target);
                }
                string extra = _hoverLine;
                if (string.IsNullOrEmpty(extra)) return;
                // Skips appending when the result already contains the line.
                if (result.IndexOf(extra, StringComparison.Ordinal) >= 0) return;
                // Trailing newlines and spaces are trimmed first, so exactly one newline separates
                // the vanilla text from the extra line.
                result = result.TrimEnd('\n', '\r', ' ') + "\n" + extra;
            }
            catch { }
        }

        private static string HoverExtraLine(object target)
        {
            try
            {
                // Free slots come from GetEmptySlots via reflection. A non-int result gives -1,
                // and the container produces no line. A 5 by 4 chest with 6 free slots shows "70%
                // used" (style 1), "14 / 20" (style 2) or "Free slots: 6 / 20" (style 3).
                if (target is Container cont && _hoverContainer.Value > 0)
                {
                    Inventory inv = cont.GetInventory();
                    if (inv != null)
                    {
                        object emptyObj = CallValue(inv, "GetEmptySlots");
                        int free = emptyObj is int ? (int)emptyObj : -1;
                        int total = inv.GetWidth() * inv.GetHeight();
                        if (free >= 0)
                        {
                            int used = total - free;
                            switch (_hoverContainer.Value)
                            {
                                // Max(total, 1) keeps a 0 by 0 inventory from dividing by zero.
                                case 1: return Mathf.RoundToInt(100f * used / Mathf.Max(total, 1)) + "% used";
                                case 2: return used + " / " + total;
                                default: return "Free slots: " + free + " / " + total;
                            }
                        }
                    }
                }
                // Both reflected values must be floats and the duration must be positive. When the
                // duration minus the returned time is 0 or less, the line reads "Fermentation
                // done".
                if (target is Fermenter ferm && _hoverFermenter.Value > 0)
                {
                    object remObj = CallValue(ferm, "GetFermentationTime");
                    object durObj = GetField(ferm, "m_fermentationDuration");
                    if (remObj is float && durObj is float)
                    {
                        float remaining = (float)remObj;
                        float duration = (float)durObj;
                        if (duration > 0f)
                        {
                            float done = Mathf.Max(duration - remaining, 0f);
                            if (done <= 0f) return "Fermentation done";
                            return _hoverFermenter.Value == 1
                                ? Mathf.RoundToInt(100f * remaining / duration) + "% done"
                                : MmSs(done) + " remaining";
                        }
                    }
                }
                // One mm:ss entry per slot that has an item and a positive m_cookedTime, joined
                // with "  |  ". With no qualifying slot there is no line.
                if (target is CookingStation cook && _hoverCooking.Value > 0)
                {
                    IEnumerable slots = GetField(cook, "m_slots") as IEnumerable;
                    if (slots != null)
                    {
                        List<string> parts = new List<string>();
                        foreach (object slot in slots)
                        {
                            object item = GetField(slot, "m_item");
                            object t = GetField(slot, "m_cookedTime");
                            if (item != null && t is float && (float)t > 0f) parts.Add(MmSs((float)t));
                        }
                        if (parts.Count > 0) return string.Join("  |  ", parts.ToArray()) + " remaining";
                    }
                }
                // The planting time is stored on the ZDO as DateTime ticks. Elapsed time is
                // network time minus that, and the line shows grow time minus elapsed. A stored
                // value of 0 gives no line.
                if (_plantGrow.Value && target is Plant plant)
                {
                    object growObj = CallValue(plant, "GetGrowTime");
                    ZNetView nview = plant.GetComponent<ZNetView>();
                    if (growObj is float && nview != null && nview.GetZDO() != null && ZNet.instance != null)
                    {
                        float grow = (float)growObj;
                        long planted = nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L);
                        if (planted > 0)
                        {
                            double elapsed = (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
                            // Clamped at 0, so the line switches to "Fully grown" once the grow
                            // time has passed.
                            float remaining = Mathf.Max(grow - (float)elapsed, 0f);
                            return remaining > 0f ? "Fully grown in " + FormatTime(remaining) : "Fully grown";
                        }
                    }
                }
            }
            catch { }
            // Reached when no case produced a line or any step threw, leaving the vanilla hover
            // text unchanged.
            return null;
        }

        private static string MmSs(float seconds)
        {
            // Rounds up to whole seconds: 125.2 becomes 126, shown as "2:06". Minutes are not
            // capped at 59, so 3700 shows as "61:40".
            int t = Mathf.CeilToInt(seconds);
            return (t / 60) + ":" + (t % 60).ToString("00");
        }

        private static object CallValue(object obj, string name)
        {
            if (obj == null) return null;
            // The "|0" suffix marks the zero-parameter lookup. Misses are cached as null, so an
            // absent method costs one scan per type.
            string k = obj.GetType().FullName + "|" + name + "|0";
            if (!_methodCache.TryGetValue(k, out MethodInfo mi))
            {
                mi = null;
                MethodInfo[] methods = obj.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (MethodInfo m in methods)
                {
                    if (m.Name != name || m.GetParameters().Length != 0) continue;
                    mi = m;
                    break;
                }
                _methodCache[k] = mi;
            }
            if (mi == null) return null;
            // An exception from the call returns null, which callers treat like a missing value.
            try { return mi.Invoke(obj, null); }
            catch { return null; }
        }

        private static string FormatTime(float seconds)
        {
            int total = Mathf.CeilToInt(seconds);
            // Under an hour it shows "Xm SSs", e.g. 754 gives "12m 34s". Otherwise it shows hours
            // and minutes without seconds, e.g. 4000 gives "1h 6m".
            if (total < 3600) return (total / 60) + "m " + (total % 60).ToString("00") + "s";
            return (total / 3600) + "h " + ((total % 3600) / 60) + "m";
        }

        // ===================== combined character level (sum of all skills) as an XP bar =====================
        // Sum of all skill levels (plus progress toward each next level), divided by 10
        private static Rect DrawSkillBar(Player local)
        {
            // The skill sum is recomputed at most every 0.25s. Drawing uses the cached fraction on
            // every Repaint.
            if (Time.realtimeSinceStartup >= _nextSkillCheck)
            {
                _nextSkillCheck = Time.realtimeSinceStartup + 0.25f;
                Skills skills = local.GetSkills();
                // When a refresh finds no skills, it returns an empty Rect without drawing, so hit
                // tests against it fail.
                if (skills == null) return new Rect();
                float sum = 0f;
                // Each skill adds its level plus its progress clamped to 0 to 1. Levels summing to
                // 153 with 0.4 of progress give 153.4, so the total is 15.34, the level is 15 and
                // the bar is 34% full.
                foreach (Skills.Skill skill in skills.GetSkillList())
                    sum += skill.m_level + Mathf.Clamp01(skill.GetLevelPercentage());
                float total = sum / 10f;
                int level = Mathf.FloorToInt(total);
                // The message appears only when the level rises above a previously computed
                // positive level.
                if (_lastTotalLevel > 0 && level > _lastTotalLevel && MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Character level " + level + " reached!");
                _lastTotalLevel = level;
                _xpFrac = Mathf.Clamp01(total - level);
            }
            float f = _xpScale.Value;
            // Height is 4 px times XP.Scale, across the full screen width, raised from the bottom
            // by XP.OffsetY. Scale 1.5 and offset 10 on a 1080-high screen give y 1064 and height
            // 6.
            float height = 4f * f;
            Rect r = new Rect(0f, Screen.height - _xpBottom.Value - height, Screen.width, height);
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(r, _white);
            GUI.color = new Color(1f, 0.85f, 0.2f);
            // A dark background first, then a gold fill whose width is the full width times the
            // fraction.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * _xpFrac, r.height), _white);
            GUI.color = Color.white;
            return r;
        }

        private static void ArmorCombinedTooltip(Player local)
        {
            try
            {
                // Throttled to once every 0.5s.
                if (Time.realtimeSinceStartup < _nextArmorCheck) return;
                _nextArmorCheck = Time.realtimeSinceStartup + 0.5f;
                if (!InventoryGui.IsVisible() || InventoryGui.instance == null) return;
                Component armorLabel = GetField(InventoryGui.instance, "m_armorText") as Component;
                if (armorLabel == null) return;
                // UITooltip may sit on the armor label or one of its parents
                object tooltip = null;
                // GetComponentsInParent includes the label itself and walks upward. The second
                // loop over the label's own components runs only if that search found nothing.
                foreach (Component c in armorLabel.GetComponentsInParent<Component>(true))
                    if (c.GetType().Name == "UITooltip") { tooltip = c; break; }
                if (tooltip == null)
                    foreach (Component c in armorLabel.GetComponents<Component>())
                        if (c.GetType().Name == "UITooltip") { tooltip = c; break; }
                if (tooltip == null) return;
                string text = GetField(tooltip, "m_text") as string;
                // "Combined:" marks text that has already been extended, so the line is appended
                // once until the tooltip text is replaced.
                if (string.IsNullOrEmpty(text) || text.Contains("Combined:")) return;

                float armor = 0f, dmg = 0f, block = 0f, move = 0f;
                // Sums over the equipped items. Damage is read inside its own try, so one failing
                // item does not stop the sum.
                foreach (ItemDrop.ItemData item in local.GetInventory().GetEquippedItems())
                {
                    armor += item.GetArmor();
                    try { dmg += item.GetDamage().GetTotalDamage(); } catch { }
                    block += item.GetBaseBlockPower();
                    move += item.m_shared.m_movementModifier;
                }
                // The summed movement modifier is shown as a signed percentage: −0.05 gives "-5%",
                // 0.1 gives "+10%" and 0 gives "+0%".
                SetField(tooltip, "m_text", text + "\n<color=#ffd75e>Combined: Damage " + dmg.ToString("0.#") + "  |  Block " + block.ToString("0.#") + "  |  Armor " + armor.ToString("0.#") + "  |  Movement " + (move >= 0 ? "+" : "") + Mathf.RoundToInt(move * 100f) + "%</color>");
            }
            catch { }
        }

        private static void EnsureStyles()
        {
            // Created lazily because GUI.skin is only usable during OnGUI. The texture and styles
            // are then built once and reused.
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
                _label.normal.textColor = Color.white;
                _small = new GUIStyle(GUI.skin.label) { fontSize = 13 };
                _small.normal.textColor = Color.white;
                _center = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _center.normal.textColor = Color.white;
                _boxLabel = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _boxLabel.normal.textColor = new Color(1f, 0.85f, 0.3f);
                // Uses the game's font when Plugin supplies one; otherwise the IMGUI skin font
                // stays.
                Font f = Plugin.VanillaFont();
                if (f != null)
                {
                    _label.font = f;
                    _small.font = f;
                    _center.font = f;
                    _boxLabel.font = f;
                }
            }
        }

        private static void Panel(Rect r, float alpha)
        {
            GUI.color = new Color(0f, 0f, 0f, alpha);
            GUI.DrawTexture(r, _white);
            GUI.color = Color.white;
        }

        // Applies the saved offsets and scales to the HUD elements every frame
        public static void LateUpdate()
        {
            try
            {
                // Keep the cursor free while the HUD editor is open
                if (_editActive)
                {
                    // Done here each frame as well as in MouseCapturePostfix.
                    Cursor.visible = true;
                    Cursor.lockState = CursorLockMode.None;
                }
                Hud hud = Hud.instance;
                // Nothing is applied until Hud.instance exists.
                if (hud == null) return;
                float now = Time.realtimeSinceStartup;
                foreach (BarDef bar in Bars)
                {
                    if (bar.Rt == null)
                    {
                        // retry the lookup at most every 2s while the element is missing
                        if (now < bar.NextResolve) continue;
                        // The lookup is retried at most every 2s, and an exception counts as not
                        // found.
                        bar.NextResolve = now + 2f;
                        try { bar.Rt = bar.Get(hud); } catch { }
                        if (bar.Rt == null)
                        {
                            bar.HasRect = false;
                            continue;
                        }
                        // element came up late (HUD still loading) or was rebuilt: adopt the current layout as its
                        // default, with no offset applied to it yet
                        bar.HasDefault = false;
                        bar.LastApplied = Vector2.zero;
                        // The graphics list and canvas scale are rebuilt only when the element is
                        // resolved again.
                        CacheGraphics(bar);
                    }
                    RectTransform rt = bar.Rt;
                    if (!bar.HasDefault)
                    {
                        // Captured right after resolving, before this method applies any scale, so
                        // it is the element's current scale at that moment.
                        bar.DefaultScale = rt.localScale;
                        bar.HasDefault = true;
                    }
                    // Offsets and scale apply only while both the editor feature and the element's
                    // own switch are on. Otherwise offset 0 and scale 1 are used, which puts the
                    // element back.
                    bool enabled = _hudEditor.Value && (bar.Enabled == null || bar.Enabled.Value);
                    Vector2 off = enabled ? new Vector2(bar.OX.Value, bar.OY.Value) : Vector2.zero;
                    float scale = enabled ? bar.Scale.Value : 1f;
                    // Elements with no offset, scale 1 and nothing applied before are skipped,
                    // leaving the vanilla layout alone. Example: vanilla (100,50) with offset
                    // (10,0) gives a base of (110,50) − (10,0) = (100,50) and is set to (110,50)
                    // each frame. Turning the element off applies (0,0) once, restoring (100,50),
                    // and from then on the skip takes over.
                    if (off != Vector2.zero || !Mathf.Approximately(scale, 1f) || bar.LastApplied != Vector2.zero || !Mathf.Approximately(bar.LastScale, 1f))
                    {
                        Vector2 back = rt.anchoredPosition - bar.LastApplied;
                        rt.anchoredPosition = back + off;
                        bar.LastApplied = off;
                        bar.LastScale = scale;
                        // Scale multiplies the captured default, so 1.2 on a default of (1,1,1)
                        // gives 1.2 each frame.
                        rt.localScale = bar.DefaultScale * scale;
                    }
                    // Visibility is tracked only in edit mode and only for enabled elements,
                    // because it only feeds picking and outlines.
                    if (!_editActive || !enabled) continue;
                    // visibility checks (activeInHierarchy + every graphic's component/activeInHierarchy) run ~every 0.25s
                    // in F7 edit mode, not every frame
                    if (now >= bar.NextVisibleCheck || bar == _dragBar)
                    {
                        // The dragged bar refreshes every frame, so its outline follows the mouse.
                        bar.NextVisibleCheck = now + 0.25f;
                        RefreshVisible(bar);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops placement of the remaining bars for this frame and is only
                // logged.
                Plugin.Log.LogWarning("Better Better UI bar placement failed: " + e.Message);
            }
        }

        // Screen box of an element: union of its enabled, non-transparent graphics.
        // Empty texts are skipped, so a label without a caption draws no box.
        private static void RefreshVisible(BarDef bar)
        {
            // Starts out invisible, so each early return leaves the bar unpickable.
            bar.Visible = false;
            bar.HasRect = false;
            if (bar.Rt == null || !bar.Rt.gameObject.activeInHierarchy) return;
            bool any = false;
            Rect union = new Rect();
            for (int i = 0; i < bar.Graphics.Count; i++)
            {
                Component g = bar.Graphics[i];
                if (g == null || !g.gameObject.activeInHierarchy) continue;
                Behaviour b = g as Behaviour;
                if (b != null && !b.enabled) continue;
                object color = GetProp(g, "color");
                // Graphics with alpha under 0.03 count as invisible. The colour is read by
                // reflection, so components without a Color property are kept.
                if (color is Color c && c.a < 0.03f) continue;
                if (g.GetType().Name.Contains("Text") && string.IsNullOrEmpty(GetProp(g, "text") as string)) continue;
                Rect wr = ScreenRectOf(bar.GraphicRts[i]);
                // Rects under 2 px in either direction are ignored.
                if (wr.width < 2f || wr.height < 2f) continue;
                // skip screen-sized wrappers
                if (wr.width > Screen.width * 0.85f && wr.height > Screen.height * 0.85f) continue;
                // The union grows to the bounding box of all remaining rects.
                if (!any) { union = wr; any = true; }
                else
                {
                    float minX = Mathf.Min(union.xMin, wr.xMin), minY = Mathf.Min(union.yMin, wr.yMin);
                    float maxX = Mathf.Max(union.xMax, wr.xMax), maxY = Mathf.Max(union.yMax, wr.yMax);
                    union = new Rect(minX, minY, maxX - minX, maxY - minY);
                }
            }
            if (!any)
            {
                // no visible graphic: fall back to the element rect alone only for small elements, not panels
                Rect selfRect = ScreenRectOf(bar.Rt);
                // The element's own rect is used only if it is at least 2 px and at most 60% of
                // the screen in each direction.
                if (selfRect.width < 2f || selfRect.height < 2f || selfRect.width > Screen.width * 0.6f || selfRect.height > Screen.height * 0.6f)
                    return;
                union = selfRect;
            }
            // Oversized boxes are cut to 65% of the screen width and 55% of its height around
            // their centre, so one element can't cover most of the screen as a click target.
            float maxW = Screen.width * 0.65f, maxH = Screen.height * 0.55f;
            if (union.width > maxW) union = new Rect(union.center.x - maxW / 2f, union.y, maxW, union.height);
            if (union.height > maxH) union = new Rect(union.x, union.center.y - maxH / 2f, union.width, maxH);
            bar.ScreenRect = union;
            bar.HasRect = true;
            bar.Visible = true;
        }

        public static void Draw(bool editMode)
        {
            try
            {
                // Outside edit mode only Repaint draws; in edit mode the mouse events are handled too.
                EventType eventType = Event.current.type;
                // Layout and key events are dropped. Outside edit mode only Repaint draws; in edit
                // mode, mouse down, drag, up and scroll also reach HandleEdit.
                if (!editMode && eventType != EventType.Repaint) return;
                if (editMode && eventType != EventType.Repaint &&
                    eventType != EventType.MouseDown && eventType != EventType.MouseDrag &&
                    eventType != EventType.MouseUp && eventType != EventType.ScrollWheel) return;
                EnsureStyles(); // builds _white (+ label styles) before any GUI.DrawTexture below
                // Runs before the local-player check, so the character select screen, where no
                // player exists, still gets its stats.
                DrawCharacterSelectStats();
                Player local = Player.m_localPlayer;
                if (local == null) return;
                bool repaint = eventType == EventType.Repaint;
                // The tooltip is only touched on Repaint.
                if (repaint && _combinedTooltip.Value) ArmorCombinedTooltip(local);
                Rect xpRect = new Rect();
                bool hasXp = _skillXpBar.Value;
                // The XP rect is computed and drawn on Repaint, and _lastXpRect is reused for
                // mouse events. With the bar off, the rect stays empty and can't be hit.
                if (hasXp) xpRect = repaint ? DrawSkillBar(local) : _lastXpRect;
                if (repaint) _lastXpRect = xpRect;
                if (editMode && _hudEditor.Value) HandleEdit(xpRect, hasXp);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Better Better UI draw failed: " + e.Message);
            }
        }

        private static void HandleEdit(Rect xpRect, bool hasXp)
        {
            Event e = Event.current;
            // Picking happens before drawing, so the outline shows what a click would grab on this
            // event.
            Vector2 mouse = e.mousePosition;
            BarDef barHit = PickBar(mouse); // visible+enabled only
            bool hitXp = hasXp && xpRect.Contains(mouse);
            // The party box drag wins over any bar behind it
            bool overParty = PartyEditRect.width > 0f && PartyEditRect.Contains(mouse);

            if (e.type == EventType.Repaint)
            {
                foreach (BarDef bar in Bars)
                {
                    if (!bar.Visible || !bar.HasRect || EditorHidden(bar) || bar.Enabled == null || !bar.Enabled.Value) continue;
                    // The outline goes to the dragged bar, or to the hovered bar only when nothing
                    // is being dragged.
                    bool active = bar == _dragBar || (bar == barHit && _dragBar == null);
                    if (active) DrawOutline(bar.ScreenRect, 1f, 2f);
                    // Every pickable element gets a name tag in edit mode, whether highlighted or
                    // not.
                    DrawLabelTag(bar.ScreenRect, bar.Label, active);
                }
                if (hasXp)
                {
                    bool active = _dragXp || (hitXp && !_dragXp);
                    if (active) DrawOutline(xpRect, 1f, 2f);
                    DrawLabelTag(xpRect, "XP Bar", active);
                }
                string hint = "HUD edit: drag an element to move it, scroll over it to resize, F7 to finish.";
                Rect hintR = new Rect(16f, Screen.height - 30f, 760f, 24f);
                _small.fontSize = 15;
                _small.fontStyle = FontStyle.Bold;
                _small.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
                // The hint is drawn twice, a dark copy 1 px down and right as a shadow and then
                // gold. The shared _small style is changed here, and its colour is reset to white
                // afterwards.
                GUI.Label(new Rect(hintR.x + 1f, hintR.y + 1f, hintR.width, hintR.height), hint, _small);
                _small.normal.textColor = new Color(1f, 0.85f, 0.3f);
                GUI.Label(hintR, hint, _small);
                _small.normal.textColor = Color.white;
            }
            // Returns after painting, so outlines still draw, but no click, drag or scroll over
            // the party box reaches the bars.
            if (overParty) return; // the party box handles this input
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                // A press on empty space clears both drags and leaves the event unused for other
                // GUI code. A bar takes precedence over the XP bar.
                _dragBar = barHit;
                _dragXp = barHit == null && hitXp;
                _lastMouse = mouse;
                if (_dragBar != null || _dragXp) { e.Use(); return; }
            }
            else if (e.type == EventType.MouseDrag && (_dragBar != null || _dragXp))
            {
                Vector2 d = mouse - _lastMouse;
                _lastMouse = mouse;
                if (_dragBar != null)
                {
                    // Mouse pixels are converted to canvas units: at canvas scale 2, a 20 px drag
                    // to the right adds 10 to OffsetX. The y delta is subtracted because GUI y
                    // grows downward while anchoredPosition y grows upward.
                    float cs = Mathf.Max(_dragBar.CanvasScale, 0.1f);
                    _dragBar.OX.Value += d.x / cs;
                    _dragBar.OY.Value -= d.y / cs;
                }
                else
                {
                    // XP offsets change in raw pixels and are clamped: x to 0 through width−80,
                    // and the distance from the bottom to 0 through height−40. Dragging up 10 px
                    // raises the bar by 10.
                    _xpX.Value = Mathf.Clamp(_xpX.Value + d.x, 0f, Screen.width - 80f);
                    _xpBottom.Value = Mathf.Clamp(_xpBottom.Value - d.y, 0f, Screen.height - 40f);
                }
                e.Use();
                return;
            }
            else if (e.type == EventType.MouseUp && (_dragBar != null || _dragXp))
            {
                _dragBar = null;
                _dragXp = false;
                // The config is written to disk once when the drag ends, not on every move.
                if (_config != null) _config.Save();
                e.Use();
                return;
            }
            else if (e.type == EventType.ScrollWheel)
            {
                // Scroll resizes the dragged bar first, otherwise the hovered one. The XP bar is
                // resized only when no bar is targeted.
                BarDef target = _dragBar ?? barHit;
                if (target != null)
                {
                    // Each wheel event changes scale by 0.05 times the delta, in the opposite
                    // direction: a delta of 3 subtracts 0.15. The result is clamped to the
                    // config's 0.5 to 2.5.
                    target.Scale.Value = Mathf.Clamp(target.Scale.Value - e.delta.y * 0.05f, 0.5f, 2.5f);
                    if (_config != null) _config.Save();
                    e.Use();
                    return;
                }
                if (hitXp)
                {
                    // Same step for the XP bar, clamped to 0.6 to 2 and saved at once.
                    _xpScale.Value = Mathf.Clamp(_xpScale.Value - e.delta.y * 0.05f, 0.6f, 2f);
                    if (_config != null) _config.Save();
                    e.Use();
                }
            }
        }
    }
}
