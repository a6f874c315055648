// Stand-in for the Unity engine (UnityEngine and UnityEngine.SceneManagement): a plain object model of
// scenes, game objects, components, message methods and coroutines, with no rendering, physics or
// scene files. The host drives it with EngineHost.RunFrame(). Its state is static.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private string m_Name;
        private bool m_Destroyed;

        /// <summary>
        /// This stub still reads or writes the name of a destroyed object, whereas Unity throws a
        /// MissingReferenceException.
        /// </summary>
        public string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        internal bool IsDestroyed => m_Destroyed;

        internal void MarkDestroyed() => m_Destroyed = true;

        /// <summary>
        /// As in the engine, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_Destroyed;
            return aNull && bNull || ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed)
            {
                return;
            }

            // This stub destroys at once, including children and the OnDestroy calls. Unity delays
            // the actual destruction until after the current Update loop.
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyHierarchy();
            }
            else if (obj is Component component)
            {
                component.gameObject.RemoveComponent(component);
            }
            else
            {
                obj.m_Destroyed = true;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            // MoveToScene detaches the object from its parent first. Unity accepts only root
            // objects here and warns for any other object.
            gameObject?.MoveToScene(SceneManager.DontDestroyOnLoadScene);
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject gameObject in EngineHost.LiveObjects())
            {
                if (gameObject.activeInHierarchy)
                {
                    foreach (Component component in gameObject.Components)
                    {
                        if (component is T found)
                        {
                            return found;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clones a game object with its children and components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // This stub throws for anything but a game object. Unity also clones a component,
            // together with its whole object, or any other Object.
            return (original as GameObject ?? throw new ArgumentException("Only game objects can be instantiated here.")).Clone(null, original.name + "(Clone)") as T;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();
        private readonly Transform m_Transform;
        private bool m_ActiveSelf = true;
        private SceneData m_Scene;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Scene = SceneManager.ActiveSceneData;
            m_Transform = new Transform();
            m_Transform.Attach(this);
            m_Components.Add(m_Transform);
            EngineHost.Register(this);
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy);

        public Scene scene => new Scene(m_Transform.parent == null ? m_Scene : m_Transform.root.gameObject.m_Scene);

        internal List<Component> Components => m_Components;

        internal SceneData SceneData => scene.Data;

        public void SetActive(bool value)
        {
            m_ActiveSelf = value;
            // This stub sends no OnEnable or OnDisable messages here or in AddComponent, unlike
            // Unity.
            if (activeInHierarchy)
            {
                AwakeHierarchy();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Adds the components that [RequireComponent] names first. Awake runs at once on an active
        /// object, else when the object is first activated.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(require.m_Type0) == null)
                {
                    AddComponent(require.m_Type0);
                }
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            m_Components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                behaviour.AwakeOnce();
            }

            return component;
        }

        public T GetComponent<T>() => m_Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => m_Components.OfType<T>().ToArray();

        internal void RemoveComponent(Component component)
        {
            m_Components.RemoveAll(c => ReferenceEquals(c, component));
            component.OnRemoved();
        }

        internal void MoveToScene(SceneData scene)
        {
            m_Transform.SetParent(null);
            m_Scene = scene;
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in m_Transform.Children.ToArray())
            {
                child.gameObject.DestroyHierarchy();
            }

            foreach (Component component in m_Components.ToArray())
            {
                component.OnRemoved();
            }

            m_Transform.SetParent(null);
            MarkDestroyed();
            EngineHost.Unregister(this);
        }

        internal GameObject Clone(Transform parent, string cloneName)
        {
            var copy = new GameObject(cloneName);
            copy.m_ActiveSelf = false;
            copy.transform.SetParent(parent);
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            foreach (Component component in m_Components.Skip(1))
            {
                var componentCopy = (Component)Activator.CreateInstance(component.GetType(), true);
                componentCopy.Attach(copy);
                // This stub copies every instance field of non-engine types as it stands, private
                // or unserialized, with references shared. Unity copies only serialized fields and
                // repoints references inside the cloned hierarchy. Engine types get no copied
                // fields here, so a cloned Light starts white at intensity 1 whatever the original
                // held.
                for (Type type = component.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        field.SetValue(componentCopy, field.GetValue(component));
                    }
                }

                copy.m_Components.Add(componentCopy);
            }

            foreach (Transform child in m_Transform.Children)
            {
                child.gameObject.Clone(copy.transform, child.gameObject.name);
            }

            copy.SetActive(m_ActiveSelf);
            return copy;
        }

        private void AwakeHierarchy()
        {
            foreach (Component component in m_Components.ToArray())
            {
                (component as MonoBehaviour)?.AwakeOnce();
            }

            foreach (Transform child in m_Transform.Children.ToArray())
            {
                if (child.gameObject.m_ActiveSelf)
                {
                    child.gameObject.AwakeHierarchy();
                }
            }
        }
    }

    public class Component : Object
    {
        private GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        internal void Attach(GameObject gameObject)
        {
            m_GameObject = gameObject;
            // This stub copies the name once. Unity's component name always reads and writes its
            // game object's name, so here renaming one does not rename the other.
            name = gameObject.name;
        }

        internal virtual void OnRemoved()
        {
            MarkDestroyed();
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_Children = new List<Transform>();
        private Transform m_Parent;
        private Vector3 m_Position;
        private Quaternion m_Rotation;

        public Vector3 position
        {
            get => m_Position;
            // In this stub, setting a position moves only this transform. In Unity, children
            // follow their parent; here they keep their own stored positions.
            set => m_Position = value;
        }

        public Quaternion rotation
        {
            get => m_Rotation;
            set => m_Rotation = value;
        }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value);
        }

        public Transform root => m_Parent == null ? this : m_Parent.root;

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        internal List<Transform> Children => m_Children;

        /// <summary>
        /// Positions are kept in world space, so the world pose stays as it was.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            m_Parent?.m_Children.RemoveAll(c => ReferenceEquals(c, this));
            m_Parent = newParent;
            newParent?.m_Children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool m_Awoken;
        private bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => EngineHost.StopCoroutine(routine);

        internal void AwakeOnce()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                SendMessage("Awake");
            }
        }

        internal void RunFrame()
        {
            if (!m_Started)
            {
                m_Started = true;
                SendMessage("Start");
            }

            if (!IsDestroyed)
            {
                // This stub sends only Start and Update each frame. LateUpdate, FixedUpdate and
                // the other per-frame messages that Unity sends are never called here.
                SendMessage("Update");
            }
        }

        internal override void OnRemoved()
        {
            if (m_Awoken && !IsDestroyed)
            {
                SendMessage("OnDestroy");
            }

            base.OnRemoved();
        }

        /// <summary>
        /// Finds the message method by name on the type or its bases, private or not; an exception
        /// is logged, as the engine does.
        /// </summary>
        private void SendMessage(string message)
        {
            Type type = GetType();
            if (!s_Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                s_Messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class Light : Component
    {
        public Color color = Color.white;
        public float intensity = 1f;
    }

    public class Collider : Component
    {
    }

    public class Collider2D : Component
    {
    }

    public class Collision
    {
    }

    public class Collision2D
    {
    }

    public class ControllerColliderHit
    {
    }

    public class Material : Object
    {
    }

    public class RenderTexture : Object
    {
    }

    public class TextAsset : Object
    {
        private readonly string m_Text;

        public TextAsset(string text)
        {
            m_Text = text;
        }

        public string text => m_Text;
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);

        public static void LogWarning(object message) => Write(message, LogType.Warning);

        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception exception) => Write(exception, LogType.Exception);

        private static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
            Application.RaiseLog(text, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), "WorldBuilderCache");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// This stub always passes an empty stack trace, whereas Unity passes the trace of the log
        /// call or exception.
        /// </summary>
        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    /// <summary>
    /// Reads the Resources folder copied beside the program. A text asset gets the file's text;
    /// any other type is a blank object named after the file.
    /// </summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            string fileName = Path.GetFileName(path);
            string file = Directory.Exists(folder) ? Directory.GetFiles(folder, fileName + ".*").FirstOrDefault() : null;
            if (file == null)
            {
                return null;
            }

            Object loaded = typeof(T) == typeof(TextAsset) ? new TextAsset(File.ReadAllText(file)) : (Object)Activator.CreateInstance(typeof(T), true);
            loaded.name = fileName;
            return (T)loaded;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal object Waiting;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routines.Push(routine);
        }
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            Predicate = predicate;
        }
    }

    public class AsyncOperation
    {
        private readonly Action m_Completion;

        internal AsyncOperation(Action completion)
        {
            m_Completion = completion;
        }

        public bool isDone { get; private set; }

        /// <summary>
        /// This setting has no effect in this stub. In Unity, false holds a scene load at 0.9
        /// progress and isDone stays false.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;

        internal void Complete()
        {
            m_Completion?.Invoke();
            isDone = true;
        }
    }

    /// <summary>
    /// The host's part: RunFrame runs one frame (finishes the scene operations asked for before it,
    /// Start and Update on active behaviours, then resumes coroutines: null waits one frame,
    /// WaitUntil its condition, AsyncOperation and Coroutine until done, an IEnumerator runs
    /// nested). Reset empties the engine, for tests that each want a fresh one.
    /// </summary>
    public static class EngineHost
    {
        private static readonly List<GameObject> s_Objects = new List<GameObject>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<AsyncOperation> s_Operations = new List<AsyncOperation>();

        public static void RunFrame()
        {
            AsyncOperation[] operations = s_Operations.ToArray();
            s_Operations.Clear();
            foreach (AsyncOperation operation in operations)
            {
                operation.Complete();
            }

            foreach (GameObject gameObject in s_Objects.ToArray())
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    if (component is MonoBehaviour behaviour && !behaviour.IsDestroyed && gameObject.activeInHierarchy)
                    {
                        behaviour.RunFrame();
                    }
                }
            }

            foreach (Coroutine coroutine in s_Coroutines.ToArray())
            {
                // In this stub only the owner's destruction stops a coroutine. Unity also stops a
                // behaviour's coroutines when its game object is deactivated.
                if (!coroutine.Done && !coroutine.Owner.IsDestroyed && IsReady(coroutine.Waiting))
                {
                    Advance(coroutine);
                }
            }

            s_Coroutines.RemoveAll(c => c.Done || c.Owner.IsDestroyed);
        }

        public static void Reset()
        {
            foreach (GameObject gameObject in s_Objects.ToArray())
            {
                Object.Destroy(gameObject);
            }

            s_Objects.Clear();
            s_Coroutines.Clear();
            s_Operations.Clear();
            RenderSettings.skybox = null;
            SceneManager.Reset();
        }

        internal static IEnumerable<GameObject> LiveObjects() => s_Objects.ToArray();

        internal static void Register(GameObject gameObject) => s_Objects.Add(gameObject);

        internal static void Unregister(GameObject gameObject) => s_Objects.RemoveAll(g => ReferenceEquals(g, gameObject));

        internal static AsyncOperation Schedule(Action completion)
        {
            var operation = new AsyncOperation(completion);
            s_Operations.Add(operation);
            return operation;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            Advance(coroutine);
            if (!coroutine.Done)
            {
                s_Coroutines.Add(coroutine);
            }

            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null)
            {
                coroutine.Done = true;
            }
        }

        private static bool IsReady(object waiting)
        {
            switch (waiting)
            {
                case WaitUntil waitUntil:
                    return waitUntil.Predicate();
                case AsyncOperation operation:
                    return operation.isDone;
                case Coroutine coroutine:
                    return coroutine.Done;
                default:
                    return true;
            }
        }

        private static void Advance(Coroutine coroutine)
        {
            while (coroutine.Routines.Count > 0 && !coroutine.Done)
            {
                IEnumerator routine = coroutine.Routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    coroutine.Done = true;
                    return;
                }

                if (!moved)
                {
                    coroutine.Routines.Pop();
                    continue;
                }

                if (routine.Current is IEnumerator nested)
                {
                    coroutine.Routines.Push(nested);
                    continue;
                }

                coroutine.Waiting = routine.Current;
                return;
            }

            coroutine.Done = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    internal sealed class SceneData
    {
        public string Name;
        public bool IsLoaded = true;
    }

    public struct Scene
    {
        internal Scene(SceneData data)
        {
            Data = data;
        }

        internal SceneData Data { get; }

        public string name => Data?.Name;

        public bool isLoaded => Data != null && Data.IsLoaded;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            SceneData data = Data;
            return EngineHost.LiveObjects().Where(g => g.transform.parent == null && ReferenceEquals(g.SceneData, data)).ToArray();
        }
    }

    /// <summary>
    /// Loading a scene by name makes an empty scene of that name on the next frame; unloading
    /// destroys its objects. The host's own objects live in the scene "Main".
    /// </summary>
    public static class SceneManager
    {
        private static readonly List<SceneData> s_Scenes = new List<SceneData>();
        private static SceneData s_Active;

        internal static SceneData DontDestroyOnLoadScene { get; } = new SceneData { Name = "DontDestroyOnLoad" };

        internal static SceneData ActiveSceneData
        {
            get
            {
                if (s_Active == null)
                {
                    Reset();
                }

                return s_Active;
            }
        }

        public static Scene GetActiveScene() => new Scene(ActiveSceneData);

        public static Scene GetSceneByName(string name) => new Scene(s_Scenes.FirstOrDefault(s => s.Name == name));

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded)
            {
                return false;
            }

            s_Active = scene.Data;
            return true;
        }

        /// <summary>
        /// This stub accepts any name. Unity logs an error and returns null for a scene that is not
        /// in the build.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // Scenes load additively here; LoadSceneMode.Single is not used by the program.
            return EngineHost.Schedule(() => s_Scenes.Add(new SceneData { Name = sceneName }));
        }

        /// <summary>
        /// Unity refuses to unload the only loaded scene. Here it is allowed: s_Active becomes
        /// null, so the next GetActiveScene or new game object resets to a fresh "Main" scene.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene) => EngineHost.Schedule(() => Unload(scene.Data));

        internal static void Reset()
        {
            s_Scenes.Clear();
            s_Active = new SceneData { Name = "Main" };
            s_Scenes.Add(s_Active);
        }

        private static void Unload(SceneData scene)
        {
            foreach (GameObject gameObject in EngineHost.LiveObjects())
            {
                if (ReferenceEquals(gameObject.SceneData, scene) && gameObject.transform.parent == null)
                {
                    Object.Destroy(gameObject);
                }
            }

            scene.IsLoaded = false;
            s_Scenes.Remove(scene);
            if (ReferenceEquals(s_Active, scene))
            {
                s_Active = s_Scenes.FirstOrDefault();
            }
        }
    }
}
