// Stand-in for the Unity engine (namespace UnityEngine), which can't be had here: the members that src/ calls,
// the Java bridge that reaches the Android stand-in's classes by their Java names, and the engine's own part
// that the host side drives (Player.LoadScene, Player.RunFrame, Object.Destroy, Input.SetJoystickNames).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine {
    public enum HideFlags { HideAndDontSave }

    public enum RuntimeInitializeLoadType { AfterSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) {
        }
    }

    public sealed class AddComponentMenu : Attribute {
        public AddComponentMenu(string menuName) {
        }
    }

    public class Object {
        // Only the first scene is ever loaded here, so nothing is unloaded that this would keep.
        public static void DontDestroyOnLoad(Object target) {
        }

        public static void Destroy(Object obj) {
            MonoBehaviour component = obj as MonoBehaviour;
            if(component != null && MonoBehaviour.live.Remove(component)) component.SendMessage("OnDestroy");
        }
    }

    public class GameObject : Object {
        public string name;
        public HideFlags hideFlags;

        public GameObject(string name) {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new() {
            T component = new T();
            MonoBehaviour.live.Add(component);
            component.SendMessage("Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        // The engine finds a message by its name, private or not, and skips a component without it.
        internal void SendMessage(string methodName) {
            MethodInfo message = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if(message != null) message.Invoke(this, null);
        }
    }

    public static class Time {
        public static int frameCount { get; internal set; }
    }

    public static class Input {
        private static string[] _joystickNames = new string[0];

        public static string[] GetJoystickNames() {
            return _joystickNames;
        }

        // The host side: the name of the joystick at each index, "" where it is gone.
        public static void SetJoystickNames(params string[] joystickNames) {
            _joystickNames = joystickNames;
        }
    }

    /// <summary>
    /// The engine's player, driven by the host side.
    /// </summary>
    public static class Player {
        // The early update of each frame, where the input library runs its own.
        public static event Action earlyUpdate;

        // Loads the first scene, then calls the scripts' [RuntimeInitializeOnLoadMethod] methods.
        public static void LoadScene(Assembly scripts) {
            foreach(Type type in scripts.GetTypes()) {
                foreach(MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                    if(method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) method.Invoke(null, null);
                }
            }
        }

        public static void RunFrame() {
            Time.frameCount++;
            Action handler = earlyUpdate;
            if(handler != null) handler();
            foreach(MonoBehaviour component in MonoBehaviour.live.ToArray()) component.SendMessage("FixedUpdate");
            foreach(MonoBehaviour component in MonoBehaviour.live.ToArray()) component.SendMessage("Update");
        }
    }

    /// <summary>
    /// A Java object or class. Each holds one JNI global reference until it is disposed.
    /// </summary>
    public class AndroidJavaObject : IDisposable {
        public static int globalReferences;

        private readonly Type _type;
        private readonly object _target;
        private GCHandle _raw;
        private bool _disposed;

        internal AndroidJavaObject(Type type, object target) {
            _type = type;
            _target = target;
            globalReferences++;
        }

        public void Call(string methodName, params object[] args) {
            FindMethod(_type, methodName, BindingFlags.Instance).Invoke(_target, args);
        }

        public T Call<T>(string methodName, params object[] args) {
            return Convert<T>(FindMethod(_type, methodName, BindingFlags.Instance).Invoke(_target, args));
        }

        public T CallStatic<T>(string methodName, params object[] args) {
            return Convert<T>(FindMethod(_type, methodName, BindingFlags.Static).Invoke(null, args));
        }

        public T GetStatic<T>(string fieldName) {
            FieldInfo field = _type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
            if(field == null) throw new Exception("java.lang.NoSuchFieldError: " + fieldName);
            return Convert<T>(field.GetValue(null));
        }

        public IntPtr GetRawObject() {
            if(!_raw.IsAllocated) _raw = GCHandle.Alloc(_target);
            return GCHandle.ToIntPtr(_raw);
        }

        public void Dispose() {
            if(_disposed) return;
            _disposed = true;
            globalReferences--;
            if(_raw.IsAllocated) _raw.Free();
        }

        // A nested Java class is Outer$Inner, its stand-in Outer+Inner.
        internal static Type FindClass(string className) {
            Type type = typeof(AndroidJavaObject).Assembly.GetType(className.Replace('$', '+'));
            if(type == null) throw new Exception("java.lang.ClassNotFoundException: " + className);
            return type;
        }

        internal static MethodInfo FindMethod(Type type, string methodName, BindingFlags kind) {
            MethodInfo method = type.GetMethod(methodName, BindingFlags.Public | kind);
            if(method == null) throw new Exception("java.lang.NoSuchMethodError: " + methodName);
            return method;
        }

        // A Java object comes back wrapped; a primitive, a string or an array as it is.
        private static T Convert<T>(object value) {
            if(typeof(T) != typeof(AndroidJavaObject)) return (T)value;
            return value == null ? default(T) : (T)(object)new AndroidJavaObject(value.GetType(), value);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject {
        public AndroidJavaClass(string className) : base(FindClass(className), null) {
        }
    }

    /// <summary>
    /// A C# object that Java sees as an implementation of javaInterface.
    /// </summary>
    public class AndroidJavaProxy {
        public readonly Type javaInterface;

        public AndroidJavaProxy(string javaInterface) {
            this.javaInterface = AndroidJavaObject.FindClass(javaInterface);
        }

        // Java calls the proxy through this, by the name of the interface's method.
        public virtual void Invoke(string methodName, object[] args) {
            AndroidJavaObject.FindMethod(GetType(), methodName, BindingFlags.Instance).Invoke(this, args);
        }
    }

    public static class AndroidJNIHelper {
        public static T ConvertFromJNIArray<T>(IntPtr array) {
            return (T)GCHandle.FromIntPtr(array).Target;
        }
    }
}
