// Stand-in for the Unity engine: the members ErrorBehaviour uses, on a small in-memory scene; GUI.Label writes to standard output.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // The live objects of the scene.
        private static List<Object> scene = new List<Object>();

        public Object()
        {
            scene.Add(this);
        }

        public static Object[] FindSceneObjectsOfType(Type type)
        {
            return scene.Where(type.IsInstanceOfType).ToArray();
        }

        /// <summary>
        /// Removes obj from the scene: a GameObject with its components, a component from its GameObject.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            scene.Remove(obj);

            if (obj is GameObject)
            {
                foreach (Component component in ((GameObject)obj).components.ToArray())
                {
                    DestroyImmediate(component);
                }
            }
            else if (obj is Component)
            {
                ((Component)obj).gameObject.components.Remove((Component)obj);
            }
        }

        // True for a live object, false for null or a destroyed one.
        public static implicit operator bool(Object obj)
        {
            return obj != null && scene.Contains(obj);
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public string name;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Unity calls Awake and OnEnable on an added MonoBehaviour, but this stub calls no message
        /// at all.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            this.components.Add(component);
            return component;
        }

        public Component GetComponent(Type type)
        {
            return this.components.FirstOrDefault(type.IsInstanceOfType);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Component[] GetComponents(Type type)
        {
            return this.gameObject.components.Where(type.IsInstanceOfType).ToArray();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class GUILayer : Component
    {
    }

    public class Camera : Component
    {
        // The first live camera.
        public static Camera main
        {
            get
            {
                return (Camera)FindSceneObjectsOfType(typeof(Camera)).FirstOrDefault();
            }
        }
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and Screen.height report the real window size, but here they are
        /// settable fields fixed at 800 by 600.
        /// </summary>
        public static int width = 800;
        public static int height = 600;
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        // The stand-in's screen is standard output.
        public static void Label(Rect position, string text)
        {
            Console.WriteLine(text);
        }
    }
}
