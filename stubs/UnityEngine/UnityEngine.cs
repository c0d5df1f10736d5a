// Stand-in for the Unity engine (UnityEngine), which is not rebuilt: only the members that src/main.cs and the player call.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component { }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        List<IEnumerator> coroutines = new List<IEnumerator>();

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
        }

        // One step a frame for each coroutine that does not wait on an operation still running.
        public void StepCoroutines()
        {
            foreach (IEnumerator routine in coroutines.ToArray())
            {
                if (routine.Current is AsyncOperation op && !op.isDone) continue;
                if (!routine.MoveNext()) coroutines.Remove(routine);
            }
        }

        public void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A missing method is skipped silently here. Unity by default logs an error when no
            // receiver takes the message.
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class GameObject
    {
        public bool activeSelf = true;

        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>
        /// Returns a new T that is not attached to this GameObject, unlike Unity, which adds the
        /// component to the object.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() { return new T(); }
    }

    public class RectTransform : Component
    {
        public Vector2 offsetMin, offsetMax;
    }

    public struct Vector2 { }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public override string ToString() { return $"RGBA({r}, {g}, {b}, {a})"; }
    }

    public static class Screen
    {
        public static int sleepTimeout;

        public static void SetResolution(int width, int height, bool fullscreen) { }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    // Kept in a file of the working directory, so that a second start reads what the first saved.
    public static class PlayerPrefs
    {
        const string file = "playerprefs.json";
        static Dictionary<string, string> values = System.IO.File.Exists(file)
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(file))
            : new Dictionary<string, string>();

        public static int GetInt(string key, int defaultValue)
        {
            return values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            return values.TryGetValue(key, out string v) ? v : defaultValue;
        }

        public static void SetInt(string key, int value) { values[key] = value.ToString(); }

        public static void SetString(string key, string value) { values[key] = value; }

        public static void Save() { System.IO.File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(values)); }
    }

    public enum KeyCode { UpArrow, DownArrow, RightArrow, LeftArrow, PageUp, PageDown }

    public static class Input
    {
        // The key pressed in this frame, set by the player.
        public static KeyCode? pressed;

        /// <summary>
        /// True only in the frame the key is set. Unity's GetKey stays true for every frame the key
        /// is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return pressed == key; }

        public static bool GetKeyDown(KeyCode key) { return pressed == key; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { System.Console.Error.WriteLine(message); }
    }

    public class AsyncOperation
    {
        public System.Threading.Tasks.Task task;

        public bool isDone { get { return task.IsCompleted; } }
    }

    public class Texture { }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }

        // PNG or JPEG bytes, judged by their signature; no bytes at all throw, as in Unity.
        public bool LoadImage(byte[] data)
        {
            if (data == null) throw new System.ArgumentNullException(nameof(data));
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            byte[] jpeg = { 0xFF, 0xD8, 0xFF };
            // Only the leading bytes are checked and no pixels are kept. Unity decodes the image
            // and resizes the texture to it.
            return System.MemoryExtensions.StartsWith(data, png) || System.MemoryExtensions.StartsWith(data, jpeg);
        }
    }
}
