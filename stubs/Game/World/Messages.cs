// Stand-in for the game's texts and messages (Localization, MessageHud, Terminal/Console, Hud): what a player would
// see is printed to standard output through HostOutput, localised.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// Where the player's screen goes: one line per message on standard output (replaceable, e.g. by a test).
public static partial class HostOutput
{
    public static System.Action<string> Write = line => System.Console.Out.WriteLine(line);

    // "[Center] text", or "[Center @Bob] text" when a joined peer's client shows it.
    public static void Show(string where, string text)
    {
        var peer = ZNet.instance ? ZNet.instance.m_viewPeer : null;
        Write("[" + where + (peer != null ? " @" + peer.m_playerName : "") + "] " + text);
    }
}

public partial class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string text) => AddWord(m_language, key, text);

    public void AddWord(string language, string key, string text)
    {
        if (!m_languages.TryGetValue(language, out var words)) m_languages[language] = words = new Dictionary<string, string>();
        words[key.TrimStart('$')] = text;
    }

    // Each $key is replaced by its text in the selected language (English when missing there); $1, $2… by the words.
    public string Localize(string text, params string[] words)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            int j = i + 1;
            if (text[i] == '$' && j < text.Length && (char.IsLetter(text[j]) || text[j] == '_'))
            {
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
                string key = text.Substring(i + 1, j - i - 1);
                if (TryTranslate(key, out var t)) { sb.Append(t); i = j - 1; continue; }
            }
            sb.Append(text[i]);
        }
        string s = sb.ToString();
        for (int k = words.Length; k >= 1; k--) s = s.Replace("$" + k, words[k - 1]);
        return s;
    }

    bool TryTranslate(string key, out string text)
    {
        text = null;
        return m_languages.TryGetValue(m_language, out var w) && w.TryGetValue(key, out text)
            || m_languages.TryGetValue("English", out w) && w.TryGetValue(key, out text);
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    [System.NonSerialized] public List<KeyValuePair<MessageType, string>> m_shown = new List<KeyValuePair<MessageType, string>>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The icon is ignored in this stub, unlike the game's MessageHud, which draws a top-left
    /// message with its icon; the text is recorded and printed here instead of being shown on
    /// screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFirst = false, bool localize = true)
    {
        if (localize) text = Localization.instance.Localize(text);
        if (amount > 0) text += " x" + amount;
        m_shown.Add(new KeyValuePair<MessageType, string>(type, text));
        HostOutput.Show(type.ToString(), text);
    }
}

// The game's console: the lines it shows.
public partial class Terminal : MonoBehaviour
{
    [System.NonSerialized] public List<string> m_lines = new List<string>();

    public void Print(string text)
    {
        text = Localization.instance.Localize(text);
        m_lines.Add(text);
        HostOutput.Show("Console", text);
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    [System.NonSerialized] public float m_staminaFlashTime = -1f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// In the game the stamina bar flashes on screen; this stub only notes the time and prints a
    /// line saying so.
    /// </summary>
    public void StaminaBarEmptyFlash()
    {
        m_staminaFlashTime = Time.time;
        HostOutput.Show("Hud", "stamina bar flashes: not enough stamina");
    }
}
