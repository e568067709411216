// Stand-in for small parts of the game's own assembly: the stable string hash (a fixed FNV-1a hash
// of our own), save path, record keys, grid positions, messages, cursor, platform ids and scene
// modes.
using System;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// This mixing differs from the game's own hash, so values computed here will not match hashes
    /// stored in the game's saves or used as its prefab and record keys.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class Utils
{
    private static string saveDataPath = "saves";
    public static void SetSaveDataPath(string path) => saveDataPath = path;
    /// <summary>
    /// The file source is ignored: local, cloud and legacy all give the same folder, which defaults
    /// to the relative path saves.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => saveDataPath;
}

public static class FileHelpers
{
    public enum FileSource { Local, Cloud, Legacy }
}

public static class SaveSystem
{
    /// <summary>Worlds are read from disk when asked for; there is no list to forget.</summary>
    public static void ClearWorldListCache(bool reload) { }
}

/// <summary>Keys of the values the game keeps in its records.</summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
}

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; }
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public override string ToString() => "Local_" + m_userID;
    }

    public sealed class LocalUser
    {
        public PlatformUserID PlatformUserID { get; } = new() { m_userID = Environment.UserName };
    }

    public sealed class DistributionPlatformInfo
    {
        public LocalUser LocalUser { get; } = new();
    }

    public static class PlatformManager
    {
        public static DistributionPlatformInfo DistributionPlatform { get; } = new();
    }
}

namespace SoftReferenceableAssets.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
}
