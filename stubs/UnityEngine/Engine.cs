// A plain stand-in for Unity: the player loop (lifecycle messages, coroutines, destroys, clones,
// scene loads), written from the game's calls and Unity's documented order of events, not from
// Unity's source. It is internal; the host drives it through Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        /// <summary>The Unity messages one script type declares, and its execution order.</summary>
        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;
            public int Order;

            private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

            public static Messages For(Type type)
            {
                if (cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                    Update = Find(type, "Update"), FixedUpdate = Find(type, "FixedUpdate"), LateUpdate = Find(type, "LateUpdate"),
                    OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                    Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                };
                cache[type] = m;
                return m;
            }

            private static MethodInfo Find(Type type, string name)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (method != null) return method;
                }
                return null;
            }
        }

        internal sealed class SceneEntry
        {
            public string Name;
            public int BuildIndex;
            public Action Build;
        }

        /// <summary>True while prefab assets are built: such objects stay out of the scene.</summary>
        internal static bool CreatingAssets;
        /// <summary>True while a scene's objects are declared: Awake waits until all exist.</summary>
        internal static bool Loading;
        private static int quiet;

        internal static readonly List<SceneEntry> Scenes = new List<SceneEntry>();
        internal static SceneEntry ActiveScene;
        private static object pendingLoad;

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Queue<Object> destroyQueue = new Queue<Object>();

        /// <summary>Native systems hook their per-frame work here (physics after each fixed step,
        /// animation after the coroutines, audio after LateUpdate).</summary>
        internal static event Action PhysicsStep, AnimationStep, AudioStep;
        /// <summary>Called when the world is cleared for a new play session.</summary>
        internal static event Action Cleared;

        internal static IEnumerable<GameObject> SceneObjects => objects.ToArray();

        internal static void Register(GameObject go)
        {
            if (!go.isAsset) objects.Add(go);
        }

        // ------------------------------------------------------------------ finding

        internal static IEnumerable<T> FindAll<T>() where T : Object
        {
            foreach (var go in objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go.components.ToArray())
                    if (c is T t && !c.destroyed) yield return t;
            }
        }

        // ------------------------------------------------------------------ components

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (quiet == 0)
            {
                foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                    if (go.GetComponent(required.m_Type0) == null || required.m_Type0 == typeof(RectTransform))
                        AddComponent(go, required.m_Type0);
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(go.tr is RectTransform)) ReplaceTransform(go, new RectTransform());
                return go.tr;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.go = go;
            go.components.Add(component);
            if (Loading || go.isAsset) InitSerialized(component, 0);
            if (quiet == 0) component.OnAdded();
            if (component is MonoBehaviour mb)
            {
                mb.messages = Messages.For(type);
                if (!go.isAsset) InsertBehaviour(mb);
            }
            if (!Loading && quiet == 0 && go.activeInHierarchy) Wake(component);
            return component;
        }

        private static void ReplaceTransform(GameObject go, Transform replacement)
        {
            var old = go.tr;
            replacement.go = go;
            replacement.localPos = old.localPos;
            replacement.localRot = old.localRot;
            replacement.localScl = old.localScl;
            replacement.parentTransform = old.parentTransform;
            if (old.parentTransform != null)
                old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = replacement;
            foreach (var child in old.children)
            {
                child.parentTransform = replacement;
                replacement.children.Add(child);
            }
            go.components[go.components.IndexOf(old)] = replacement;
            go.tr = replacement;
            old.destroyed = true;
        }

        private static void InsertBehaviour(MonoBehaviour mb)
        {
            int order = mb.messages.Order;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].messages.Order > order) i--;
            behaviours.Insert(i, mb);
        }

        // ------------------------------------------------------------------ lifecycle

        private static object Call(MonoBehaviour mb, MethodInfo method)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, mb);
                return null;
            }
        }

        /// <summary>Awake (once) and OnEnable for a component whose object has just become active.</summary>
        private static void Wake(Component component)
        {
            if (component.destroyed) return;
            if (!(component is MonoBehaviour mb))
            {
                if (!component.nativeAwoken)
                {
                    component.nativeAwoken = true;
                    component.OnNativeAwake();
                }
                return;
            }
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, mb.messages.Awake);
            }
            if (mb.enabledSelf && !mb.destroyed && mb.go.activeInHierarchy) Call(mb, mb.messages.OnEnable);
        }

        internal static void SetEnabled(Behaviour behaviour, bool value)
        {
            if (behaviour.enabledSelf == value) return;
            behaviour.enabledSelf = value;
            if (!(behaviour is MonoBehaviour mb) || Loading || !mb.awoken || mb.destroyed || !mb.go.activeInHierarchy) return;
            Call(mb, value ? mb.messages.OnEnable : mb.messages.OnDisable);
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go.active == value) return;
            bool was = go.activeInHierarchy;
            go.active = value;
            HierarchyActivityChanged(go, was);
        }

        internal static void HierarchyActivityChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (Loading || quiet > 0 || go.isAsset || go.destroyed || wasActive == now) return;
            if (now) Activate(go);
            else Deactivate(go);
        }

        private static void Activate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (go.activeInHierarchy) Wake(c);
            foreach (var child in go.tr.children.ToArray())
                if (child.gameObject.active && child.gameObject.activeInHierarchy) Activate(child.gameObject);
        }

        private static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb)) continue;
                if (mb.awoken && mb.enabledSelf && !mb.destroyed) Call(mb, mb.messages.OnDisable);
                StopCoroutines(mb);
            }
            foreach (var child in go.tr.children.ToArray())
                if (child.gameObject.active) Deactivate(child.gameObject);
        }

        // ------------------------------------------------------------------ the frame

        internal static void Frame()
        {
            Time.Advance();
            InputSystem.InputState.BeginFrame();

            foreach (var mb in behaviours.ToArray())
            {
                if (mb.started || !mb.awoken || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                if (Call(mb, mb.messages.Start) is IEnumerator routine) StartCoroutine(mb, routine);
            }

            while (Time.TakeFixedStep())
            {
                Each(m => m.FixedUpdate);
                PhysicsStep?.Invoke();
            }
            Time.EndFixedSteps();

            Each(m => m.Update);
            RunCoroutines();
            AnimationStep?.Invoke();
            Each(m => m.LateUpdate);
            AudioStep?.Invoke();
            EndOfFrame();
        }

        private static void Each(Func<Messages, MethodInfo> pick)
        {
            foreach (var mb in behaviours.ToArray())
            {
                var method = pick(mb.messages);
                if (method != null && mb.started && mb.isActiveAndEnabled) Call(mb, method);
            }
        }

        internal static void EndOfFrame()
        {
            while (destroyQueue.Count > 0) DestroyNow(destroyQueue.Dequeue());
            behaviours.RemoveAll(b => b.destroyed);
            objects.RemoveAll(o => o.destroyed);
            if (pendingLoad != null)
            {
                var scene = pendingLoad;
                pendingLoad = null;
                LoadNow(scene);
            }
        }

        // ------------------------------------------------------------------ coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!", owner);
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines) if (co.owner == (object)owner) co.done = true;
        }

        private static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    co.done = true;
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waiting = top.Current;
                co.yieldFrame = Time.frameCount;
                if (co.waiting is WaitForSeconds w) co.resumeAt = Time.timeAsDouble + w.seconds;
                else if (co.waiting is WaitForSecondsRealtime r) co.resumeAt = Time.realtimeSinceStartupAsDouble + r.seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (Time.frameCount <= co.yieldFrame) return false;
            switch (co.waiting)
            {
                case WaitForSeconds _: return Time.timeAsDouble >= co.resumeAt - 1e-6;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartupAsDouble >= co.resumeAt - 1e-6;
                case WaitUntil until: return until.predicate();
                case Coroutine other: return other.done;
                default: return true;
            }
        }

        private static void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.go.activeInHierarchy) { co.done = true; continue; }
                bool ready;
                try { ready = Ready(co); }
                catch (Exception e) { Debug.LogException(e, co.owner); co.done = true; continue; }
                if (ready) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // ------------------------------------------------------------------ destroying

        internal static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            destroyQueue.Enqueue(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                bool wasActive = go.activeInHierarchy;
                Teardown(go, wasActive);
                go.tr.parentTransform?.children.Remove(go.tr);
                go.tr.parentTransform = null;
                MarkDestroyed(go);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb) TeardownBehaviour(mb, c.go.activeInHierarchy);
                c.go.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        private static void Teardown(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb) TeardownBehaviour(mb, active);
            foreach (var child in go.tr.children.ToArray())
                Teardown(child.gameObject, active && child.gameObject.active);
        }

        private static void TeardownBehaviour(MonoBehaviour mb, bool active)
        {
            if (mb.destroyed) return;
            StopCoroutines(mb);
            if (!mb.awoken) return;
            if (active && mb.enabledSelf) Call(mb, mb.messages.OnDisable);
            Call(mb, mb.messages.OnDestroy);
        }

        private static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.components) c.destroyed = true;
            foreach (var child in go.tr.children) MarkDestroyed(child.gameObject);
        }

        // ------------------------------------------------------------------ cloning

        internal static T Instantiate<T>(T original, Transform parent, bool worldSpace, (Vector3, Quaternion)? pose) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            // Only a GameObject or a component can be cloned here. Any other Object, such as a
            // ScriptableObject or a Material, throws the same error as null, where Unity copies
            // it.
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            quiet++;
            GameObject clone;
            try
            {
                clone = CloneTree(source, map);
                foreach (var pair in map)
                    if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            }
            finally
            {
                quiet--;
            }
            clone.name = source.name + "(Clone)";
            var t = clone.tr;
            if (pose.HasValue)
            {
                t.localPos = pose.Value.Item1;
                t.localRot = pose.Value.Item2;
                if (parent != null) t.SetParent(parent, true);
            }
            else if (parent != null)
            {
                quiet++;
                t.SetParent(parent, false);
                quiet--;
                if (worldSpace)
                {
                    t.position = source.tr.position;
                    t.rotation = source.tr.rotation;
                }
            }
            else
            {
                t.localPos = source.tr.position;
                t.localRot = source.tr.rotation;
            }
            if (!Loading && clone.activeInHierarchy) Activate(clone);
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { tag = source.tag };
            clone.active = source.active;
            map[source] = clone;
            if (source.tr is RectTransform) ReplaceTransform(clone, new RectTransform());
            map[source.tr] = clone.tr;
            foreach (var c in source.components)
                if (!(c is Transform) && !c.destroyed) map[c] = AddComponent(clone, c.GetType());
            foreach (var child in source.tr.children)
            {
                var childClone = CloneTree(child.gameObject, map);
                childClone.tr.parentTransform = clone.tr;
                clone.tr.children.Add(childClone.tr);
            }
            return clone;
        }

        private static bool IsEngineType(Type type) => type.Assembly == typeof(Object).Assembly;

        private static bool IsSerialized(FieldInfo field)
            => !field.IsStatic && !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute))
               && (field.IsPublic || field.IsDefined(typeof(SerializeField)));

        /// <summary>Unity clones through serialization: the stand-in's own components copy all their
        /// state; scripts copy their serialized fields, deep, with references into the copied
        /// hierarchy pointed at the copies.</summary>
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (IsEngineType(type) && !field.IsInitOnly)
                        field.SetValue(to, Remap(field.GetValue(from), map));
                    else if (IsSerialized(field) && TryClone(field.GetValue(from), field.FieldType, map, out var value))
                        field.SetValue(to, value);
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
            => value is Object o && map.TryGetValue(o, out var copy) ? copy : value;

        private static bool TryClone(object value, Type type, Dictionary<Object, Object> map, out object result)
        {
            result = value;
            if (value == null || value is string || type.IsPrimitive || type.IsEnum) return true;
            if (value is Object) { result = Remap(value, map); return true; }
            if (type.IsValueType) return true;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (TryClone(array.GetValue(i), type.GetElementType(), map, out var item)) copy.SetValue(item, i);
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                var itemType = type.GetGenericArguments()[0];
                foreach (var element in (IList)value)
                    list.Add(TryClone(element, itemType, map, out var item) ? item : null);
                result = list;
                return true;
            }
            if (value.GetType().IsDefined(typeof(SerializableAttribute), false) && !(value is Delegate))
            {
                result = Activator.CreateInstance(value.GetType(), true);
                CopyFields(value, result, map);
                return true;
            }
            return false;
        }

        /// <summary>What a scene or prefab's serialized data gives a script: no null strings, lists,
        /// arrays or serializable classes.</summary>
        private static void InitSerialized(object target, int depth)
        {
            if (depth > 7) return;
            for (var type = target.GetType(); type != null && !IsEngineType(type); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field) || field.GetValue(target) != null) continue;
                    var ft = field.FieldType;
                    object value = null;
                    if (ft == typeof(string)) value = "";
                    else if (ft.IsArray) value = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(ft);
                    else if (!typeof(Object).IsAssignableFrom(ft) && !ft.IsAbstract && ft.IsClass
                             && ft.IsDefined(typeof(SerializableAttribute), false) && ft.GetConstructor(Type.EmptyTypes) != null)
                    {
                        value = Activator.CreateInstance(ft);
                        InitSerialized(value, depth + 1);
                    }
                    if (value != null) field.SetValue(target, value);
                }
            }
        }

        // ------------------------------------------------------------------ scenes and play

        internal static void Clear()
        {
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.tr.parentTransform == null) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            pendingLoad = null;
            Cleared?.Invoke();
        }

        internal static SceneEntry FindScene(object scene)
        {
            foreach (var s in Scenes)
                if (scene is int index ? s.BuildIndex == index : s.Name == (string)scene) return s;
            return null;
        }

        internal static void RequestLoad(object scene)
        {
            if (FindScene(scene) == null)
            {
                Debug.LogError($"Scene '{scene}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            pendingLoad = scene;
        }

        internal static void LoadNow(object sceneKey)
        {
            var scene = FindScene(sceneKey);
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.tr.parentTransform == null) DestroyNow(go);
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done || c.owner.destroyed);
            ActiveScene = scene;
            // Lighting and fog belong to the scene, so they start from the new scene's values.
            RenderSettings.Reset();
            Time.LevelLoaded();
            Loading = true;
            try
            {
                scene.Build();
                Host.SceneLoading?.Invoke(scene.Name);
            }
            finally
            {
                Loading = false;
            }
            foreach (var go in objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray())
                    if (!(c is MonoBehaviour)) Wake(c);
            }
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && mb.go.activeInHierarchy) Wake(mb);
        }

        internal static void RunInitializers(RuntimeInitializeLoadType when)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !References(assembly)) continue;
                foreach (var type in assembly.GetTypes())
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null && attribute.loadType == when) method.Invoke(null, null);
                }
            }
        }

        private static bool References(Assembly assembly)
        {
            foreach (var name in assembly.GetReferencedAssemblies())
                if (name.Name == typeof(Object).Assembly.GetName().Name) return true;
            return false;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal int yieldFrame;
        internal double resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }
}
