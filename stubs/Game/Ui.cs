// Stand-in for the game (Console, Chat, MessageHud, Menu, InventoryGui, Localization, GameCamera): a plain replacement so the plug-in's code runs here; not the real library.
// What the game would show is printed through Engine.Output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Console {
    public static Console instance;
    private readonly Dictionary<string, KeyValuePair<string, Action<string[]>>> m_commands =
        new Dictionary<string, KeyValuePair<string, Action<string[]>>>();

    public Console() {
        AddCommand("help", "Lists the commands", args => {
            foreach (var c in m_commands.OrderBy(c => c.Key, StringComparer.Ordinal)) Print(c.Key + " - " + c.Value.Key);
        });
    }

    public void Print(string text) => Engine.Output?.Invoke(text);

    public void AddCommand(string name, string help, Action<string[]> run) =>
        m_commands[name] = new KeyValuePair<string, Action<string[]>>(help, run);

    // "name arg arg ...": the arguments, without the name, go to the command.
    public void TryRunCommand(string line) {
        string[] parts = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (!m_commands.TryGetValue(parts[0], out var cmd)) { Print("Unknown command: " + parts[0]); return; }
        try {
            cmd.Value(parts.Skip(1).ToArray());
        } catch (Exception e) {
            Print("Error in " + parts[0] + ": " + e.Message);
        }
    }
}

public class Chat {
    public static Chat instance;

    // Speech above a character: "<talker>: text".
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) {
        if (talker == null) return;
        Character c = talker.GetComponent<Character>();
        string who = c != null && c.m_name != "" ? c.m_name : ZNetView.GetPrefabName(talker.name);
        Engine.Output?.Invoke(Localization.Text(who) + ": " + Localization.Text(text));
    }
}

public class MessageHud {
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) {
        Engine.Output?.Invoke(Localization.Text(text) + (amount > 1 ? " x" + amount : ""));
    }
}

public class Menu {
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class InventoryGui {
    public static bool Visible;
    private static Container s_container;
    public static bool IsVisible() => Visible;

    // Opens with a chest's contents (that chest is in use) or closes it again.
    public static void Show(Container c) { Hide(); s_container = c; c.SetInUse(true); Visible = true; }
    public static void Hide() {
        if (s_container != null) s_container.SetInUse(false);
        s_container = null;
        Visible = false;
    }
}

// "$token" words to display text.
public class Localization {
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = PlayerPrefs.GetString("language", "English");

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) => m_words[key.TrimStart('$')] = text;

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);

    internal static string Text(string s) => instance != null ? instance.Localize(s) : s;
}

// Third-person camera behind and above the local player; the host may aim it at a point.
public class GameCamera : MonoBehaviour {
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 10f, m_height = 2f;
    private float m_zoomSens = 10f;
    private bool m_hasAim;
    private Vector3 m_aimPoint;

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt) {
        // An open window (Jotunn's input block) keeps the wheel from the camera.
        if (!Jotunn.Managers.GUIManager.InputBlocked)
            m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens * 0.1f, m_minDistance, m_maxDistance);
        Follow();
    }

    // Host helper: look at this point; the camera keeps following the player.
    public void Aim(Vector3 point) { m_aimPoint = point; m_hasAim = true; Follow(); }

    public void Follow() {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 back = p.transform.forward;
        back.y = 0f;
        back = back.sqrMagnitude > 0f ? back.normalized : Vector3.forward;
        Vector3 pos = p.transform.position + Vector3.up * m_height - back * m_distance;
        Vector3 look = m_hasAim ? m_aimPoint - pos : back;
        transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look.sqrMagnitude > 0f ? look : back));
    }
}
