// Stand-in for Unity's engine (UnityEngine.dll): the kinds of components and assets that the game's
// parts hold, the rendering enums, and the log. Nothing is drawn: a renderer keeps its settings and
// materials, and its bounds are its mesh's, placed by the transforms above it.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name makes a new shader and returns it, so this never gives null, unlike
        /// Unity, which returns null for a shader it can't find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class AudioClip : Object { }

    public class Mesh : Object
    {
        public Bounds bounds;
        public int blendShapeCount;
    }

    public class Material : Object
    {
        private Dictionary<string, object> properties = new Dictionary<string, object> { { "_MainTex", null }, { "_Color", Color.white } };
        public Shader shader;
        public int renderQueue = 2000;
        public string[] shaderKeywords = new string[0];

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            properties = new Dictionary<string, object>(source.properties);
        }

        /// <summary>
        /// Only _MainTex and _Color exist here, whatever the shader, whereas Unity answers from the
        /// shader's own properties.
        /// </summary>
        public bool HasProperty(string name) { return properties.ContainsKey(name); }
        public Texture mainTexture { get { return properties["_MainTex"] as Texture; } set { properties["_MainTex"] = value; } }
        public Color color { get { return (Color)properties["_Color"]; } set { properties["_Color"] = value; } }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public int sortingLayerID, sortingOrder;
        public uint renderingLayerMask = 1;
        public bool allowOcclusionWhenDynamic = true;
        public Transform probeAnchor;
        public GameObject lightProbeProxyVolumeOverride;
        public Material[] sharedMaterials = new Material[0];
        private bool ownMaterial;

        // The renderer's own copies of its materials, made at the first ask, as Unity hands them.
        public Material[] materials
        {
            get
            {
                if (!ownMaterial)
                    for (int i = 0; i < sharedMaterials.Length; i++)
                        if (sharedMaterials[i] != null) sharedMaterials[i] = new Material(sharedMaterials[i]) { name = sharedMaterials[i].name + " (Instance)" };
                ownMaterial = true;
                // The array returned is the renderer's own sharedMaterials array, so writing into
                // it changes sharedMaterials, whereas Unity returns a copy of the array.
                return sharedMaterials;
            }
        }

        protected virtual Bounds? Local { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : (Bounds?)null; } }

        // The mesh's bounds, each corner placed in the world.
        public Bounds bounds
        {
            get
            {
                var local = Local;
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 a = local.Value.min, b = local.Value.max;
                var all = new Bounds(transform.TransformPoint(a), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    all.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? b.x : a.x, (i & 2) != 0 ? b.y : a.y, (i & 4) != 0 ? b.z : a.z)));
                return all;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Bounds localBounds;
        public SkinQuality quality;
        public bool updateWhenOffscreen, skinnedMotionVectors = true;
        public Transform rootBone;
        public Transform[] bones = new Transform[0];
        private float[] weights = new float[0];
        /// <summary>
        /// The weights are never filled here, so every index gives 0.
        /// </summary>
        public float GetBlendShapeWeight(int index) { return index < weights.Length ? weights[index] : 0f; }
        protected override Bounds? Local { get { return localBounds; } }
    }

    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class WheelCollider : Collider { }
    public class Light : Behaviour { }
    public class Animation : Behaviour { }
    public class ParticleSystem : Component { }

    public static class Debug
    {
        // Every line goes to the standard output, which is the player's log here.
        public static void Log(object message)
        {
            string text = message == null ? "Null" : message.ToString();
            System.Console.WriteLine(text);
            Application.Raise(text, LogType.Log);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string text, LogType type) { logMessageReceived?.Invoke(text, "", type); }
    }
}
