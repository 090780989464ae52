// Stand-in for the game's own code (Assembly-CSharp.dll): parts, their modules and the kinds the icons
// look for, and the part loader, which builds each part from its config, finds or makes its record in
// PartDatabase.cfg, computes the drag cubes a record lacks, makes its icon and writes the record back.
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using KSP.Localization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Highlighting
{
    /// <summary>
    /// The body is empty here, while the real Highlighter draws an object's highlight.
    /// </summary>
    public class Highlighter : MonoBehaviour { }
}

public class AvailablePart
{
    public string name, title, description, partUrl;
    public Part partPrefab;
    public GameObject iconPrefab;
    public float iconScale;
    public ConfigNode partConfig;
    public AudioClip sound;
    internal UrlDir.UrlConfig config;
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public bool inFlight;

    // a part in a flight belongs to it
    void Awake() { inFlight = FlightGlobals.fetch != null; }
}

public class PartModule : MonoBehaviour
{
    public Part part;

    void Awake()
    {
        part = GetComponent<Part>();
        OnAwake();
    }

    public virtual void OnAwake() { }
    public virtual void OnIconCreate() { }
}

/// <summary>
/// These kinds have empty bodies here, while the game's classes carry their own behaviour.
/// </summary>
public class EffectBehaviour : MonoBehaviour { }
public class SmokeTrailControl : MonoBehaviour { }
public class FXPrefab : MonoBehaviour { }
public class DAE : MonoBehaviour { }
public class ModulePartVariants : PartModule { }
public class KerbalEVA : PartModule { }
public class ModuleAsteroid : PartModule { }
public class ModuleComet : PartModule { }

// A panel that unfolds as it wakes: each waking turns the part's model a quarter further.
public class ModuleUnfolding : PartModule
{
    public override void OnAwake()
    {
        var model = transform.Find("model");
        if (model != null) model.localRotation = model.localRotation * Quaternion.Euler(0, 0, 90);
    }
}

public class PartLoader : LoadingSystem
{
    public static PartLoader Instance;
    public List<AvailablePart> loadedParts = new List<AvailablePart>();
    private ConfigNode partDatabase;
    private UrlDir.UrlConfig[] parts;
    private int at;
    private const int EachFrame = 4;

    private static string Record { get { return KSPUtil.ApplicationRootPath + "PartDatabase.cfg"; } }

    void Awake() { Instance = this; }

    public override bool IsReady() { return parts != null && at >= parts.Length; }
    public override string ProgressTitle() { return "Loading the parts"; }

    public override void StartLoad()
    {
        partDatabase = ConfigNode.Load(Record);
        var head = partDatabase == null ? null : partDatabase.GetNode("PART_DATABASE");
        if (head == null || head.GetValue("version") != Versioning.VersionString)
        {
            partDatabase = new ConfigNode("root");
            partDatabase.AddNode(new ConfigNode("PART_DATABASE")).AddValue("version", Versioning.VersionString);
        }
        parts = GameDatabase.Instance.GetConfigs("PART");
        at = 0;
    }

    void Update()
    {
        if (parts == null || at >= parts.Length) return;
        for (int n = 0; n < EachFrame && at < parts.Length; n++, at++) Compile(parts[at]);
        if (at < parts.Length) return;
        partDatabase.Save(Record);
        Debug.Log("PartLoader: " + loadedParts.Count + " parts loaded");
    }

    private void Compile(UrlDir.UrlConfig c)
    {
        var config = c.config;
        var name = config.GetValue("name");
        var go = new GameObject(name);
        var kind = config.GetValue("module");
        var info = new AvailablePart { name = name, partUrl = c.url, partConfig = config, config = c };
        var part = (Part)go.AddComponent((kind == null ? null : AssemblyLoader.GetClassByName(typeof(Part), kind)) ?? typeof(Part));
        part.partInfo = info;
        go.AddComponent<Highlighting.Highlighter>();
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        var mesh = config.GetValue("mesh");
        if (mesh != null) Hang(c.parent.parent.url + "/" + Path.GetFileNameWithoutExtension(mesh), model, name);
        foreach (var m in config.GetNodes("MODEL")) Hang(m.GetValue("model"), model, name);
        var sound = config.GetValue("sound");
        if (sound != null) info.sound = GameDatabase.Instance.GetAudioClip(sound);
        info.title = Localizer.Format(config.GetValue("title") ?? name);
        info.description = Localizer.Format(config.GetValue("description") ?? "");
        foreach (var m in config.GetNodes("MODULE"))
        {
            var type = AssemblyLoader.GetClassByName(typeof(PartModule), m.GetValue("name") ?? "");
            if (type == null) Debug.Log("PartLoader: no module kind '" + m.GetValue("name") + "' for part '" + name + "'");
            else go.AddComponent(type);
        }
        var record = GetDatabaseConfig(part);
        if (record.GetNode("DRAG_CUBE") == null)
        {
            Debug.Log("DragCubeSystem: Creating drag cubes for part '" + name + "'");
            var b = GetPartBounds(go);
            var cube = record.AddNode(new ConfigNode("DRAG_CUBE"));
            // Each face's area comes from the bounds: y·z for the two x faces, x·z for the y faces
            // and x·y for the z faces, followed by the centre and size. A 1×2×3 part gives 6, 6,
            // 3, 3, 2, 2. The game instead renders the part from each side to measure it.
            cube.AddValue("cube", "Default, " + string.Join(", ", new[] { b.size.y * b.size.z, b.size.y * b.size.z, b.size.x * b.size.z, b.size.x * b.size.z,
                b.size.x * b.size.y, b.size.x * b.size.y, b.center.x, b.center.y, b.center.z, b.size.x, b.size.y, b.size.z }
                .Select(f => f.ToString("0.####", CultureInfo.InvariantCulture))));
        }
        info.iconPrefab = CreatePartIcon(go, out info.iconScale);
        go.SetActive(false);
        info.partPrefab = part;
        loadedParts.Add(info);
    }

    private static void Hang(string url, GameObject model, string part)
    {
        var m = url == null ? null : GameDatabase.Instance.GetModel(url);
        if (m == null) { Debug.Log("PartLoader: no model '" + url + "' for part '" + part + "'"); return; }
        m.transform.SetParent(model.transform, false);
        m.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ConfigNode GetDatabaseConfig(Part p)
    {
        string url = p.partInfo.partUrl;
        foreach (var n in partDatabase.nodes)
            if (n.name == "PART" && n.GetValue("url") == url)
            {
                if (!CheckPartDatabaseTimestamps(n, p.partInfo))
                {
                    n.ClearData();
                    n.AddValue("url", url);
                    SetDatabaseFilestamps(n, p);
                }
                return n;
            }
        Debug.Log("PartLoader: Part '" + url + "' has no database record. Creating.");
        var record = new ConfigNode("PART");
        record.AddValue("url", url);
        SetDatabaseFilestamps(record, p);
        partDatabase.AddNode(record);
        return record;
    }

    private static string Stamp(AvailablePart info) { return info.config.parent.fileTime.Ticks.ToString(CultureInfo.InvariantCulture); }
    private bool CheckPartDatabaseTimestamps(ConfigNode record, AvailablePart info) { return record.GetValue("stamp") == Stamp(info); }
    private void SetDatabaseFilestamps(ConfigNode record, Part p) { record.AddValue("stamp", Stamp(p.partInfo)); }

    // A woken copy of the part, stripped of what an icon doesn't show, with icon materials, fitted to one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreatePartIcon(GameObject newPart, out float iconScale)
    {
        var icon = Object.Instantiate(newPart);
        icon.SetActive(true);
        foreach (var m in icon.GetComponentsInChildren<PartModule>()) m.OnIconCreate();
        Strip<Part>(icon); Strip<PartModule>(icon); Strip<EffectBehaviour>(icon);
        foreach (var c in icon.GetComponentsInChildren<Collider>()) if (c && c.gameObject.name == "collider") Object.DestroyImmediate(c.gameObject);
        Strip<Collider>(icon); Strip<WheelCollider>(icon); Strip<SmokeTrailControl>(icon); Strip<FXPrefab>(icon);
        Strip<ParticleSystem>(icon); Strip<Light>(icon); Strip<Animation>(icon); Strip<DAE>(icon);
        Hidden<MeshRenderer>(icon); Hidden<MeshFilter>(icon); Hidden<SkinnedMeshRenderer>(icon);
        var size = GetPartBounds(icon);
        SetPartIconMaterials(icon);
        var scale = iconScale = 1f / Mathf.Max(Mathf.Abs(size.size.x), Mathf.Max(Mathf.Abs(size.size.y), Mathf.Abs(size.size.z)));
        var model = new GameObject(icon.name + " icon");
        icon.transform.parent = model.transform;
        icon.transform.localScale = Vector3.one * scale;
        icon.transform.localPosition = size.center * -scale;
        model.transform.parent = transform;
        model.SetActive(false);
        return model;
    }

    private static void Strip<T>(GameObject g) where T : Component
    {
        foreach (var c in g.GetComponentsInChildren<T>()) Object.DestroyImmediate(c);
    }

    private static void Hidden<T>(GameObject g) where T : Component
    {
        foreach (var c in g.GetComponentsInChildren<T>())
            if (c && c.gameObject.CompareTag("Icon_Hidden")) { Strip<T>(c.gameObject); Object.DestroyImmediate(c); }
    }

    private Bounds GetPartBounds(GameObject part)
    {
        Bounds? all = null;
        foreach (var r in part.GetComponentsInChildren<Renderer>())
        {
            if (all == null) all = r.bounds;
            else { var b = all.Value; b.Encapsulate(r.bounds); all = b; }
        }
        return all ?? new Bounds(part.transform.position, Vector3.one);
    }

    private void SetPartIconMaterials(GameObject part)
    {
        var shader = Shader.Find("KSP/ScreenSpaceMask");
        foreach (var r in part.GetComponentsInChildren<Renderer>())
        {
            var icon = new Material[r.sharedMaterials.Length];
            for (int i = 0; i < icon.Length; i++)
            {
                var m = r.sharedMaterials[i];
                if (m == null) continue;
                icon[i] = new Material(shader) { name = m.name, mainTexture = m.mainTexture, color = m.color };
            }
            r.sharedMaterials = icon;
        }
    }
}
