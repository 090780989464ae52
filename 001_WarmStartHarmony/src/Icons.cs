using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

using Object = UnityEngine.Object;

namespace WarmStartHarmony
{
	/*
	Part icons made without instantiating and waking the whole part.

	A copy of the part is stripped down to what an icon shows. A part whose
	components are all of kinds known to be harmless gets its icon this way
	alone. Other parts also have their icon made the game's way, and the two
	are compared: kinds that come out the same are trusted further, kinds
	that differ are left to the game from then on. What is learnt is kept
	for later starts.
	*/
	internal static class Icons
	{
		private const string Id = "warmstart.icons";

		private const int Trusted = 2, Never = -1;
		private const int Again = 16;

		private static bool broken, all, inside;
		private static int seen, fast, light, left, checks, againCount;
		private static string why = "";

		private static MethodInfo original;

		private static Func<PartLoader, GameObject, Bounds> bounds;
		private static Action<PartLoader, GameObject> materials;

		private static GameObject holder;
		private static readonly List<string> differed = new List<string>();
		private static readonly Dictionary<Type, int> kinds = new Dictionary<Type, int>();
		private static readonly Dictionary<Type, bool> wakes = new Dictionary<Type, bool>();
		private static readonly List<Type> theirs = new List<Type>();

		private static bool belowOnly, variants, eva, asteroid, comet;
		private static int highlighters;

		// the messages Unity may send a behaviour
		private static readonly string[] messages =
		{
			"Awake", "OnEnable", "OnDisable", "OnDestroy",
			"OnTransformParentChanged", "OnTransformChildrenChanged", "OnBeforeTransformParentChanged",
			"OnValidate", "OnDidApplyAnimationProperties", "OnRectTransformDimensionsChange",
			"OnCanvasGroupChanged", "OnCanvasHierarchyChanged",
		};

		public static void Begin()
		{
			if (!WarmStart.Companion.WantsIcons) return;
			all = WarmStart.Companion.Kept("iconcheck") == "all";

			original = AccessTools.Method(typeof(PartLoader), "CreatePartIcon");
			bounds = AccessTools.MethodDelegate<Func<PartLoader, GameObject, Bounds>>(
				AccessTools.Method(typeof(PartLoader), "GetPartBounds"));
			materials = AccessTools.MethodDelegate<Action<PartLoader, GameObject>>(
				AccessTools.Method(typeof(PartLoader), "SetPartIconMaterials"));
			if (original == null || bounds == null || materials == null)
				throw new System.Exception("the game's part loader is not as it was when this was written");

			var harmony = new Harmony(Id);
			// a second Begin does not leave the prefix on twice
			try { harmony.UnpatchAll(Id); } catch (System.Exception) { }
			harmony.Patch(original, prefix: new HarmonyMethod(typeof(Icons).GetMethod("Make",
				BindingFlags.Static | BindingFlags.NonPublic)));

			WarmStart.Companion.IconsReport = Report;
			WarmStart.Companion.IconsKeep = Keep;

			if (!all)
				try { Recall(); }
				catch (System.Exception problem)
				{
					WarmStart.Companion.Log("what earlier starts learnt of the icons could not be read (" +
						problem.Message + "): every kind is tried afresh");
					// a file read halfway leaves no verdicts behind
					kinds.Clear();
				}

			WarmStart.Companion.Log("the parts' icons are made without copying and waking what is thrown away" +
				(all ? " (every one also made the game's way and compared, as asked)" : ""));
		}

		private static string Report()
		{
			if (broken) return "Icons made without waking: put away this session, " + why +
				" The game makes its own, as it always has.";
			return "Icons made without waking: " + fast + " of " + seen + " parts' icons (" + light +
				" of them copying only what is below the part); " + checks +
				" made both ways and compared, the game's kept" +
				(fromBefore > 0 ? " (" + fromBefore + " kinds known from earlier starts)" : "") +
				(differed.Count > 0
					? " (" + differed.Count + " different, all with kinds not yet trusted, now left to the game)"
					: " (all the same)") +
				(left > 0 ? "; " + left + " left to the game, a kind in them changing its icon" : "") + ".";
		}

		private static string Stamp(Assembly a)
		{
			try
			{
				// dynamic assemblies and ones with no file get no stamp, so what is learnt of
				// their kinds is never kept
				if (a.IsDynamic || string.IsNullOrEmpty(a.Location)) return "";
				var file = new FileInfo(a.Location);
				// the file's length and its last write time in ticks; a 40960-byte file gives
				// "40960:" followed by the ticks
				return file.Exists ? file.Length + ":" + file.LastWriteTimeUtc.Ticks : "";
			}
			catch (System.Exception) { return ""; }
		}

		private static int fromBefore;

		private const string KeptName = "icon-kinds.txt";

		// what earlier starts learnt of the kinds, by the assembly that
		// holds each, stamped with its size and time - a changed assembly
		// is forgotten and its kinds asked about afresh
		private static void Recall()
		{
			var file = WarmStart.Companion.Folder + KeptName;
			if (!File.Exists(file)) return;
			var now = new Dictionary<string, Assembly>();
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				var name = assembly.GetName().Name;
				if (!now.ContainsKey(name)) now[name] = assembly;
				else now[name] = null;   // two with one name: never trusted
			}
			foreach (var line in File.ReadAllLines(file))
			{
				var fields = line.Split('\t');
				// each line is four tab-separated fields: verdict, assembly name, stamp, full type
				// name; anything else is skipped
				if (fields.Length != 4 || (fields[0] != "trusted" && fields[0] != "never")) continue;
				Assembly assembly;
				if (!now.TryGetValue(fields[1], out assembly) || assembly == null) continue;
				// an empty stamp matches nothing, so kinds from assemblies with no file behind
				// them are never recalled
				if (Stamp(assembly) != fields[2] || fields[2].Length == 0) continue;
				var type = assembly.GetType(fields[3], false);
				if (type == null) continue;
				// a kind recalled as trusted starts out fully trusted
				kinds[type] = fields[0] == "trusted" ? Trusted : Never;
				fromBefore++;
			}
		}

		// what to tell the next session: the kinds trusted or left to the
		// game; nothing when every icon was checked, and the file removed
		// when the icons were put away
		private static void Keep()
		{
			var file = WarmStart.Companion.Folder + KeptName;
			if (broken || all)
			{
				if (broken && File.Exists(file)) File.Delete(file);
				return;
			}
			var lines = new List<string>();
			foreach (var pair in kinds)
				if (pair.Value == Trusted || pair.Value == Never)
				{
					var stamp = Stamp(pair.Key.Assembly);
					if (stamp.Length == 0 || string.IsNullOrEmpty(pair.Key.FullName)) continue;
					lines.Add((pair.Value == Never ? "never" : "trusted") + "\t" +
						pair.Key.Assembly.GetName().Name + "\t" + stamp + "\t" + pair.Key.FullName);
				}
			// sorted so the file does not depend on the order of the dictionary
			lines.Sort(StringComparer.Ordinal);
			Directory.CreateDirectory(WarmStart.Companion.Folder);
			File.WriteAllLines(file, lines.ToArray());
		}

		// whether a transform and every one up to the part's root are
		// active
		private static bool Lit(Transform t, Transform root)
		{
			for (; t != null; t = t.parent)
			{
				if (!t.gameObject.activeSelf) return false;
				if (t == root) return true;
			}
			// running out of parents without meeting the root means t is not in the part
			return false;
		}

		// whether a kind answers any of the messages, or for a module
		// PartModule's OnAwake, below the base it comes from
		private static bool Wakes(Type t)
		{
			if (wakes.TryGetValue(t, out bool answer)) return answer;
			// a module stops at PartModule, so what PartModule itself answers does not count
			// against every module
			var stop = typeof(PartModule).IsAssignableFrom(t) ? typeof(PartModule) : typeof(MonoBehaviour);
			answer = false;
			for (var c = t; c != null && c != stop && !answer; c = c.BaseType)
			{
				foreach (var name in messages)
					if (c.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
						BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null) { answer = true; break; }
				if (stop == typeof(PartModule) && c.GetMethod("OnAwake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
						BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null) answer = true;
			}
			wakes[t] = answer;
			return answer;
		}

		// what is known of a kind: 0 needs no looking at, 1 not yet
		// trusted, 2 trusted, Never left to the game
		private static int Kind(Type t)
		{
			if (kinds.TryGetValue(t, out int k)) return k;
			if (t == typeof(Transform) ||
				t == typeof(MeshFilter) || t == typeof(MeshRenderer) || t == typeof(SkinnedMeshRenderer) ||
				typeof(Collider).IsAssignableFrom(t) ||
				t == typeof(ParticleSystem) || t == typeof(ParticleSystemRenderer) ||
				t == typeof(Light) || t == typeof(Animation) ||
				t == typeof(Part) || t == typeof(Highlighting.Highlighter)) k = 0;
			else if (typeof(PartModule).IsAssignableFrom(t))
			{
				// a module that does something of its own to its part's
				// icon is left to the game
				var icon = t.GetMethod("OnIconCreate", BindingFlags.Public | BindingFlags.Instance,
					null, Type.EmptyTypes, null);
				// a module with its own OnIconCreate is Never; otherwise 1 if it answers a
				// message, 0 if not
				k = icon != null && icon.DeclaringType != typeof(PartModule) ? Never : Wakes(t) ? 1 : 0;
			}
			else if (typeof(MonoBehaviour).IsAssignableFrom(t)) k = typeof(Part).IsAssignableFrom(t) || Wakes(t) ? 1 : 0;
			else k = 1;
			kinds[t] = k;
			return k;
		}

		// whether a component keeps to the part's root or to the child of
		// the root it hangs under, so copying only what is below the root
		// leaves nothing out
		private static bool Below(Component c, Type t, bool lit, Transform root)
		{
			// the fresh root Copy builds holds only a Highlighter, so only kinds that are stripped
			// or that Copy adds may sit on the root
			if (c.transform == root)
				return t == typeof(Transform) || c is Part || c is PartModule || c is EffectBehaviour
					|| t == typeof(Highlighting.Highlighter)
					|| c is Collider || t == typeof(Light) || t == typeof(Animation);
			var below = c.transform;
			while (below.parent != root) below = below.parent;
			if (t == typeof(Transform) || t == typeof(MeshFilter) || c is Collider
				|| t == typeof(Light) || t == typeof(Animation)) return true;
			var renderer = c as Renderer;
			if (renderer != null)
			{
				if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer) && !(renderer is ParticleSystemRenderer)) return false;   // trail, line or an unknown kind
				// the copy takes only this child of the root, so a reference leading out of it
				// would not come along
				if (renderer.probeAnchor != null && !renderer.probeAnchor.IsChildOf(below)) return false;
				if (renderer.lightProbeProxyVolumeOverride != null && !renderer.lightProbeProxyVolumeOverride.transform.IsChildOf(below)) return false;
				var skinned = renderer as SkinnedMeshRenderer;
				if (skinned != null)
				{
					if (skinned.rootBone != null && !skinned.rootBone.IsChildOf(below)) return false;
					foreach (var bone in skinned.bones)
						if (bone != null && !bone.IsChildOf(below)) return false;
				}
				return true;
			}
			// effects count only when lit, because only lit ones are stripped; any kind not listed
			// here means the whole part is copied
			return lit && (t == typeof(ParticleSystem) || c is EffectBehaviour || c is SmokeTrailControl || c is FXPrefab || c is DAE);
		}

		// what to do with a part's icon: Never to leave it to the game, 0
		// to make it this way, 1 to make it both ways and compare; and
		// whether it is expected to come out the same, no kind in it being
		// untrusted
		private static int Decide(GameObject newPart, out bool expected)
		{
			seen++;
			theirs.Clear();
			belowOnly = true;
			variants = eva = asteroid = comet = false;
			highlighters = 0;
			var visible = true;
			var root = newPart.transform;
			foreach (var c in newPart.GetComponentsInChildren<Component>(true))
			{
				// a missing script can't be judged, so the whole part is copied
				if (c == null) { belowOnly = false; continue; }
				var t = c.GetType();
				var lit = Lit(c.transform, root);
				if (belowOnly && !Below(c, t, lit, root)) belowOnly = false;
				if (c.transform == root)
				{
					if (t == typeof(Highlighting.Highlighter)) highlighters++;
					else if (t == typeof(ModulePartVariants)) variants = true;
					else if (c is KerbalEVA) eva = true;
					else if (c is ModuleAsteroid) asteroid = true;
					else if (c is ModuleComet) comet = true;
				}
				if (!lit) continue;   // inert below an off switch: left out however it is made
				var k = Kind(t);
				if (k == 0) continue;
				if (k == Never)
				{
					expected = false;
					return Never;
				}
				if (!theirs.Contains(t)) theirs.Add(t);
				if (k < Trusted) visible = false;
			}
			// Copy adds at most one Highlighter, so a root with more is copied whole
			if (highlighters > 1) belowOnly = false;
			expected = visible;
			// untrusted kinds, "all" and the first four parts seen are always made both ways
			if (!visible || all || seen <= 4) return 1;
			// past the first four parts, every sixteenth part that could be made this way alone is
			// still checked: of 32 such parts, the 16th and the 32nd
			return ++againCount % Again == 0 ? 1 : 0;
		}

		private static bool Make(PartLoader __instance, GameObject newPart, ref float iconScale, ref GameObject __result)
		{
			// inside lets the game's own call, made below through original.Invoke, go through this
			// prefix to the game's body; after a Put every icon is the game's
			if (broken || inside || newPart == null) return true;
			int answer;
			bool expected;
			try { answer = Decide(newPart, out expected); }
			catch (System.Exception problem)
			{
				Put("looking at the part " + newPart.name + " failed (" + problem.Message + ").");
				return true;
			}
			if (answer < 0)
			{
				left++;
				return true;
			}
			if (answer == 0)
			{
				GameObject icon;
				try { icon = Mine(__instance, newPart, out iconScale, null); }
				catch (System.Exception problem)
				{
					Put("making the icon of " + newPart.name + " failed (" + problem.Message + ").");
					return true;
				}
				fast++;
				if (belowOnly) light++;
				__result = icon;
				return false;
			}

			// made the game's way, then this way, and compared
			var arguments = new object[] { newPart, 0f };
			GameObject game;
			inside = true;
			try { game = (GameObject)original.Invoke(__instance, arguments); }
			finally { inside = false; }
			var gameScale = (float)arguments[1];
			var made = new List<Material>();
			GameObject mine = null;
			string difference;
			try
			{
				float scale;
				mine = Mine(__instance, newPart, out scale, made);
				// the sizes must be exactly equal; any other difference is found by walking both
				// icons
				difference = !scale.Equals(gameScale)
					? "its size " + scale.ToString("R") + " against the game's " + gameScale.ToString("R")
					: game == null ? "the game made none" : Differ(mine.transform, game.transform, mine.name);
			}
			catch (System.Exception problem)
			{
				difference = "making it this way failed (" + problem.Message + ")";
			}
			// what was made this way is thrown away; a checked part is always given the game's
			// icon and scale
			if (mine != null) Object.DestroyImmediate(mine);
			for (var i = 0; i < made.Count; i++)
				if (made[i] != null) Object.DestroyImmediate(made[i]);
			checks++;

			// when the same, each kind not yet trusted moves up from 1 to 2; different where no
			// untrusted kind was expected, the whole feature is put away
			if (difference == null)
			{
				for (var i = 0; i < theirs.Count; i++)
					if (kinds[theirs[i]] == 1) kinds[theirs[i]]++;
			}
			else if (expected)
				Put("the icon of " + newPart.name + " came out different from the game's: " + difference + ".");
			else
			{
				var others = new System.Text.StringBuilder();
				for (var i = 0; i < theirs.Count; i++)
					if (kinds[theirs[i]] <= 1)
					{
						kinds[theirs[i]] = Never;
						others.Append(others.Length > 0 ? ", " : "").Append(theirs[i].Name);
					}
				differed.Add(newPart.name);
				WarmStart.Companion.Log("the icon of " + newPart.name + " made without waking differs from the game's (" + difference +
					"): parts with " + others + " are left to the game");
			}
			iconScale = gameScale;
			__result = game;
			return false;
		}

		// the part broke making an icon: the game's is made from here on
		private static void Put(string what)
		{
			// only the first failure is kept as the reason
			if (broken) return;
			broken = true;
			why = what;
			WarmStart.Companion.Log("ICONS MADE WITHOUT WAKING PUT AWAY: " + what +
				" The game makes its own icons from here on. Please tell the mod's author.");
		}

		private static GameObject Copy(GameObject newPart)
		{
			// without belowOnly the whole part is copied, but under the holder, which is never
			// switched on, so none of the copy's behaviours are woken by being made
			if (!belowOnly) return Object.Instantiate(newPart, holder.transform, false);
			// only the root's children are copied, under a new root made
			// like the part's
			var dst = new GameObject(newPart.name + "(Clone)");
			var src = newPart.transform;
			var dt = dst.transform;
			dt.SetParent(holder.transform, false);
			dst.layer = newPart.layer;
			dst.tag = newPart.tag;
			dst.hideFlags = newPart.hideFlags;
			dst.SetActive(newPart.activeSelf);
			dt.localPosition = src.localPosition;
			dt.localRotation = src.localRotation;
			dt.localScale = src.localScale;
			// the Highlighter is the only root component carried over; a root holding anything
			// Below does not allow has already made belowOnly false
			if (highlighters == 1) dst.AddComponent<Highlighting.Highlighter>();
			for (var i = 0; i < src.childCount; i++)
			{
				var child = src.GetChild(i).gameObject;
				// the name is put back so that Unity's "(Clone)" does not make Differ see another
				// name
				Object.Instantiate(child, dt, false).name = child.name;
			}
			return dst;
		}

		private static GameObject Mine(PartLoader loader, GameObject newPart, out float iconScale, List<Material> made)
		{
			if (holder == null)
			{
				holder = new GameObject("Warm Start: icons being made");
				holder.SetActive(false);
			}
			var part = Copy(newPart);
			GameObject model = null;
			try
			{
				// the copy is on but its parent is not, so it is still asleep; everything that
				// could wake must be stripped before it leaves the holder
				part.SetActive(true);
				// a variant's models get materials of their own, so those
				// the icon is given are not the part's
				var dig = part.transform;
				if (variants)
				{
					if (eva) OwnMaterials(dig.Find("model01"));
					if (asteroid) OwnMaterials(dig.Find("Asteroid"));
					if (comet) OwnMaterials(dig.Find("Comet"));
					OwnMaterials(dig.Find("model"));
				}
				Strip<Part>(part, dig);
				Strip<PartModule>(part, dig);
				Strip<EffectBehaviour>(part, dig);
				// objects named "collider" go whole before their colliders are stripped; once the
				// colliders are gone these objects could no longer be found
				StripObjects<Collider>(part, "collider", dig);
				Strip<Collider>(part, dig);
				Strip<WheelCollider>(part, dig);
				Strip<SmokeTrailControl>(part, dig);
				Strip<FXPrefab>(part, dig);
				Strip<ParticleSystem>(part, dig);
				Strip<Light>(part, dig);
				Strip<Animation>(part, dig);
				Strip<DAE>(part, dig);
				StripTagged<MeshRenderer>(part, "Icon_Hidden", dig);
				StripTagged<MeshFilter>(part, "Icon_Hidden", dig);
				StripTagged<SkinnedMeshRenderer>(part, "Icon_Hidden", dig);
				// from here the copy is a root of its own and active, so every strip has to come
				// before this line
				dig.SetParent(null, false);
				var size = bounds(loader, part);
				materials(loader, part);
				if (made != null)
					foreach (var renderer in part.GetComponentsInChildren<Renderer>())
						foreach (var m in renderer.sharedMaterials)
							if (m != null) made.Add(m);
				// the largest side is fitted to one: bounds 2 by 4 by 1 about (0, 1, 0) give a
				// scale of 0.25 and a position of (0, -0.25, 0)
				var scale = iconScale = 1f / Mathf.Max(Mathf.Abs(size.size.x), Mathf.Max(Mathf.Abs(size.size.y), Mathf.Abs(size.size.z)));
				model = new GameObject();
				model.name = part.name + " icon";
				part.transform.parent = model.transform;
				part.transform.localScale = Vector3.one * scale;
				part.transform.localPosition = size.center * -scale;
				model.transform.parent = loader.transform;
				model.SetActive(false);
				return model;
			}
			catch
			{
				if (model != null) Object.DestroyImmediate(model);
				if (part != null) Object.DestroyImmediate(part);
				throw;
			}
		}

		// every renderer below a transform with its own material(s) cloned
		// from the part's, so what is given away below is not one the
		// part's own models are looked up on
		private static void OwnMaterials(Transform t)
		{
			if (t == null) return;
			var r = t.gameObject.GetComponent<Renderer>();
			if (r != null)
			{
				_ = r.materials;   // the copies Unity hands for asking
			}
			for (var i = 0; i < t.childCount; i++) OwnMaterials(t.GetChild(i));
		}

		private static List<T> Awake<T>(GameObject at, Transform root) where T : Component
		{
			var all = at.GetComponentsInChildren<T>(true);
			var kept = new List<T>(all.Length);
			// components below an off switch stay in the copy, as they stay out of sight
			for (var i = 0; i < all.Length; i++) if (Lit(all[i].transform, root)) kept.Add(all[i]);
			return kept;
		}

		private static void Strip<T>(GameObject part, Transform root) where T : Component
		{
			var all = Awake<T>(part, root);
			for (int i = 0, end = all.Count; i < end; i++) Object.DestroyImmediate(all[i]);
		}

		// Strip, but taking away the whole object of each one so named
		private static void StripObjects<T>(GameObject part, string name, Transform root) where T : Component
		{
			var all = Awake<T>(part, root);
			for (int i = 0, end = all.Count; i < end; i++)
				if (all[i].gameObject.name == name) Object.DestroyImmediate(all[i].gameObject);
		}

		// what is tagged to be kept out of icons, with whatever of its kind
		// hangs below it
		private static void StripTagged<T>(GameObject part, string tag, Transform root) where T : Component
		{
			var all = Awake<T>(part, root);
			for (int i = 0, end = all.Count; i < end; i++)
				if (all[i] != null && all[i].gameObject.CompareTag(tag))
				{
					// a tagged object can hold others of its kind, destroyed here before the loop
					// reaches them, which is why each entry is tested for null
					Strip<T>(all[i].gameObject, root);
					Object.DestroyImmediate(all[i]);
				}
		}

		// where the icon made this way differs from the game's, or null
		private static string Differ(Transform a, Transform b, string path)
		{
			// the first difference found is returned; only what is compared below counts
			if (a.name != b.name) return path + " is named \"" + b.name + "\" the game's way";
			if (a.gameObject.activeSelf != b.gameObject.activeSelf) return path + " is " + (b.gameObject.activeSelf ? "on" : "off") + " the game's way";
			if (a.gameObject.layer != b.gameObject.layer || a.tag != b.tag || a.gameObject.hideFlags != b.gameObject.hideFlags)
				return path + " has another layer, tag or flag the game's way";
			if (!a.localPosition.Equals(b.localPosition) || !a.localRotation.Equals(b.localRotation) || !a.localScale.Equals(b.localScale))
				return path + " is placed otherwise the game's way";
			var was = a.GetComponents<Component>();
			var isit = b.GetComponents<Component>();
			if (was.Length != isit.Length) return path + " has " + isit.Length + " components the game's way, " + was.Length + " this way (" + Kinds(isit) + " against " + Kinds(was) + ")";
			for (var i = 0; i < was.Length; i++)
			{
				if (was[i] == null || isit[i] == null)
				{
					// a missing script at the same place in both counts as the same
					if ((was[i] == null) != (isit[i] == null)) return path + " has a missing script in one only";
					continue;
				}
				if (was[i].GetType() != isit[i].GetType()) return path + " has " + isit[i].GetType().Name + " the game's way where this way has " + was[i].GetType().Name;
				var difference = Differ(was[i], isit[i], a, b);
				if (difference != null) return path + "'s " + was[i].GetType().Name + " " + difference;
			}
			if (a.childCount != b.childCount) return path + " has " + b.childCount + " children the game's way, " + a.childCount + " this way";
			for (var i = 0; i < a.childCount; i++)
			{
				var difference = Differ(a.GetChild(i), b.GetChild(i), path + "/" + a.GetChild(i).name);
				if (difference != null) return difference;
			}
			return null;
		}

		private static string Kinds(Component[] cs)
		{
			var all = new System.Text.StringBuilder();
			foreach (var c in cs)
				all.Append(all.Length > 0 ? " " : "").Append(c == null ? "missing" : c.GetType().Name);
			return all.ToString();
		}

		// the path of names from the top down to a transform
		private static string Where(Transform t)
		{
			if (t == null) return null;
			var all = new System.Text.StringBuilder(t.name);
			for (var above = t.parent; above != null; above = above.parent)
				all.Insert(0, above.name + "/");
			return all.ToString();
		}

		private static string Differ(Component x, Component y, Transform ax, Transform bx)
		{
			// the caller has checked that both are of one type, so the casts hold
			if (x is Behaviour behaviour && behaviour.enabled != ((Behaviour)y).enabled) return "is switched otherwise";
			if (x is MeshFilter filter && filter.sharedMesh != ((MeshFilter)y).sharedMesh) return "has another mesh";
			if (x is Renderer looks)
			{
				var other = (Renderer)y;
				if (looks.enabled != other.enabled || looks.shadowCastingMode != other.shadowCastingMode
					|| looks.receiveShadows != other.receiveShadows || looks.motionVectorGenerationMode != other.motionVectorGenerationMode
					|| looks.lightProbeUsage != other.lightProbeUsage || looks.reflectionProbeUsage != other.reflectionProbeUsage
					|| looks.sortingLayerID != other.sortingLayerID || looks.sortingOrder != other.sortingOrder
					|| looks.renderingLayerMask != other.renderingLayerMask || looks.allowOcclusionWhenDynamic != other.allowOcclusionWhenDynamic
					|| Where(looks.probeAnchor) != Where(other.probeAnchor))
					return "is drawn otherwise";
				var were = looks.sharedMaterials;
				var theirs = other.sharedMaterials;
				if (were.Length != theirs.Length) return "has " + theirs.Length + " materials the game's way, " + were.Length + " this way";
				for (var i = 0; i < were.Length; i++)
				{
					if (were[i] == null || theirs[i] == null)
					{
						if ((were[i] == null) != (theirs[i] == null)) return "has a material missing in one only";
						continue;
					}
					if (were[i].name != theirs[i].name) return "has the material \"" + theirs[i].name + "\" the game's way where this way has \"" + were[i].name + "\"";
					if (were[i].shader != theirs[i].shader || were[i].renderQueue != theirs[i].renderQueue || string.Join(" ", were[i].shaderKeywords) != string.Join(" ", theirs[i].shaderKeywords))
						return "has its material \"" + were[i].name + "\" drawn otherwise";
					// texture and colour are read only where the material has them
					if (were[i].HasProperty("_MainTex") && were[i].mainTexture != theirs[i].mainTexture) return "has another picture on \"" + were[i].name + "\"";
					if (were[i].HasProperty("_Color") && !were[i].color.Equals(theirs[i].color)) return "has another colour on \"" + were[i].name + "\"";
				}
				if (looks is SkinnedMeshRenderer skinnedLooks)
				{
					var skinned = (SkinnedMeshRenderer)other;
					if (skinnedLooks.sharedMesh != skinned.sharedMesh || !skinnedLooks.localBounds.Equals(skinned.localBounds)
						|| skinnedLooks.quality != skinned.quality || skinnedLooks.updateWhenOffscreen != skinned.updateWhenOffscreen
						|| skinnedLooks.skinnedMotionVectors != skinned.skinnedMotionVectors)
						return "is skinned otherwise";
					if (Where(skinnedLooks.rootBone) != Where(skinned.rootBone)) return "has another root bone";
					var bones = skinnedLooks.bones;
					var theirBones = skinned.bones;
					if (bones.Length != theirBones.Length) return "has another number of bones";
					for (var i = 0; i < bones.Length; i++) if (Where(bones[i]) != Where(theirBones[i])) return "has another bone (" + Where(theirBones[i]) + " the game's way, " + Where(bones[i]) + " this way)";
					if (skinnedLooks.sharedMesh != null)
						for (var i = 0; i < skinnedLooks.sharedMesh.blendShapeCount; i++)
							if (!skinnedLooks.GetBlendShapeWeight(i).Equals(skinned.GetBlendShapeWeight(i))) return "has a blend shape weighed otherwise";
				}
			}
			return null;
		}
	}
}
