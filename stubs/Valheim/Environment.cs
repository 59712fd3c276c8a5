// Stand-in for the game's weather and water (EnvMan, EnvSetup, Floating, WaterVolume): the time of
// day, the current environment's ambient light, fog and sun written every frame, and the water
// surface under a point.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_alwaysDark;
    public Color m_ambColorDay = new Color(0.5f, 0.5f, 0.5f, 1f);
    public Color m_ambColorNight = new Color(0.1f, 0.1f, 0.15f, 1f);
    public Color m_fogColorDay = new Color(0.7f, 0.75f, 0.8f, 1f);
    public Color m_fogColorNight = new Color(0.05f, 0.05f, 0.08f, 1f);
    public float m_fogDensityDay = 0.001f;
    public float m_fogDensityNight = 0.002f;
    public Color m_sunColorDay = Color.white;
    public Color m_sunColorNight = new Color(0.3f, 0.3f, 0.5f, 1f);
    public Color m_sunFogColorDay = new Color(1f, 0.9f, 0.7f, 1f);
    public Color m_sunFogColorNight = new Color(0.1f, 0.1f, 0.2f, 1f);
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight = 0.1f;
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    private static readonly int s_ambientColor = Shader.PropertyToID("_AmbientColor");
    private static readonly int s_sunFogColor = Shader.PropertyToID("_SunFogColor");

    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public float m_dayLengthSec = 1200f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    private float m_dayFraction = 0.5f;
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    private Color m_sunFogColor = Color.white;

    public static EnvMan instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // Night runs from a quarter to dawn; morning and evening peak at sunrise and sunset.
    private void Update()
    {
        float dt = Time.deltaTime;
        // Here the time of day starts at midday and moves forward by local frame time. The game
        // takes it from the shared world clock, so every player sees the same hour.
        m_dayFraction = m_debugTimeOfDay ? m_debugTime : (m_dayFraction + dt / Mathf.Max(1f, m_dayLengthSec)) % 1f;
        // This stub uses only the forced environment or else the first one in the list. The game
        // picks the environment by the biome and the weather, which never happens here.
        EnvSetup environment = GetEnv(m_forceEnv) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (environment == null) return;
        m_currentEnv = environment;
        float fraction = m_dayFraction;
        float dayInt = Mathf.Clamp01(1f - Mathf.Abs(fraction - 0.5f) * 4f);
        float nightInt = Mathf.Clamp01(Mathf.Abs(fraction - 0.5f) * 4f - 1f);
        float morningInt = Mathf.Clamp01(1f - Mathf.Abs(fraction - 0.25f) * 8f);
        float eveningInt = Mathf.Clamp01(1f - Mathf.Abs(fraction - 0.75f) * 8f);
        SetEnv(environment, dayInt, nightInt, morningInt, eveningInt, dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        float light = env.m_alwaysDark ? 0f : Mathf.Clamp01(dayInt + 0.5f * (morningInt + eveningInt) - nightInt);
        Color ambient = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, light);
        RenderSettings.ambientLight = ambient;
        RenderSettings.fog = true;
        RenderSettings.fogColor = Color.Lerp(env.m_fogColorNight, env.m_fogColorDay, light);
        RenderSettings.fogDensity = Mathf.Lerp(env.m_fogDensityNight, env.m_fogDensityDay, light);
        m_sunFogColor = Color.Lerp(env.m_sunFogColorNight, env.m_sunFogColorDay, light);
        Shader.SetGlobalColor(s_sunFogColor, m_sunFogColor);
        Shader.SetGlobalColor(s_ambientColor, ambient);
        if (m_dirLight)
        {
            m_dirLight.color = Color.Lerp(env.m_sunColorNight, env.m_sunColorDay, light);
            m_dirLight.intensity = Mathf.Lerp(env.m_lightIntensityNight, env.m_lightIntensityDay, light);
            m_dirLight.transform.rotation = Quaternion.Euler(m_dayFraction * 360f - 90f, 30f, 0f);
        }
    }

    private EnvSetup GetEnv(string name)
    {
        return string.IsNullOrEmpty(name) ? null : m_environments.Find(env => env.m_name == name);
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    public static bool IsNight()
    {
        return s_instance && (s_instance.m_dayFraction < 0.25f || s_instance.m_dayFraction > 0.75f);
    }

    public static bool IsDay()
    {
        return s_instance && !IsNight();
    }
}

public enum LiquidType
{
    Water,
    Tar,
    All
}

// Keeps its object afloat on the water beneath it.
public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        // Both the wave factor and the liquid type are ignored in this stub, so tar and waves play
        // no part. The level is the highest flat box top above the point's column, or -10000 when
        // no water volume covers it.
        return WaterVolume.GetWaterLevel(p);
    }

    private void Update()
    {
        float liquid = GetLiquidLevel(transform.position);
        if (liquid > -10000f) transform.position = new Vector3(transform.position.x, liquid - m_waterLevelOffset, transform.position.z);
    }
}

// A body of water: the top of its box collider is the surface.
public class WaterVolume : MonoBehaviour
{
    private static readonly List<WaterVolume> s_instances = new List<WaterVolume>();

    public BoxCollider m_collider;

    private void Awake()
    {
        if (!m_collider) m_collider = GetComponent<BoxCollider>();
        gameObject.layer = 4;
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        // The surface is flat in this stub because both the point and the wave factor are ignored.
        // In the game the water surface rises and falls with the waves.
        return m_collider ? m_collider.bounds.max.y : transform.position.y;
    }

    internal static float GetWaterLevel(Vector3 point)
    {
        float level = -10000f;
        foreach (WaterVolume volume in s_instances)
        {
            if (!volume || !volume.m_collider || !volume.enabled || !volume.gameObject.activeInHierarchy) continue;
            Bounds bounds = volume.m_collider.bounds;
            if (point.x >= bounds.min.x && point.x <= bounds.max.x && point.z >= bounds.min.z && point.z <= bounds.max.z)
            {
                level = Mathf.Max(level, volume.GetWaterSurface(point));
            }
        }
        return level;
    }
}
