// Stand-in for the game's screens (Hud, Menu, InventoryGui, Chat, Minimap, Localization): the
// crosshairs, the menus that take the input, pings, the small and large map with the player marker
// and pins, and text in the chosen language.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    private static Hud m_instance;

    public Image m_crosshair;
    public Image m_crosshairBow;

    public static Hud instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        UpdateCrosshair(player, player ? player.GetAttackDrawPercentage() : 0f);
    }

    // The bow crosshair fades in and closes up as the bow is drawn; the plain one gives way to it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        bool drawing = player && player.IsDrawingBow();
        if (m_crosshair) m_crosshair.color = new Color(1f, 1f, 1f, drawing ? 0f : 1f);
        if (m_crosshairBow)
        {
            m_crosshairBow.color = new Color(1f, 1f, 1f, drawing ? bowDrawPercentage : 0f);
            m_crosshairBow.transform.localScale = Vector3.one * Mathf.Lerp(2f, 1f, bowDrawPercentage);
        }
    }
}

public class Menu : MonoBehaviour
{
    private static Menu m_instance;

    public Transform m_root;

    public static Menu instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible()
    {
        return m_instance && m_instance.m_root && m_instance.m_root.gameObject.activeSelf;
    }

    private void Update()
    {
        if (m_root && ZInput.GetButtonDown("Menu") && !Minimap.IsOpen()) m_root.gameObject.SetActive(!m_root.gameObject.activeSelf);
    }
}

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;

    public GameObject m_root;

    public static InventoryGui instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible()
    {
        return m_instance && m_instance.m_root && m_instance.m_root.activeSelf;
    }

    private void Update()
    {
        if (m_root && ZInput.GetButtonDown("Inventory") && !Menu.IsVisible()) m_root.SetActive(!m_root.activeSelf);
    }
}

public class Chat : MonoBehaviour
{
    private static Chat m_instance;

    public static Chat instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    // Marks a point on everyone's map, at the pinging player's height.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPing(Vector3 position)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        position.y = player.transform.position.y;
        // In this stub the ping shows only on the local map. The game sends the ping over the
        // network, so every player sees it.
        if (Minimap.instance) Minimap.instance.ShowPing(position, player.m_name);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public bool m_doubleSize;
        public float m_ttl;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public Text m_nameElement;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    private static Minimap m_instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinNameRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootLarge;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public Sprite m_pingIcon;
    public int m_textureSize = 256;
    public float m_pixelSize = 4f;
    public float m_pinSize = 32f;
    public float m_pingDuration = 8f;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly List<PinData> m_pingPins = new List<PinData>();
    private readonly List<PinData> m_playerPins = new List<PinData>();
    private readonly Dictionary<PinType, Image> m_selectedIcons = new Dictionary<PinType, Image>();
    private PinData m_deathPin;
    private MapMode m_mode = MapMode.Small;
    private float m_smallZoom = 0.01f;
    private float m_largeZoom = 1f;
    private Vector3 m_mapOffset;

    public static Minimap instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void Start()
    {
        if (m_largeRoot)
        {
            foreach (SpriteData icon in m_icons)
            {
                Image selector = new GameObject(icon.m_name.ToString(), typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                selector.transform.SetParent(m_largeRoot.transform, false);
                selector.sprite = icon.m_icon;
                m_selectedIcons[icon.m_name] = selector;
            }
        }
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsOpen()
    {
        return m_instance && m_instance.m_mode == MapMode.Large;
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot) m_largeRoot.SetActive(mode == MapMode.Large);
        m_mapOffset = Vector3.zero;
    }

    // Opens the large map centred on the point.
    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        Player player = Player.m_localPlayer;
        m_mapOffset = player ? point - player.transform.position : point;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        if (type == PinType.Death) m_deathPin = pin;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        if (m_deathPin == pin) m_deathPin = null;
    }

    public void ShowPing(Vector3 position, string name)
    {
        m_pingPins.Add(new PinData { m_pos = position, m_type = PinType.Ping, m_name = name, m_icon = m_pingIcon ? m_pingIcon : GetSprite(PinType.Ping), m_ttl = m_pingDuration });
    }

    private Sprite GetSprite(PinType type)
    {
        SpriteData icon = m_icons.Find(data => data.m_name == type);
        return icon?.m_icon;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (ZInput.GetButtonDown("Map") || (m_mode == MapMode.Large && ZInput.GetButtonDown("Menu")))
        {
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
        for (int i = m_pingPins.Count - 1; i >= 0; i--)
        {
            m_pingPins[i].m_ttl -= dt;
            if (m_pingPins[i].m_ttl > 0f) continue;
            DestroyPinMarker(m_pingPins[i]);
            m_pingPins.RemoveAt(i);
        }

        Player player = Player.m_localPlayer;
        if (!player) return;
        if (m_mode == MapMode.Large && !Menu.IsVisible())
        {
            m_largeZoom = Mathf.Clamp(m_largeZoom - ZInput.GetMouseScrollWheel() * m_largeZoom, 0.05f, 1f);
        }
        bool large = m_mode == MapMode.Large;
        RawImage image = large ? m_mapImageLarge : m_mapImageSmall;
        if (!image) return;
        Vector3 center = player.transform.position + (large ? m_mapOffset : Vector3.zero);
        float zoom = large ? m_largeZoom : m_smallZoom;
        WorldToMapPoint(center, out float mx, out float my);
        float aspect = image.rectTransform.rect.height > 0f ? image.rectTransform.rect.width / image.rectTransform.rect.height : 1f;
        // This stub only pans and zooms whatever texture the image already holds. It never paints
        // the world onto the map or hides the parts left unexplored, as the game does.
        image.uvRect = new Rect(mx - zoom * aspect * 0.5f, my - zoom * 0.5f, zoom * aspect, zoom);

        RectTransform marker = large ? m_largeMarker : m_smallMarker;
        if (marker)
        {
            marker.anchoredPosition = MapPointToLocalGuiPos(player.transform.position, image);
            marker.localRotation = Quaternion.Euler(0f, 0f, -player.transform.eulerAngles.y);
        }
        UpdatePins(image, large ? m_pinRootLarge : m_pinRootSmall, large ? m_pinNameRootLarge : m_pinNameRootSmall);
    }

    // Every pin keeps one marker under the open map's pin root, placed where its point falls.
    private void UpdatePins(RawImage image, RectTransform pinRoot, RectTransform nameRoot)
    {
        if (!pinRoot) return;
        foreach (List<PinData> list in new[] { m_pins, m_pingPins, m_playerPins })
        {
            foreach (PinData pin in list)
            {
                if (pin.m_uiElement && pin.m_uiElement.parent != pinRoot) DestroyPinMarker(pin);
                if (!pin.m_uiElement)
                {
                    GameObject marker = new GameObject("pin", typeof(RectTransform), typeof(Image));
                    pin.m_uiElement = marker.GetComponent<RectTransform>();
                    pin.m_uiElement.SetParent(pinRoot, false);
                    pin.m_iconElement = marker.GetComponent<Image>();
                    pin.m_iconElement.sprite = pin.m_icon;
                    if (nameRoot && !string.IsNullOrEmpty(pin.m_name))
                    {
                        pin.m_nameElement = new GameObject("name", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                        pin.m_nameElement.transform.SetParent(nameRoot, false);
                        pin.m_nameElement.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                        pin.m_nameElement.text = Localization.instance.Localize(pin.m_name);
                    }
                }
                Vector2 position = MapPointToLocalGuiPos(pin.m_pos, image);
                float size = pin.m_doubleSize ? m_pinSize * 2f : m_pinSize;
                pin.m_uiElement.anchoredPosition = position;
                pin.m_uiElement.sizeDelta = new Vector2(size, size);
                pin.m_iconElement.color = new Color(1f, 1f, 1f, pin.m_checked ? 0.5f : 1f);
                if (pin.m_nameElement) pin.m_nameElement.rectTransform.anchoredPosition = position + new Vector2(0f, -size);
            }
        }
    }

    private static void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_nameElement) Destroy(pin.m_nameElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_nameElement = null;
    }

    // The map texture covers a square of the world centred on its origin.
    private void WorldToMapPoint(Vector3 point, out float mx, out float my)
    {
        float extent = m_textureSize * m_pixelSize;
        mx = point.x / extent + 0.5f;
        my = point.z / extent + 0.5f;
    }

    private Vector2 MapPointToLocalGuiPos(Vector3 point, RawImage image)
    {
        WorldToMapPoint(point, out float mx, out float my);
        Rect uv = image.uvRect;
        Rect rect = image.rectTransform.rect;
        return new Vector2(rect.xMin + (mx - uv.xMin) / uv.width * rect.width, rect.yMin + (my - uv.yMin) / uv.height * rect.height);
    }
}

public class Localization
{
    private static Localization m_instance;

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public void SetLanguage(string language)
    {
        // Only the name is stored here, and no translations are loaded for it. Localize keeps
        // using the words given through AddWord, whereas the game loads the chosen language's
        // table of translations.
        m_language = language;
    }

    public void AddWord(string key, string value)
    {
        m_words[key] = value;
    }

    // Replaces every $token that has a translation.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        StringBuilder result = new StringBuilder();
        int index = 0;
        while (index < text.Length)
        {
            if (text[index] != '$')
            {
                result.Append(text[index++]);
                continue;
            }
            int end = index + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(index + 1, end - index - 1);
            result.Append(m_words.TryGetValue(token, out string word) ? word : text.Substring(index, end - index));
            index = end;
        }
        return result.ToString();
    }
}
