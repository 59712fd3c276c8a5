using System;

namespace CameraCull
{
    // Name rules on the hierarchy names built by HierarchyName: the object's own name first, then
    // its parents, joined with "/" (for example "mast/visual/VikingShip(Clone)").
    internal static class CameraCollisionFilterRules
    {
        private static readonly string[] ashlandsPlantTokens =
        [
            "tree", "stump", "bush", "shrub", "plant", "vine", "branch", "trunk", "sapling", "grass", "fern",
            "leaf", "leaves", "foliage", "mushroom", "log"
        ];

        // A mast is any level whose name has "mast" as a whole word, split at non-letters and at
        // camel case: "Mast", "mast_top", "ship_mast (1)", "ShipMast" and "MastTop" match;
        // "Master", "MASTER", "Mastodon" and "Dismast" do not.
        internal static bool IsMastName(string hierarchyName)
        {
            if (string.IsNullOrEmpty(hierarchyName)) return false;
            int index = 0;
            while ((index = hierarchyName.IndexOf("mast", index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = index + 4;
                bool wordStart = index == 0 || !char.IsLetter(hierarchyName[index - 1])
                    || char.IsUpper(hierarchyName[index]) && char.IsLower(hierarchyName[index - 1]);
                bool wordEnd = end == hierarchyName.Length || !char.IsLetter(hierarchyName[end])
                    || char.IsUpper(hierarchyName[end]) && char.IsLower(hierarchyName[end - 1]);
                if (wordStart && wordEnd) return true;
                index = end;
            }
            return false;
        }

        // Ashlands pieces ("Ashlands_Fortress_Wall", "AshlandsRuins") contain "ash", which the
        // vegetation tokens take for a tree. They stay solid unless the name also names a plant,
        // as in "AshlandsTree3" or "ashlandstump".
        internal static bool ShouldKeepAshlandsColliderSolid(string hierarchyName)
        {
            if (string.IsNullOrEmpty(hierarchyName)
                || hierarchyName.IndexOf("ashland", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            for (int i = 0; i < ashlandsPlantTokens.Length; i++)
            {
                if (hierarchyName.IndexOf(ashlandsPlantTokens[i], StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            return true;
        }
    }
}
