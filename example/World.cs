// Stand-in world for the example host: a small scene of the game's stand-in objects (a local
// player, a teammate in view of the camera, the HUD and the game's singletons). Not the game.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The public fields are handles to the objects Create puts into the scene, so the example can
    /// change and read them between frames without searching the scene.
    /// </summary>
    public class World
    {
        public Player Local, Teammate;
        /// <summary>
        /// A second routed-RPC endpoint for peer 2002, the same peer Create sets as owner of Bob's
        /// network object; handlers registered on it stand for the teammate's side of a call.
        /// </summary>
        public ZRoutedRpc TeammatePeer;
        public Camera Camera;
        public Hud Hud;
        public Canvas Canvas;
        public MessageHud Messages;
        public Chat Chat;
        public InventoryGui InventoryGui;
        public InventoryGrid PlayerGrid;
        public Container Chest;
        public Fermenter Fermenter;
        public CookingStation CookingStation;
        public Plant Plant;

        /// <summary>A new scene: Alice (id 1, peer 1001) at the origin looking along +z, Bob (id 2, peer 2002) 8 m ahead.</summary>
        public static World Create()
        {
            // The scene, the network list and the loaded resources are static, so they are cleared
            // first; without this a second Create would also hold the objects of the previous one.
            GameObject.ClearScene();
            ZRoutedRpc.Network.Clear();
            Resources.Loaded.Clear();
            Resources.Loaded.Add(new Font("Norse"));
            var w = new World();
            // The local endpoint is peer 1001, which matches the owner peer given to Alice's
            // network object below.
            ZRoutedRpc.instance = new ZRoutedRpc(1001L);
            w.TeammatePeer = new ZRoutedRpc(2002L);

            // The game-wide components all share this one object.
            var game = new GameObject("_GameMain");
            game.AddComponent<ZNet>();
            w.Messages = game.AddComponent<MessageHud>();
            w.Chat = game.AddComponent<Chat>();
            game.AddComponent<Console>();
            game.AddComponent<ObjectDB>();
            game.AddComponent<GameCamera>();
            w.InventoryGui = game.AddComponent<InventoryGui>();

            // The camera stands at eye height over the origin with its default rotation, so it
            // looks along +z, toward the teammate.
            w.Camera = new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();
            w.Camera.transform.position = new Vector3(0f, 1.6f, 0f);

            // Alice becomes the local player right after she is created, and before anything else
            // is added that might read Player.m_localPlayer.
            w.Local = AddPlayer(1L, "Alice", 1001L, Vector3.zero);
            Player.m_localPlayer = w.Local;
            w.Teammate = AddPlayer(2L, "Bob", 2002L, new Vector3(0f, 0f, 8f));
            // The box is 1 × 2 × 1 m centred 1 m up, so it spans y 0 to 2 and z 7.5 to 8.5 around
            // Bob; a straight line from the camera at y 1.6 along +z enters it at z 7.5.
            var body = w.Teammate.gameObject.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            body.size = new Vector3(1f, 2f, 1f);

            // HUD elements go under a hudroot that is stretched over the canvas, so anything that
            // moves, scales or hides hudroot takes all of them along.
            var canvas = new GameObject("HudCanvas", typeof(RectTransform), typeof(Canvas));
            w.Canvas = canvas.GetComponent<Canvas>();
            var root = new GameObject("hudroot", typeof(RectTransform));
            root.transform.SetParent(canvas.transform);
            Stretch((RectTransform)root.transform);
            w.Hud = canvas.AddComponent<Hud>();
            w.Hud.m_rootObject = root;
            // The health bar is anchored at the bottom-left corner, 160 px right and 40 px up; the
            // stamina bar on the next line is anchored at the bottom centre, 60 px up.
            w.Hud.m_healthBarRoot = Element("HealthBar", root.transform, new Vector2(0f, 0f), new Vector2(160f, 40f), new Vector2(240f, 30f));
            w.Hud.m_staminaBar2Root = Element("StaminaBar2", root.transform, new Vector2(0.5f, 0f), new Vector2(0f, 60f), new Vector2(300f, 20f));
            w.Hud.m_foodBarRoot = Element("FoodBar", root.transform, new Vector2(0f, 0f), new Vector2(100f, 90f), new Vector2(120f, 40f));
            w.Hud.m_gpRoot = Element("GuardianPower", root.transform, new Vector2(0f, 0f), new Vector2(60f, 160f), new Vector2(64f, 64f));
            // These elements get no Hud field; they exist only as named children of hudroot.
            Element("StatusEffects", root.transform, new Vector2(1f, 1f), new Vector2(-200f, -40f), new Vector2(300f, 48f));
            Element("Hotbar", root.transform, new Vector2(0f, 1f), new Vector2(300f, -50f), new Vector2(560f, 70f));
            Element("Minimap", root.transform, new Vector2(1f, 1f), new Vector2(-120f, -130f), new Vector2(200f, 200f));
            Element("crosshair", root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(16f, 16f));
            w.Hud.m_hoverName = new GameObject("HoverName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            w.Hud.m_hoverName.transform.SetParent(root.transform);
            // The enemy HUD gets its own object under the canvas, outside hudroot.
            new GameObject("EnemyHud", typeof(RectTransform), typeof(EnemyHud)).transform.SetParent(canvas.transform);
            w.PlayerGrid = new GameObject("PlayerGrid", typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            w.PlayerGrid.transform.SetParent(canvas.transform);
            w.InventoryGui.m_playerGrid = w.PlayerGrid;
            // The armor value text is a child of the object with the tooltip, so
            // GetComponentInParent<UITooltip> called from the text finds this tooltip.
            var armor = new GameObject("Armor", typeof(RectTransform), typeof(UITooltip));
            armor.transform.SetParent(canvas.transform);
            armor.GetComponent<UITooltip>().m_text = "Armor";
            w.InventoryGui.m_armorText = new GameObject("ArmorValue", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            w.InventoryGui.m_armorText.transform.SetParent(armor.transform);

            // The interactables are made empty; the example adds items to the chest later.
            w.Chest = new GameObject("piece_chest_wood", typeof(Container)).GetComponent<Container>();
            w.Fermenter = new GameObject("fermenter", typeof(Fermenter)).GetComponent<Fermenter>();
            w.CookingStation = new GameObject("piece_cookingstation", typeof(CookingStation)).GetComponent<CookingStation>();
            // ZNetView is listed before Plant, so it already exists if Plant's Awake runs as the
            // components are added; that Awake needs it to record the planting time.
            w.Plant = new GameObject("sapling_carrot", typeof(ZNetView), typeof(Plant)).GetComponent<Plant>();
            return w;
        }

        /// <summary>The start scene's character select screen, its name label and these profiles, the first selected.</summary>
        public static FejdStartup CharacterSelect(params PlayerProfile[] profiles)
        {
            var startup = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            // The name label is a child of the select screen.
            startup.m_characterSelectScreen = new GameObject("CharacterSelection", typeof(RectTransform));
            startup.m_csName = new GameObject("CharacterName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            startup.m_csName.transform.SetParent(startup.m_characterSelectScreen.transform);
            startup.m_profiles.AddRange(profiles);
            return startup;
        }

        /// <summary>
        /// The ZNetView comes with the object, so its ZDO exists when the owner peer is set on it.
        /// </summary>
        public static Player AddPlayer(long id, string name, long ownerPeer, Vector3 position)
        {
            var go = new GameObject("Player", typeof(ZNetView));
            Player p = go.AddComponent<Player>();
            p.m_playerID = id;
            p.m_playerName = name;
            p.transform.position = position;
            go.GetComponent<ZNetView>().GetZDO().m_owner = ownerPeer;
            return p;
        }

        /// <summary>
        /// Full-range anchors with a zero size delta make the rect exactly as large as its parent.
        /// </summary>
        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
        }

        /// <summary>A HUD element: a rect anchored at the given point of the screen, with a sized Image child.</summary>
        public static RectTransform Element(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            // With both anchors at one point, anchoredPosition is an offset from that point of the
            // parent; for the Minimap, anchor (1, 1) and (-120, -130) place it 120 px left of and
            // 130 px below the top-right corner.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            // The Image child gets the element's size, so the drawn area matches the rect.
            var image = new GameObject("Image", typeof(RectTransform), typeof(Image));
            image.transform.SetParent(go.transform);
            ((RectTransform)image.transform).sizeDelta = size;
            return rt;
        }
    }
}
