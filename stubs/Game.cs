// Stand-in for the game's own classes: characters, camera, input, HUD, menu and map (not part of the mod).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name;
    public int m_level = 1;
    public Action m_onDeath;
    protected ZNetView m_nview;
    private bool m_dead;

    // Builds a creature: a body on the "character" layer with a network view (its ZDO).
    public static Character Spawn(string name, int level, Vector3 position)
    {
        Character character = CreateBody(name, position, new Vector3(1f, 1.6f, 1f)).AddComponent<Character>();
        character.m_name = name;
        character.m_level = level;
        return character;
    }

    protected static GameObject CreateBody(string name, Vector3 position, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        box.size = size;
        go.AddComponent<ZNetView>();
        return go;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public void Die()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        m_onDeath?.Invoke();
        Destroy(gameObject);
    }

    public bool IsDead() => m_dead;
    public virtual bool IsPlayer() => false;
    public string GetHoverName() => m_name;
    public int GetLevel() => m_level;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetCenterPoint() => GetComponent<Collider>().bounds.center;

    public Vector3 GetTopPoint()
    {
        Bounds bounds = GetComponent<Collider>().bounds;
        return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
    }
}

public class Player : Character
{
    private static readonly List<Player> s_players = new List<Player>();

    public static Player m_localPlayer;
    public bool m_secondaryAttack;

    public static Player SpawnLocal(string name, Vector3 position)
    {
        Player player = CreateBody(name, position, new Vector3(0.8f, 1.8f, 0.8f)).AddComponent<Player>();
        player.m_name = name;
        m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSpawned()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold)
    {
        m_secondaryAttack = secondaryAttack;
    }

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_name;

    // The live creature under the crosshair (the main camera's forward ray), within 50 m.
    public Character GetHoverCreature()
    {
        Camera cam = Utils.GetMainCamera();
        if (cam == null)
        {
            return null;
        }
        Ray ray = new Ray(cam.transform.position, cam.transform.forward);
        if (!Physics.Raycast(ray, out RaycastHit hit, 50f, LayerMask.GetMask("character")))
        {
            return null;
        }
        Character character = hit.collider.GetComponentInParent<Character>();
        return character != null && !character.IsPlayer() && !character.IsDead() ? character : null;
    }

    /// <summary>
    /// amount and icon are dropped here and the text lands in a static list; the game hands all
    /// four values to its MessageHud instance.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.ShowMessage(type, msg);
}

public class PlayerController : MonoBehaviour
{
    // After the frame's Updates, so the controls reflect what other scripts decided this frame.
    private void LateUpdate()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        bool input = TakeInput();
        Player.m_localPlayer.SetControls(
            input && Input.GetKeyDown(KeyCode.Mouse0), input && Input.GetKey(KeyCode.Mouse0),
            input && Input.GetKeyDown(KeyCode.Mouse2), input && Input.GetKey(KeyCode.Mouse2));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return Player.m_localPlayer != null && !Menu.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus())
            && !Console.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen();
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        if (Player.m_localPlayer != null && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen())
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Hide();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool IsVisible { get; private set; } = true;

    public static void Show() => IsVisible = true;
    public static void Hide() => IsVisible = false;
}

public static class Utils
{
    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.m_camera : null;

    internal static RectTransform CreateUI(string name, Transform parent, params Type[] components)
    {
        Type[] types = new Type[components.Length + 1];
        types[0] = typeof(RectTransform);
        components.CopyTo(types, 1);
        GameObject go = new GameObject(name, types);
        go.transform.SetParent(parent, false);
        return go.GetComponent<RectTransform>();
    }
}

public static class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }

    public static readonly List<(MessageType Type, string Text)> Messages = new List<(MessageType Type, string Text)>();
    public static event Action<MessageType, string> OnMessage;

    internal static void ShowMessage(MessageType type, string text)
    {
        Messages.Add((type, text));
        OnMessage?.Invoke(type, text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public Image m_crosshair;

    private void Awake()
    {
        instance = this;
        MessageHud.Messages.Clear();
        m_crosshair = Utils.CreateUI("crosshair", transform, typeof(Image)).GetComponent<Image>();
        Update();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        m_crosshair.transform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus() => m_hasFocus;
}

public static class Console
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class InventoryGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class StoreGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

// Sets its button's label from a localisation key when it starts.
public class Localize : MonoBehaviour
{
    private static readonly Dictionary<string, string> s_texts = new Dictionary<string, string>
    {
        { "$menu_settings", "Настройки" },
        { "$menu_logout", "Выход" }
    };

    public string m_key;

    private void Start()
    {
        TMP_Text label = GetComponentInChildren<TMP_Text>();
        if (label != null && s_texts.TryGetValue(m_key, out string text))
        {
            label.text = text;
        }
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    public RectTransform menuEntriesParent;
    public Button m_settingsButton;

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    public static void SetVisible(bool visible)
    {
        if (instance != null)
        {
            instance.m_root.SetActive(visible);
        }
    }

    // Builds the (hidden) menu: a root panel holding the entries, each a localised button.
    private void Awake()
    {
        instance = this;
        m_root = Utils.CreateUI("root", transform).gameObject;
        menuEntriesParent = Utils.CreateUI("entries", m_root.transform);
        m_settingsButton = AddEntry("Settings", "$menu_settings");
        AddEntry("Logout", "$menu_logout").onClick.AddListener(Logout);
        m_root.SetActive(false);
    }

    private Button AddEntry(string name, string key)
    {
        RectTransform entry = Utils.CreateUI(name, menuEntriesParent, typeof(Button), typeof(Localize));
        entry.GetComponent<Localize>().m_key = key;
        Utils.CreateUI("Text", entry, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = key;
        return entry.GetComponent<Button>();
    }

    // Leaving the world ends the game's session object.
    private void Logout()
    {
        if (Game.instance != null)
        {
            Destroy(Game.instance.gameObject);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Player,
        Ping
    }

    public class PinNameData
    {
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_animate;
        public bool m_doubleSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public RectTransform m_pinRoot;
    public readonly List<PinData> m_pins = new List<PinData>();
    private readonly List<PinData> m_playerPins = new List<PinData>();

    public static bool IsOpen() => instance != null && instance.m_largeRoot.activeSelf;

    public static void SetLargeMapOpen(bool open)
    {
        if (instance != null)
        {
            instance.m_largeRoot.SetActive(open);
            instance.m_smallRoot.SetActive(!open);
        }
    }

    private void Awake()
    {
        instance = this;
        m_smallRoot = Utils.CreateUI("small", transform).gameObject;
        m_largeRoot = Utils.CreateUI("large", transform).gameObject;
        m_smallMarker = Utils.CreateUI("player_marker", m_smallRoot.transform, typeof(Image));
        m_largeMarker = Utils.CreateUI("player_marker", m_largeRoot.transform, typeof(Image));
        m_pinRoot = Utils.CreateUI("pins", transform);
        m_largeRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Only pos and name reach the pin here; type, save, isChecked, ownerID and author are ignored,
    /// whereas the game's AddPin records them on the PinData.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, string author)
    {
        PinData pin = CreatePin(pos, type, name);
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        Destroy(pin.m_uiElement.gameObject);
    }

    private PinData CreatePin(Vector3 pos, PinType type, string name)
    {
        PinData pin = new PinData { m_name = name, m_pos = pos, m_NamePinData = new PinNameData() };
        pin.m_uiElement = Utils.CreateUI(name, m_pinRoot, typeof(Image));
        pin.m_iconElement = pin.m_uiElement.GetComponent<Image>();
        pin.m_NamePinData.PinNameText = Utils.CreateUI("name", pin.m_uiElement, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        return pin;
    }

    private void Update()
    {
        UpdatePlayerPins();
        UpdatePlayerMarker();
        UpdatePins();
    }

    // One pin per other player in ZNet's list; pins of players who left are removed.
    private void UpdatePlayerPins()
    {
        Player local = Player.m_localPlayer;
        List<ZNet.PlayerInfo> others = ZNet.instance == null ? new List<ZNet.PlayerInfo>()
            : ZNet.instance.GetPlayerList().FindAll(p => local == null || p.m_characterID != local.GetZDOID());
        for (int i = m_playerPins.Count - 1; i >= 0; i--)
        {
            string name = m_playerPins[i].m_name;
            if (!others.Exists(p => p.m_name == name))
            {
                Destroy(m_playerPins[i].m_uiElement.gameObject);
                m_playerPins.RemoveAt(i);
            }
        }
        foreach (ZNet.PlayerInfo info in others)
        {
            PinData pin = m_playerPins.Find(p => p.m_name == info.m_name);
            if (pin == null)
            {
                pin = CreatePin(info.m_position, PinType.Player, info.m_name);
                m_playerPins.Add(pin);
            }
            pin.m_pos = info.m_position;
        }
    }

    // Turns the local player's markers to the player's heading.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlayerMarker()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        Quaternion rotation = Quaternion.Euler(0f, 0f, -Player.m_localPlayer.transform.eulerAngles.y);
        m_smallMarker.rotation = rotation;
        m_largeMarker.rotation = rotation;
    }

    // The game's pin pass: each pin's elements are redrawn from its data, in plain white.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins.Concat(m_playerPins))
        {
            pin.m_uiElement.sizeDelta = pin.m_doubleSize ? new Vector2(64f, 64f) : new Vector2(32f, 32f);
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = Color.white;
            pin.m_NamePinData.PinNameText.text = pin.m_name;
            pin.m_NamePinData.PinNameText.color = Color.white;
        }
    }
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Only per-object values are kept here, so shared (material-wide) writes are stored the same way.
    public void SetValue(GameObject go, int nameID, Color value, bool shared)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> values))
        {
            values = new Dictionary<int, Color>();
            m_values[go] = values;
        }
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, Color> values))
        {
            values.Remove(nameID);
            if (values.Count == 0)
            {
                m_values.Remove(go);
            }
        }
    }

    public bool GetValue(GameObject go, int nameID, out Color value)
    {
        value = default;
        return m_values.TryGetValue(go, out Dictionary<int, Color> values) && values.TryGetValue(nameID, out value);
    }
}

public static class ShaderProps
{
    /// <summary>
    /// Fixed ids in this stub; the game takes its property ids from Shader.PropertyToID.
    /// </summary>
    public static readonly int _Color = 1;
    public static readonly int _EmissionColor = 2;
}
