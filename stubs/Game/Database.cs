// Stand-in for the game's own code (Assembly-CSharp.dll): its loading screen and loaders, its files
// (UrlDir) and configs (ConfigNode, in the game's .cfg text), and its database of models, pictures and
// sounds with the look-ups that walk their lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

public class ConfigNode
{
    public class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string name) { foreach (var v in values) if (v.name == name) return v.value; return null; }
    public void AddValue(string name, string value) { values.Add(new Value(name, value)); }
    public ConfigNode GetNode(string name) { foreach (var n in nodes) if (n.name == name) return n; return null; }
    public ConfigNode[] GetNodes(string name) { return nodes.Where(n => n.name == name).ToArray(); }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public void ClearData() { values.Clear(); nodes.Clear(); }

    // The game's .cfg text: "name = value" lines and "NAME { ... }" blocks, "//" to the line's end
    // a comment.
    public static ConfigNode Parse(string text)
    {
        var stack = new Stack<ConfigNode>();
        var at = new ConfigNode("root");
        string pending = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                if (i < line.Length && line[i] != '{' && line[i] != '}') continue;
                var piece = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (piece.Length > 0)
                {
                    int eq = piece.IndexOf('=');
                    if (eq >= 0) at.AddValue(piece.Substring(0, eq).Trim(), piece.Substring(eq + 1).Trim());
                    else pending = piece;
                }
                if (i == line.Length) break;
                if (line[i] == '{') { stack.Push(at); at = at.AddNode(new ConfigNode(pending ?? "")); pending = null; }
                else if (stack.Count > 0) at = stack.Pop();
            }
        }
        while (stack.Count > 0) at = stack.Pop();
        return at;
    }

    public static ConfigNode Load(string path) { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }

    // The nodes of a root, in the game's layout: a name line, "{", tab-indented lines, "}".
    public void Save(string path)
    {
        var b = new StringBuilder();
        foreach (var n in nodes) n.Write(b, "");
        File.WriteAllText(path, b.ToString());
    }

    private void Write(StringBuilder b, string indent)
    {
        b.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
        foreach (var v in values) b.Append(indent).Append('\t').Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes) n.Write(b, indent + "\t");
        b.Append(indent).Append("}\n");
    }
}

public class UrlDir
{
    public enum FileType { Unknown, Assembly, Audio, Config, Model, Texture }

    public class UrlFile
    {
        public string name, url, fullPath, fileExtension;
        public FileType fileType;
        public DateTime fileTime;
        public UrlDir parent;
        public readonly List<UrlConfig> configs = new List<UrlConfig>();
    }

    public class UrlConfig
    {
        public string name, type, url;
        public ConfigNode config;
        public UrlFile parent;
    }

    public string name, url;
    public UrlDir parent;
    public readonly List<UrlDir> children = new List<UrlDir>();
    public readonly List<UrlFile> files = new List<UrlFile>();

    // The folder and all below it, PluginData left out as the game leaves it.
    public UrlDir(string path, string url, UrlDir parent)
    {
        name = Path.GetFileName(path); this.url = url; this.parent = parent;
        foreach (var f in Directory.GetFiles(path).OrderBy(f => f, StringComparer.Ordinal))
        {
            var ext = Path.GetExtension(f).TrimStart('.').ToLowerInvariant();
            var n = Path.GetFileNameWithoutExtension(f);
            // Only these extensions get a kind here. A .jpg or .mbm picture, which the game loads
            // as a texture, stays Unknown and so never reaches the picture list.
            files.Add(new UrlFile
            {
                name = n, url = (url.Length > 0 ? url + "/" : "") + n, fullPath = f, fileExtension = ext, parent = this,
                fileTime = File.GetLastWriteTime(f),
                fileType = ext == "mu" ? FileType.Model : ext == "png" || ext == "dds" || ext == "tga" ? FileType.Texture
                    : ext == "wav" || ext == "ogg" ? FileType.Audio : ext == "cfg" ? FileType.Config : ext == "dll" ? FileType.Assembly : FileType.Unknown,
            });
        }
        foreach (var d in Directory.GetDirectories(path).OrderBy(d => d, StringComparer.Ordinal))
            if (Path.GetFileName(d) != "PluginData")
                children.Add(new UrlDir(d, (url.Length > 0 ? url + "/" : "") + Path.GetFileName(d), this));
    }

    public IEnumerable<UrlFile> GetFiles(FileType type)
    {
        foreach (var f in files) if (f.fileType == type) yield return f;
        foreach (var d in children) foreach (var f in d.GetFiles(type)) yield return f;
    }
}

public abstract class LoadingSystem : MonoBehaviour
{
    public virtual bool IsReady() { return true; }
    public virtual string ProgressTitle() { return ""; }
    public virtual float ProgressFraction() { return 0f; }
    public virtual float LoadWeight() { return 1f; }
    public virtual void StartLoad() { }
}

// Starts each loader in turn once the one before it is ready.
public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen Instance;
    public List<LoadingSystem> loaders = new List<LoadingSystem>();
    private LoadingSystem current;

    void Awake() { Instance = this; }

    void Update()
    {
        if (current != null && !current.IsReady()) return;
        current = loaders.FirstOrDefault(l => !l.IsReady());
        if (current == null) return;
        Debug.Log("LoadingScreen: " + current.ProgressTitle());
        current.StartLoad();
    }
}

// The expansions: each GameData/SquadExpansion/<Name>/*.kspexpansion is a zip archive, unpacked in
// memory at every start unless the loader was handed a folder of unpacked copies for it.
public class ExpansionsLoader : LoadingSystem
{
    private Dictionary<string, string> handed = new Dictionary<string, string>();
    private bool done;

    public override bool IsReady() { return done; }
    public override string ProgressTitle() { return "Expansions"; }

    public override void StartLoad()
    {
        var root = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "SquadExpansion");
        if (Directory.Exists(root))
            foreach (var folder in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                var expansion = Path.GetFileName(folder);
                var archive = Directory.GetFiles(folder, "*.kspexpansion").FirstOrDefault();
                if (archive == null) continue;
                long bytes = 0;
                if (handed.TryGetValue(expansion, out var copy))
                {
                    var all = Directory.GetFiles(copy, "*", SearchOption.AllDirectories);
                    foreach (var f in all) bytes += File.ReadAllBytes(f).Length;
                    Debug.Log("ExpansionsLoader: " + expansion + " read from the unpacked copy handed to it (" + all.Length + " files, " + bytes + " bytes)");
                    continue;
                }
                using (var zip = ZipFile.OpenRead(archive))
                {
                    foreach (var e in zip.Entries)
                        using (var s = e.Open()) { var m = new MemoryStream(); s.CopyTo(m); bytes += m.Length; }
                    Debug.Log("ExpansionsLoader: " + expansion + " unpacked in memory (" + zip.Entries.Count + " files, " + bytes + " bytes)");
                }
            }
        done = true;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class DatabaseLoaderAttrib : Attribute
{
    public string[] extensions;
    public DatabaseLoaderAttrib(string[] extensions) { this.extensions = extensions; }
}

public abstract class DatabaseLoader<T>
{
    public abstract T Load(UrlDir.UrlFile file);
}

[DatabaseLoaderAttrib(new[] { "mu" })]
public class DatabaseLoaderModel_MU : DatabaseLoader<GameObject>
{
    public override GameObject Load(UrlDir.UrlFile file) { return PartReader.Read(file); }
}

// The stand-in's .mu is plain text, one line a transform: its name, then "in=<parent>" (all but the
// first), "at=x,y,z", "turn=x,y,z" (degrees), "mesh=x,y,z" (a mesh of that size), "look=<material>:<picture
// url>", "collider", "light", "tag=<tag>", "off". Anything else is not a model: null.
public static class PartReader
{
    public static GameObject Read(UrlDir.UrlFile file)
    {
        var made = new Dictionary<string, GameObject>();
        GameObject root = null;
        bool bad = false;
        foreach (var line in File.ReadAllLines(file.fullPath))
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            var g = new GameObject(words[0]);
            if (root == null) root = g;
            for (int i = 1; i < words.Length; i++)
            {
                var w = words[i];
                int eq = w.IndexOf('=');
                string key = eq < 0 ? w : w.Substring(0, eq), value = eq < 0 ? null : w.Substring(eq + 1);
                if (key == "in" && made.TryGetValue(value, out var above)) g.transform.SetParent(above.transform, false);
                else if (key == "at" && Three(value, out var at)) g.transform.localPosition = at;
                else if (key == "turn" && Three(value, out var turn)) g.transform.localRotation = Quaternion.Euler(turn.x, turn.y, turn.z);
                else if (key == "mesh" && Three(value, out var size))
                    g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = words[0], bounds = new Bounds(Vector3.zero, size) };
                else if (key == "look" && value.IndexOf(':') > 0)
                {
                    var material = new Material(Shader.Find("KSP/Diffuse")) { name = value.Substring(0, value.IndexOf(':')) };
                    material.mainTexture = GameDatabase.Instance.GetTexture(value.Substring(value.IndexOf(':') + 1), false);
                    g.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
                }
                else if (key == "collider" && value == null) g.AddComponent<BoxCollider>();
                else if (key == "light" && value == null) g.AddComponent<Light>();
                else if (key == "tag" && value != null) g.tag = value;
                else if (key == "off" && value == null) g.SetActive(false);
                else bad = true;
            }
            if (bad || (g != root && g.transform.parent == null)) { Object.DestroyImmediate(g); Object.DestroyImmediate(root); return null; }
            made[words[0]] = g;
        }
        return root;
    }

    private static bool Three(string text, out Vector3 v)
    {
        var n = (text ?? "").Split(',');
        float x = 0, y = 0, z = 0;
        bool ok = n.Length == 3 && float.TryParse(n[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && float.TryParse(n[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) && float.TryParse(n[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
        v = new Vector3(x, y, z);
        return ok;
    }
}

// GameData read into files, configs, pictures and sounds at its start, then the models a few a frame.
public class GameDatabase : LoadingSystem
{
    public class TextureInfo
    {
        public string name;
        public Texture2D texture, normalMap;
        public UrlDir.UrlFile file;
    }

    public static GameDatabase Instance;
    public UrlDir root;
    public List<GameObject> databaseModel = new List<GameObject>();
    public List<UrlDir.UrlFile> databaseModelFiles = new List<UrlDir.UrlFile>();
    public List<TextureInfo> databaseTexture = new List<TextureInfo>();
    public List<AudioClip> databaseAudio = new List<AudioClip>();
    public List<UrlDir.UrlFile> databaseAudioFiles = new List<UrlDir.UrlFile>();
    private Dictionary<string, string> flagSwaps = new Dictionary<string, string>();
    private readonly List<UrlDir.UrlConfig> configs = new List<UrlDir.UrlConfig>();
    private DateTime lastLoadTime = DateTime.MinValue;
    private List<UrlDir.UrlFile> models;
    private int at;
    private const int EachFrame = 2;

    void Awake() { Instance = this; }

    public override bool IsReady() { return models != null && at >= models.Count; }
    public override string ProgressTitle() { return "Loading the game's database"; }

    public override void StartLoad()
    {
        root = new UrlDir(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), "", null);
        foreach (var f in root.GetFiles(UrlDir.FileType.Config))
            foreach (var n in ConfigNode.Load(f.fullPath).nodes)
            {
                var c = new UrlDir.UrlConfig { type = n.name, name = n.GetValue("name") ?? n.name, config = n, parent = f };
                c.url = f.url + "/" + c.name;
                f.configs.Add(c);
                configs.Add(c);
                // a flag that has moved: its old url answers with the new one
                if (n.name == "FLAG_SWAP" && n.GetValue("from") != null) flagSwaps[n.GetValue("from")] = n.GetValue("to");
            }
        // No file is read here: each picture gets an empty Texture2D and an empty normal map, both
        // named after its url, where the game loads the image's pixels.
        foreach (var f in root.GetFiles(UrlDir.FileType.Texture))
            databaseTexture.Add(new TextureInfo { name = f.url, file = f, texture = new Texture2D { name = f.url }, normalMap = new Texture2D { name = f.url + "_NRM" } });
        // Sounds are likewise clips that carry only their url as a name, with no audio read from
        // the file, unlike the game, which loads the sound data.
        foreach (var f in root.GetFiles(UrlDir.FileType.Audio))
        {
            databaseAudio.Add(new AudioClip { name = f.url });
            databaseAudioFiles.Add(f);
        }
        Debug.Log("GameDatabase: " + configs.Count + " configs, " + databaseTexture.Count + " pictures, " + databaseAudio.Count + " sounds");
        models = root.GetFiles(UrlDir.FileType.Model).ToList();
        at = 0;
    }

    void Update()
    {
        if (models == null) return;
        var reader = new DatabaseLoaderModel_MU();
        for (int n = 0; n < EachFrame && at < models.Count; n++, at++)
        {
            var f = models[at];
            int known = databaseModel.FindIndex(m => m.name == f.url);
            // a model already there is read again only when its file changed since the last load
            if (known >= 0 && f.fileTime <= lastLoadTime) continue;
            Debug.Log("Load(Model): " + f.url + (known >= 0 ? " OUT OF DATE" : ""));
            var model = reader.Load(f);
            if (model == null) { Debug.Log("Model load error in '" + f.fullPath + "'"); continue; }
            model.name = f.url;
            model.transform.SetParent(transform, false);
            model.SetActive(false);
            if (known >= 0) { Object.DestroyImmediate(databaseModel[known]); databaseModel[known] = model; databaseModelFiles[known] = f; }
            else { databaseModel.Add(model); databaseModelFiles.Add(f); }
        }
        if (at >= models.Count && lastLoadTime == DateTime.MinValue)
        {
            lastLoadTime = DateTime.Now;
            Debug.Log("GameDatabase: " + databaseModel.Count + " models");
        }
    }

    public UrlDir.UrlConfig[] GetConfigs(string typeName) { return configs.Where(c => c.type == typeName).ToArray(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExistsModel(string url) { return databaseModel.Any(m => m.name == url); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetModelPrefab(string url) { return databaseModel.FirstOrDefault(m => m.name == url); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetModelPrefabIn(string url) { return databaseModel.FirstOrDefault(m => m.name.LastIndexOf('/') >= 0 && m.name.Substring(0, m.name.LastIndexOf('/')) == url); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetModel(string url) { var m = GetModelPrefab(url); return m == null ? null : Object.Instantiate(m); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetModelIn(string url) { var m = GetModelPrefabIn(url); return m == null ? null : Object.Instantiate(m); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public UrlDir.UrlFile GetModelFile(string url) { int i = databaseModel.FindIndex(m => m.name == url); return i >= 0 ? databaseModelFiles[i] : null; }

    // pictures are matched in any case, through the flag swaps
    private TextureInfo Picture(string url)
    {
        var seen = new HashSet<string>();
        for (; url != null && seen.Add(url); flagSwaps.TryGetValue(url, out url))
        {
            var t = databaseTexture.FirstOrDefault(i => string.Equals(i.name, url, StringComparison.OrdinalIgnoreCase));
            if (t != null) return t;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExistsTexture(string url) { return Picture(url) != null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TextureInfo GetTextureInfo(string url) { return Picture(url); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Texture2D GetTexture(string url, bool asNormalMap) { var t = Picture(url); return t == null ? null : asNormalMap ? t.normalMap : t.texture; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExistsAudioClip(string url) { return databaseAudio.Any(a => a.name == url); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioClip GetAudioClip(string url) { return databaseAudio.FirstOrDefault(a => a.name == url); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public UrlDir.UrlFile GetAudioFile(string url) { int i = databaseAudio.FindIndex(a => a.name == url); return i >= 0 ? databaseAudioFiles[i] : null; }
}
