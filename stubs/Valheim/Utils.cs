// Stand-in for the game's utilities: stable string hashes, prefab names, child search, save folder, FileHelpers'
// file source, grid cells, and the platform stand-in (this machine as the one platform, with its one local user).
using System;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same number on every run and machine (string.GetHashCode is not).
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h ^= c;
                h *= 16777619;
            }
            return (int)h;
        }
    }
}

public static class Utils
{
    private static string s_saveDataPath;

    public static void SetSaveDataPath(string path) => s_saveDataPath = path;

    public static string GetSaveDataPath() => s_saveDataPath ?? Path.Combine(Path.GetTempPath(), "valheim-standin");

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // "Carrot(Clone)" and "Carrot (1)" are both copies of the prefab "Carrot".
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        int space = name.IndexOf(" (", StringComparison.Ordinal);
        if (space >= 0 && (cut < 0 || space < cut)) cut = space;
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    // Depth first through the whole hierarchy below the parent.
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    public static Camera GetMainCamera() => Camera.main;
}

public static class FileHelpers
{
    public enum FileSource { Local }
}

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => (x * 73856093) ^ (y * 19349663);
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public readonly string m_userID;

        public PlatformUserID(string userID) { m_userID = userID; }
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    public static class PlatformManager
    {
        public static IDistributionPlatform DistributionPlatform { get; } = new LocalPlatform();
    }

    // Stand-in only: the one platform here is this machine, with its one local user.
    public sealed class LocalPlatform : IDistributionPlatform, IUser
    {
        public IUser LocalUser => this;
        public PlatformUserID PlatformUserID { get; } = new PlatformUserID("Local_" + ZDOMan.GetSessionID());
    }
}
