// The program's scene, built as Unity would load it: root objects, a prefab of the interface and managers, assets, and every serialized
// reference filled by reflection over the program's types (with SceneContent's few tables for what the code cannot tell).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Michsky.MUIP;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Scene
    {
        static Assembly s_Program;
        static Type[] s_Types;
        static Dictionary<string, Type> s_ByFullName, s_ByName;

        public static Assembly ProgramAssembly { get { LoadProgram(); return s_Program; } }
        public static IReadOnlyList<Type> ProgramTypes { get { LoadProgram(); return s_Types; } }

        // Where the data that assets would hold lies (copied beside the host).
        public static string AssetsDirectory => Path.Combine(AppContext.BaseDirectory, "Assets");

        // What the last Build made.
        public static List<GameObject> Roots { get; private set; } = new List<GameObject>();
        public static GameObject ProgramPrefab { get; private set; }
        public static GameObject ProjectMasterObject { get; private set; }
        public static List<GameObject> ItemPrefabs { get; private set; } = new List<GameObject>();

        public static void Say(string text)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine("[host] " + text);
                Console.Out.Flush();
            }
        }

        static void LoadProgram()
        {
            if (s_Program != null) return;
            try { s_Program = Assembly.Load("Program"); }
            catch (Exception e) { Say("the program's assembly cannot be loaded: " + e.Message); s_Types = Array.Empty<Type>(); return; }
            try { s_Types = s_Program.GetTypes(); }
            catch (ReflectionTypeLoadException e) { s_Types = e.Types.Where(t => t != null).ToArray(); }
            s_ByFullName = new Dictionary<string, Type>();
            s_ByName = new Dictionary<string, Type>();
            foreach (var t in s_Types)
            {
                if (t.FullName != null) s_ByFullName[t.FullName] = t;
                if (!s_ByName.ContainsKey(t.Name) || t.Namespace == null) s_ByName[t.Name] = t;
            }
        }

        // A program type by full name (or by name); null when that type is not in the build.
        public static Type FindType(string name)
        {
            LoadProgram();
            if (s_ByFullName == null || string.IsNullOrEmpty(name)) return null;
            if (s_ByFullName.TryGetValue(name, out var t)) return t;
            return s_ByName.TryGetValue(name, out t) ? t : null;
        }

        // Unity's element type of a serialized list or array; the type itself otherwise.
        public static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return t;
        }

        // Builds the scene and loads it: its roots wake (ProjectMaster first, which instantiates the program's prefab).
        public static List<GameObject> Build()
        {
            var roots = new Builder().Build();
            Roots = roots;
            return roots;
        }

        sealed class Container
        {
            public string Name;
            public GameObject Root;
            public Transform Canvas;
            public PersistentCalls Calls;
            public readonly List<Component> Components = new List<Component>();

            public Component Find(Type t)
            {
                foreach (var c in Components) if (c != null && t.IsInstanceOfType(c)) return c;
                return null;
            }
        }

        sealed class Builder
        {
            const int MaxDepth = 6;
            const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

            readonly Dictionary<Type, ScriptableObject> m_TypeAssets = new Dictionary<Type, ScriptableObject>();
            readonly Dictionary<string, ScriptableObject> m_NameAssets = new Dictionary<string, ScriptableObject>();
            readonly List<ScriptableObject> m_Templates = new List<ScriptableObject>();
            readonly Dictionary<ScriptableObject, ScriptableObject> m_Finals = new Dictionary<ScriptableObject, ScriptableObject>();
            readonly Dictionary<FieldInfo, GameObject> m_ItemPrefabs = new Dictionary<FieldInfo, GameObject>();
            readonly List<GameObject> m_Prefabs = new List<GameObject>();
            readonly Queue<(object obj, GameObject owner, Container container, int depth)> m_Queue = new Queue<(object, GameObject, Container, int)>();
            readonly List<object> m_Filled = new List<object>();
            readonly List<Action> m_After = new List<Action>();
            readonly HashSet<string> m_Missing = new HashSet<string>();
            readonly Dictionary<Type, FieldInfo[]> m_FieldCache = new Dictionary<Type, FieldInfo[]>();
            InputActionAsset m_Actions;
            bool m_ActionsLoaded;
            Camera m_Camera;
            Container m_Scene;

            public List<GameObject> Build()
            {
                var roots = new List<GameObject>();
                var program = Scene.ProgramAssembly;
                if (program == null) return roots;

                // scene roots: ProjectMaster first, then the camera
                m_Scene = new Container { Name = "scene" };
                var pmType = FindType("ProjectMaster");
                var pmGo = new GameObject("ProjectMaster");
                pmGo.SetActive(false);
                roots.Add(pmGo);
                ProjectMasterObject = pmGo;
                var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
                camGo.SetActive(false);
                m_Camera = camGo.AddComponent<Camera>();
                roots.Add(camGo);

                // the prefab ProjectMaster instantiates: the interface and the managers the code finds
                var prefab = PlayerLoop.CreatePrefab(SceneContent.ProgramPrefab, typeof(PersistentCalls));
                ProgramPrefab = prefab;
                var main = new Container { Name = prefab.name, Root = prefab, Calls = prefab.GetComponent<PersistentCalls>() };
                var canvas = new GameObject("Canvas", typeof(RectTransform));
                canvas.transform.SetParent(prefab.transform, false);
                canvas.AddComponent<Canvas>();
                canvas.AddComponent<CanvasScaler>();
                canvas.AddComponent<GraphicRaycaster>();
                main.Canvas = canvas.transform;
                var es = new GameObject("EventSystem");
                es.transform.SetParent(prefab.transform, false);
                main.Components.Add(es.AddComponent<EventSystem>());

                var seeds = new List<Type>(CodeScan.FoundTypes);
                foreach (var name in SceneContent.Seeds)
                {
                    var t = FindType(name);
                    if (t == null) NotInBuild(name);
                    else if (!seeds.Contains(t)) seeds.Add(t);
                }
                foreach (var t in seeds)
                {
                    var concrete = Concrete(t);
                    if (concrete != null && main.Find(concrete) == null) Create(main, concrete);
                }

                if (pmType != null)
                {
                    var pm = pmGo.AddComponent(pmType);
                    m_Scene.Components.Add(pm);
                    var list = pmType.GetField("instantiatePrefabs", Fields);
                    if (list != null && list.GetValue(pm) is List<GameObject> prefabs)
                    {
                        prefabs.Add(prefab);
                        prefabs.AddRange(SpawnedPrefabs());
                    }
                    Enqueue(pm, pmGo, m_Scene, 0);
                }
                else NotInBuild("ProjectMaster");

                Drain();
                foreach (var a in m_After) a();
                Drain();
                foreach (var (mb, c) in m_EventOwners) OwnerEvents(mb, c);
                OwnerWindows(main);
                // the objects an owner's list holds (the donut buttons)
                foreach (var (owner, list, path) in SceneContent.ListedObjects)
                {
                    var holder = FindType(owner) is Type ot ? main.Find(ot) : null;
                    var item = prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => path == x.name || path == x.parent?.name + "/" + x.name);
                    if (holder != null && item != null && Walk(holder, list) is IList items) items.Add(item.gameObject);
                }
                FinishAssets();
                // calls from or to an asset name the loaded asset
                foreach (var calls in m_ItemPrefabs.Values.Concat(m_Prefabs).Append(prefab).Select(p => p.GetComponent<PersistentCalls>()))
                    foreach (var call in calls.calls)
                    {
                        if (call.source is ScriptableObject s && m_Finals.TryGetValue(s, out var loaded)) call.source = loaded;
                        if (call.target is ScriptableObject t && m_Finals.TryGetValue(t, out loaded)) call.target = loaded;
                    }
                roots.AddRange(m_SceneRoots);

                Say($"scene: roots {string.Join(", ", roots.Select(r => r.name))}; prefab {prefab.name} with {main.Components.Count} components; "
                    + $"{m_ItemPrefabs.Count + m_Prefabs.Count} more prefabs; {m_Finals.Count} assets");
                ItemPrefabs = m_ItemPrefabs.Values.Concat(m_Prefabs).ToList();

                // load: the roots wake in order
                foreach (var r in roots) r.SetActive(true);
                // a prefab's script that refers to a prefab ProjectMaster spawns holds the spawned instance's
                if (pmType != null && pmType.GetField("instancedObjects", Fields)?.GetValue(pmGo.GetComponent(pmType)) is List<GameObject> spawned)
                    foreach (var (owner, field, template) in m_SpawnedRefs)
                    {
                        var live = spawned.FirstOrDefault(g => g.name == template.gameObject.name + "(Clone)")?.GetComponent(template.GetType());
                        if (live != null) field.SetValue(owner, live);
                    }
                if (pmType == null)
                {
                    // nothing instantiates the prefab without ProjectMaster; the scene still shows the program
                    roots.Add(Object.Instantiate(prefab));
                }
                return roots;
            }

            // SceneContent.SpawnedPrefabs: the prefabs ProjectMaster instantiates besides the program's, each a script with its inspector values.
            readonly Dictionary<string, Component> m_Spawned = new Dictionary<string, Component>();
            readonly List<(Component owner, FieldInfo field, Component template)> m_SpawnedRefs = new List<(Component, FieldInfo, Component)>();

            List<GameObject> SpawnedPrefabs()
            {
                var made = new List<GameObject>();
                foreach (var (name, script, values) in SceneContent.SpawnedPrefabs)
                {
                    var t = FindType(script);
                    if (t == null) { NotInBuild(script); continue; }
                    var prefab = PlayerLoop.CreatePrefab(name, typeof(PersistentCalls));
                    var c = new Container { Name = name, Root = prefab, Calls = prefab.GetComponent<PersistentCalls>() };
                    var comp = prefab.AddComponent(t);
                    foreach (var (field, value) in values) SetValue(comp, field, value);
                    c.Components.Add(comp);
                    Enqueue(comp, prefab, c, 0);
                    m_Spawned[name] = comp;
                    m_Prefabs.Add(prefab);
                    made.Add(prefab);
                }
                return made;
            }

            // An inspector value: a bool, number or enum member from its text, or the script of a spawned prefab by the prefab's name.
            void SetValue(Component comp, string field, string value)
            {
                var f = comp.GetType().GetField(field, Fields);
                if (f == null) { Say($"{comp.GetType().Name} has no field {field}"); return; }
                if (m_Spawned.TryGetValue(value, out var spawned))
                {
                    f.SetValue(comp, spawned);
                    m_SpawnedRefs.Add((comp, f, spawned));
                }
                else f.SetValue(comp, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, value) : Convert.ChangeType(value, f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
            }

            void NotInBuild(string name)
            {
                if (m_Missing.Add(name)) Say(name + " not in the build");
            }

            void Enqueue(object obj, GameObject owner, Container c, int depth) => m_Queue.Enqueue((obj, owner, c, depth));

            void Drain()
            {
                while (m_Queue.Count > 0)
                {
                    var (obj, owner, c, depth) = m_Queue.Dequeue();
                    try { Fill(obj, obj.GetType(), owner, c, depth); }
                    catch (Exception e) { Say($"filling {obj.GetType().Name}: {e.GetType().Name}: {e.Message}"); }
                }
            }

            // ---- types ----

            static bool IsProgram(Type t) => t.Assembly == Scene.ProgramAssembly;
            static bool IsSeed(Type t) => Array.IndexOf(SceneContent.Seeds, t.FullName) >= 0;

            static string DisplayName(FieldInfo f)
            {
                string n = f.Name;
                if (n.StartsWith("<") && n.Contains(">k__BackingField")) n = n.Substring(1, n.IndexOf('>') - 1);
                return n;
            }

            static string Key(string name) => name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
            static string Title(string name) => name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name.Substring(1);

            FieldInfo[] SerializedFields(Type type)
            {
                if (m_FieldCache.TryGetValue(type, out var cached)) return cached;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                     && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(Fields))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false) && !f.IsDefined(typeof(SerializeReference), false)) continue;
                        // serialized, but not shown in the inspector: the scene never sets it
                        if (f.IsDefined(typeof(HideInInspector), false)) continue;
                        list.Add(f);
                    }
                return m_FieldCache[type] = list.ToArray();
            }

            static readonly Dictionary<Type, Type> s_Concrete = new Dictionary<Type, Type>
            {
                [typeof(TMPro.TMP_Text)] = typeof(TMPro.TextMeshProUGUI),
                [typeof(Graphic)] = typeof(Image),
                [typeof(MaskableGraphic)] = typeof(Image),
                [typeof(Selectable)] = typeof(Button),
            };

            static Type Concrete(Type t)
            {
                if (t == null || t.IsInterface || t.ContainsGenericParameters) return null;
                if (!t.IsAbstract) return t;
                if (s_Concrete.TryGetValue(t, out var c)) return c;
                Type pick = null;
                foreach (var asm in new[] { Scene.ProgramAssembly, t.Assembly }.Distinct())
                {
                    if (asm == null) continue;
                    Type[] types;
                    try { types = asm == Scene.ProgramAssembly ? Scene.ProgramTypes.ToArray() : asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                    foreach (var x in types)
                        if (!x.IsAbstract && !x.ContainsGenericParameters && t.IsAssignableFrom(x) && (pick == null || string.CompareOrdinal(x.FullName, pick.FullName) < 0)) pick = x;
                    if (pick != null) break;
                }
                return pick;
            }

            // Components the scene holds once (the program's own, and the engine's scene-wide ones); every other engine or library
            // component (UI, audio sources, animators...) is its own object per field.
            static bool IsShared(Type t) =>
                IsProgram(t) || typeof(Camera).IsAssignableFrom(t) || typeof(PlayerInput).IsAssignableFrom(t) || typeof(EventSystem).IsAssignableFrom(t);

            static readonly HashSet<string> s_OwnTransform = new HashSet<string> { "transform", "recttransform", "rect", "thisrect", "thistransform", "myrect", "selfrect", "ownrect" };

            static bool IsPanel(Type t) => t.Namespace == "UI" || t.Name.EndsWith("Panel") || typeof(UIBehaviour).IsAssignableFrom(t);

            // ---- objects ----

            Component Create(Container c, Type type, GameObject under = null)
            {
                var go = new GameObject(type.Name);
                var parent = under != null ? under.transform : IsPanel(type) && c.Canvas != null ? c.Canvas : c.Root != null ? c.Root.transform : null;
                if (parent != null) go.transform.SetParent(parent, false);
                else
                {
                    // a scene root, loaded with the others
                    go.SetActive(false);
                    m_SceneRoots.Add(go);
                }
                var comp = go.AddComponent(type);
                if (comp == null) return null;
                foreach (var other in go.GetComponents<Component>())
                {
                    if (other is Transform || other == comp || c.Components.Contains(other)) continue;
                    c.Components.Add(other);
                    if (IsProgram(other.GetType())) Enqueue(other, go, c, 0);
                }
                c.Components.Add(comp);
                Enqueue(comp, go, c, 0);
                return comp;
            }

            readonly List<GameObject> m_SceneRoots = new List<GameObject>();

            static GameObject NewChild(GameObject owner, string name, bool rect = false)
            {
                var go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
                if (owner != null) go.transform.SetParent(owner.transform, false);
                return go;
            }

            Component NewUi(GameObject owner, string name, Type type, Container c, int depth)
            {
                var go = NewChild(owner, name, typeof(UIBehaviour).IsAssignableFrom(type) || type.Namespace?.StartsWith("Michsky") == true || IsProgram(type));
                var comp = go.GetComponent(type) ?? go.AddComponent(type);
                if (comp == null) return null;
                // the inspector values the scene gives a library part (a modal's or notification's texts): Assets/<Type>.<Field>.json
                if (!IsProgram(type)) LoadData(comp, type.Name + "." + Title(name));
                c.Components.Add(comp);
                Enqueue(comp, go, c, IsProgram(type) ? 0 : depth + 1);
                return comp;
            }

            Component Beside(GameObject owner, Type type, Container c)
            {
                var comp = owner.AddComponent(type);
                c.Components.Add(comp);
                Enqueue(comp, owner, c, 0);
                return comp;
            }

            GameObject ItemPrefab(FieldInfo field, Type component)
            {
                var key = field.DeclaringType.GetField(field.Name, Fields) ?? field;
                if (m_ItemPrefabs.TryGetValue(key, out var existing)) return existing;
                var prefab = PlayerLoop.CreatePrefab(Title(DisplayName(field)), typeof(PersistentCalls));
                m_ItemPrefabs[key] = prefab;
                var c = new Container { Name = prefab.name, Root = prefab, Calls = prefab.GetComponent<PersistentCalls>() };
                var types = component != null ? new List<Type> { component } : new List<Type>(CodeScan.TakenFromClone(field));
                // scripts that refer to the made component (and that the scene does not hold) sit beside it on the prefab; the developer's
                // debug testers that refer to it (Debug..., the Debugging namespace) are tools of a test scene, never parts of the prefab
                if (component != null && IsProgram(component))
                    foreach (var t in Scene.ProgramTypes)
                        if (typeof(MonoBehaviour).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters && t != component
                            && !CodeScan.FoundTypes.Contains(t) && !CodeScan.IsMadeByCode(t) && !IsSeed(t) && !t.IsAssignableFrom(field.DeclaringType)
                            && !t.Name.StartsWith("Debug") && t.Namespace != "Debugging"
                            && SerializedFields(t).Any(x => x.FieldType == component)) types.Add(t);
                foreach (var t in types)
                {
                    var concrete = Concrete(t);
                    if (concrete == null || typeof(Transform).IsAssignableFrom(concrete)) continue;
                    var comp = prefab.GetComponent(concrete) ?? prefab.AddComponent(concrete);
                    if (comp == null) continue;
                    if (t == component)
                        foreach (var (holder, name, value) in SceneContent.PrefabValues)
                            if (holder == key.DeclaringType.FullName + "." + key.Name) SetValue(comp, name, value);
                    foreach (var other in prefab.GetComponents<Component>())
                        if (!(other is Transform) && !(other is PersistentCalls) && !c.Components.Contains(other)) { c.Components.Add(other); Enqueue(other, prefab, c, 0); }
                }
                return prefab;
            }

            // ---- assets ----

            // The audio mixer asset, with a group (or snapshot) per field name.
            UnityEngine.Audio.AudioMixer m_Mixer;
            readonly Dictionary<string, Object> m_MixerParts = new Dictionary<string, Object>();
            UnityEngine.Audio.AudioMixer Mixer => m_Mixer ??= new UnityEngine.Audio.AudioMixer("Mixer");

            Object MixerPart(string name, Func<Object> make)
            {
                string key = Key(name);
                if (!m_MixerParts.TryGetValue(key, out var part)) m_MixerParts[key] = part = make();
                return part;
            }

            ScriptableObject Asset(Type fieldType, string fieldName)
            {
                var t = Concrete(fieldType);
                if (t == null) return null;
                bool perName = SceneContent.PerFieldNameAssets.Contains(t.Name);
                if (perName && SceneContent.SameAsset.TryGetValue(Key(fieldName), out var same)) fieldName = same;
                string key = t.FullName + ":" + Key(fieldName);
                if (perName ? m_NameAssets.TryGetValue(key, out var found) : m_TypeAssets.TryGetValue(t, out found)) return found;

                // A template holds the asset's data until every asset is made; the loaded asset is a copy made from it, so that its
                // Awake/OnEnable see the data (as Unity deserializes before them).
                ScriptableObject template;
                if (t == typeof(InputActionAsset)) return LoadActions();
                try { template = (ScriptableObject)Activator.CreateInstance(t, true); }
                catch (Exception e) { Say($"asset {t.Name} cannot be made: {(e.InnerException ?? e).Message}"); return null; }
                template.name = perName ? Title(fieldName) : t.Name;
                if (perName) m_NameAssets[key] = template; else m_TypeAssets[t] = template;
                m_Templates.Add(template);
                LoadData(template, perName ? t.Name + "." + Title(fieldName) : t.Name);
                Enqueue(template, null, m_Scene, 0);
                return template;
            }

            // Data an asset holds: Assets/<Type>.json (or <Type>.<Field>.json for the per-name ones), keys named as the fields.
            void LoadData(object target, string name)
            {
                var file = Path.Combine(AssetsDirectory, name + ".json");
                if (!File.Exists(file)) return;
                try
                {
                    var json = JObject.Parse(File.ReadAllText(file));
                    var fields = SerializedFields(target.GetType());
                    foreach (var p in json.Properties())
                    {
                        var f = fields.FirstOrDefault(x => string.Equals(DisplayName(x), p.Name, StringComparison.OrdinalIgnoreCase));
                        if (f == null) { Say($"{file}: {target.GetType().Name} has no field {p.Name}"); continue; }
                        f.SetValue(target, p.Value.ToObject(f.FieldType, m_Data ??= Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new DataResolver(this), TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto })));
                    }
                }
                catch (Exception e) { Say($"{file}: {e.Message}"); }
            }

            Newtonsoft.Json.JsonSerializer m_Data;

            ScriptableObject Filled(ScriptableObject asset)
            {
                Enqueue(asset, null, m_Scene, 0);
                return asset;
            }

            // Unity's deserializer: an object's serialized fields (public or [SerializeField]) by name, its plain classes made as in New,
            // and an asset inside the data an asset of its own, with its name (of the type its "$type" names where the field's type is
            // abstract), its references filled as the scene's assets are; a sound is a blank second of silence (the scene's sounds are missing).
            sealed class DataResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
            {
                readonly Builder m_Builder;
                public DataResolver(Builder builder) { m_Builder = builder; }

                protected override IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, Newtonsoft.Json.MemberSerialization ms)
                {
                    var props = new List<Newtonsoft.Json.Serialization.JsonProperty>();
                    foreach (var f in m_Builder.SerializedFields(type))
                    {
                        var p = CreateProperty(f, ms);
                        p.PropertyName = DisplayName(f);
                        p.Writable = true;
                        p.Ignored = false;
                        props.Add(p);
                    }
                    if (typeof(Object).IsAssignableFrom(type)) props.Add(CreateProperty(typeof(Object).GetProperty("name"), ms));
                    return props;
                }

                protected override Newtonsoft.Json.Serialization.JsonObjectContract CreateObjectContract(Type type)
                {
                    var c = base.CreateObjectContract(type);
                    c.OverrideCreator = null;
                    c.CreatorParameters.Clear();
                    c.DefaultCreator = () => typeof(ScriptableObject).IsAssignableFrom(type) ? m_Builder.Filled(ScriptableObject.CreateInstance(type))
                        : type == typeof(AudioClip) ? AudioClip.Create("Blank", 8000, 1, 8000, false) : New(type);
                    c.DefaultCreatorNonPublic = false;
                    return c;
                }
            }

            // A serialized plain class as Unity makes it: through its constructor without parameters, uninitialized when it has none.
            static object New(Type t) =>
                t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);

            InputActionAsset LoadActions()
            {
                if (m_ActionsLoaded) return m_Actions;
                m_ActionsLoaded = true;
                var file = Path.Combine(AssetsDirectory, SceneContent.InputActionsFile);
                try
                {
                    m_Actions = InputActionAsset.FromJson(File.ReadAllText(file));
                    m_Actions.name = Path.GetFileNameWithoutExtension(file);
                }
                catch (Exception e) { Say($"{file}: {e.Message}"); }
                return m_Actions;
            }

            readonly List<string> m_NoData = new List<string>();

            // What the editor's import put in a data asset: its loaders (private Load... methods that nothing in the program calls) read
            // the raw data files into its serialized lists.
            void Import(ScriptableObject template)
            {
                foreach (var m in template.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!m.Name.StartsWith("Load") || m.GetParameters().Length != 0 || m.ReturnType != typeof(void) || CodeScan.IsCalled(m)) continue;
                    try { m.Invoke(template, null); }
                    catch (Exception e) { m_NoData.Add($"{template.name} ({(e.InnerException ?? e).Message})"); }
                }
                // and its CSV import (ImportFromCsvFile with the country to tag the rows with): Assets/<Type>.<country>.csv.
                var csv = template.GetType().GetMethod("ImportFromCsvFile");
                if (csv != null)
                    foreach (var file in Directory.GetFiles(AssetsDirectory, template.GetType().Name + ".*.csv"))
                        csv.Invoke(template, new object[] { file, Enum.Parse(csv.GetParameters()[1].ParameterType, Path.GetFileNameWithoutExtension(file).Split('.')[1]) });
            }

            void FinishAssets()
            {
                foreach (var t in m_Templates) Finish(t, new HashSet<ScriptableObject>());
                foreach (var o in m_Filled) Remap(o, 0);
                foreach (var f in m_Finals.Values) Remap(f, 0);
                foreach (var t in m_Templates) Object.DestroyImmediate(t);
                if (m_NoData.Count > 0) Say("data assets left empty: " + string.Join("; ", m_NoData));
            }

            ScriptableObject Finish(ScriptableObject template, HashSet<ScriptableObject> visiting)
            {
                if (m_Finals.TryGetValue(template, out var done)) return done;
                if (!visiting.Add(template)) return template;
                Remap(template, 0, visiting);
                Import(template);
                var final = Object.Instantiate(template);
                final.name = template.name;
                m_Finals[template] = final;
                return final;
            }

            // Points serialized references from asset templates at the loaded assets.
            void Remap(object obj, int depth, HashSet<ScriptableObject> visiting = null)
            {
                if (obj == null || depth > MaxDepth) return;
                foreach (var f in SerializedFields(obj.GetType()))
                {
                    var v = f.GetValue(obj);
                    if (v is ScriptableObject so) { var r = Swap(so, visiting); if (!ReferenceEquals(r, so)) f.SetValue(obj, r); }
                    else if (v is IList list && !(v is string))
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            if (list[i] is ScriptableObject e) { var r = Swap(e, visiting); if (!ReferenceEquals(r, e)) list[i] = r; }
                            else if (list[i] != null && IsDataClass(list[i].GetType())) Remap(list[i], depth + 1, visiting);
                        }
                    }
                    else if (v != null && IsDataClass(v.GetType())) Remap(v, depth + 1, visiting);
                }
            }

            ScriptableObject Swap(ScriptableObject so, HashSet<ScriptableObject> visiting)
            {
                if (!m_Templates.Contains(so)) return so;
                if (m_Finals.TryGetValue(so, out var f)) return f;
                return visiting != null ? Finish(so, visiting) : so;
            }

            static bool IsDataClass(Type t) =>
                t.IsClass && t != typeof(string) && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
                && !typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(t) && t.IsSerializable && IsProgram(t);

            // ---- filling ----

            void Fill(object obj, Type type, GameObject owner, Container c, int depth)
            {
                if (depth > MaxDepth) return;
                bool program = IsProgram(type);
                string[] allowed = null;
                if (!program && !SceneContent.LibraryFields.TryGetValue(type.FullName ?? "", out allowed)) return;
                if (obj is Object) m_Filled.Add(obj);

                if (type.FullName == "UI.MainInterface" && obj is Component mi) MainWindows(mi, owner, c);
                if (type.FullName == "FrequencyManagement.FrequencyManager") ControllerPrefabs(obj);

                var fields = SerializedFields(type);
                foreach (var f in fields)
                {
                    bool own = false;
                    if (allowed != null)
                    {
                        own = Array.IndexOf(allowed, "=" + f.Name) >= 0;
                        if (!own && Array.IndexOf(allowed, f.Name) < 0) continue;
                    }
                    var ft = f.FieldType;
                    var v = f.GetValue(obj);
                    string name = DisplayName(f);
                    if (typeof(Object).IsAssignableFrom(ft))
                    {
                        if (v is Object o && o != null) continue;
                        if (SceneContent.EmptyFields.Contains(type.FullName + "." + f.Name)) continue;
                        object value;
                        if (own)
                        {
                            var t = Concrete(ft);
                            value = t == null || owner == null ? null : owner.GetComponent(t) ?? owner.AddComponent(t);
                        }
                        else value = Resolve(obj, f, ft, name, owner, c, depth);
                        if (value != null) f.SetValue(obj, value);
                    }
                    else if (IsDataClass(ft) && !ft.IsArray && depth < MaxDepth)
                    {
                        if (v == null)
                        {
                            try { v = New(ft); f.SetValue(obj, v); }
                            catch (Exception) { continue; }
                        }
                        Fill(v, ft, owner, c, depth + 1);
                    }
                }
                // lists after the single fields, which they may gather
                foreach (var f in fields)
                {
                    if (allowed != null) break;
                    var et = ElementType(f.FieldType);
                    if (et == f.FieldType || !typeof(Object).IsAssignableFrom(et)) continue;
                    if (!(f.GetValue(obj) is IList list) || list.Count > 0) continue;
                    FillList(obj, f, et, list, owner, c);
                }

                if (program && obj is MonoBehaviour mb && owner != null)
                {
                    MethodButtons(mb, owner, c);
                    m_EventOwners.Add((mb, c));
                }
            }

            // SceneContent.Windows and PartsWithin: the windows of the owners' window managers (a window's name its index in the owner's
            // list of pages), and the parts moved within the part or window that holds them.
            void OwnerWindows(Container main)
            {
                foreach (var (owner, manager, windows, pages) in SceneContent.Windows)
                {
                    var holder = FindType(owner) is Type ot ? main.Find(ot) : null;
                    if (holder == null || !(Walk(holder, manager) is WindowManager wm) || wm.windows.Count > 0) continue;
                    var list = pages == null ? null : Walk(holder, pages) as IList;
                    for (int i = 0; i < windows.Length; i++)
                    {
                        var w = NewChild(wm.gameObject, windows[i], true);
                        w.SetActive(i == 0);
                        wm.windows.Add(new WindowManager.WindowItem { windowName = windows[i], windowObject = w });
                        if (list == null) continue;
                        var page = Activator.CreateInstance(ElementType(list.GetType()));
                        foreach (var pf in page.GetType().GetFields()) pf.SetValue(page, pf.FieldType.IsEnum ? Enum.Parse(pf.FieldType, windows[i]) : i);
                        list.Add(page);
                    }
                }
                foreach (var (owner, parent, parts) in SceneContent.PartsWithin)
                {
                    var holder = FindType(owner) is Type ot ? main.Find(ot) : null;
                    string[] path = parent.Split('/', 2);
                    var within = Place(Walk(holder, path[0]), null);
                    if (path.Length > 1) within = within?.Find(path[1]);
                    if (within == null) continue;
                    foreach (var part in parts) Place(Walk(holder, part), ((Component)holder).transform.Find(part))?.SetParent(within, false);
                }
            }

            static Transform Place(object o, Transform otherwise) => o is GameObject g ? g.transform : o is Component k ? k.transform : otherwise;

            // The value at the end of a path of fields ("group.dropdown") from obj; null where a field is missing or empty.
            static object Walk(object obj, string path)
            {
                foreach (var part in path.Split('.'))
                    obj = obj?.GetType().GetField(part, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(obj);
                return obj;
            }

            readonly List<(MonoBehaviour mb, Container c)> m_EventOwners = new List<(MonoBehaviour, Container)>();

            // SceneContent.Events and AnimationEvents of the owner's type, once its parts are filled.
            void OwnerEvents(MonoBehaviour mb, Container c)
            {
                if (c.Calls == null) return;
                string type = mb.GetType().FullName;
                foreach (var (owner, path, method) in SceneContent.Events)
                {
                    int dot = path.LastIndexOf('.');
                    if (owner == type && Walk(mb, path.Substring(0, dot)) is Object o && o != null)
                        c.Calls.calls.Add(new PersistentCalls.Call { source = o, member = path.Substring(dot + 1), target = mb, method = method });
                }
                foreach (var (owner, path, items) in SceneContent.DropdownItems)
                {
                    if (owner != type || !(Walk(mb, path) is CustomDropdown dropdown) || dropdown.items.Count > 0) continue;
                    foreach (var item in items) dropdown.CreateNewItem(item, null, false);
                }
                foreach (var (owner, button, method, argument) in SceneContent.Buttons)
                {
                    if (owner != type) continue;
                    var b = NewChild(mb.gameObject, button, true).AddComponent<Button>();
                    c.Calls.calls.Add(new PersistentCalls.Call { source = b, member = "onClick", target = mb, method = method, argument = argument });
                }
                foreach (var (owner, field, value, ev, report) in SceneContent.SettingToggles)
                {
                    var toolbar = owner == type && FindType("ToolbarServer") is Type tt ? c.Find(tt) : null;
                    if (toolbar == null || !(Walk(mb, field) is Toggle toggle) || toggle == null) continue;
                    c.Calls.calls.Add(new PersistentCalls.Call { source = toggle, member = "onValueChanged", target = Asset(FindType("BoolValue"), value), method = "SetValue" });
                    c.Calls.calls.Add(new PersistentCalls.Call { source = toggle, member = "onValueChanged", target = toolbar, method = report });
                    c.Calls.calls.Add(new PersistentCalls.Call { source = Asset(FindType("BoolEvent"), ev), member = "OnEvent", target = toggle, method = "set_isOn" });
                }
                foreach (var (owner, toggle, method) in SceneContent.Toggles)
                {
                    if (owner != type) continue;
                    var t = NewChild(mb.gameObject, toggle, true).AddComponent<Toggle>();
                    c.Calls.calls.Add(new PersistentCalls.Call { source = t, member = "onValueChanged", target = mb, method = method });
                }
                foreach (var (owner, field, from, fromField) in SceneContent.SharedFields)
                {
                    var other = owner == type && FindType(from) is Type ft ? c.Find(ft) : null;
                    if (other != null && Walk(other, fromField) is Object part && part != null)
                        mb.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(mb, part);
                }
                foreach (var (path, name) in SceneContent.SameAsset)
                {
                    int dot = path.LastIndexOf('.');
                    var part = dot < 0 ? null : Walk(mb, path.Substring(0, dot));
                    var f = part?.GetType().GetField(path.Substring(dot + 1), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null) f.SetValue(part, Asset(f.FieldType, name));
                }
                foreach (var (owner, path, width, height) in SceneContent.BlankMedia)
                {
                    int dot = path.LastIndexOf('.');
                    var part = owner != type ? null : dot < 0 ? mb : Walk(mb, path.Substring(0, dot));
                    string field = path.Substring(dot + 1);
                    var f = part?.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f?.FieldType == typeof(Texture2D))
                    {
                        // a new texture is Unity's grey (205 in every channel); the blank is black
                        var blank = new Texture2D(width, height) { name = Title(field) };
                        blank.SetPixels(new Color[width * height]);
                        blank.Apply();
                        f.SetValue(part, blank);
                    }
                    else if (f?.GetValue(part) is List<AudioClip> clips && clips.Count == 0)
                        for (int i = 0; i < width; i++) clips.Add(AudioClip.Create(Title(field) + i, 800, 1, 8000, false));
                    else if (f?.GetValue(part) is List<Sprite> sprites && sprites.Count == 0)
                        for (int i = 0; i < width; i++) sprites.Add(Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero));
                    else if (f?.GetValue(part) is List<AudioSource> sources && sources.Count == 0)
                        for (int i = 0; i < width; i++) sources.Add(NewChild(mb.gameObject, Title(path.Substring(0, Math.Max(dot, 0))) + i).AddComponent<AudioSource>());
                    else if (f?.GetValue(part) is List<UnityEngine.Audio.AudioMixerSnapshot> snapshots && snapshots.Count == 0)
                        for (int i = 0; i < width; i++) snapshots.Add(new UnityEngine.Audio.AudioMixerSnapshot(Mixer, Title(field) + i));
                }
                foreach (var (owner, field, min, max) in SceneContent.Sliders)
                {
                    if (owner != type || !(Walk(mb, field) is Slider slider)) continue;
                    slider.minValue = min;
                    slider.maxValue = max;
                }
                foreach (var (owner, field, state, method) in SceneContent.AnimationEvents)
                {
                    if (owner != type || !(Walk(mb, field) is Animator animator)) continue;
                    c.Calls.animationEvents.Add(new PersistentCalls.AnimationEvent { animator = animator, state = state, target = mb, method = method });
                }
            }

            object Resolve(object obj, FieldInfo f, Type ft, string name, GameObject owner, Container c, int depth)
            {
                if (typeof(ScriptableObject).IsAssignableFrom(ft)) return Asset(ft, name);
                bool prefab = CodeScan.IsInstantiated(f);
                if (ft == typeof(GameObject) && prefab) return ItemPrefab(f, null);
                if (typeof(Component).IsAssignableFrom(ft) && prefab && !typeof(Transform).IsAssignableFrom(ft)) return ItemPrefab(f, Concrete(ft))?.GetComponent(ft);
                if (ft == typeof(UnityEngine.Audio.AudioMixer)) return Mixer;
                if (ft == typeof(UnityEngine.Audio.AudioMixerGroup))
                    return MixerPart(name, () => new UnityEngine.Audio.AudioMixerGroup(Mixer, Title(name)));
                if (ft == typeof(UnityEngine.Audio.AudioMixerSnapshot))
                    return MixerPart(name, () => new UnityEngine.Audio.AudioMixerSnapshot(Mixer, Title(name)));
                // an asset refers to other assets and prefabs only
                if (owner == null) return null;
                if (ft == typeof(GameObject)) return NewChild(owner, name, owner.transform is RectTransform);
                if (typeof(Transform).IsAssignableFrom(ft))
                {
                    // the owner's own transform, when the field is named so
                    if (s_OwnTransform.Contains(name.ToLowerInvariant()) && ft.IsInstanceOfType(owner.transform)) return owner.transform;
                    if (s_OwnTransform.Contains(name.ToLowerInvariant()) && ft == typeof(RectTransform)) return owner.AddComponent<RectTransform>();
                    return NewChild(owner, name, ft == typeof(RectTransform) || owner.transform is RectTransform).transform;
                }
                if (!typeof(Component).IsAssignableFrom(ft)) return null;

                var concrete = Concrete(ft);
                if (concrete == null) return null;
                if (typeof(Camera).IsAssignableFrom(concrete)) return m_Camera;
                if (SceneContent.OwnComponents.Contains(concrete.FullName)) return NewUi(owner, name, concrete, c, depth);
                // what the code makes at run time (the player's aircraft, say) is in the scene only inside its own prefab
                if (IsProgram(concrete) && CodeScan.IsMadeByCode(concrete)) return c.Find(ft);
                if (IsShared(concrete))
                {
                    var ownerType = obj.GetType();
                    var found = c.Find(ft) ?? (SceneContent.PartsOnOwnObject.Contains(ownerType.FullName) && IsProgram(concrete) ? Beside(owner, concrete, c)
                        : Create(c, concrete, IsPanel(concrete) && IsProgram(ownerType) && IsPanel(ownerType) ? owner : null));
                    if (found is PlayerInput input && obj is Component target && c.Calls != null)
                        c.Calls.inputs.Add(new PersistentCalls.InputEvents { input = input, actions = LoadActions(), target = target });
                    return found;
                }
                return NewUi(owner, name, concrete, c, depth);
            }

            void FillList(object obj, FieldInfo f, Type et, IList list, GameObject owner, Container c)
            {
                string owning = obj.GetType().FullName;
                if (owning == "UI.MainInterface" && f.Name == "rebindElements") { RebindElements(obj, list, et, owner, c); return; }
                if (owning == "ProjectMaster") return;
                // A list of assets (character sets, say) holds the scene's one asset of that type.
                if (typeof(ScriptableObject).IsAssignableFrom(et) && !et.IsAbstract && IsProgram(et) && !SceneContent.PerFieldNameAssets.Contains(et.Name))
                {
                    if (Asset(et, f.Name) is ScriptableObject asset) list.Add(asset);
                    return;
                }
                // A list of UI elements (a tab order, say) holds the owner's own fields of that type, in order.
                if (IsProgram(et) || !typeof(Component).IsAssignableFrom(et)) return;
                var items = new List<Object>();
                foreach (var other in SerializedFields(obj.GetType()))
                    if (other.FieldType == et && other.GetValue(obj) is Object o && o != null) items.Add(o);
                if (items.Count == 0) return;
                if (list is Array arr)
                {
                    var copy = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) copy.SetValue(items[i], i);
                    f.SetValue(obj, copy);
                }
                else foreach (var o in items) list.Add(o);
            }

            // ---- the scene's content that the code cannot tell ----

            void MainWindows(Component mi, GameObject owner, Container c)
            {
                var type = mi.GetType();
                var wmField = type.GetField("windowManger", Fields);
                if (wmField == null || wmField.FieldType != typeof(WindowManager)) return;
                var wm = (WindowManager)NewUi(owner, "windowManger", typeof(WindowManager), c, 0);
                wmField.SetValue(mi, wm);
                // No window is shown until the interface opens the first.
                wm.currentWindowIndex = -1;
                foreach (var (window, fieldName) in SceneContent.MainWindows)
                {
                    var pf = fieldName == null ? null : type.GetField(fieldName, Fields);
                    var pt = pf == null ? null : Concrete(pf.FieldType);
                    var wgo = NewChild(wm.gameObject, window, true);
                    wm.windows.Add(new WindowManager.WindowItem { windowName = window, windowObject = wgo });
                    // a panel the code finds stays where the scene holds it (awake while its window is hidden)
                    var found = pt != null && CodeScan.FoundTypes.Contains(pt) ? c.Find(pt) : null;
                    if (found != null) { pf.SetValue(mi, found); continue; }
                    if (fieldName == null) continue;
                    if (pt == null) { NotInBuild(type.Name + "." + fieldName); continue; }
                    var panel = wgo.AddComponent(pt);
                    if (panel == null) continue;
                    c.Components.Add(panel);
                    pf.SetValue(mi, panel);
                    Enqueue(panel, wgo, c, 0);
                }
                c.Calls.calls.Add(new PersistentCalls.Call { source = wm, member = "onWindowChange", target = mi, method = "OnWindowOpenEvent" });
                foreach (var (window, scripts) in SceneContent.WindowScripts)
                {
                    var w = wm.windows.Find(x => x.windowName == window)?.windowObject;
                    if (w == null) continue;
                    foreach (var name in scripts)
                    {
                        var t = Concrete(FindType(name));
                        if (t == null) { NotInBuild(name); continue; }
                        if (c.Find(t) == null) Create(c, t, w);
                    }
                }

                m_After.Add(() =>
                {
                    foreach (var (window, button, method, argument, parent) in SceneContent.WindowButtons)
                    {
                        var w = wm.windows.Find(x => x.windowName == window)?.windowObject;
                        if (w == null) continue;
                        var p = string.IsNullOrEmpty(parent) ? w.transform : w.transform.Find(parent);
                        if (p == null) continue;
                        var b = p.Find(button)?.GetComponent<Button>() ?? NewChild(p.gameObject, button, true).AddComponent<Button>();
                        int dot = method.LastIndexOf('.');
                        var target = dot < 0 ? mi : (Walk(mi, method.Substring(0, dot)) ?? c.Find(FindType(method.Substring(0, dot)))) as Object;
                        c.Calls.calls.Add(new PersistentCalls.Call { source = b, member = "onClick", target = target, method = method.Substring(dot + 1), argument = argument });
                    }
                });
            }

            // FrequencyManager.controllerAIs: a controller prefab per frequency, its ControllerAI holding that frequency's listener assets.
            void ControllerPrefabs(object manager)
            {
                var f = manager.GetType().GetField("controllerAIs", Fields);
                var ai = FindType("AICommunicationSystem.ControllerAI");
                if (f == null || ai == null || !(f.GetValue(manager) is IList list) || list.Count > 0) return;
                foreach (var (frequency, common, listeners) in SceneContent.ControllerPrefabs)
                {
                    var prefab = PlayerLoop.CreatePrefab("ControllerAI " + frequency, typeof(PersistentCalls));
                    var c = new Container { Name = prefab.name, Root = prefab, Calls = prefab.GetComponent<PersistentCalls>() };
                    var controller = prefab.AddComponent(ai);
                    c.Components.Add(controller);
                    c.Components.Add(prefab.AddComponent(FindType("AICommunicationSystem.ControllerAICommunicator")));
                    if (frequency == "ATIS") c.Components.Add(prefab.AddComponent(FindType("AtisSpeechEngine")));   // the broadcast it plays
                    var tasks = (IList)ai.GetField("aiTasks", Fields).GetValue(controller);
                    foreach (var name in common ? listeners.Concat(SceneContent.CommonListeners) : listeners)
                    {
                        var t = FindType(name);
                        if (t == null) NotInBuild(name);
                        else if (Asset(t, name) is ScriptableObject task && !tasks.Contains(task)) tasks.Add(task);
                    }
                    var groups = (IList)ai.GetField("proxyTaskGroups", Fields).GetValue(controller);
                    var held = tasks.Cast<object>().ToList();
                    foreach (var covered in SceneContent.ProxyGroups.Where(p => p.controller == frequency).SelectMany(p => p.covers))
                    {
                        var group = Activator.CreateInstance(ElementType(groups.GetType()));
                        var proxied = (IList)Activator.CreateInstance(group.GetType().GetField("proxyTasks").FieldType);
                        foreach (var name in SceneContent.ControllerPrefabs.First(p => p.frequency == covered).listeners)
                            if (FindType(name) is Type t && Asset(t, name) is ScriptableObject task && !held.Contains(task)) { proxied.Add(task); held.Add(task); }
                        group.GetType().GetField("frequency").SetValue(group, Enum.Parse(FindType("Frequency"), covered));
                        group.GetType().GetField("proxyTasks").SetValue(group, proxied);
                        groups.Add(group);
                    }
                    foreach (var comp in c.Components) Enqueue(comp, prefab, c, 0);
                    list.Add(Activator.CreateInstance(ElementType(f.FieldType), Enum.Parse(FindType("Frequency"), frequency), controller));
                    m_Prefabs.Add(prefab);
                }
            }

            void RebindElements(object mi, IList list, Type et, GameObject owner, Container c)
            {
                var actions = LoadActions();
                if (actions == null) return;
                var options = (mi.GetType().GetField("optionsWindow", Fields)?.GetValue(mi) as Component)?.gameObject ?? owner;
                for (int i = 0; i < SceneContent.RebindActions.Length; i++)
                {
                    var (name, binding) = SceneContent.RebindActions[i];
                    var action = actions.FindAction(name);
                    if (action == null) { Say($"{SceneContent.InputActionsFile} has no action {name}"); continue; }
                    var go = NewChild(options, "KeyRebindElement " + action.name + (binding > 0 ? " " + (binding + 1) : ""), true);
                    var el = go.AddComponent(et);
                    if (el == null) continue;
                    Set(el, "itemIndex", binding);
                    Set(el, "bindingIndex", i);
                    Set(el, "bindingAction", InputActionReference.Create(action));
                    c.Components.Add(el);
                    list.Add(el);
                    Enqueue(el, go, c, 0);
                }
            }

            void Set(object obj, string field, object value) => obj.GetType().GetField(field, Fields)?.SetValue(obj, value);

            // A public method named "...Button" (OnLoginButton, AgreeButton) is what a button of that name calls: the owner's field of
            // that name when it has one, otherwise a button made under the owner, unless the scene puts it on a window (WindowButtons).
            void MethodButtons(MonoBehaviour mb, GameObject owner, Container c)
            {
                if (c.Calls == null) return;
                foreach (var m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!IsProgram(m.DeclaringType) || m.ReturnType != typeof(void) || m.GetParameters().Length != 0 || m.IsSpecialName) continue;
                    string n = m.Name;
                    if (!n.EndsWith("Button") || n.Length <= "Button".Length || SceneContent.WindowButtons.Any(b => b.method == n)) continue;
                    string stem = n.StartsWith("On") && n.Length > "OnButton".Length && char.IsUpper(n[2]) ? n.Substring(2) : n;
                    string[] buttons = SceneContent.ButtonsOfMethod.TryGetValue(n, out var named) ? named : new[] { Key(stem) };
                    foreach (string button in buttons)
                    {
                        GameObject go = null;
                        var field = mb.GetType().GetField(button, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (field != null)
                        {
                            var v = field.GetValue(mb);
                            go = v is GameObject g ? g : (v as Component)?.gameObject;
                        }
                        if (go == null) go = NewChild(owner, button, true);
                        Object source = go.GetComponent<ButtonManager>();
                        if (source == null) source = go.GetComponent<Button>() ?? go.AddComponent<Button>();
                        c.Calls.calls.Add(new PersistentCalls.Call { source = source, member = "onClick", target = mb, method = n });
                    }
                }
            }
        }
    }
}
