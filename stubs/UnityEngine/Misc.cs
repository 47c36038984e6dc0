// Stand-in for the rest of the Unity engine that the mod calls (host stand-in, not the engine):
// physics bodies keep their velocity, raycasts hit box colliders, and assets are looked up among the
// live objects.
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Forces and moves apply at once with no physics step, raycasts test only box colliders, and
    /// asset lookups see only active scene objects.
    /// </summary>
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift = 304, LeftControl = 306, LeftAlt = 308, Mouse0 = 323, Mouse1, Mouse2 }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// Changes velocity at once, unlike Unity, which applies forces in its next physics step.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.VelocityChange) velocity += f;
            else if (mode == ForceMode.Impulse) velocity += f / mass;
            else if (mode == ForceMode.Acceleration) velocity += f * Time.fixedDeltaTime;
            else velocity += f / mass * Time.fixedDeltaTime;
        }
        public Vector3 GetPointVelocity(Vector3 p) => velocity + Vector3.Cross(angularVelocity, p - position);
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
    }

    public class Collider : Component { public bool enabled { get; set; } = true; }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static class Physics
    {
        /// <summary>Casts the ray against every enabled box collider; hits come in no set order.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            // Ignores layerMask and q, and hits a box holding the origin at distance 0, where
            // Unity skips colliders a ray starts inside.
            int n = 0;
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
                if (n < results.Length && box.enabled && CastBox(box, origin, dir, maxDistance, out results[n])) n++;
            return n;
        }

        // Slab test in the box's own space; the ray parameter stays in world metres.
        private static bool CastBox(BoxCollider box, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Transform t = box.transform;
            Vector3 local = t.InverseTransformPoint(origin);
            Vector3 o = local - box.center;
            Vector3 d = t.InverseTransformPoint(origin + dir) - local;
            Vector3 half = box.size * 0.5f;
            float near = 0f, far = maxDistance;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (Mathf.Abs(o[i]) > half[i]) return false; continue; }
                float a = (-half[i] - o[i]) / d[i], b = (half[i] - o[i]) / d[i];
                if (a > b) { float s = a; a = b; b = s; }
                if (a > near) { near = a; axis = i; }
                far = Mathf.Min(far, b);
                if (near > far) return false;
            }
            Vector3 normal = Vector3.zero;
            if (axis >= 0) normal[axis] = d[axis] > 0f ? -1f : 1f;
            hit = new RaycastHit { point = origin + dir * near, distance = near, normal = t.TransformDirection(normal).normalized, collider = box };
            return true;
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Never gives -1, unlike Unity, which does for an undefined name.
        /// </summary>
        public static int NameToLayer(string name) => name == "Default" ? 0 : 8 + (System.Math.Abs(name.GetHashCode()) % 20);
        public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | (1 << NameToLayer(n)));
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
    public class AsyncOperation : YieldInstruction { public bool isDone => true; }
}
