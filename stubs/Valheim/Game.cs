// Stands in for the game's own session, HUD and small UI pieces (assembly_valheim): Game and
// PlayerProfile, MessageHud, Localization, Chat, Console, TextInput, Menu, Hud, EffectList,
// ButtonSfx, UIGamePad, UIInputHint and UITooltip.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public enum PlayerStatType
{
    ItemStackAll,
}

public class PlayerProfile
{
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    private readonly long m_playerID;

    public PlayerProfile(long playerID)
    {
        m_playerID = playerID;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private static long s_lastPlayerID;
    private PlayerProfile m_playerProfile;

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(++s_lastPlayerID);
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    public void IncrementPlayerStat(PlayerStatType stat)
    {
        m_playerProfile.m_playerStats.TryGetValue(stat, out float value);
        m_playerProfile.m_playerStats[stat] = value + 1f;
    }
}

// What the player reads in the middle and the top left of the screen.
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center,
    }

    public static MessageHud instance;

    public readonly List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add(Localization.instance.Localize(text));
    }
}

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_word = new Regex(@"\$[A-Za-z0-9_]+");

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
            }
            return s_instance;
        }
    }

    public void AddWord(string key, string value)
    {
        m_words[key.TrimStart('$')] = value;
    }

    // Each $word it knows becomes its text; unknown ones stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return s_word.Replace(text, match =>
            m_words.TryGetValue(match.Value.Substring(1), out string word) ? word : match.Value);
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

    public bool HasFocus()
    {
        return m_hasFocus;
    }
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public class Menu
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

// The build menu's part of the HUD: its item search field.
public class BuildHud
{
    public TMP_InputField m_searchField;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public BuildHud m_buildUi = new BuildHud();

    private void Awake()
    {
        instance = this;
    }
}

// Sounds and particles played somewhere; here only counted.
public class EffectList
{
    public int m_created;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        m_created++;
        return new GameObject[0];
    }
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    public GameObject m_selectSfxPrefab;
    public GameObject m_enterSfxPrefab;
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class UIInputHint : MonoBehaviour
{
}

public class UITooltip : MonoBehaviour
{
    // The tooltip on screen: its topic and text, localized; null when none is shown.
    public static string Current;

    public string m_topic = "";
    public string m_text = "";
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        string text = Localization.instance.Localize(m_text);
        Current = string.IsNullOrEmpty(m_topic) ? text : Localization.instance.Localize(m_topic) + "\n" + text;
    }
}
