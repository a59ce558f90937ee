// Stand-in for the UnityEngine engine: objects the host creates and keeps alive, plain settable
// statics for time, paths and audio configuration, and an audio mixer that keeps its named floats.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>
        /// Every Object stays findable from creation until Destroy; Unity's FindObjectsOfType also
        /// skips inactive objects.
        /// </summary>
        static readonly List<Object> live = new();
        public Object() => Register();
        public Object(IntPtr pointer) : base(pointer) => Register();
        void Register() { lock (live) live.Add(this); }
        public string name { get; set; }
        public bool destroyed { get; private set; }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object { lock (live) return live.OfType<T>().ToArray(); }
        /// <summary>
        /// Takes effect at once, and == is not overloaded, so a destroyed object still compares
        /// non-null; Unity destroys at frame end and treats destroyed objects as null.
        /// </summary>
        public static void Destroy(Object obj) { if (obj == null) return; lock (live) live.Remove(obj); obj.destroyed = true; }
        /// <summary>
        /// The base clone is a new default instance of the type with no fields copied; Unity copies
        /// the original's state.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object { var copy = (T)original.CloneObject(); copy.Register(); return copy; }
        /// <summary>Copies this object for Instantiate: a shallow copy with its own Pointer.</summary>
        protected virtual Object CloneObject() => (Object)Activator.CreateInstance(GetType());
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject : Object
    {
        public GameObject(string name) => this.name = name;
        public T AddComponent<T>() where T : Component, new() => new T { gameObject = this, name = name };
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        /// <summary>
        /// Each component has its own Transform; in Unity all components of a GameObject share one.
        /// </summary>
        public Transform transform { get; } = new();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public static class Time
    {
        public static float unscaledTime;
        public static float unscaledDeltaTime;
        public static int frameCount;
    }

    public static class Application
    {
        public static string dataPath = "";
    }

    public static class Debug { }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Round(float f) => MathF.Round(f);
    }

    public struct AudioConfiguration
    {
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public static class AudioSettings
    {
        static AudioConfiguration configuration = new() { numRealVoices = 32, numVirtualVoices = 512 };
        public static AudioConfiguration GetConfiguration() => configuration;
        public static bool Reset(AudioConfiguration config) { configuration = config; return true; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer;
    }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> parameters = new(StringComparer.Ordinal);
        readonly List<AudioMixerGroup> groups = new();
        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
        public bool SetFloat(string name, float value) { if (!parameters.ContainsKey(name)) return false; parameters[name] = value; return true; }
        /// <summary>The groups whose name starts with subPath, in the order they were added.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g.name.StartsWith(subPath ?? "", StringComparison.Ordinal)).ToArray();
        /// <summary>Authoring in the editor: an exposed parameter or a group is added to the asset.</summary>
        public void AddParameter(string name, float value) => parameters[name] = value;
        public AudioMixerGroup AddGroup(string groupName) { var group = new AudioMixerGroup { name = groupName, audioMixer = this }; groups.Add(group); return group; }
        protected override Object CloneObject()
        {
            var copy = new AudioMixer { name = name };
            foreach (var parameter in parameters) copy.parameters[parameter.Key] = parameter.Value;
            foreach (var group in groups) copy.AddGroup(group.name);
            return copy;
        }
    }
}
