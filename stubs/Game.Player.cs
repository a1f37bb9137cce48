/*
 * Stand-in for the game's player side (the game's types, global namespace): characters and the
 * player with placement, interaction and teleport, pieces and piece tables, items, the map, the
 * console, messages, text input and localization, each in its plainest working form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class HitData
{
    public float m_damage;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => m_health -= hit.m_damage;
}

public class Humanoid : Character { }

public class VisEquipment : MonoBehaviour { }

public class PlayerController : MonoBehaviour
{
    private Player m_character;
    private void Awake() => m_character = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) => m_character != null;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon }

    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public PieceTable m_buildPieces;
    public GameObject m_visual;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    private Piece m_selectedPiece;
    private Vector3 m_placePoint;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTarget;
    private Quaternion m_teleportRotation;

    private void Awake()
    {
        m_localPlayer = this;
        if (m_visual == null)
        {
            m_visual = new GameObject("Visual");
            m_visual.transform.SetParent(transform, false);
            Mesh body = new Mesh { name = "Body", vertices = new[] { new Vector3(-0.3f, 0f, 0f), new Vector3(0.3f, 0f, 0f), new Vector3(0f, 1.8f, 0f), new Vector3(0f, 0.9f, 0.3f) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
            m_visual.AddComponent<MeshFilter>().sharedMesh = body;
            m_visual.AddComponent<MeshRenderer>();
        }
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public GameObject GetVisual() => m_visual;

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    /// The game's rule: no ore or metal through a portal unless everything is allowed.
    public bool IsTeleportable(bool allowAll) => allowAll || m_inventory.All(item => item.m_shared.m_teleportable);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShowTeleportAnimation() => m_teleporting;

    public bool IsTeleporting() => m_teleporting;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTarget = pos;
        m_teleportRotation = rot;
        return true;
    }

    private void Update()
    {
        if (!m_teleporting) return;
        m_teleportTimer += Time.deltaTime;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTarget;
        transform.rotation = m_teleportRotation;
        m_teleporting = false;
    }

    /// Walks to a point on the ground, when the player takes input.
    public bool MoveTo(float x, float z)
    {
        if (!TakeInput() || !GetComponent<PlayerController>().TakeInput(false)) return false;
        Vector3 p = new Vector3(x, 0f, z);
        p.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
        transform.position = p;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(this);
    }

    /// What a click with the hammer does: pick the piece from the build menu, set up and move
    /// the placement ghost, then place.
    public bool BuildAt(string pieceName, float x, float z)
    {
        UpdateAvailablePiecesList();
        Piece piece = m_buildPieces?.m_availablePieces.FirstOrDefault(p => Utils.GetPrefabName(p.gameObject) == pieceName);
        if (piece == null)
        {
            Message(MessageHud.MessageType.Center, pieceName + " is not in the build menu");
            return false;
        }
        m_selectedPiece = piece;
        m_placePoint = new Vector3(x, 0f, z);
        SetupPlacementGhost();
        UpdatePlacementGhost(false);
        bool placed = TryPlacePiece(piece);
        UnityEngine.Object.DestroyImmediate(m_placementGhost);
        m_placementGhost = null;
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) UnityEngine.Object.DestroyImmediate(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = UnityEngine.Object.Instantiate(m_selectedPiece.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = m_selectedPiece.gameObject.name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Vector3 p = m_placePoint;
        p.y = ZoneSystem.instance.GetGroundHeight(p);
        m_placementGhost.transform.position = p;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        // Only the water rule is checked, so the status is only ever Valid or Invalid. The game's
        // ghost update also raycasts against the world and can give the other statuses.
        m_placementStatus = piece.m_noInWater && p.y < WorldGenerator.WaterLevel ? PlacementStatus.Invalid : PlacementStatus.Valid;
        piece.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        // Places the piece without checking or consuming its resources, which the game does unless
        // building costs are switched off.
        GameObject placed = UnityEngine.Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.name = piece.gameObject.name;
        piece.m_placeEffect?.Create(placed.transform.position, placed.transform.rotation);
        return true;
    }

    /// The nearest hoverable object within reach.
    public GameObject GetHoverObject()
    {
        Hoverable best = null;
        float bestDistance = 3f;
        // Picks the nearest object within 3 metres of the player from all live objects. The game
        // instead raycasts from the camera.
        foreach (MonoBehaviour b in EngineLoop.AllLive<MonoBehaviour>())
            if (b is Hoverable h && Vector3.Distance(b.transform.position, transform.position) < bestDistance)
            {
                best = h;
                bestDistance = Vector3.Distance(b.transform.position, transform.position);
            }
        return (best as Component)?.gameObject;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public bool m_teleportable = true;
        }
        public SharedData m_shared = new SharedData();
    }
    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 pos, Quaternion rot) =>
        m_effectPrefabs.Where(e => e.m_prefab != null).Select(e => UnityEngine.Object.Instantiate(e.m_prefab, pos, rot)).ToArray();
}

public class Piece : MonoBehaviour
{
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
    public bool m_noInWater;
    public bool m_canBeRemoved = true;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];
    public bool m_invalidPlacementHighlight;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(Player player)
    {
        // Keeps every enabled piece. The game also requires the player to know the piece and to
        // meet its station and other conditions.
        m_availablePieces = m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p != null && p.m_enabled).ToList();
    }
}

public class TeleportWorld : MonoBehaviour { }
public class ZSFX : MonoBehaviour { }
public class WispSpawner : MonoBehaviour { public GameObject m_wispPrefab; }

public class PrivateArea : MonoBehaviour
{
    public EffectList m_activateEffect = new EffectList();
}

public class MaterialMan
{
    private static MaterialMan _instance;
    public static MaterialMan instance => _instance ??= new MaterialMan();
    public readonly Dictionary<(GameObject, int), object> m_values = new Dictionary<(GameObject, int), object>();
    /// <summary>
    /// Only records the value by object and property id, and nothing reaches any renderer. The
    /// game's MaterialMan applies it to the object's renderers.
    /// </summary>
    public void SetValue(GameObject go, int nameID, Color value, bool ignoreCache = false) => m_values[(go, nameID)] = value;
    public void ResetValue(GameObject go, int nameID) => m_values.Remove((go, nameID));
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayFraction = 0.5f;
    /// Seconds of a whole day: the day fraction moves on with the frame loop's time.
    public float m_dayLengthSec = 600f;
    private void Awake() => instance = this;
    private void Update() => m_dayFraction = (m_dayFraction + Time.deltaTime / m_dayLengthSec) % 1f;
    public float GetDayFraction() => m_dayFraction;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public string m_StartLocation = "StartTemple";
    private void Awake() => instance = this;
}

public static class ZInput
{
    public static Vector3 pointerPosition;
    private static readonly HashSet<string> Pressed = new HashSet<string>();
    private static int _frame;

    /// The host presses a key or button for the coming frame.
    public static void Press(string button)
    {
        if (_frame != Time.frameCount) Pressed.Clear();
        _frame = Time.frameCount;
        Pressed.Add(button);
    }

    public static bool GetButtonDown(string button) => _frame == Time.frameCount - 1 && Pressed.Contains(button);
    public static bool GetKeyDown(KeyCode key) => GetButtonDown(key.ToString());
}

namespace UnityEngine
{
    public enum KeyCode { Escape, M, Return }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();
    public Action<MessageType, string> m_onMessage;
    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add(text);
        m_onMessage?.Invoke(type, text);
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    private int m_charLimit;
    public string m_topic = "";
    private void Awake() => instance = this;
    public bool IsVisible() => m_queuedSign != null;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = Localization.instance.Localize(topic);
        m_charLimit = charLimit;
    }

    /// The player typed text and pressed enter.
    public void Submit(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class Localization
{
    private static Localization _instance;
    public static Localization instance => _instance ??= new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string> { { "KEY_Use", "E" }, { "KEY_AltPlace", "Shift" }, { "piece_use", "Use" },
        { "biome_meadows", "Meadows" }, { "biome_swamp", "Swamp" }, { "biome_mountain", "Mountains" }, { "biome_blackforest", "Black Forest" },
        { "biome_plains", "Plains" }, { "biome_ashlands", "Ashlands" }, { "biome_deepnorth", "Deep North" }, { "biome_ocean", "Ocean" }, { "biome_mistlands", "Mistlands" },
        { "msg_invalidplacement", "This can't be placed here" }, { "msg_noteleport", "Something you carry can't go through" } };

    public void AddWord(string key, string value) => m_words[key] = value;

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? Localize(word) : "[" + m.Groups[1].Value + "]");
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinNameData
    {
        public GameObject PinNameGameObject;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save, m_checked;
        public RectTransform m_uiElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    /// Metres per screen pixel on the large map, centred on the player.
    public float m_largeZoom = 5f;
    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, string author = "")
    {
        GameObject element = new GameObject("pin", typeof(RectTransform));
        element.transform.SetParent(transform, false);
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_uiElement = (RectTransform)element.transform };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode) => m_mode = mode;

    /// Escape or the map key closes the large map.
    private void Update()
    {
        if (m_mode == MapMode.Large && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Map"))) SetMapMode(MapMode.Small);
    }

    private Vector3 Center => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    private Vector3 ScreenToWorldPoint(Vector3 screenPos) =>
        Center + new Vector3((screenPos.x - Screen.width / 2f) * m_largeZoom, 0f, (screenPos.y - Screen.height / 2f) * m_largeZoom);

    /// Where a world point shows on the large map.
    public Vector3 WorldToScreenPoint(Vector3 world) =>
        new Vector3((world.x - Center.x) / m_largeZoom + Screen.width / 2f, (world.z - Center.z) / m_largeZoom + Screen.height / 2f, 0f);

    private float PinInteractRadius => 10f * m_largeZoom;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick()
    {
        if (m_mode == MapMode.Large) AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon3, "", true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer()
    {
        Vector3 world = ScreenToWorldPoint(ZInput.pointerPosition);
        PinData pin = m_pins.Where(p => p.m_save).OrderBy(p => Utils.DistanceXZ(p.m_pos, world)).FirstOrDefault(p => Utils.DistanceXZ(p.m_pos, world) < PinInteractRadius);
        if (pin != null) RemovePin(pin);
    }
}

/// The game's console: commands register themselves and a typed line runs through them.
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, OnlyServer, RemoteCommand;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// isNetwork, isSecret and allowInDevBuild are accepted but ignored, while the game's
        /// ConsoleCommand stores each of them.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            RemoteCommand = remoteCommand;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static Terminal instance;
    public static bool m_cheat;
    public readonly List<string> m_output = new List<string>();
    public Action<string> m_onOutput;

    private void Awake() => instance = this;

    public void AddString(string text)
    {
        m_output.Add(text);
        m_onOutput?.Invoke(text);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] args = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        string word = args[0].ToLowerInvariant();
        if (word == "devcommands")
        {
            m_cheat = !m_cheat;
            AddString("Dev commands: " + m_cheat);
            return;
        }
        if (!commands.TryGetValue(word, out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (!skipAllowedCheck && command.IsCheat && !m_cheat)
        {
            AddString("Cheats are not enabled: type devcommands first");
            return;
        }
        if (command.OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer()))
        {
            AddString("Only the server can run " + args[0]);
            return;
        }
        command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
    }
}
