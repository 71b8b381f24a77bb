// Stand-in for the game's Utils, StringExtensionMethods and Version: the main camera, stable name hashes and the game version.
using UnityEngine;

public static class Utils
{
    public static Camera GetMainCamera()
    {
        return Camera.main;
    }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Version
{
    public static string GetVersionString(bool includeHash = false)
    {
        string version = "1.0.21";
        return includeHash ? version + "-local" : version;
    }
}
