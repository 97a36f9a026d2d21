// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects, components and Unity's
// messages in Unity's order, real vector math, shaders read from their ShaderLab text, and asset bundles in the
// UnityEditor stand-in's format. It is no renderer: cameras run their image effects, and Blit draws nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1 }

    public enum StereoTargetEyeMask { None, Left, Right, Both }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The type is dropped, so AddComponent adds nothing extra here, unlike Unity, which adds
        /// the required component as well.
        /// </summary>
        public RequireComponent(Type requiredComponent) { }
    }

    public class Object
    {
        static readonly List<Object> pending = new List<Object>();
        internal bool destroyed;
        public HideFlags hideFlags;

        public virtual string name { get; set; }

        static bool Dead(Object value) { return ReferenceEquals(value, null) || value.destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Takes effect at the end of the frame's update.</summary>
        public static void Destroy(Object value)
        {
            if (!Dead(value) && !pending.Contains(value)) pending.Add(value);
        }

        internal static void DestroyPending()
        {
            while (pending.Count > 0)
            {
                Object value = pending[0];
                pending.RemoveAt(0);
                if (!value.destroyed) value.Release();
            }
        }

        internal virtual void Release() { destroyed = true; }

        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject owner in GameObject.all)
            {
                found.AddRange(owner.components.FindAll(type.IsInstanceOfType).ToArray());
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Array.ConvertAll(FindObjectsOfType(typeof(T)), value => (T)value);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            all.Add(this);
        }

        public Transform transform { get; private set; }

        /// <summary>Nothing here deactivates an object, so the stand-in never checks this itself.</summary>
        public bool activeInHierarchy { get { return true; } }

        public T GetComponent<T>() where T : Component { return (T)components.Find(component => component is T); }

        /// <summary>Runs Awake, then OnEnable when the component is enabled.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            component.Send("Awake");
            Behaviour behaviour = component as Behaviour;
            if (behaviour != null && behaviour.enabled) component.Send("OnEnable");
            return component;
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal override void Release()
        {
            foreach (GameObject child in all.ToArray())
            {
                if (child.transform.parent == transform) child.Release();
            }
            foreach (Component component in components.ToArray()) component.Release();
            all.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        public Component GetComponent(string type) { return gameObject.components.Find(component => component.GetType().Name == type); }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (GameObject owner in GameObject.all)
            {
                if (owner.transform.IsChildOf(transform)) found.AddRange(owner.components.FindAll(component => component is T).ConvertAll(component => (T)component));
            }
            return found.ToArray();
        }

        /// <summary>Calls one of Unity's messages, which scripts declare as private methods.</summary>
        internal void Send(string message, params object[] arguments)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(this, arguments);
        }

        internal override void Release()
        {
            Send("OnDestroy");
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                Send(value ? "OnEnable" : "OnDisable");
            }
        }

        internal override void Release()
        {
            if (on) Send("OnDisable");
            base.Release();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    /// <summary>Holds world-space values; a parent forms the hierarchy but does not move its children.</summary>
    public sealed class Transform : Component
    {
        public Transform parent;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 forward { get { return rotation * new Vector3(0f, 0f, 1f); } }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform at = this; at != null; at = at.parent)
            {
                if (at == ancestor) return true;
            }
            return false;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        public static float Angle(Vector3 from, Vector3 to)
        {
            double lengths = from.magnitude * to.magnitude;
            if (lengths < 1e-15) return 0f;
            double cosine = (from.x * to.x + from.y * to.y + from.z * to.z) / lengths;
            return (float)(Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosine))) * 180.0 / Math.PI);
        }

        public string ToString(string format)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, invariant) + ", " + y.ToString(format, invariant) + ", " + z.ToString(format, invariant) + ")";
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static Quaternion Inverse(Quaternion rotation) { return new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w); }

        /// <summary>Degrees, applied about z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) { return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z); }

        static Quaternion Axis(float x, float y, float z, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float sine = (float)Math.Sin(half);
            return new Quaternion(x * sine, y * sine, z * sine, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Quaternion turned = rotation * new Quaternion(point.x, point.y, point.z, 0f) * Inverse(rotation);
            return new Vector3(turned.x, turned.y, turned.z);
        }
    }

    public static class Mathf
    {
        public static float Abs(float value) { return Math.Abs(value); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
    }

    public struct Bounds
    {
        public Vector3 center;
    }

    /// <summary>Its bounds are centred on its transform.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;

        public Bounds bounds { get { return new Bounds { center = transform.position }; } }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height) { this.width = width; this.height = height; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public sealed class Camera : Behaviour
    {
        static readonly RenderTexture screen = new RenderTexture(1024, 1024), depthTexture = new RenderTexture(1024, 1024) { name = "_CameraDepthTexture" };
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public DepthTextureMode depthTextureMode;
        public RenderTexture targetTexture;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;

        public static Camera[] allCameras { get { return Array.FindAll(FindObjectsOfType<Camera>(), camera => camera.enabled); } }

        internal void Render()
        {
            Component[] scripts = gameObject.components.FindAll(component => component is MonoBehaviour && ((Behaviour)component).enabled).ToArray();
            // OnPreRender and OnPostRender are never sent here, though Unity sends them around
            // each camera's render.
            foreach (Component script in scripts) script.Send("OnPreCull");
            if ((depthTextureMode & DepthTextureMode.Depth) != 0) Shader.globals["_CameraDepthTexture"] = depthTexture;
            // Every enabled script gets the same fixed 1024 by 1024 source and the camera's target
            // as destination, where Unity chains several image effects through temporary textures.
            foreach (Component script in scripts) script.Send("OnRenderImage", screen, targetTexture);
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }

        /// <summary>
        /// The host's call for one 90 Hz frame: Start, LateUpdate, the pending destroys, then every camera renders.
        /// </summary>
        public static void RunFrame()
        {
            // No Update or FixedUpdate is sent here, while Unity sends Update to each enabled
            // script before LateUpdate every frame.
            foreach (MonoBehaviour script in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (script.enabled && !script.started) { script.started = true; script.Send("Start"); }
            }
            foreach (MonoBehaviour script in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (script.enabled) script.Send("LateUpdate");
            }
            Object.DestroyPending();
            foreach (Camera camera in Camera.allCameras) camera.Render();
            frameCount++;
            unscaledTime += 1f / 90f;
        }
    }

    /// <summary>Made from ShaderLab text: the name and the numeric Properties defaults.</summary>
    public sealed class Shader : Object
    {
        static readonly List<Shader> loaded = new List<Shader>();
        internal static readonly Dictionary<string, Texture> globals = new Dictionary<string, Texture>();
        internal readonly Dictionary<string, float> defaults = new Dictionary<string, float>();

        internal Shader(string source)
        {
            name = Regex.Match(source, "Shader\\s+\"([^\"]+)\"").Groups[1].Value;
            foreach (Match property in Regex.Matches(source, @"(\w+)\s*\(\s*""[^""]*""\s*,\s*(?:Range\s*\([^)]*\)|\w+)\s*\)\s*=\s*(-?[\d.]+)"))
            {
                defaults[property.Groups[1].Value] = float.Parse(property.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            loaded.Add(this);
        }

        /// <summary>
        /// Always true here, unlike Unity, where the answer depends on the graphics hardware.
        /// </summary>
        public bool isSupported { get { return true; } }

        public static Shader Find(string name) { return loaded.FindLast(shader => !shader.destroyed && shader.name == name); }

        public static Texture GetGlobalTexture(string name)
        {
            Texture texture;
            return globals.TryGetValue(name, out texture) ? texture : null;
        }
    }

    public sealed class Material : Object
    {
        readonly Shader shader;
        readonly Dictionary<string, float> values = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>
        /// Only properties with a numeric default count here; Unity's HasProperty also finds
        /// texture, colour and vector properties.
        /// </summary>
        public bool HasProperty(string name) { return shader.defaults.ContainsKey(name); }

        public float GetFloat(string name)
        {
            float value;
            return values.TryGetValue(name, out value) || shader.defaults.TryGetValue(name, out value) ? value : 0f;
        }

        public void SetFloat(string name, float value) { values[name] = value; }
    }

    /// <summary>A file of named asset texts, as the UnityEditor stand-in writes it.</summary>
    public sealed class AssetBundle : Object
    {
        const string Format = "AssetBundle stand-in 1";
        readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static void Write(string path, Dictionary<string, string> files)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Format);
                writer.Write(files.Count);
                foreach (KeyValuePair<string, string> file in files) { writer.Write(file.Key); writer.Write(file.Value); }
            }
        }

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadString() != Format) return null;
                    AssetBundle bundle = new AssetBundle();
                    for (int count = reader.ReadInt32(); count > 0; count--) bundle.files[reader.ReadString()] = reader.ReadString();
                    return bundle;
                }
            }
            catch (IOException)
            {
                return null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string text;
            // Only the asset path as built finds a shader here, case aside, where Unity also
            // accepts the bare asset name; each call also parses a new Shader instead of returning
            // the same object.
            return typeof(T) == typeof(Shader) && files.TryGetValue(name, out text) ? (T)(Object)new Shader(text) : null;
        }

        /// <summary>
        /// The argument is ignored, so shaders already loaded stay alive and Shader.Find still
        /// returns them, whereas Unity's Unload(true) destroys them.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { files.Clear(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "MainMenu" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// The events fire at once and no object is destroyed here; Unity finishes the load on a
        /// later frame and, in Single mode, destroys every object not kept with DontDestroyOnLoad.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            Scene previous = active;
            active = new Scene { name = sceneName };
            if (sceneUnloaded != null) sceneUnloaded(previous);
            if (sceneLoaded != null) sceneLoaded(active, LoadSceneMode.Single);
            if (activeSceneChanged != null) activeSceneChanged(previous, active);
        }
    }
}
