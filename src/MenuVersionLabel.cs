/*
 * Draws the plugin version in the bottom-left corner of the main menu while the client is in no
 * Photon room, under its own config switch. Update only refreshes the cached menu page once a
 * second. OnGUI draws dark text one pixel down and right, then the light text over it.
 */
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace PeakStalker;

public sealed class MenuVersionLabel : MonoBehaviour
{
    ConfigEntry<bool> show;
    MainMenuMainPage page;
    float nextScan;
    GUIStyle style;

    internal void Initialize(ConfigFile config)
    {
        show = config.Bind("MainMenu", "ShowVersion", true,
            "Show the installed Peak Stalker version on the main menu, independent of haunting effects.");
    }

    void Update()
    {
        if (Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 1f;
        page = FindFirstObjectByType<MainMenuMainPage>();
    }

    void OnGUI()
    {
        if (show == null || !show.Value || PhotonNetwork.InRoom ||
            !page || !page.isActiveAndEnabled || !page.gameObject.activeInHierarchy) return;
        if (style == null)
        {
            style = new GUIStyle(GUI.skin.label);
            style.alignment = TextAnchor.MiddleLeft;
            style.normal.textColor = Color.white;
        }
        // Sizes follow screen height against 1080, clamped: a 720-line screen gives 0.667, raised
        // to 0.7, so the font is 18 * 0.7 = 12.6, rounded to 13.
        float scale = Mathf.Clamp(Screen.height / 1080f, .7f, 1.5f);
        style.fontSize = Mathf.RoundToInt(18 * scale);
        string text = "Peak Stalker v" + Plugin.Version;
        // Colour and depth are restored in finally, so later OnGUI drawing is unaffected even if a
        // label throws.
        var old = GUI.color;
        int oldDepth = GUI.depth;
        try
        {
            GUI.depth = -100;
            var rect = new Rect(24f * scale, Screen.height - 46f * scale, 440f * scale, 30f * scale);
            GUI.color = new Color(0, 0, 0, .85f);
            GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), text, style);
            GUI.color = new Color(.9f, .86f, .82f, .95f);
            GUI.Label(rect, text, style);
        }
        finally { GUI.color = old; GUI.depth = oldDepth; }
    }
}
