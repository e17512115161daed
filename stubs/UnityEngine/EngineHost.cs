// Stand-in for the Unity engine's player loop and scene loading, written from the calls of this
// project's scripts; not Unity's code. EngineHost is the host's part: register and load scenes, run
// frames, feed input, quit, and reset everything between tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>
        /// Every frame advances time by exactly this fixed step, whereas in Unity the time between
        /// frames varies.
        /// </summary>
        public static float FrameTime = 1f / 30f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<AsyncOperation> loads = new List<AsyncOperation>();
        internal static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        static int _building;
        internal static int frameCount;

        public static void Reset(string folder)
        {
            foreach (var go in objects.Where(o => o.transform.parent == null).ToArray()) DestroyNow(go);
            objects.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            loads.Clear();
            resources.Clear();
            scenes.Clear();
            _building = 0;
            frameCount = 0;
            Time.Reset();
            Input.Reset();
            EventSystem.pointersOverUI.Clear();
            AudioListener.pause = false;
            Screen.width = 1080;
            Screen.height = 1920;
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            Application.Reset(Path.Combine(folder, "Data"), Path.Combine(folder, "persistent"));
            PlayerPrefs.Unload();
        }

        public static void RegisterScene(string name, Action build) { scenes[name] = build; }

        public static void RegisterResource(string path, Object asset) { resources[path] = asset; }

        public static void LoadScene(string name)
        {
            foreach (var go in objects.Where(o => o.transform.parent == null && !o.isAsset && !o.dontDestroyOnLoad).ToArray())
                DestroyNow(go);
            var before = objects.Count;
            _building++;
            // The scene comes from a registered delegate run at once, not from a scene asset; an
            // unregistered name throws KeyNotFoundException here, whereas Unity logs an error.
            try { scenes[name](); }
            finally { _building--; }
            var built = objects.Skip(before).ToArray();
            foreach (var go in built)
                foreach (var component in go.components) Serializer.Fill(component);
            foreach (var go in built.Where(o => o.transform.parent == null)) Awaken(go);
        }

        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.isAsset = true;
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }

        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) Frame();
        }

        public static void Frame()
        {
            frameCount++;
            Time.Advance(FrameTime);
            Input.BeginFrame();
            // A requested load completes on the next frame whose turn it is, whatever the scene's
            // size; Unity's asynchronous loads can span several frames.
            while (loads.Count > 0 && loads[0].allowSceneActivation)
            {
                var load = loads[0];
                loads.RemoveAt(0);
                LoadScene(load.sceneName);
                load.isDone = true;
            }

            foreach (var c in Components<Component>().Where(c => c.awoken && !c.started && c.awokenFrame < frameCount).ToArray())
            {
                if (!Runs(c)) continue;
                c.started = true;
                var start = FindMethod(c.GetType(), "Start");
                var routine = start == null ? null : Invoke(c, start) as IEnumerator;
                if (routine != null) ((MonoBehaviour)c).StartCoroutine(routine);
            }
            // This loop calls only Start and Update; Unity's loop also calls FixedUpdate,
            // LateUpdate and other messages each frame.
            foreach (var c in Components<MonoBehaviour>().Where(c => c.started).ToArray())
            {
                var update = FindMethod(c.GetType(), "Update");
                if (update != null && Runs(c)) Invoke(c, update);
            }

            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) c.done = true;
                else if (Ready(c)) Step(c);
            }
            coroutines.RemoveAll(c => c.done);

            foreach (var animator in Components<Animator>().Where(Runs).ToArray()) animator.Advance(Time.deltaTime);
            // Sources advance here even when disabled or on inactive objects, whereas Unity stops
            // a source when it is disabled.
            foreach (var source in Components<AudioSource>().ToArray()) source.Advance(AudioListener.pause ? 0f : FrameTime);

            while (destroyQueue.Count > 0)
            {
                var obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (obj != null) DestroyNow(obj);
            }
            Input.EndFrame();
        }

        public static void TouchDown(int fingerId, Vector2 screenPosition) { Input.TouchDown(fingerId, screenPosition); }

        public static void TouchUp(int fingerId) { Input.TouchUp(fingerId); }

        public static void KeyDown(KeyCode key) { Input.keysDown.Add(key); }

        public static void MouseButton(bool down, Vector2 position) { Input.MouseButton(down, position); }

        public static void SetPointerOverUI(int pointerId, bool over)
        {
            if (over) EventSystem.pointersOverUI.Add(pointerId);
            else EventSystem.pointersOverUI.Remove(pointerId);
        }

        public static void Quit() { PlayerPrefs.Save(); }

        internal static void Created(GameObject go) { objects.Add(go); }

        static IEnumerable<T> Components<T>()
        {
            return objects.Where(go => !go.isAsset && !go.destroyed).SelectMany(go => go.components.OfType<T>());
        }

        static bool Runs(Component c)
        {
            var behaviour = c as Behaviour;
            return c.IsAlive && c.awoken && c.gameObject.activeInHierarchy && (behaviour == null || behaviour.enabled);
        }

        internal static void Awaken(GameObject go)
        {
            if (_building > 0 || go.isAsset || !go.activeInHierarchy) return;
            foreach (var t in go.transform.Hierarchy().Where(t => t.gameObject.activeInHierarchy))
                foreach (var c in t.gameObject.components.Where(c => !c.awoken).ToArray())
                {
                    c.awoken = true;
                    c.awokenFrame = frameCount;
                    var awake = FindMethod(c.GetType(), "Awake");
                    if (awake != null) Invoke(c, awake);
                }
        }

        internal static void DestroyNow(Object obj)
        {
            var go = obj as GameObject;
            if (go == null)
            {
                var component = (Component)obj;
                CallOnDestroy(component);
                component.gameObject.components.Remove(component);
                return;
            }
            foreach (var t in go.transform.Hierarchy().ToArray())
            {
                foreach (var c in t.gameObject.components.ToArray()) CallOnDestroy(c);
                t.gameObject.destroyed = true;
                objects.Remove(t.gameObject);
            }
            go.transform.SetParent(null);
        }

        static void CallOnDestroy(Component c)
        {
            if (c.destroyed) return;
            c.destroyed = true;
            var onDestroy = FindMethod(c.GetType(), "OnDestroy");
            if (c.awoken && onDestroy != null) Invoke(c, onDestroy);
        }

        internal static void StopInactiveCoroutines()
        {
            foreach (var c in coroutines.Where(c => c.owner == null || !c.owner.gameObject.activeInHierarchy)) c.done = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (owner == null || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogErrorFormat("Coroutine couldn't be started because the game object '{0}' is inactive!", owner.name);
                return null;
            }
            var coroutine = new Coroutine { owner = owner, routine = routine, methodName = methodName };
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        static bool Ready(Coroutine c)
        {
            if (c.yieldFrame >= frameCount) return false;
            if (c.waitingOn is WaitForSeconds) return Time.time >= c.resumeAt;
            if (c.waitingOn is AsyncOperation) return ((AsyncOperation)c.waitingOn).isDone;
            if (c.waitingOn is Coroutine) return ((Coroutine)c.waitingOn).done;
            return true;
        }

        static void Step(Coroutine c)
        {
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { c.done = true; return; }
            c.waitingOn = c.routine.Current;
            c.yieldFrame = frameCount;
            var wait = c.waitingOn as WaitForSeconds;
            if (wait != null) c.resumeAt = Time.time + wait.seconds;
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            var key = type.FullName + ":" + name;
            MethodInfo method;
            if (methods.TryGetValue(key, out method)) return method;
            for (var t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
            return methods[key] = method;
        }

        internal static object Invoke(object target, MethodInfo method)
        {
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
    }

    /// <summary>
    /// Unlike Unity's operation, this one has no progress or priority; isDone turns true only once
    /// the scene is built.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal string sceneName;
        public bool allowSceneActivation = true;
        public bool isDone { get; internal set; }
    }

    /// <summary>
    /// Unity's serializer as the scripts see it: serialized arrays and [Serializable] classes are
    /// never null, and Instantiate copies serialized fields with references into the copied
    /// hierarchy pointed at the copies.
    /// </summary>
    static class Serializer
    {
        const int MaxDepth = 7;

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType))
                        yield return f;
        }

        static bool Serializable(Type type)
        {
            // Arrays of arrays and lists of lists pass this check, although Unity doesn't
            // serialize nested collections.
            if (type.IsArray) return type.GetArrayRank() == 1 && Serializable(type.GetElementType());
            if (type.IsGenericType) return type.GetGenericTypeDefinition() == typeof(List<>) && Serializable(type.GetGenericArguments()[0]);
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
                || (type.IsValueType && type.Namespace == "UnityEngine")
                || (type.IsSerializable && !type.IsAbstract && !typeof(Delegate).IsAssignableFrom(type));
        }

        static bool IsContainer(Type type)
        {
            return type.IsArray || type.IsGenericType || (type.IsClass && type != typeof(string) && !typeof(Object).IsAssignableFrom(type));
        }

        internal static void Fill(object target, int depth = 0)
        {
            if (target == null || depth > MaxDepth || (target is Component && !(target is MonoBehaviour))) return;
            foreach (var f in Fields(target.GetType()).Where(f => IsContainer(f.FieldType)))
            {
                var value = f.GetValue(target);
                if (value == null) f.SetValue(target, value = Empty(f.FieldType));
                if (value is IList)
                    foreach (var item in (IList)value) { if (!(item is Object)) Fill(item, depth + 1); }
                else Fill(value, depth + 1);
            }
        }

        static object Empty(Type type)
        {
            return type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : Activator.CreateInstance(type, true);
        }

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            var go = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>();
            var copy = CloneObject(go, null, map);
            copy.name = go.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is MonoBehaviour) && !(p.Key is Transform)).ToArray())
                for (var t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.FieldType.IsValueType || f.FieldType == typeof(string) || typeof(Object).IsAssignableFrom(f.FieldType))
                            f.SetValue(pair.Value, Copy(f.GetValue(pair.Key), f.FieldType, map, 0));
            foreach (var pair in map.Where(p => p.Key is MonoBehaviour).ToArray())
            {
                foreach (var f in Fields(pair.Key.GetType())) f.SetValue(pair.Value, Copy(f.GetValue(pair.Key), f.FieldType, map, 0));
                Fill(pair.Value);
            }
            EngineHost.Awaken(copy);
            return (Object)map[original];
        }

        static GameObject CloneObject(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.tag = source.tag;
            if (!source.activeSelf) copy.SetActive(false);
            copy.transform.CopyPose(source.transform);
            if (parent != null) copy.transform.SetParent(parent);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                var component = (Component)Activator.CreateInstance(c.GetType(), true);
                component.gameObject = copy;
                copy.components.Add(component);
                if (c is Behaviour) ((Behaviour)component).enabled = ((Behaviour)c).enabled;
                map[c] = component;
            }
            foreach (var child in source.transform.children) CloneObject(child.gameObject, copy.transform, map);
            return copy;
        }

        static object Copy(object value, Type type, Dictionary<object, object> map, int depth)
        {
            object mapped;
            if (value == null || depth > MaxDepth) return value;
            if (value is Object) return map.TryGetValue(value, out mapped) ? mapped : value;
            if (value is Array)
            {
                var array = (Array)value;
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), type.GetElementType(), map, depth + 1), i);
                return copy;
            }
            if (value is IList)
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(Copy(item, type.GetGenericArguments()[0], map, depth + 1));
                return list;
            }
            if (!IsContainer(value.GetType())) return value;
            var instance = Activator.CreateInstance(value.GetType(), true);
            foreach (var f in Fields(value.GetType())) f.SetValue(instance, Copy(f.GetValue(value), f.FieldType, map, depth + 1));
            return instance;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The scene is built by the host's builder once activation is allowed.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var load = new AsyncOperation { sceneName = sceneName };
            EngineHost.loads.Add(load);
            return load;
        }
    }
}
