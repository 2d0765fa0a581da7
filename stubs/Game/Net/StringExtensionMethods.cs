// Stand-in for the game's string extension GetStableHashCode: a name hash that is the same on every machine and run.
public static class StringExtensionMethods
{
    // string.GetHashCode is randomised per process, so ZDO keys and prefab hashes use a fixed FNV-1a over the UTF-16 chars.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
