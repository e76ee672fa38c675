// Stand-in for Unity's physics queries and colliders (Physics, RaycastHit, LayerMask,
// QueryTriggerInteraction, Collider, CapsuleCollider); written for this project.
// The stand-in world has no physics scene: colliders are plain components and rays hit nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore = 1,
    }

    public struct RaycastHit
    {
        public Vector3 point { get; }
    }

    public static class Physics
    {
        /// <summary>No collider is ever hit here, so the answer is always false with an empty hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }

    public struct LayerMask
    {
        /// <summary>The project's layer setup: Unity's built-in layers, then user layers from 8. Names not
        /// listed are unknown (NameToLayer gives -1), as for a layer the project never defined.</summary>
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "Default", 0 },
            { "TransparentFX", 1 },
            { "Ignore Raycast", 2 },
            { "Water", 4 },
            { "UI", 5 },
            { "static_solid", 8 },
            { "Default_small", 9 },
            { "piece", 10 },
            { "terrain", 11 },
            { "vehicle", 12 },
        };

        public static int NameToLayer(string layerName)
        {
            int layer;
            return layerName != null && Layers.TryGetValue(layerName, out layer) ? layer : -1;
        }

        /// <summary>One bit per known layer name; unknown names add nothing.</summary>
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException("layerNames");
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public class Collider : Component
    {
    }

    public class CapsuleCollider : Collider
    {
        // Unity's defaults for a newly added capsule.
        public Vector3 center { get; set; } = new Vector3(0f, 0f, 0f);
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }
}
