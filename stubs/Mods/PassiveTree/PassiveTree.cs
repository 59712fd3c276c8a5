// Stand-in for the passive skill tree plug-in whose hunting branch lengthens arrow flight: points in
// its arrow range stat make the local player's bow arrows fall slower and fly longer.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace PassiveTree
{
    public enum Stat
    {
        ArrowRange = 150
    }

    public class StatSet
    {
        private readonly Dictionary<Stat, float> values = new Dictionary<Stat, float>();

        public float Get(Stat stat)
        {
            return values.TryGetValue(stat, out float value) ? value : 0f;
        }

        // Points the player has put into a stat.
        internal void Set(Stat stat, float value)
        {
            values[stat] = value;
        }
    }

    public static class TamingHunting
    {
        public static StatSet S { get; } = new StatSet();
    }

    [BepInPlugin("passivetree", "Passive Tree", "1.0.0")]
    public class PassiveTreePlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(typeof(PassiveTreePlugin).Assembly);
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    public static class ArrowRangePatch
    {
        // Range 1 doubles the flight time and halves the gravity.
        public static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            float range = System.Math.Min(1f, TamingHunting.S.Get(Stat.ArrowRange));
            if (range <= 0f || owner != Player.m_localPlayer || item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return;
            __instance.m_ttl *= 1f + range;
            __instance.m_gravity *= 1f - range * 0.5f;
        }
    }
}
