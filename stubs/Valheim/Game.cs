// Stand-in for Valheim's general game helpers (Game, ZoneSystem, GlobalKeys, Localization, Skills, Utils...; game code is not available here); written from CraftFrom's callers.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public GameObject m_playerPrefab;
    /// Counted player statistics (the host can print them).
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool local = true)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}

public enum PlayerStatType { TurretAmmoAdded }

public enum GlobalKeys { NoBuildCost = 24, NoCraftCost = 25 }

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}

/// Game text: `$token` words are replaced from a dictionary; unknown tokens stay as they are.
public partial class Localization
{
    public static Localization instance = new();
    public static Action OnLanguageChange;
    private readonly Dictionary<string, string> m_words = new();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) { m_language = language; OnLanguageChange?.Invoke(); }
    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$([\w.]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public static partial class CheatUtils
{
    private static readonly int Key = "cheated".GetStableHashCode();
    public static void SetCheated(ZDO zdo, bool cheated) => zdo.Set(Key, cheated);
    public static bool IsCheated(ZDO zdo) => zdo.GetBool(Key, false);
}

public partial class Skills
{
    public enum SkillType { None, Cooking }
    public readonly Dictionary<SkillType, float> m_skillData = new();

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        if (skill == SkillType.None) return;
        // Adds factor straight to a running total, whereas Valheim scales the raise by the skill's
        // increase step and turns the accumulated amount into skill levels.
        m_skillData.TryGetValue(skill, out float value);
        m_skillData[skill] = value + factor;
    }
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public static partial class StringExtensionMethods
{
    /// Deterministic across runs and processes (the 5381/33 scheme over two interleaved lanes).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i other && this == other;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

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
