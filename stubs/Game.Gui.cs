// Stand-in for the game's HUD and menus (Valheim): Hud with its root, guardian power widget,
// status effect row and hotbar, GuiBar, InventoryGui with its grid element, Menu, Minimap, Chat,
// Localization and Heightmap's biomes. Open, hidden and focused are state the host sets.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the HUD and inventory UI as plain GameObjects at Awake through Hud.Ui, which makes a
/// RectTransform child with the given anchor, position and size plus any extra components.
/// Hud.Update copies the local player's status effects into a pool of icons cloned from a hidden
/// template. Icon i sits i times the spacing to the left and shows the name and the whole seconds
/// left. Icons past the current count are hidden rather than destroyed. InventoryGui flips its flag
/// on a JoyInventory press. The static visibility queries read flags that tests set directly, and
/// give false while no instance has woken.
/// </summary>
public class Heightmap
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class Localize : MonoBehaviour { }

public class Localization
{
    public static Localization instance { get; } = new Localization();

    // The pad button a binding sits on, as its face label: "JoyButtonX" reads "X".
    public string GetBoundKeyString(string bindingName, bool emptyNoKeyOK = false) =>
        ZInput.GetBoundButton(bindingName).Replace("Joy", "").Replace("Button", "");
}

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

// A bar whose fill is the width of m_bar.
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 50f;
    Color? m_originalColor;

    public void SetValue(float value) => m_bar.sizeDelta = new Vector2(m_width * Mathf.Clamp01(value), m_bar.sizeDelta.y);

    public void SetColor(Color color)
    {
        var image = m_bar.GetComponent<Image>();
        m_originalColor = m_originalColor ?? image.color;
        image.color = color;
    }

    public void ResetColor()
    {
        if (m_originalColor.HasValue) m_bar.GetComponent<Image>().color = m_originalColor.Value;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_gpRoot, m_statusEffectListRoot;
    public bool m_userHidden, m_pieceSelectionVisible, m_radialOpen;
    public float m_statusEffectSpacing = 60f;
    GameObject m_statusEffectTemplate;
    readonly List<RectTransform> m_statusIcons = new List<RectTransform>();

    internal static RectTransform Ui(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, params System.Type[] components)
    {
        var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    internal static GameObject Element()
    {
        var root = Ui("HotkeyBarElement", null, Vector2.zero, Vector2.zero, new Vector2(70f, 70f)).gameObject;
        root.SetActive(false);
        var one = new Vector2(0.5f, 0.5f);
        Ui("bkg", root.transform, one, Vector2.zero, new Vector2(70f, 70f), typeof(Image)).GetComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f, 0.75f);
        Ui("icon", root.transform, one, Vector2.zero, new Vector2(56f, 56f), typeof(Image));
        Ui("amount", root.transform, new Vector2(1f, 0f), Vector2.zero, new Vector2(40f, 20f), typeof(TMP_Text));
        Ui("binding", root.transform, new Vector2(0f, 1f), Vector2.zero, new Vector2(20f, 20f), typeof(TMP_Text), typeof(Localize));
        Ui("equiped", root.transform, one, Vector2.zero, new Vector2(70f, 70f), typeof(Image)).GetComponent<Image>().color = new Color(1f, 0.8f, 0.4f, 0.6f);
        Ui("queued", root.transform, one, Vector2.zero, new Vector2(70f, 70f), typeof(Image));
        Ui("selected", root.transform, one, Vector2.zero, new Vector2(70f, 70f), typeof(Image));
        var bar = Ui("durability", root.transform, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(50f, 5f), typeof(GuiBar)).GetComponent<GuiBar>();
        bar.m_bar = Ui("bar", bar.transform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(50f, 5f), typeof(Image));
        bar.m_bar.GetComponent<Image>().color = new Color(0.9f, 0.9f, 0.2f);
        return root;
    }

    void Awake()
    {
        instance = this;
        var root = Ui("hudroot", transform, Vector2.zero, Vector2.zero, new Vector2(Screen.width, Screen.height));
        root.pivot = Vector2.zero;
        m_rootObject = root.gameObject;
        m_gpRoot = Ui("GuardianPower", root, Vector2.zero, new Vector2(80f, 240f), new Vector2(80f, 80f));
        Ui("Icon", m_gpRoot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(60f, 60f), typeof(Image));
        m_statusEffectListRoot = Ui("StatusEffects", root, Vector2.one, new Vector2(-300f, -60f), new Vector2(400f, 60f));
        var template = Ui("StatusEffect", null, Vector2.zero, Vector2.zero, new Vector2(50f, 50f));
        Ui("Icon", template, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40f, 40f), typeof(Image));
        Ui("Name", template, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(60f, 20f), typeof(TMP_Text));
        Ui("TimeText", template, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40f, 20f), typeof(TMP_Text));
        m_statusEffectTemplate = template.gameObject;
        m_statusEffectTemplate.SetActive(false);
        var bar = Ui("HotKeyBar", root, new Vector2(0f, 1f), new Vector2(300f, -60f), new Vector2(600f, 80f), typeof(HotkeyBar));
        bar.GetComponent<HotkeyBar>().m_elementPrefab = Element();
    }

    void Update()
    {
        if (Player.m_localPlayer != null) UpdateStatusEffects(new List<StatusEffect>(Player.m_localPlayer.m_statusEffects));
    }

    // One icon a status effect, laid out leftwards from the row's origin.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        for (int i = 0; i < statusEffects.Count; i++)
        {
            if (i == m_statusIcons.Count)
                m_statusIcons.Add((RectTransform)Instantiate(m_statusEffectTemplate, m_statusEffectListRoot, false).transform);
            var icon = m_statusIcons[i];
            icon.gameObject.SetActive(true);
            icon.anchoredPosition = new Vector2(-i * m_statusEffectSpacing, 0f);
            icon.Find("Name").GetComponent<TMP_Text>().text = statusEffects[i].m_name;
            icon.Find("TimeText").GetComponent<TMP_Text>().text = statusEffects[i].m_ttl > 0f ? ((int)statusEffects[i].m_ttl).ToString() : "";
        }
        for (int i = statusEffects.Count; i < m_statusIcons.Count; i++) m_statusIcons[i].gameObject.SetActive(false);
    }

    public bool IsVisible() => !m_userHidden;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance != null && instance.m_radialOpen;
}

public class InventoryElement : MonoBehaviour
{
    public TMP_Text m_quality;
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    bool m_visible;

    void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform, false);
        var element = new GameObject("InventoryElement", typeof(InventoryElement));
        element.SetActive(false);
        var quality = Hud.Ui("quality", element.transform, Vector2.one, Vector2.zero, new Vector2(20f, 20f), typeof(TMP_Text)).GetComponent<TMP_Text>();
        quality.color = new Color(1f, 0.75f, 0.25f);
        quality.fontSize = 13f;
        quality.fontStyle = FontStyles.Bold;
        element.GetComponent<InventoryElement>().m_quality = quality;
        m_playerGrid.m_elementPrefab = element;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (ZInput.GetButtonDown("JoyInventory")) m_visible = !m_visible;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_largeMapOpen;
    void Awake() => instance = this;
    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}
