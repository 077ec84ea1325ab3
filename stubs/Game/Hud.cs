// Stand-in for the game: camera, input buttons, localization, HUD, messages, chat, console, menu, text input, inventory window.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public int m_blockCameraMask;

    void Awake()
    {
        instance = this;
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate() => UpdateCamera(Time.deltaTime);

    // Behind the local player's eyes along its look direction; the wheel zooms outside build mode.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float scroll = ZInput.GetMouseScrollWheel();
        if (scroll != 0f && !player.InPlaceMode() && Player.TakeInput())
            m_distance = Mathf.Clamp(m_distance - scroll, m_minDistance, m_maxDistance);
        Follow(player);
    }

    public void Follow(Player player)
    {
        // The camera always sits at the full zoom distance, and nothing here tests
        // m_blockCameraMask, unlike the game's camera, which moves closer when geometry blocks the
        // view.
        transform.position = player.GetEyePoint() - player.m_lookDir * m_distance;
        transform.rotation = Quaternion.LookRotation(player.m_lookDir);
    }
}

public partial class ZInput
{
    // Button name -> key; mouse buttons are KeyCode.Mouse0..Mouse2.
    public static Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift },
        { "AltPlace", KeyCode.LeftShift }, { "Use", KeyCode.E }, { "Inventory", KeyCode.Tab },
        { "Attack", KeyCode.Mouse0 }, { "Remove", KeyCode.Mouse1 }, { "Copy", KeyCode.Mouse2 },
    };

    static int Mouse(KeyCode k) => k == KeyCode.Mouse0 ? 0 : k == KeyCode.Mouse1 ? 1 : k == KeyCode.Mouse2 ? 2 : -1;

    public static bool GetButton(string name)
    {
        if (!m_buttons.TryGetValue(name, out KeyCode k)) return false;
        int m = Mouse(k);
        return m >= 0 ? Input.GetMouseButton(m) : Input.GetKey(k);
    }

    public static bool GetButtonDown(string name)
    {
        if (!m_buttons.TryGetValue(name, out KeyCode k)) return false;
        int m = Mouse(k);
        return m >= 0 ? Input.GetMouseButtonDown(m) : Input.GetKeyDown(k);
    }

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public partial class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    // The words the stand-in is given: token (without '$') -> text.
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key] = text;

    // Each $token becomes its word; $KEY_<button> the button's key; unknown tokens stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$(\w+)", m =>
        {
            string token = m.Groups[1].Value;
            if (m_translations.TryGetValue(token, out string word)) return word;
            if (token.StartsWith("KEY_")) { string key = GetBoundKeyString(token.Substring(4), true); if (key != "") return key; }
            return m.Value;
        });
    }

    public string GetBoundKeyString(string button, bool emptyNoKey = false) =>
        ZInput.m_buttons.TryGetValue(button, out KeyCode k) ? k.ToString() : emptyNoKey ? "" : button;
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    public bool m_pieceSelectionVisible;
    public GameObject m_buildHud;
    public RectTransform m_statusEffectListRoot;
    // The hover text of what the local player aims at, as the crosshair shows it.
    public string m_hoverText = "";

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        Player player = Player.m_localPlayer;
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverText = hoverable != null ? hoverable.GetHoverText() : "";
        if (m_buildHud != null) m_buildHud.SetActive(player != null && player.InPlaceMode() && !m_userHidden);
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
}

public partial class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    // Every message shown, in order, as the player would read it (localized).
    public List<string> m_messages = new List<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only the localized text is recorded, and type, amount and icon are ignored, unlike the
    /// game's message HUD, which uses them to choose where and how the message is shown.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        m_messages.Add(Localization.instance.Localize(text));
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;
}

public partial class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// The game's text prompt (signs, tags); m_visible while one is open.
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // The inventory key opens and closes it (not while chat, the console or the menu takes the keys).
    void Update()
    {
        if (!ZInput.GetButtonDown("Inventory")) return;
        if (m_visible) Hide();
        else if (!(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible()) Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}
