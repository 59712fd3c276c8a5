/*
 * Temporarily sets the shader float _CamCull to zero on every material slot of the given renderers
 * whose shared material has that property, through per-slot MaterialPropertyBlocks, and puts each
 * slot's earlier block back on End. Begin first undoes any earlier Begin, then records the owning
 * camera and one pooled Slot per changed material. End with a non-null camera other than the owner
 * does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CameraCull;

internal sealed class CameraEnvironmentCull
{
    private static readonly int CamCull = Shader.PropertyToID("_CamCull");
    /// <summary>
    /// Slots are reused across Begin calls; only the first activeCount entries are live.
    /// </summary>
    private readonly List<Slot> pool = new List<Slot>();
    private readonly List<Material> materials = new List<Material>(8);
    private readonly MaterialPropertyBlock working = new MaterialPropertyBlock();
    private readonly HashSet<Renderer> seen = new HashSet<Renderer>();
    private Camera owner;
    private int activeCount;

    internal void Begin(Camera camera, IList<Renderer> renderers)
    {
        // Restoring first means originals are never captured from a block this class already
        // changed.
        End(null);
        if (!camera) return;
        owner = camera;
        seen.Clear();
        try
        {
            for (var r = 0; r < renderers.Count; r++)
            {
                var renderer = renderers[r];
                // The seen set skips duplicate renderers, whose second capture would record the
                // zeroed block as the original.
                if (!renderer || !renderer.enabled || !seen.Add(renderer)) continue;
                materials.Clear();
                renderer.GetSharedMaterials(materials);
                for (var m = 0; m < materials.Count; m++)
                {
                    var material = materials[m];
                    if (!material || !material.HasProperty(CamCull)) continue;
                    if (activeCount == pool.Count) pool.Add(new Slot());
                    var slot = pool[activeCount++];
                    slot.Renderer = renderer;
                    slot.Index = m;
                    slot.Original.Clear();
                    renderer.GetPropertyBlock(slot.Original, m);
                    working.Clear();
                    // With no per-material block, the renderer-wide block is copied so its other
                    // values stay in effect once the per-material block overrides it.
                    if (slot.Original.isEmpty) renderer.GetPropertyBlock(working);
                    else renderer.GetPropertyBlock(working, m);
                    working.SetFloat(CamCull, 0f);
                    renderer.SetPropertyBlock(working, m);
                }
            }
        }
        catch
        {
            // Restores whatever was changed before the failure, then rethrows.
            End(null);
            throw;
        }
    }

    internal void End(Camera camera)
    {
        if (camera && camera != owner) return;
        for (var i = 0; i < activeCount; i++)
        {
            var slot = pool[i];
            if (slot.Renderer) slot.Renderer.SetPropertyBlock(
                slot.Original.isEmpty ? null : slot.Original, slot.Index);
            slot.Renderer = null;
        }
        activeCount = 0;
        owner = null;
    }

    private sealed class Slot
    {
        internal Renderer Renderer;
        internal int Index;
        internal readonly MaterialPropertyBlock Original = new MaterialPropertyBlock();
    }
}
