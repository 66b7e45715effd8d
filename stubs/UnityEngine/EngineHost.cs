// Stand-in for Unity's player loop (not Unity's code): boot, frames, the object registry and the lifecycle messages.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>The message methods a script type declares (found by name, any access level, on the type or its bases).</summary>
    internal sealed class MessageTable
    {
        internal MethodInfo Awake;
        internal MethodInfo OnEnable;
        internal MethodInfo Start;
        internal MethodInfo Update;
        internal MethodInfo LateUpdate;
        internal MethodInfo FixedUpdate;
        internal MethodInfo OnGUI;
        internal MethodInfo OnDisable;
        internal MethodInfo OnDestroy;
        internal MethodInfo OnApplicationQuit;
        internal MethodInfo OnApplicationFocus;
        internal MethodInfo OnApplicationPause;
    }

    /// <summary>
    /// Plays Unity's part: <see cref="Boot()"/> calls the [RuntimeInitializeOnLoadMethod] methods,
    /// <see cref="RunFrame"/> runs one frame of the player loop, <see cref="Run"/> runs frames until
    /// Application.Quit, <see cref="Reset"/> clears everything for a fresh start.
    /// </summary>
    public static class EngineHost
    {
        /// <summary>
        /// At most 20 fixed steps run per frame, and FixedPass drops any backlog beyond that. Unity
        /// instead bounds catch-up through Time.maximumDeltaTime.
        /// </summary>
        private const int MaxFixedStepsPerFrame = 20;

        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        // Objects outside the hierarchy (assets, ScriptableObjects), held weakly so unused ones can go.
        private static readonly List<WeakReference<Object>> s_Loose = new List<WeakReference<Object>>();
        private static int s_LooseAddsSincePrune;
        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> s_TimedDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly ConcurrentQueue<Action> s_Posted = new ConcurrentQueue<Action>();
        private static readonly Dictionary<Type, MessageTable> s_Messages = new Dictionary<Type, MessageTable>();
        private static readonly object[] s_TrueArg = { true };
        private static readonly object[] s_FalseArg = { false };

        private static bool s_InFrame;
        private static bool s_Booted;
        private static bool s_QuitRequested;
        private static bool s_IsQuitting;
        private static bool s_ShutdownPending;
        private static bool s_NeedsCompact;
        private static float s_FixedAccumulator;

        /// <summary>When true, Run and RunUntil do not wait to keep to Application.targetFrameRate.</summary>
        public static bool Unpaced { get; set; }

        /// <summary>Called by Boot between the BeforeSceneLoad and AfterSceneLoad initializers: builds the first scene.</summary>
        public static Action FirstSceneLoader { get; set; }

        public static bool IsQuitting => s_IsQuitting;

        public static bool QuitRequested => s_QuitRequested;

        /// <summary>For other stand-ins: raised at the start of every frame, before Start and Update.</summary>
        internal static event Action EarlyUpdate;

        /// <summary>For other stand-ins: raised by Reset so they drop their own state.</summary>
        internal static event Action Resetting;

        // ---------------------------------------------------------------- boot

        public static void Boot()
        {
            Boot(DiscoverAssemblies());
        }

        public static void Boot(params Assembly[] assemblies)
        {
            if (s_Booted)
            {
                return;
            }
            s_Booted = true;
            Time.SyncFrameClock();
            List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> initializers = FindInitializers(assemblies ?? Array.Empty<Assembly>());
            RunInitializers(initializers, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(initializers, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(initializers, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(initializers, RuntimeInitializeLoadType.BeforeSceneLoad);
            Action loader = FirstSceneLoader;
            if (loader != null)
            {
                try
                {
                    loader();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            RunInitializers(initializers, RuntimeInitializeLoadType.AfterSceneLoad);
            Time.SyncFrameClock();
        }

        private static void RunInitializers(List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> initializers, RuntimeInitializeLoadType loadType)
        {
            foreach (KeyValuePair<RuntimeInitializeLoadType, MethodInfo> entry in initializers)
            {
                if (entry.Key == loadType)
                {
                    Send(null, entry.Value, null);
                }
            }
        }

        private static List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> FindInitializers(Assembly[] assemblies)
        {
            var found = new List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>();
            foreach (Assembly assembly in assemblies.Where(a => a != null).Distinct().OrderBy(a => a.GetName().Name, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    if (type.ContainsGenericParameters)
                    {
                        continue;
                    }
                    MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    foreach (MethodInfo method in methods.OrderBy(m => m.Name, StringComparer.Ordinal))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute == null)
                        {
                            continue;
                        }
                        if (method.GetParameters().Length != 0 || method.ContainsGenericParameters)
                        {
                            Debug.LogWarning("RuntimeInitializeOnLoadMethod " + type.FullName + "." + method.Name + " must be static and take no parameters.");
                            continue;
                        }
                        found.Add(new KeyValuePair<RuntimeInitializeLoadType, MethodInfo>(attribute.loadType, method));
                    }
                }
            }
            return found;
        }

        // The program's own assemblies that can use this stand-in: loaded ones and those they reference.
        private static Assembly[] DiscoverAssemblies()
        {
            Assembly engine = typeof(EngineHost).Assembly;
            string engineName = engine.GetName().Name;
            var seen = new Dictionary<string, Assembly>(StringComparer.Ordinal);
            var queue = new Queue<Assembly>();
            void Visit(Assembly a)
            {
                if (a == null || a.IsDynamic)
                {
                    return;
                }
                string n = a.GetName().Name;
                if (IsFrameworkAssembly(n) || seen.ContainsKey(n))
                {
                    return;
                }
                seen[n] = a;
                queue.Enqueue(a);
            }
            Visit(Assembly.GetEntryAssembly());
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                Visit(loaded);
            }
            while (queue.Count > 0)
            {
                foreach (AssemblyName reference in queue.Dequeue().GetReferencedAssemblies())
                {
                    if (IsFrameworkAssembly(reference.Name) || seen.ContainsKey(reference.Name))
                    {
                        continue;
                    }
                    try
                    {
                        Visit(Assembly.Load(reference));
                    }
                    catch (Exception e) when (e is FileNotFoundException || e is FileLoadException || e is BadImageFormatException)
                    {
                    }
                }
            }
            return seen.Values
                .Where(a => a == engine || a.GetReferencedAssemblies().Any(r => r.Name == engineName))
                .ToArray();
        }

        private static bool IsFrameworkAssembly(string name)
        {
            return name == null || name == "System" || name.StartsWith("System.", StringComparison.Ordinal)
                || name.StartsWith("Microsoft.", StringComparison.Ordinal) || name == "mscorlib" || name == "netstandard"
                || name == "Newtonsoft.Json" || name.StartsWith("xunit", StringComparison.Ordinal)
                || name.StartsWith("testhost", StringComparison.Ordinal);
        }

        // ---------------------------------------------------------------- the loop

        /// <summary>Runs one frame: Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, end of frame, destroys.</summary>
        public static void RunFrame()
        {
            if (s_InFrame)
            {
                throw new InvalidOperationException("EngineHost.RunFrame was called from inside a frame.");
            }
            if (s_QuitRequested && s_IsQuitting)
            {
                return;
            }
            s_InFrame = true;
            try
            {
                Time.BeginFrame();
                DrainPosted();
                RaiseHook(EarlyUpdate);
                StartPass();
                FixedPass();
                BehaviourPass(t => t.Update);
                CoroutineScheduler.Pass(false);
                ProcessDestroys();
                BehaviourPass(t => t.LateUpdate);
                // OnGUI is sent once per frame here, while Unity sends it several times per frame,
                // once per GUI event such as Layout and Repaint.
                BehaviourPass(t => t.OnGUI);
                CoroutineScheduler.Pass(true);
                ProcessDestroys();
            }
            finally
            {
                s_InFrame = false;
            }
            if (s_ShutdownPending)
            {
                Shutdown();
            }
            Compact();
        }

        /// <summary>Runs frames until Application.Quit or maxFrames (0 or less: no limit); returns the frames run.</summary>
        public static int Run(int maxFrames)
        {
            int frames = 0;
            while (!s_QuitRequested && (maxFrames <= 0 || frames < maxFrames))
            {
                PacedFrame();
                frames++;
            }
            return frames;
        }

        /// <summary>Runs frames until the condition holds, the game quits or maxFrames (0 or less: no limit) pass.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            if (condition())
            {
                return true;
            }
            for (int frames = 0; !s_QuitRequested && (maxFrames <= 0 || frames < maxFrames); frames++)
            {
                PacedFrame();
                if (condition())
                {
                    return true;
                }
            }
            return false;
        }

        private static void PacedFrame()
        {
            long start = Stopwatch.GetTimestamp();
            RunFrame();
            if (Unpaced)
            {
                return;
            }
            // When targetFrameRate is 0 or less, this stub paces frames to 60 per second. On
            // desktop platforms Unity runs as fast as it can when targetFrameRate is -1.
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double remaining = 1.0 / fps - Stopwatch.GetElapsedTime(start).TotalSeconds;
            if (remaining > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(remaining));
            }
        }

        /// <summary>Moves the clocks on (realtimeSinceStartup at once, time and deltaTime in the next frame) without waiting.</summary>
        public static void AdvanceTime(float seconds)
        {
            Time.Advance(seconds);
        }

        /// <summary>Queues an action to run on the player loop at the start of the next frame; callable from any thread.</summary>
        public static void Post(Action action)
        {
            if (action != null)
            {
                s_Posted.Enqueue(action);
            }
        }

        /// <summary>Sends OnApplicationFocus(focused) to the running scripts, as a window gaining or losing focus does.</summary>
        public static void SendApplicationFocus(bool focused)
        {
            SendToLive(t => t.OnApplicationFocus, focused ? s_TrueArg : s_FalseArg);
        }

        /// <summary>Sends OnApplicationPause(paused) to the running scripts.</summary>
        public static void SendApplicationPause(bool paused)
        {
            SendToLive(t => t.OnApplicationPause, paused ? s_TrueArg : s_FalseArg);
        }

        /// <summary>Destroys every object and clears all engine state (time, quit flag, registry, boot) for a fresh start.</summary>
        public static void Reset()
        {
            if (s_InFrame)
            {
                throw new InvalidOperationException("EngineHost.Reset was called from inside a frame.");
            }
            DestroyAllGameObjects();
            foreach (GameObject go in s_GameObjects)
            {
                go.m_Destroyed = true;
                foreach (Component c in go.m_Components)
                {
                    c.m_Destroyed = true;
                }
            }
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            lock (s_Loose)
            {
                s_Loose.Clear();
                s_LooseAddsSincePrune = 0;
            }
            s_DestroyQueue.Clear();
            s_TimedDestroys.Clear();
            while (s_Posted.TryDequeue(out _))
            {
            }
            CoroutineScheduler.Clear();
            RaiseHook(Resetting);
            Application.ResetState();
            PlayerPrefs.FlushAndUnload();
            Time.ResetClocks();
            GameObject.NewObjectSceneHandle = 0;
            FirstSceneLoader = null;
            s_Booted = false;
            s_QuitRequested = false;
            s_IsQuitting = false;
            s_ShutdownPending = false;
            s_NeedsCompact = false;
            s_FixedAccumulator = 0f;
        }

        private static void DrainPosted()
        {
            int count = s_Posted.Count;
            for (int i = 0; i < count && s_Posted.TryDequeue(out Action action); i++)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void RaiseHook(Action hook)
        {
            if (hook == null)
            {
                return;
            }
            foreach (Action handler in hook.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void StartPass()
        {
            int count = s_Behaviours.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour mb = s_Behaviours[i];
                if (mb.m_Started || !mb.m_Live || mb.m_Destroyed)
                {
                    continue;
                }
                mb.m_Started = true;
                object result = Send(mb, MessagesOf(mb).Start, null);
                if (result is IEnumerator routine)
                {
                    mb.StartCoroutine(routine);
                }
            }
        }

        private static void FixedPass()
        {
            float step = Time.fixedDeltaTime;
            s_FixedAccumulator += Time.deltaTime;
            int steps = 0;
            while (s_FixedAccumulator >= step && steps < MaxFixedStepsPerFrame)
            {
                s_FixedAccumulator -= step;
                steps++;
                BehaviourPass(t => t.FixedUpdate);
            }
            if (s_FixedAccumulator >= step)
            {
                s_FixedAccumulator = 0f;
            }
        }

        private static void BehaviourPass(Func<MessageTable, MethodInfo> pick)
        {
            int count = s_Behaviours.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour mb = s_Behaviours[i];
                if (!mb.m_Live || !mb.m_Started || mb.m_Destroyed)
                {
                    continue;
                }
                MethodInfo method = pick(MessagesOf(mb));
                if (method != null)
                {
                    Send(mb, method, null);
                }
            }
        }

        private static void SendToLive(Func<MessageTable, MethodInfo> pick, object[] args)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Live || mb.m_Destroyed)
                {
                    continue;
                }
                MethodInfo method = pick(MessagesOf(mb));
                if (method != null)
                {
                    Send(mb, method, args);
                }
            }
        }

        // ---------------------------------------------------------------- quitting

        internal static void RequestQuit()
        {
            s_QuitRequested = true;
            if (s_InFrame)
            {
                s_ShutdownPending = true;
            }
            else
            {
                Shutdown();
            }
        }

        // OnApplicationQuit, Application.quitting, PlayerPrefs written, then every object destroyed.
        private static void Shutdown()
        {
            s_ShutdownPending = false;
            if (s_IsQuitting)
            {
                return;
            }
            s_IsQuitting = true;
            SendToLive(t => t.OnApplicationQuit, null);
            Application.RaiseQuitting();
            PlayerPrefs.FlushAndUnload();
            DestroyAllGameObjects();
            Compact();
        }

        private static void DestroyAllGameObjects()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && go.m_Registered && (object)go.m_Transform.m_Parent == null)
                {
                    DestroyNow(go);
                }
            }
        }

        // ---------------------------------------------------------------- registry

        internal static void RegisterGameObject(GameObject go)
        {
            go.m_Registered = true;
            s_GameObjects.Add(go);
        }

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            s_Behaviours.Add(mb);
        }

        internal static void RegisterLooseObject(Object obj)
        {
            lock (s_Loose)
            {
                s_Loose.Add(new WeakReference<Object>(obj));
                if (++s_LooseAddsSincePrune >= 1024)
                {
                    s_LooseAddsSincePrune = 0;
                    s_Loose.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_Destroyed);
                }
            }
        }

        /// <summary>Live objects of a type in creation order: scene objects (active ones unless includeInactive), then loose objects.</summary>
        internal static List<T> FindAll<T>(bool includeInactive, int limit = int.MaxValue) where T : Object
        {
            var found = new List<T>();
            Type type = typeof(T);
            bool sceneTypes = type.IsAssignableFrom(typeof(GameObject)) || type.IsAssignableFrom(typeof(Component)) || typeof(Component).IsAssignableFrom(type);
            if (sceneTypes)
            {
                for (int i = 0; i < s_GameObjects.Count; i++)
                {
                    GameObject go = s_GameObjects[i];
                    if (go.m_Destroyed || !go.m_Registered || (!includeInactive && !go.activeInHierarchy))
                    {
                        continue;
                    }
                    if (go is T asGameObject)
                    {
                        found.Add(asGameObject);
                        if (found.Count >= limit)
                        {
                            return found;
                        }
                    }
                    foreach (Component c in go.m_Components)
                    {
                        if (!c.m_Destroyed && c is T asComponent)
                        {
                            found.Add(asComponent);
                            if (found.Count >= limit)
                            {
                                return found;
                            }
                        }
                    }
                }
            }
            lock (s_Loose)
            {
                foreach (WeakReference<Object> weak in s_Loose)
                {
                    if (weak.TryGetTarget(out Object o) && !o.m_Destroyed && o is T asLoose)
                    {
                        found.Add(asLoose);
                        if (found.Count >= limit)
                        {
                            return found;
                        }
                    }
                }
            }
            return found;
        }

        // ---------------------------------------------------------------- lifecycle

        internal static MessageTable MessagesOf(MonoBehaviour mb)
        {
            return mb.m_Messages ??= MessagesOf(mb.GetType());
        }

        internal static MessageTable MessagesOf(Type type)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue(type, out MessageTable table))
                {
                    return table;
                }
                table = new MessageTable
                {
                    Awake = FindMessage(type, "Awake", null),
                    OnEnable = FindMessage(type, "OnEnable", null),
                    Start = FindMessage(type, "Start", null),
                    Update = FindMessage(type, "Update", null),
                    LateUpdate = FindMessage(type, "LateUpdate", null),
                    FixedUpdate = FindMessage(type, "FixedUpdate", null),
                    OnGUI = FindMessage(type, "OnGUI", null),
                    OnDisable = FindMessage(type, "OnDisable", null),
                    OnDestroy = FindMessage(type, "OnDestroy", null),
                    OnApplicationQuit = FindMessage(type, "OnApplicationQuit", null),
                    OnApplicationFocus = FindMessage(type, "OnApplicationFocus", typeof(bool)),
                    OnApplicationPause = FindMessage(type, "OnApplicationPause", typeof(bool))
                };
                s_Messages[type] = table;
                return table;
            }
        }

        private static MethodInfo FindMessage(Type type, string name, Type argument)
        {
            Type[] signature = argument == null ? Type.EmptyTypes : new[] { argument };
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, flags, null, signature, null);
                if (method != null && !method.IsAbstract && !method.ContainsGenericParameters)
                {
                    return method;
                }
            }
            return null;
        }

        // Calls a message; an exception is logged (as Unity does) and the caller goes on.
        internal static object Send(Object target, MethodInfo method, object[] args)
        {
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        internal static void ComponentAdded(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                s_Behaviours.Add(mb);
                if (mb.m_GameObject.activeInHierarchy)
                {
                    AwakeAndEnable(mb);
                }
            }
        }

        private static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, MessagesOf(mb).Awake, null);
            }
            if (!mb.m_Destroyed && !mb.m_Destroying && mb.m_Enabled && !mb.m_Live && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_Live = true;
                Send(mb, MessagesOf(mb).OnEnable, null);
            }
        }

        // The object became active in the hierarchy: Awake (first time) and OnEnable, then its active children.
        internal static void ActivateTree(GameObject go)
        {
            if (go.m_Destroyed || !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    AwakeAndEnable(mb);
                    if (!go.activeInHierarchy)
                    {
                        return;
                    }
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (ReferenceEquals(child.m_Parent, go.m_Transform) && child.m_GameObject.m_ActiveSelf)
                {
                    ActivateTree(child.m_GameObject);
                }
            }
        }

        // The object left the hierarchy's active part: OnDisable, coroutines stopped, down the tree.
        internal static void DeactivateTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    CoroutineScheduler.StopAll(mb);
                    if (mb.m_Live)
                    {
                        mb.m_Live = false;
                        Send(mb, MessagesOf(mb).OnDisable, null);
                    }
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                DeactivateTree(child.m_GameObject);
            }
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour mb) || !mb.m_Awoken || mb.m_Destroyed || (object)mb.m_GameObject == null
                || !mb.m_GameObject.m_Registered || !mb.m_GameObject.activeInHierarchy)
            {
                return;
            }
            if (mb.m_Enabled && !mb.m_Live)
            {
                mb.m_Live = true;
                Send(mb, MessagesOf(mb).OnEnable, null);
            }
            else if (!mb.m_Enabled && mb.m_Live)
            {
                mb.m_Live = false;
                Send(mb, MessagesOf(mb).OnDisable, null);
            }
        }

        internal static void ScriptableObjectCreated(ScriptableObject obj)
        {
            MessageTable table = MessagesOf(obj.GetType());
            Send(obj, table.Awake, null);
            Send(obj, table.OnEnable, null);
        }

        // ---------------------------------------------------------------- destruction

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (delay > 0f)
            {
                s_TimedDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
            }
            else
            {
                s_DestroyQueue.Add(obj);
            }
        }

        private static void ProcessDestroys()
        {
            if (s_TimedDestroys.Count > 0)
            {
                float now = Time.time;
                for (int i = s_TimedDestroys.Count - 1; i >= 0; i--)
                {
                    if (s_TimedDestroys[i].Value <= now)
                    {
                        s_DestroyQueue.Add(s_TimedDestroys[i].Key);
                        s_TimedDestroys.RemoveAt(i);
                    }
                }
            }
            // Destroys asked for by OnDestroy run in the same pass (bounded, in case they keep asking).
            for (int round = 0; round < 16 && s_DestroyQueue.Count > 0; round++)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed || obj.m_Destroying)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component component:
                    DestroyComponent(component);
                    break;
                default:
                    obj.m_Destroying = true;
                    if (obj is ScriptableObject so)
                    {
                        MessageTable table = MessagesOf(so.GetType());
                        Send(so, table.OnDisable, null);
                        Send(so, table.OnDestroy, null);
                    }
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            go.m_Destroying = true;
            if (go.m_Registered && go.activeInHierarchy)
            {
                DeactivateTree(go);
            }
            Transform parent = go.m_Transform.m_Parent;
            DestroyTree(go);
            if ((object)parent != null)
            {
                parent.m_Children.Remove(go.m_Transform);
            }
            s_NeedsCompact = true;
        }

        // OnDestroy for the object's scripts that were awoken, then its children; all marked destroyed.
        private static void DestroyTree(GameObject go)
        {
            go.m_Destroying = true;
            Component[] components = go.m_Components.ToArray();
            foreach (Component c in components)
            {
                c.m_Destroying = true;
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    CoroutineScheduler.StopAll(mb);
                    mb.m_Live = false;
                    if (mb.m_Awoken)
                    {
                        Send(mb, MessagesOf(mb).OnDestroy, null);
                    }
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (!child.m_GameObject.m_Destroyed)
                {
                    DestroyTree(child.m_GameObject);
                }
            }
            foreach (Component c in components)
            {
                c.m_Destroyed = true;
            }
            go.m_Destroyed = true;
        }

        private static void DestroyComponent(Component component)
        {
            component.m_Destroying = true;
            if (component is MonoBehaviour mb)
            {
                if (mb.m_Live)
                {
                    mb.m_Live = false;
                    Send(mb, MessagesOf(mb).OnDisable, null);
                }
                CoroutineScheduler.StopAll(mb);
                if (mb.m_Awoken)
                {
                    Send(mb, MessagesOf(mb).OnDestroy, null);
                }
            }
            component.m_Destroyed = true;
            component.m_GameObject?.m_Components.Remove(component);
            s_NeedsCompact = true;
        }

        private static void Compact()
        {
            if (s_NeedsCompact)
            {
                s_NeedsCompact = false;
                s_GameObjects.RemoveAll(g => g.m_Destroyed);
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
            }
            CoroutineScheduler.Compact();
        }
    }
}
