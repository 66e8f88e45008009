// Stand-in for the game's scenes: the ship with four players, the terminal, the HUD, a door to the factory and
// a few item kinds. Every machine builds the same scene, so the object ids match; a joining client builds it with no
// local player and takes the one the host gives it.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public static class World
{
    public static readonly Dictionary<string, Item> Kinds = new Dictionary<string, Item>();

    /// <summary>Builds the ship scene after the network started; `local` is this machine's player index (-1 on a joining client).</summary>
    public static void Build(int local)
    {
        var nm = NetworkManager.Singleton;
        var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        gnm.isHostingGame = nm != null && nm.IsServer;
        var ship = new GameObject("HangarShip").transform;
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var items = ScriptableObject.CreateInstance<AllItemsList>();
        Kind(items, prefabs.transform, "Flashlight", 1.05f, false, false, 15, typeof(FlashlightItem));
        Kind(items, prefabs.transform, "Tin cup", 1.05f, false, true, 0, typeof(GrabbableObject));
        Kind(items, prefabs.transform, "Brass bell", 1.1f, false, true, 0, typeof(GrabbableObject));
        Kind(items, prefabs.transform, "Big crate", 1.4f, true, true, 0, typeof(GrabbableObject));

        var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        var players = new PlayerControllerB[4];
        for (int i = 0; i < players.Length; i++)
        {
            var go = new GameObject("Player" + i);
            go.transform.SetParent(ship, false);
            go.transform.position = new Vector3(2f * i, 0f, 0f);
            var no = go.AddComponent<NetworkObject>();
            // The id and owner are set by hand so that every machine's copy of a player matches;
            // real Netcode for GameObjects assigns NetworkObjectId itself when an object spawns
            // and gives no public setter for it.
            no.NetworkObjectId = 1000UL + (ulong)i;
            no.OwnerClientId = (ulong)i;
            var p = go.AddComponent<PlayerControllerB>();
            p.playerUsername = "Player" + i;
            p.playerClientId = (ulong)i;
            p.isInHangarShipRoom = true;
            p.quickMenuManager = menu;
            var eye = new GameObject("Camera");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.gameplayCamera = eye.AddComponent<Camera>();
            p.gameplayCamera.enabled = false;
            p.localItemHolder = p.serverItemHolder = eye.transform;
            p.helmetLight = eye.AddComponent<Light>();
            p.helmetLight.enabled = false;
            p.itemAudio = Child(go, "ItemAudio").AddComponent<AudioSource>();
            p.movementAudio = Child(go, "MovementAudio").AddComponent<AudioSource>();
            players[i] = p;
            // Every machine, a joining client included, spawns the four players here; in Netcode
            // for GameObjects only the server may call Spawn, and a client's call throws.
            no.Spawn();
        }
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = players;
        round.allItemsList = items;
        round.propsContainer = ship;
        if (local >= 0)
        {
            round.ClientPlayerList[(ulong)local] = local;
            players[local].BecomeLocalPlayer();
        }
        if (nm != null && nm.IsListening)
        {
            Rpc.Register();
            nm.OnClientConnectedCallback += round.OnClientConnect;
            nm.OnClientDisconnectCallback += round.OnClientDisconnect;
        }
        var scrap = new GameObject("SpawnedScrap").transform;
        new GameObject("RoundManager").AddComponent<RoundManager>().spawnedScrapContainer = scrap;
        var door = new GameObject("EntranceTeleportA").AddComponent<EntranceTeleport>();
        door.exitPoint = new GameObject("FactoryEntrance").transform;
        door.exitPoint.position = new Vector3(0f, -200f, 0f);

        BuildTerminal(ship);
        BuildHud();
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // An item kind: its Item and a prefab with a mesh, a collider to grab it by and a scan node.
    static void Kind(AllItemsList list, Transform prefabs, string name, float weight, bool twoHanded, bool scrap, int credits, System.Type type)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.weight = weight;
        item.twoHanded = twoHanded;
        item.isScrap = scrap;
        item.creditsWorth = credits;
        item.minValue = scrap ? 30 : 0;
        item.maxValue = scrap ? 90 : 0;
        item.restingRotation = new Vector3(0f, 90f, 0f);
        var tex = new Texture2D(32, 32) { name = name + " icon" };
        item.itemIcon = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        item.itemIcon.name = name + " icon";

        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        go.layer = 6;
        go.tag = "PhysicsProp";
        go.AddComponent<NetworkObject>();
        var size = twoHanded ? new Vector3(0.8f, 0.6f, 0.6f) : new Vector3(0.2f, 0.2f, 0.3f);
        go.AddComponent<BoxCollider>().size = size;
        var g = (GrabbableObject)go.AddComponent(type);
        g.itemProperties = item;
        var model = Child(go, "Model");
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + " mesh", bounds = new Bounds(Vector3.zero, size) };
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = name } };
        Child(go, "ScanNode").AddComponent<ScanNodeProperties>();
        if (g is FlashlightItem light)
        {
            light.flashlightBulb = Child(go, "Bulb").AddComponent<Light>();
            light.flashlightBulbGlow = Child(go, "Glow").AddComponent<Light>();
            light.flashlightBulb.enabled = light.flashlightBulbGlow.enabled = false;
        }
        item.spawnPrefab = go;
        NetworkManager.Singleton?.AddNetworkPrefab(go);
        list.itemsList.Add(item);
        Kinds[name.ToLowerInvariant().Split(' ')[^1]] = item;
    }

    /// <summary>Host: a new item of a kind, spawned on the network at a point (scrap with its value on every machine).</summary>
    public static GrabbableObject Spawn(Item kind, Vector3 at)
    {
        var go = Object.Instantiate(kind.spawnPrefab, at, Quaternion.identity, StartOfRound.Instance.propsContainer);
        var g = go.GetComponent<GrabbableObject>();
        g.NetworkObject.Spawn();
        if (kind.isScrap)
            RoundManager.Instance.SyncScrapValuesClientRpc(new[] { new NetworkObjectReference(g.NetworkObject) }, new[] { Random.Range(kind.minValue, kind.maxValue) });
        return g;
    }

    static void BuildTerminal(Transform ship)
    {
        var canvas = Canvas("TerminalCanvas");
        canvas.enabled = false;
        var terminal = canvas.gameObject.AddComponent<Terminal>();
        var text = Text(canvas.transform, "ScreenText", new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), new Vector2(900f, 700f), 18f);
        terminal.screenText = text.gameObject.AddComponent<TMP_InputField>();
        terminal.screenText.textComponent = text;
        terminal.screenText.text = "\n\n\nWelcome to the ship's terminal.\nType \"Help\" for a list of commands.\n\n";
        terminal.words["help"] = Node(">STORE\nTo see the company store's selection of useful items.\n\n");
        terminal.words["store"] = Node("Welcome to the company store.\n* Flashlight // Price: $15\n\n");
        terminal.unknownWordNode = Node("[There is no action for that word.]\n\n");
        terminal.unknownWordNode.clearPreviousText = false;
    }

    static TerminalNode Node(string text)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text;
        n.clearPreviousText = true;
        return n;
    }

    static void BuildHud()
    {
        var canvas = Canvas("HUDCanvas");
        var hud = canvas.gameObject.AddComponent<HUDManager>();
        hud.weightCounter = Text(canvas.transform, "WeightCounter", new Vector2(0f, 1f), new Vector2(60f, -130f), new Vector2(140f, 40f), 24f);
        hud.weightCounter.text = "0 lb";
        hud.chatText = Text(canvas.transform, "ChatText", new Vector2(0f, 0f), new Vector2(30f, 300f), new Vector2(500f, 200f), 16f);
        hud.tipsPanelHeader = Text(canvas.transform, "TipHeader", new Vector2(1f, 0.5f), new Vector2(-460f, 120f), new Vector2(420f, 40f), 24f);
        hud.tipsPanelBody = Text(canvas.transform, "TipBody", new Vector2(1f, 0.5f), new Vector2(-460f, 80f), new Vector2(420f, 80f), 18f);
        hud.tipsPanelHeader.gameObject.SetActive(false);
        hud.tipsPanelBody.gameObject.SetActive(false);
        hud.itemSlotIcons = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            var rt = new GameObject("Slot" + i, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(canvas.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(60f, 60f);
            rt.anchoredPosition = new Vector2(-105f + 70f * i, 50f);
            hud.itemSlotIcons[i] = rt.gameObject.AddComponent<Image>();
            hud.itemSlotIcons[i].enabled = false;
        }
    }

    static Canvas Canvas(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        return canvas;
    }

    static TextMeshProUGUI Text(Transform parent, string name, Vector2 anchor, Vector2 at, Vector2 size, float fontSize)
    {
        var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = at;
        rt.sizeDelta = size;
        var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        t.fontSize = fontSize;
        return t;
    }
}
