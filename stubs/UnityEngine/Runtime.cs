// Stand-in for UnityEngine's input, screen, resources, rendering, physics, audio and camera
// components. Nothing is drawn: renderers and lights hold their settings; Physics.Raycast
// hits enabled plane, box and sphere colliders; Camera.ScreenPointToRay uses a perspective camera on
// a 1920x1080 screen; Input reads the state the host sets for each frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Input moves the keys queued by Press and Release into the held set at BeginFrame, so a press
    /// shows from the next frame on and GetKeyDown is true for that one frame only.
    /// Physics.RaycastAll asks each live, enabled collider on a layer the mask allows to test the
    /// ray in its own local space. Raycast then keeps the nearest of those hits.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2
    }

    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>The host sets the state of each frame: keys held, keys pressed this frame, mouse.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> queuedDown = new HashSet<KeyCode>(), queuedUp = new HashSet<KeyCode>();
        static Vector3 lastMouse;
        public static Vector3 mousePosition { get; set; } = new Vector3(960f, 540f, 0f);
        public static float scrollDelta;
        static Vector3 mouseDelta;

        /// <summary>Presses a key (or mouse button, Mouse0 to Mouse2) from the next frame on.</summary>
        public static void Press(KeyCode k) { queuedDown.Add(k); }
        public static void Release(KeyCode k) { queuedUp.Add(k); }

        internal static void BeginFrame()
        {
            down.Clear();
            foreach (KeyCode k in queuedDown) if (Held.Add(k)) down.Add(k);
            foreach (KeyCode k in queuedUp) Held.Remove(k);
            queuedDown.Clear(); queuedUp.Clear();
            mouseDelta = mousePosition - lastMouse;
            lastMouse = mousePosition;
        }
        internal static void EndFrame() { scrollDelta = 0f; }

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetMouseButton(int b) => Held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => down.Contains(KeyCode.Mouse0 + b);

        /// <summary>Mouse X / Mouse Y: pixels moved this frame scaled as Unity's default 0.1 sensitivity; the wheel in notches.</summary>
        public static float GetAxis(string name)
        {
            switch (name)
            {
                case "Mouse X": return mouseDelta.x * 0.1f;
                case "Mouse Y": return mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return scrollDelta * 0.1f;
                // Only W, A, S and D are read, with no smoothing, so the value jumps between -1, 0
                // and 1; Unity's default axes also take the arrow keys and ease toward their
                // target.
                case "Horizontal": return (GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.A) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.S) ? 1f : 0f);
                default: throw new ArgumentException($"Input Axis {name} is not setup.");
            }
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");
    }

    /// <summary>Assets by path; the host registers the game's content here.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string path, Object asset) => assets[path] = Engine.AsAsset(asset);
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object o) ? o as T ?? (o as GameObject)?.GetComponent<T>() : null;
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = string.IsNullOrEmpty(path) ? "" : path.TrimEnd('/') + "/";
            return assets.Where(a => a.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Value as T ?? (a.Value as GameObject)?.GetComponent<T>()).Where(a => a != null).ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader with the given name; Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        /// <summary>
        /// Nothing is stored, so pixels set here cannot be read back, unlike Unity's Texture2D.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public class Sprite : Object { }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        /// <summary>
        /// mainTextureScale is left at one rather than copied from the source, while Unity's copy
        /// constructor copies every property.
        /// </summary>
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; name = source.name; }
    }

    public class Renderer : Component
    {
        Material mat;
        /// <summary>As in Unity, reading material gives this renderer its own copy.</summary>
        public Material material
        {
            // The copy keeps the source's name; Unity adds " (Instance)" to the name of the copy.
            get { if (mat != null && !ownsMaterial) { mat = new Material(mat); ownsMaterial = true; } return mat; }
            set { mat = value; ownsMaterial = true; }
        }
        bool ownsMaterial;
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal virtual bool Raycast(Ray ray, out float distance) { distance = 0f; return false; }

        // Tests the ray in the collider's local space, where the shape is axis-aligned.
        protected bool LocalRay(Ray ray, Func<Vector3, Vector3, (bool hit, float t)> test, out float distance)
        {
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            var (hit, t) = test(o, d);
            distance = 0f;
            if (!hit) return false;
            Vector3 world = transform.TransformPoint(o + d * t);
            distance = Vector3.Distance(ray.origin, world);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool Raycast(Ray ray, out float distance) => LocalRay(ray, (o, d) =>
        {
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) return (false, 0f); continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tMin) tMin = t1;
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return (false, 0f);
            }
            return tMin >= 0f ? (true, tMin) : (false, 0f);
        }, out distance);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool Raycast(Ray ray, out float distance) => LocalRay(ray, (o, d) =>
        {
            Vector3 oc = o - center;
            float a = Vector3.Dot(d, d), b = 2f * Vector3.Dot(oc, d), c = Vector3.Dot(oc, oc) - radius * radius;
            float disc = b * b - 4f * a * c;
            if (disc < 0f) return (false, 0f);
            float t = (-b - Mathf.Sqrt(disc)) / (2f * a);
            if (t < 0f) return (false, 0f);
            return (true, t);
        }, out distance);
    }

    /// <summary>Stands for the mesh collider of a plane primitive: a flat square, planeSize wide, facing up.</summary>
    public class MeshCollider : Collider
    {
        public float planeSize = 10f;
        internal override bool Raycast(Ray ray, out float distance) => LocalRay(ray, (o, d) =>
        {
            if (Math.Abs(d.y) < 1e-9f) return (false, 0f);
            float t = -o.y / d.y;
            Vector3 p = o + d * t;
            float h = planeSize / 2f;
            // Quads are also tested as a flat square facing up, whereas Unity's quad primitive
            // stands upright in the XY plane, facing -Z.
            return (t >= 0f && Math.Abs(p.x) <= h && Math.Abs(p.z) <= h, t);
        }, out distance);
    }

    public class Rigidbody : Component
    {
    }
    public class Joint : Component { }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in RaycastAll(ray, maxDistance, layerMask))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Raycast(ray, out float dist) && dist <= maxDistance)
                    hits.Add(new RaycastHit { point = ray.GetPoint(dist), distance = dist, collider = c });
            }
            return hits.ToArray();
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        public Ray ScreenPointToRay(Vector3 p)
        {
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            float nx = (p.x / Screen.width * 2f - 1f) * tan * aspect, ny = (p.y / Screen.height * 2f - 1f) * tan;
            Vector3 dir = transform.rotation * new Vector3(nx, ny, 1f);
            // The ray starts at the camera position, while Unity starts it on the near clip plane.
            return new Ray(transform.position, dir);
        }
    }

    public enum LightType { Spot, Directional, Point }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
    }

    public class AudioListener : Behaviour { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public class ParticleSystem : Component
    {
        /// <summary>
        /// This does nothing; Unity's Stop halts emission and, with StopEmittingAndClear, also
        /// removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { }
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        /// <summary>
        /// This never returns max, because NextDouble stays below one; Unity's float Range includes
        /// max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static float value => (float)rng.NextDouble();
    }
}
