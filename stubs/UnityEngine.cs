/*
 * Stand-in for the Unity engine (UnityEngine), which cannot run here: a plain object model with
 * only the members DorveRa and its kit call. Instantiate clones a GameObject hierarchy with its
 * components and re-points references that lie inside it (serializable data is copied, as Unity
 * does); DestroyImmediate removes at once, and a destroyed object then tests as null/false.
 * Time.Advance plays game time: coroutines resume and spawned behaviours get Update. Nothing is
 * drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of every engine object; a destroyed one compares equal to null.</summary>
    public class Object
    {
        /// <summary>
        /// Builds a plain object tree that can be cloned, spawned, destroyed and ticked. A
        /// GameObject keeps its components in a list headed by its Transform, and Clone copies that
        /// tree while recording each original and its copy in a map, so that Repoint can swap
        /// references that point inside it. Objects spawned with a position join GameObject.Scene
        /// and wake into MonoBehaviour.Live. Time.Advance ticks those behaviours frame by frame and
        /// resumes coroutines that are due.
        /// </summary>
        private string _name = "";
        internal bool destroyed;
        public virtual string name { get => _name; set => _name = value; }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) && Dead(b) || !Dead(a) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override string ToString() => name;

        /// <summary>
        /// In Unity, any Instantiate of an active object runs Awake in the scene; in this stub,
        /// this overload and the parent overload neither wake the clone nor add it to Scene.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Clone(original);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var c = Clone(original);
            (c as GameObject ?? (c as Component)?.gameObject)?.transform.SetParent(parent, worldPositionStays);
            return c;
        }

        /// <summary>A spawn into the world: the clone wakes, joins the scene and gets Update.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = Clone(original);
            var go = c as GameObject ?? (c as Component).gameObject;
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            GameObject.Scene.Add(go);
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true)) b.Wake();
            return c;
        }

        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go)
            {
                foreach (var t in go.transform.Walk().ToList()) { t.gameObject.destroyed = true; t.gameObject.comps.ForEach(c => c.destroyed = true); }
                go.transform.SetParent(null, false);
                GameObject.Scene.Remove(go);
            }
            else if (o is Component c) { c.destroyed = true; c.gameObject.comps.Remove(c); }
            else o.destroyed = true;
        }

        private static T Clone<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            if (original is GameObject || original is Component)
            {
                var root = original as GameObject ?? (original as Component).gameObject;
                root.CopyTree(map).name += "(Clone)";
                foreach (var c in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList()) Repoint(c, map);
                return (T)map[original];
            }
            var copy = (Object)original.MemberwiseClone();
            copy.name += "(Clone)";
            map[original] = copy;
            Repoint(copy, map);
            return (T)copy;
        }

        /// <summary>Re-points object references inside the clone and copies serializable data.</summary>
        private static void Repoint(object o, Dictionary<Object, Object> map)
        {
            for (var t = o.GetType(); t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(o, Copy(f.GetValue(o), map));
        }

        private static object Copy(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object uo: return map.TryGetValue(uo, out var m) ? m : uo;
                case string _: return v;
                case Array a:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                    return na;
                case IList l when v.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(Copy(x, map));
                    return nl;
            }
            var vt = v.GetType();
            if (!vt.IsClass || vt.Assembly == typeof(object).Assembly || !vt.IsDefined(typeof(SerializableAttribute), false)) return v;
            var c = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            Repoint(c, map);
            return c;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>The objects spawned into the world, in order (stand-in for the scene).</summary>
        public static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> comps = new List<Component>();
        public int layer;
        public bool activeSelf = true;

        public GameObject(string name = "New Game Object") { this.name = name; Attach(new Transform()); }
        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public void SetActive(bool value) => activeSelf = value;
        private void Attach(Component c) { c.go = this; comps.Add(c); }

        /// <summary>Adds a component and wakes it, as the engine does.</summary>
        public T AddComponent<T>() where T : Component
        {
            // The stub wakes the behaviour even when activeSelf is false, whereas Unity delays
            // Awake until the object becomes active.
            var c = AddToAsset<T>();
            (c as MonoBehaviour)?.Wake();
            return c;
        }

        /// <summary>Adds a component to a prefab asset, which does not wake.</summary>
        internal T AddToAsset<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        /// <summary>
        /// includeInactive is ignored here, so components on inactive objects are returned too,
        /// whereas Unity leaves them out when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().SelectMany(t => t.gameObject.comps.OfType<T>()).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var c = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            map[this] = c;
            map[transform] = c.transform;
            var t = transform;
            c.transform.localPosition = t.localPosition; c.transform.localRotation = t.localRotation; c.transform.localScale = t.localScale;
            foreach (var k in comps.Skip(1)) { var kc = (Component)k.MemberwiseCloneOf(); c.Attach(kc); map[k] = kc; }
            foreach (var k in t.kids) k.gameObject.CopyTree(map).transform.SetParent(c.transform, false);
            return c;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        internal object MemberwiseCloneOf() => MemberwiseClone();
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform up;
        internal readonly List<Transform> kids = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => up;
        public Transform root => up == null ? this : up.root;
        public int childCount => kids.Count;
        public Transform GetChild(int i) => kids[i];
        /// <summary>
        /// The stub matches only direct children by exact name, whereas Unity's Find also takes a
        /// slash-separated path down the hierarchy.
        /// </summary>
        public Transform Find(string n) => kids.FirstOrDefault(k => k.name == n);
        public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(kids.SelectMany(k => k.Walk()));

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var w = position;
            up?.kids.Remove(this);
            up = p;
            p?.kids.Add(this);
            // Only world position is kept here, whereas Unity with worldPositionStays also keeps
            // world rotation and scale.
            if (worldPositionStays) position = w;
        }

        public Vector3 position
        {
            get => up == null ? localPosition : up.TransformPoint(localPosition);
            set => localPosition = up == null ? value : up.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return up == null ? q : up.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (up != null) p = up.InverseTransformPoint(p);
            var q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }
    }

    /// <summary>A behaviour; its Update runs once it is spawned or added, as game time advances.</summary>
    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        internal void Wake()
        {
            Live.Add(this);
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)?.Invoke(this, null);
        }

        protected virtual void Update() { }
        internal void Tick() => Update();

        /// <summary>
        /// A coroutine here keeps stepping after its behaviour or object is destroyed, whereas
        /// Unity stops it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { var c = new Coroutine(routine); c.Step(); return c; }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly IEnumerator it;
        internal float wake;
        internal Coroutine(IEnumerator it) { this.it = it; }

        internal void Step()
        {
            Running.Remove(this);
            if (!it.MoveNext()) return;
            wake = Time.time + (it.Current is WaitForSeconds w ? w.seconds : 0f);
            Running.Add(this);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Game time; the host advances it (stand-in for the engine's frame loop).</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f;

        /// <summary>Plays the given seconds in one-second frames.</summary>
        public static void Advance(float seconds)
        {
            for (float left = seconds; left > 0f; left -= 1f)
            {
                deltaTime = Math.Min(1f, left);
                time += deltaTime;
                foreach (var b in MonoBehaviour.Live.ToList()) if (b) b.Tick();
                foreach (var c in Coroutine.Running.Where(c => c.wake <= time).ToList()) c.Step();
            }
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Rendering.ShadowCastingMode shadowCastingMode;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Collider : Component { public bool isTrigger; }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class LODGroup : Component { }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private int[][] subs = new int[0][];
        public bool isReadable = true;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public int subMeshCount => subs.Length;
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh)
        {
            // The stub grows the submesh list to fit the index, whereas Unity rejects an index at
            // or past subMeshCount.
            if (submesh >= subs.Length) Array.Resize(ref subs, submesh + 1);
            subs[submesh] = (int[])triangles.Clone();
        }

        public Bounds bounds
        {
            get
            {
                if (verts.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(verts[0], Vector3.zero);
                foreach (var v in verts) b.Encapsulate(v);
                return b;
            }
        }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> props;
        public Shader(string name, params string[] properties) { this.name = name; props = new HashSet<string>(properties); }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public bool doubleSidedGI;

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; doubleSidedGI = source.doubleSidedGI;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => values["_MainTex"] = value; }
        public bool HasProperty(string n) => shader.props.Contains(n);
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => values.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out var v) ? (Color)v : Color.white;
        public void SetFloat(string n, float f) => values[n] = f;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Empty because pixels live only in the array, whereas Unity uploads them to the GPU here.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, string name) => new Sprite { texture = texture, name = name };
    }

    /// <summary>
    /// A bundle file here is a blank placeholder: each line "kind name" (model, texture or
    /// sprite) lists an asset, which LoadAsset makes as a blank stand-in of that kind.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string> kinds = new Dictionary<string, string>();
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var b = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var l in File.ReadAllLines(path).Select(l => l.Trim().Split(' ')).Where(p => p.Length == 2)) b.kinds[l[1]] = l[0];
            return b;
        }

        public T LoadAsset<T>(string n) where T : Object
        {
            if (!kinds.TryGetValue(n, out var kind)) return null;
            if (!loaded.TryGetValue(n, out var a))
                loaded[n] = a = kind == "texture" ? Blank(n) : kind == "sprite" ? Sprite.Create(Blank(n), n) : kind == "model" ? Model(n) : null;
            return a as T;
        }

        private static Texture2D Blank(string n)
        {
            var t = new Texture2D(4, 4) { name = n };
            t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
            return t;
        }

        /// <summary>A unit cube on its base, with one renderer and one empty material slot.</summary>
        private static GameObject Model(string n)
        {
            var go = new GameObject(n);
            var m = new Mesh { name = n };
            m.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - 0.5f, (i >> 1) & 1, ((i >> 2) & 1) - 0.5f)).ToArray();
            m.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterials = new Material[1];
            return go;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Degrees about z, then x, then y, as the engine composes them.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);
        private static Quaternion Axis(float ax, float ay, float az, float deg)
        {
            double h = deg * Math.PI / 360.0;
            float s = (float)Math.Sin(h);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(h));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p);
            center = (lo + hi) * 0.5f; size = hi - lo;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    }

    public static class ColorUtility
    {
        private static int B(float f) => (int)Math.Round(Mathf.Clamp01(f) * 255f);
        public static string ToHtmlStringRGB(Color c) => $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}";
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.white;
            // The stub accepts only the "#RRGGBB" form, whereas Unity also takes "#RGB", "#RGBA",
            // "#RRGGBBAA" and named colours.
            if (s == null || !s.StartsWith("#") || s.Length != 7 || !int.TryParse(s.Substring(1), NumberStyles.HexNumber, null, out int v)) return false;
            c = new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float lo, float hi) => Math.Min(hi, Math.Max(lo, v));
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    }

    /// <summary>The engine's random numbers; InitState seeds them.</summary>
    public static class Random
    {
        private static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, whereas Unity's value can be 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static int Range(int min, int maxExclusive) => maxExclusive <= min ? min : rng.Next(min, maxExclusive);
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "item" };
        public static int NameToLayer(string n) => Array.IndexOf(Names, n);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
