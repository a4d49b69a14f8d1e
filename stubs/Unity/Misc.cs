// Plain stand-in for assorted Unity engine classes (Application, Debug, Random, Physics, Collider, Camera, Animator,
// Renderer, Mesh, Material, Texture2D, Sprite, Resources, ScreenCapture...), written from the plug-in's calls;
// not the engine's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer,
        LinuxPlayer,
        OSXPlayer
    }

    public static class Application
    {
        public static string unityVersion => "2021.3 stand-in";
        public static string version { get; set; } = "0.0.0 stand-in";
        public static string productName { get; set; } = "Game stand-in";
        public static string companyName { get; set; } = "Stand-in";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "standin-persistent");
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.GetTempPath();
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        internal static bool quitRequested;

        public static void Quit()
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f()))
            {
                return;
            }
            // Unlike Unity's Application.Quit, which ends the player, this stub only sets
            // quitRequested and raises quitting, so the process keeps running and callers must
            // check the flag themselves.
            quitRequested = true;
            quitting?.Invoke();
        }

        /// <summary>
        /// The exit code is ignored in this stub, while Unity passes it to the ending process on
        /// the platforms that support it.
        /// </summary>
        public static void Quit(int exitCode) => Quit();
        /// <summary>
        /// Does nothing in this stub, while Unity hands the URL to the system's default handler,
        /// such as the browser.
        /// </summary>
        public static void OpenURL(string url)
        {
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public interface ILogger
    {
        void Log(LogType logType, object message);
    }

    public static class Debug
    {
        // Stand-in: each line goes to the console (stderr for warnings and errors) and to Application.logMessageReceived.
        public static bool isDebugBuild => false;

        /// <summary>
        /// The context object is ignored here, while Unity's editor uses it to link the console
        /// entry to that object.
        /// </summary>
        static void Write(LogType type, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            var w = type == LogType.Log ? Console.Out : Console.Error;
            w.WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text);
            // The stack trace passed to logMessageReceived is always empty in this stub, while
            // Unity passes the trace of the logging call.
            Application.RaiseLog(text, "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f)
        {
        }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f)
        {
        }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with a fixed value, so each run gives the same sequence until InitState is
        /// called, unlike Unity, which seeds randomly at startup.
        /// </summary>
        static System.Random rng = new System.Random(12345);

        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do
                {
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                var v = insideUnitSphere;
                return v.sqrMagnitude < 1E-6f ? Vector3.up : v.normalized;
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 v;
                do
                {
                    v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public struct LayerMask
    {
        int mask;
        public int value
        {
            get => mask;
            set => mask = value;
        }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        /// <summary>
        /// Always -1 here, as if no layer had that name, while Unity returns the index of a defined
        /// layer.
        /// </summary>
        public static int NameToLayer(string layerName) => -1;
        /// <summary>
        /// Always an empty string here, while Unity returns the name given to a defined layer.
        /// </summary>
        public static string LayerToName(int layer) => "";
        /// <summary>
        /// Always 0 here, while Unity sets the bit of each named layer that is defined.
        /// </summary>
        public static int GetMask(params string[] layerNames) => 0;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    // Plain physics: queries test the world bounds of the live, enabled colliders (no canned hits).
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        public static bool queriesHitTriggers { get; set; } = true;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var o in Object.Live)
            {
                if (o is Collider c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                    && (triggers || !c.isTrigger))
                {
                    yield return c;
                }
            }
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction).ToArray())
            {
                if (c.bounds.IntersectRay(ray, out float d) && d <= maxDistance)
                {
                    // The hit is on the collider's world axis-aligned bounds, not its real shape,
                    // and the normal is the reversed ray direction rather than the surface normal
                    // that Unity reports.
                    hits.Add(new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d), normal = -ray.direction });
                }
            }
            // The hits are sorted nearest first here, while Unity's RaycastAll gives them in no
            // guaranteed order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>
        /// Does nothing here, while Unity stops contacts between the two colliders.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space axis-aligned bounds of the collider's local box.
        public Bounds bounds
        {
            get
            {
                LocalBox(out var center, out var size);
                var t = transform;
                var b = new Bounds(t.TransformPoint(center), Vector3.zero);
                var e = size * 0.5f;
                for (int i = 0; i < 8; i++)
                {
                    b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }

        internal virtual void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = size;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = Vector3.one * (radius * 2f);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            var b = sharedMesh != null ? sharedMesh.bounds : default;
            c = b.center;
            s = b.size;
        }
    }

    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing is simulated in this stub: velocity, gravity and isKinematic never move the
        /// transform, unlike a Unity rigidbody stepped by the physics engine.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }
        /// <summary>
        /// The transform moves at once here, while Unity moves a kinematic body during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 force) => velocity += force / Math.Max(mass, 1E-6f) * Time.fixedDeltaTime;
    }

    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        VR = 8,
        Reflection = 16
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }

        // Perspective projection from the camera's transform, field of view and aspect.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            if (Math.Abs(z) < 1E-6f)
            {
                z = 1E-6f;
            }
            float x = local.x / (z * tan * aspect);
            float y = local.y / (z * tan);
            return new Vector3(x * 0.5f + 0.5f, y * 0.5f + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((p.x - 0.5f) * 2f * p.z * tan * aspect, (p.y - 0.5f) * 2f * p.z * tan, p.z);
            return transform.TransformPoint(local);
        }

        public Ray ViewportPointToRay(Vector3 p)
        {
            var far = ViewportToWorldPoint(new Vector3(p.x, p.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }

        /// <summary>
        /// The ray starts at the camera's position here, while Unity's ScreenPointToRay starts it
        /// on the near clip plane.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0f));
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
        public bool isValid { get; set; }
    }

    public class Animator : Behaviour
    {
        // Bones are mapped by the host's part (or found as children named after the bone).
        public readonly Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public float speed { get; set; } = 1f;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (Bones.TryGetValue(humanBoneId, out var t) && t != null)
            {
                return t;
            }
            // Falls back to searching the children for a transform named after the bone, while
            // Unity returns null for a bone that the humanoid avatar does not map.
            return FindDeep(transform, humanBoneId.ToString());
        }

        static Transform FindDeep(Transform t, string n)
        {
            foreach (Transform c in t)
            {
                if (c.name == n)
                {
                    return c;
                }
                var r = FindDeep(c, n);
                if (r != null)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>
        /// The parameter setters and Play ignore their arguments here, while Unity drives the
        /// controller's state machine with them.
        /// </summary>
        public void SetTrigger(string name)
        {
        }
        public void SetBool(string name, bool value)
        {
        }
        public void SetFloat(string name, float value)
        {
        }
        public void SetInteger(string name, int value)
        {
        }
        public void Play(string stateName)
        {
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Ids.Count + 1;
                Ids[name] = id;
            }
            return id;
        }

        /// <summary>
        /// Always null here, while Unity returns the shader of that name when one is available.
        /// </summary>
        public static Shader Find(string name) => null;
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
            name = source.name;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        /// <summary>
        /// True only for properties that were set on this material, while Unity checks the
        /// properties its shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => colors.ContainsKey(nameID) || floats.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var f) ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        Material[] instances;
        public bool enabled { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        /// <summary>
        /// True whenever the renderer is enabled and active here, while Unity's isVisible means
        /// some camera actually rendered it.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Bounds localBounds { get; set; }

        public Bounds bounds
        {
            get
            {
                var t = transform;
                var lb = localBounds;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                var e = lb.extents;
                for (int i = 0; i < 8; i++)
                {
                    b.Encapsulate(t.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set
            {
                shared = value ?? new Material[0];
                instances = null;
            }
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // Like the engine, reading materials makes (once) per-renderer copies of the shared materials.
        public Material[] materials
        {
            get
            {
                if (instances == null)
                {
                    instances = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    shared = instances;
                }
                return (Material[])instances.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get
            {
                var m = materials;
                return m.Length > 0 ? m[0] : null;
            }
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public bool isReadable { get; set; } = true;
        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightType type { get; set; } = LightType.Point;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[Math.Max(0, width * height)];
        }

        /// <summary>
        /// Each read builds a new texture here, while Unity returns the same built-in texture every
        /// time.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(4, 4) { name = "white" }.Filled(Color.white);
        public static Texture2D blackTexture => new Texture2D(4, 4) { name = "black" }.Filled(Color.black);

        Texture2D Filled(Color c)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = c;
            }
            return this;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public void SetPixels(Color[] colors) => pixels = colors.Select(c => (Color32)c).ToArray();
        /// <summary>
        /// The Apply overloads do nothing because the pixels stay in this array; Unity uploads them
        /// to the GPU here.
        /// </summary>
        public void Apply()
        {
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }

        public byte[] EncodeToPNG() => Png.Encode(width, height, pixels);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public static class Resources
    {
        // Every live object of the type, active or not (assets included).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(o => type.IsInstanceOfType(o) && o).ToArray();
        /// <summary>
        /// Always null here, while Unity loads the asset at that path from a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static void UnloadUnusedAssets()
        {
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Only strings that start with '#' are parsed here, while Unity also accepts colour
            // names such as red.
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#')
            {
                return false;
            }
            var h = htmlString.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                h = string.Concat(h.Select(ch => new string(ch, 2)));
            }
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out uint v))
            {
                return false;
            }
            if (h.Length == 6)
            {
                v = (v << 8) | 0xFF;
            }
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// A fixed value here, while Unity reports the display's real density, or 0 when it is
        /// unknown.
        /// </summary>
        public static float dpi => 96f;
    }

    public static class ScreenCapture
    {
        // Stand-in: writes a small plain PNG (the screen's size, scaled down, one flat colour) to the path.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        /// <summary>
        /// superSize is ignored, and the file holds one flat colour at a sixteenth of the screen
        /// size rather than the rendered frame that Unity captures at superSize times the
        /// resolution.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int w = Math.Max(1, Screen.width / 16), h = Math.Max(1, Screen.height / 16);
            var pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(24, 28, 36, 255);
            }
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(filename, Png.Encode(w, h, pixels));
        }
    }

    // Minimal PNG writer (RGBA8, zlib IDAT, CRC-32 per chunk).
    internal static class Png
    {
        static readonly uint[] CrcTable = MakeTable();

        static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                t[n] = c;
            }
            return t;
        }

        static uint Crc(byte[] data, int offset, int length)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = offset; i < offset + length; i++)
            {
                c = CrcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            }
            return c ^ 0xFFFFFFFFu;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var buf = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, buf, 0);
            Array.Copy(data, 0, buf, 4, data.Length);
            WriteBE(s, (uint)data.Length);
            s.Write(buf, 0, buf.Length);
            WriteBE(s, Crc(buf, 0, buf.Length));
        }

        static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        // Pixels are bottom-up like the engine's textures; PNG rows are top-down.
        public static byte[] Encode(int width, int height, Color32[] pixels)
        {
            var raw = new byte[(width * 4 + 1) * height];
            int p = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[p++] = 0;
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[y * width + x];
                    raw[p++] = c.r;
                    raw[p++] = c.g;
                    raw[p++] = c.b;
                    raw[p++] = c.a;
                }
            }
            byte[] idat;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                {
                    z.Write(raw, 0, raw.Length);
                }
                idat = ms.ToArray();
            }
            using var outStream = new MemoryStream();
            outStream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            ihdr[0] = (byte)(width >> 24);
            ihdr[1] = (byte)(width >> 16);
            ihdr[2] = (byte)(width >> 8);
            ihdr[3] = (byte)width;
            ihdr[4] = (byte)(height >> 24);
            ihdr[5] = (byte)(height >> 16);
            ihdr[6] = (byte)(height >> 8);
            ihdr[7] = (byte)height;
            ihdr[8] = 8;
            ihdr[9] = 6;
            Chunk(outStream, "IHDR", ihdr);
            Chunk(outStream, "IDAT", idat);
            Chunk(outStream, "IEND", new byte[0]);
            return outStream.ToArray();
        }
    }
}

namespace UnityEngine
{
    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public static class HumanTrait
    {
        static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
        static readonly HumanBodyBones[] LeftFirst =
        {
            HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftMiddleProximal,
            HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftLittleProximal
        };
        static readonly HumanBodyBones[] RightFirst =
        {
            HumanBodyBones.RightThumbProximal, HumanBodyBones.RightIndexProximal, HumanBodyBones.RightMiddleProximal,
            HumanBodyBones.RightRingProximal, HumanBodyBones.RightLittleProximal
        };

        // Body muscles first, then per hand and finger: "1 Stretched", "Spread", "2 Stretched", "3 Stretched".
        static readonly string[] Body =
        {
            "Spine Front-Back", "Spine Left-Right", "Spine Twist Left-Right", "Chest Front-Back", "Chest Left-Right",
            "Chest Twist Left-Right", "Neck Nod Down-Up", "Neck Tilt Left-Right", "Neck Turn Left-Right", "Head Nod Down-Up",
            "Head Tilt Left-Right", "Head Turn Left-Right"
        };

        internal static readonly List<(string name, HumanBodyBones bone, bool spread)> Muscles = Build();

        static List<(string, HumanBodyBones, bool)> Build()
        {
            var list = new List<(string, HumanBodyBones, bool)>();
            foreach (var b in Body)
            {
                list.Add((b, HumanBodyBones.LastBone, false));
            }
            foreach (var side in new[] { "Left", "Right" })
            {
                var first = side == "Left" ? LeftFirst : RightFirst;
                for (int f = 0; f < Fingers.Length; f++)
                {
                    string p = side + " " + Fingers[f] + " ";
                    list.Add((p + "1 Stretched", first[f], false));
                    list.Add((p + "Spread", first[f], true));
                    list.Add((p + "2 Stretched", first[f] + 1, false));
                    list.Add((p + "3 Stretched", first[f] + 2, false));
                }
            }
            return list;
        }

        public static string[] MuscleName => Muscles.Select(m => m.name).ToArray();
        /// <summary>
        /// Here this is 12 body muscles plus 40 finger muscles (52), while Unity has 95, so muscle
        /// indices and names do not line up with Unity's.
        /// </summary>
        public static int MuscleCount => Muscles.Count;
        public static int BoneCount => (int)HumanBodyBones.LastBone;
    }

    // Plain: finger muscles map to the finger bones of the root's Animator: a "Stretched" value turns its bone by
    // -45 degrees per unit about the bone's local z axis, "Spread" by 20 degrees per unit about y. Other muscles are
    // held as values only.
    public sealed class HumanPoseHandler : IDisposable
    {
        readonly Animator animator;
        readonly float[] held = new float[HumanTrait.MuscleCount];

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (avatar == null || root == null)
            {
                throw new ArgumentNullException(avatar == null ? "avatar" : "root");
            }
            if (!avatar.isHuman)
            {
                throw new InvalidOperationException("The avatar is not a valid human avatar.");
            }
            animator = root.GetComponentsInChildren<Animator>(true).FirstOrDefault(a => a.avatar == avatar);
        }

        static float Signed(float degrees)
        {
            degrees %= 360f;
            return degrees > 180f ? degrees - 360f : degrees < -180f ? degrees + 360f : degrees;
        }

        public void GetHumanPose(ref HumanPose pose)
        {
            var muscles = HumanTrait.Muscles;
            pose.muscles = new float[muscles.Count];
            if (animator != null)
            {
                // The Animator's transform position and rotation are used here, while Unity's
                // bodyPosition and bodyRotation describe the humanoid's body centre of mass.
                pose.bodyPosition = animator.transform.position;
                pose.bodyRotation = animator.transform.rotation;
            }
            for (int i = 0; i < muscles.Count; i++)
            {
                var bone = muscles[i].bone == HumanBodyBones.LastBone ? null : animator?.GetBoneTransform(muscles[i].bone);
                if (bone == null)
                {
                    pose.muscles[i] = held[i];
                    continue;
                }
                var e = bone.localRotation.eulerAngles;
                pose.muscles[i] = muscles[i].spread ? Signed(e.y) / 20f : -Signed(e.z) / 45f;
            }
        }

        public void SetHumanPose(ref HumanPose pose)
        {
            var muscles = HumanTrait.Muscles;
            if (pose.muscles == null)
            {
                return;
            }
            var angles = new Dictionary<Transform, Vector2>();
            for (int i = 0; i < muscles.Count && i < pose.muscles.Length; i++)
            {
                held[i] = pose.muscles[i];
                var bone = muscles[i].bone == HumanBodyBones.LastBone ? null : animator?.GetBoneTransform(muscles[i].bone);
                if (bone == null)
                {
                    continue;
                }
                angles.TryGetValue(bone, out var a);
                if (muscles[i].spread)
                {
                    a.x = pose.muscles[i] * 20f;
                }
                else
                {
                    a.y = -pose.muscles[i] * 45f;
                }
                angles[bone] = a;
            }
            foreach (var pair in angles)
            {
                pair.Key.localRotation = Quaternion.Euler(0f, pair.Value.x, pair.Value.y);
            }
        }

        public void Dispose()
        {
        }
    }
}
