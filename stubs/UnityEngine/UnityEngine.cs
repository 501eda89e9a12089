// Stand-in for the Unity engine and player, which can't run here: only the members that src/ calls.
// One scene of live GameObjects; there are no frames, so Destroy acts at once.
using System;
using System.Collections.Generic;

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
}
