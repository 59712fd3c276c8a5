// Stand-in for the game's utility assembly (assembly_utils): the stable string hash that names
// prefabs in the game's network objects.
public static class StringExtensionMethods
{
    // A hash that stays the same across runs and machines, unlike string.GetHashCode (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}
