// Stand-in for the Unity engine: one small scene of GameObjects and their components, with only
// the members that src/ uses, plus the few that a host needs to build and drive the scene (marked
// "Host:"). Positions are plain stored values, and nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, this stub has no == overload, so a destroyed object does not compare equal to
    /// null.
    /// </summary>
    public class Object : Il2CppSystem.Object
    {
        private string objectName = "";

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        // A GameObject leaves its parent or the scene with its whole subtree; a Component leaves
        // its GameObject.
        public static void Destroy(Object obj)
        {
            // Removal here is immediate, whereas Unity delays Destroy until after the current
            // Update loop, so there the object would still be found during the same frame.
            if (obj is GameObject gameObject)
            {
                gameObject.transform.Siblings.Remove(gameObject.transform);
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
            }
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive = false)
        {
            return new Il2CppArrayBase<T>(SceneManager.Roots.ToArray()
                .SelectMany(root => root.GetComponentsInChildren<T>(includeInactive)).ToArray());
        }

        public static T FindObjectOfType<T>()
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        // A new GameObject is a root of the scene.
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            SceneManager.Roots.Add(transform);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        // Itself first, then its children depth first; inactive objects are skipped with their
        // subtrees unless includeInactive.
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            return new Il2CppArrayBase<T>(InChildren<T>(includeInactive).ToArray());
        }

        private IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return Enumerable.Empty<T>();
            return Components.ToArray().OfType<T>().Concat(transform.Children.ToArray()
                .SelectMany(child => child.gameObject.InChildren<T>(includeInactive)));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount
        {
            get { return Children.Count; }
        }

        /// <summary>
        /// Unlike Unity, each Transform stores its own position, so moving or reparenting a parent
        /// does not move its children.
        /// </summary>
        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Transform GetChild(int index)
        {
            return Children[index];
        }

        public void SetParent(Transform newParent)
        {
            Siblings.Remove(this);
            parent = newParent;
            Siblings.Add(this);
        }

        internal List<Transform> Siblings
        {
            get { return parent == null ? SceneManager.Roots : parent.Children; }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public string sortingLayerName { get; set; } = "Default";

        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
    }

    public class Collider2D : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
    }

    /// <summary>
    /// Equality here is the record's exact field comparison, while Unity's Vector3 == also accepts
    /// a tiny difference.
    /// </summary>
    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }
    }

    public struct Quaternion
    {
        public static Quaternion identity
        {
            // Unlike Unity, whose identity is (0, 0, 0, 1), this returns a default struct with no
            // fields.
            get { return new Quaternion(); }
        }
    }

    public enum KeyCode
    {
        Tab = 9
    }

    public static class Input
    {
        // Host: the keys pressed in this frame; the host clears it after the frame.
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return KeysDown.Contains(key);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The root objects of the one scene.
        internal static readonly List<Transform> Roots = new List<Transform>();
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Image : MonoBehaviour
    {
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        // The instances that InstantiateAsync made and that are not released yet.
        internal static readonly HashSet<GameObject> Instances = new HashSet<GameObject>();

        // Destroys an instance that InstantiateAsync made; false for any other object.
        public static bool ReleaseInstance(GameObject instance)
        {
            if (!Instances.Remove(instance)) return false;
            Object.Destroy(instance);
            return true;
        }
    }

    public class AssetReference
    {
        private readonly System.Func<GameObject> build;

        // Host: build makes one new instance of the asset.
        public AssetReference(System.Func<GameObject> build)
        {
            this.build = build;
        }

        public AsyncOperationHandle<GameObject> InstantiateAsync(Vector3 position, Quaternion rotation)
        {
            GameObject instance = build();
            instance.transform.position = position;
            Addressables.Instances.Add(instance);
            return new AsyncOperationHandle<GameObject>(instance);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            return result;
        }
    }
}
