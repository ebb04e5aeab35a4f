// Stand-in for the engine, Unity: only the members that the plugin, the example and the tests use.
// Objects, components and scenes are plain C# objects; AudioSource records what it last played in
// place of playing it, and a web request reads a local file and checks that it is of the audio type asked.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int lastId;
        internal static readonly List<Object> all = new List<Object>();
        readonly int id = ++lastId;

        public Object()
        {
            all.Add(this);
        }

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        /// <summary>Adds a component and calls its Awake, public or not, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>The first T on this object or on one of its parents.</summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = gameObject.transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component { }

    public class AudioClip : Object { }

    public class AudioSource : Component
    {
        /// <summary>What this source played last, so a caller can see what would be heard.</summary>
        public AudioClip lastClip { get; private set; }
        public float lastVolumeScale { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip)
        {
            lastClip = clip;
            lastVolumeScale = 1f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            lastClip = clip;
            lastVolumeScale = volumeScale;
        }
    }

    public enum AudioType { MPEG, OGGVORBIS, WAV }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().ToArray();
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        readonly string uri;
        readonly AudioType audioType;

        internal UnityWebRequest(string uri, AudioType audioType)
        {
            this.uri = uri;
            this.audioType = audioType;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads the file at once; its first bytes must be those of the audio type asked.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(uri).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
                return new UnityWebRequestAsyncOperation();
            }
            byte[] b = File.ReadAllBytes(path);
            string head = Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 12));
            bool ok = audioType == AudioType.WAV ? head.StartsWith("RIFF") && head.Length == 12 && head.EndsWith("WAVE")
                : audioType == AudioType.OGGVORBIS ? head.StartsWith("OggS")
                : head.StartsWith("ID3") || (b.Length > 1 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0);
            result = ok ? Result.Success : Result.DataProcessingError;
            error = ok ? null : "Failed to decode " + audioType + " audio data";
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        public bool isDone => true;
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => new AudioClip();
    }
}
