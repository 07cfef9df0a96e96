// Stand-in for Unity's physics types: Rigidbody (velocity and drag, moving nothing), sphere
// Colliders, Collision, LayerMask and Physics.Raycast against the colliders of active objects.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float drag;
    }

    /// <summary>A sphere around its transform's position.</summary>
    public class Collider : Component
    {
        public float radius = 0.5f;
    }

    public class Collision
    {
        public Collision(Collider collider) { this.collider = collider; }
        public Collider collider { get; private set; }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public struct LayerMask
    {
        private static readonly Dictionary<string, int> sLayers = new Dictionary<string, int> { { "Default", 0 } };
        public int value;

        /// <summary>Each new name gets the next free layer number.</summary>
        public static int NameToLayer(string layerName)
        {
            if (!sLayers.ContainsKey(layerName))
            {
                sLayers[layerName] = sLayers.Count;
            }
            return sLayers[layerName];
        }

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
    }

    public static class Physics
    {
        /// <summary>The nearest sphere in the mask that the ray enters within maxDistance; a ray starting inside one misses it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            bool isHit = false;
            Vector3 dir = direction.normalized;
            foreach (GameObject gameObject in GameObject.scene)
            {
                Collider collider = gameObject.GetComponent<Collider>();
                if (collider == null || !gameObject.activeSelf || (layerMask & (1 << gameObject.layer)) == 0) continue;

                Vector3 toCentre = collider.transform.position - origin;
                float along = Vector3.Dot(toCentre, dir);
                float missSquared = Vector3.Dot(toCentre, toCentre) - along * along;
                float radiusSquared = collider.radius * collider.radius;
                if (missSquared > radiusSquared) continue;

                float distance = along - Mathf.Sqrt(radiusSquared - missSquared);
                if (distance < 0 || distance > maxDistance || (isHit && distance >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { collider = collider, distance = distance };
                isHit = true;
            }
            return isHit;
        }
    }
}
