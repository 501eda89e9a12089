// Stand-in for the Unity engine and player, which can't run here: only the members that src/ calls.
// One scene of live GameObjects; there are no frames, so Destroy acts at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace UnityEngine {

    public class Object {
        public static void Destroy (Object obj) {
            var gameObject = obj as GameObject;
            if (gameObject != null) {
                GameObject.scene.Remove (gameObject);
            }
        }

        // There is no scene load here for the object to survive.
        public static void DontDestroyOnLoad (Object target) {
        }
    }

    public class GameObject : Object {
        internal static readonly List<GameObject> scene = new List<GameObject> ();

        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour> ();

        public string name;

        public GameObject (string name) {
            this.name = name;
            scene.Add (this);
        }

        public T AddComponent<T> () where T : MonoBehaviour, new() {
            var component = new T ();
            component.gameObject = this;
            _components.Add (component);
            return component;
        }

        // Calls the named method, private ones too, with the value on each component that has it.
        public void SendMessage (string methodName, object value) {
            foreach (var component in _components) {
                var method = component.GetType ().GetMethod (methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null) {
                    method.Invoke (component, new[] { value });
                }
            }
        }
    }

    public class MonoBehaviour : Object {
        public GameObject gameObject { get; internal set; }
    }

    public static class Application {
        // A player build, not the editor.
        public static bool isEditor {
            get { return false; }
        }
    }

    public static class Debug {
        public static void Log (object message, Object context) {
            Write ("Log", message);
        }

        public static void LogWarning (object message, Object context) {
            Write ("Warning", message);
        }

        public static void LogError (object message, Object context) {
            Write ("Error", message);
        }

        private static void Write (string level, object message) {
            Console.Error.WriteLine (level + ": " + Convert.ToString (message).Replace ('\n', ' '));
        }
    }

    /// <summary>
    /// The player's part: DllImport("__Internal") is bound to the native plugin's stand-in beside
    /// this assembly, and the plugin's UnitySendMessage reaches the live GameObject of that name.
    /// </summary>
    internal static class NativePlugin {
        private delegate void SendMessageDelegate (IntPtr objectName, IntPtr methodName, IntPtr message);

        private static readonly SendMessageDelegate _sendMessage = SendMessage;

        private static IntPtr _handle;

        [ModuleInitializer]
        internal static void Register () {
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) => name == "__Internal" ? Load () : IntPtr.Zero;
        }

        private static IntPtr Load () {
            if (_handle == IntPtr.Zero) {
                var path = Path.Combine (Path.GetDirectoryName (typeof (NativePlugin).Assembly.Location), "libFacebookUnityPlugin.so");
                _handle = NativeLibrary.Load (path);
                Marshal.WriteIntPtr (NativeLibrary.GetExport (_handle, "UnitySendMessage"), Marshal.GetFunctionPointerForDelegate (_sendMessage));
            }
            return _handle;
        }

        private static void SendMessage (IntPtr objectName, IntPtr methodName, IntPtr message) {
            var name = Marshal.PtrToStringUTF8 (objectName);
            var target = GameObject.scene.Find (g => g.name == name);
            if (target == null) {
                Debug.LogError ("SendMessage: no live GameObject named " + name, null);
                return;
            }
            target.SendMessage (Marshal.PtrToStringUTF8 (methodName), Marshal.PtrToStringUTF8 (message));
        }
    }
}
