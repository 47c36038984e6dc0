// Stand-in for the game's world, menus, HUD and managers (host stand-in, not the game): a flat
// sea at a fixed water level, messages and speech kept for the host to read, translations per
// language.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using TMPro;

public enum LiquidType { Water, Tar }

public static class FileHelpers { public enum FileSource { Local, Cloud } }

public class World
{
    public string m_name;
    public string m_seedName = "KnotLogSeed";
    /// <summary>
    /// Always makes a new world with the fixed seed name and ignores the source, whereas the game
    /// loads a saved world of that name when one exists.
    /// </summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source) => new World { m_name = name };
}

public class PlayerProfile
{
    public string Name { get; private set; }
    public bool m_firstSpawn = true;
    public PlayerProfile(string file, FileHelpers.FileSource source) { Name = file; }
    public void SetName(string name) => Name = name;
    /// <summary>
    /// Writes nothing and always reports success, unlike the game, which writes the profile file.
    /// </summary>
    public bool Save() => true;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, Dictionary<string, string>> _words = new Dictionary<string, Dictionary<string, string>>();
    private string _language = "English";
    public string GetSelectedLanguage() => _language;
    public void SetLanguage(string language) => _language = language;
    internal void AddWords(string language, Dictionary<string, string> words)
    {
        if (!_words.TryGetValue(language, out var d)) _words[language] = d = new Dictionary<string, string>();
        foreach (var kv in words) d[kv.Key] = kv.Value;
    }
    /// <summary>Replaces each $token by its text in the selected language, else English, else "[token]".</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m =>
        {
            string key = m.Groups[1].Value;
            if (_words.TryGetValue(_language, out var d) && d.TryGetValue(key, out string s)) return s;
            if (_words.TryGetValue("English", out var en) && en.TryGetValue(key, out s)) return s;
            return "[" + key + "]";
        });
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    public TextMeshProUGUI m_messageText;
    /// <summary>Every message shown, for the host to read.</summary>
    public static event Action<MessageType, string> Shown;
    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        if (m_messageText != null && type == MessageType.Center) m_messageText.text = shown;
        Shown?.Invoke(type, shown);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }
    public static event Action<GameObject, string> Said;
    private void Awake() { instance = this; }
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
        => Said?.Invoke(talker, text);
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public GameObject m_rootObject;
    private void Awake()
    {
        instance = this;
        if (m_rootObject == null) { m_rootObject = new GameObject("root", typeof(RectTransform)); m_rootObject.transform.SetParent(transform, false); }
    }
}

/// <summary>
/// Always false here, so code that checks for an open inventory or menu never backs off; in the
/// game these report whether the panel is shown.
/// </summary>
public class InventoryGui : MonoBehaviour { public static bool IsVisible() => false; }
public class Menu : MonoBehaviour { public static bool IsVisible() => false; }

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static string ProfileName { get; private set; }
    private void Awake() { instance = this; }
    public static void SetProfile(string filename, FileHelpers.FileSource source) => ProfileName = filename;
    /// <summary>Saves the player's profile; the mod flushes its state first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint) { SaveCount++; }
    public int SaveCount { get; private set; }
    /// <summary>Leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout() { LoggedOut = true; }
    public bool LoggedOut { get; private set; }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public long m_dayLengthSec = 1200L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    private void Awake() { instance = this; }
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    /// <summary>
    /// Returns the fraction unchanged, whereas the game remaps it so that day and night take
    /// different shares of the cycle.
    /// </summary>
    public float RescaleDayFraction(float fraction) => fraction;
}


public class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }
    public AudioMixer m_masterMixer = new AudioMixer();
    public Vector3 m_listenerPos;
    public static float SFXVolume { get; set; } = 1f;
    private void Awake() { instance = this; }
    /// <summary>The listener goes with the local player, as the game's camera does.</summary>
    private void LateUpdate() { if (Player.m_localPlayer) m_listenerPos = Player.m_localPlayer.transform.position; }
    public static float GetSFXVolume() => SFXVolume;
}

/// <summary>The game's late update for many objects; the mod's postfix runs after it each frame.</summary>
public class MonoUpdaters : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { Frames++; }
    public int Frames { get; private set; }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }
    public World m_world;
    public bool m_startingWorld;
    /// <summary>What the host does to load the main scene (the menu only asks for it).</summary>
    public static Action LoadMainScene;
    private Player _preview;
    private void Awake() { instance = this; }
    public void ShowCharacterSelection()
    {
        if (_preview != null) return;
        GameObject prefab = ZNetScene.instance?.GetPrefab("Player");
        if (prefab == null) return;
        ZNetView.m_forceDisableInit = true;
        try { _preview = Instantiate(prefab, new Vector3(0f, 0f, 0f), Quaternion.identity).GetComponent<Player>(); }
        finally { ZNetView.m_forceDisableInit = false; }
    }
    public Player GetPreviewPlayer() => _preview;
    public void TransitionToMainScene()
    {
        if (_preview != null) Destroy(_preview.gameObject);
        Destroy(gameObject);
        instance = null;
        LoadMainScene?.Invoke();
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 30f;
    private void Awake() { instance = this; }
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        // Always reports success, whereas the game returns false where it finds no ground under
        // the point.
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : m_waterLevel - 50f;
        return true;
    }
}

/// <summary>A flat sea floor 50 m under the water, with an island at the origin.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance { get; set; } = new WorldGenerator();
    public float GetHeight(float x, float z) => Mathf.Sqrt(x * x + z * z) < 150f ? 40f : -20f;
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_balanceForceFraction = 0.02f;
    public float m_damping = 0.05f;
    /// <summary>Water surface height at the point, or -10000 where there is none.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }
    public static Transform FindChild(Transform parent, string name, IterativeSearchType type = IterativeSearchType.DepthFirst)
    {
        foreach (Transform c in parent)
        {
            if (c.name == name) return c;
            Transform r = FindChild(c, name, type);
            if (r != null) return r;
        }
        return null;
    }
    public static Camera GetMainCamera() => Camera.main;
}

/// <summary>The game's input: named buttons bound to keys; the host presses keys for one frame.</summary>
public class ZInput
{
    public static ZInput instance { get; } = new ZInput();
    private static readonly Dictionary<string, Func<KeyCode>> _buttons = new Dictionary<string, Func<KeyCode>>();
    private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
    public static void AddButton(string name, Func<KeyCode> key) => _buttons[name] = key;
    public static KeyCode GetButtonKey(string name) => _buttons.TryGetValue(name, out var k) ? k() : KeyCode.None;
    public static bool GetButtonDown(string name) => _buttons.TryGetValue(name, out var k) && _down.Contains(k());
    public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
    /// <summary>Host: the key goes down this frame.</summary>
    public static void PressKey(KeyCode key) => _down.Add(key);
    /// <summary>Host: presses the key bound to the named button.</summary>
    public static void PressButton(string name) => PressKey(GetButtonKey(name));
    /// <summary>Host: the frame is over, keys come up.</summary>
    public static void EndFrame() => _down.Clear();
}
