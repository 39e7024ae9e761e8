// Stand-in for Unity's UnityEngine assembly, which this machine lacks: only the members the pod scripts
// and the start call. Debug writes to the console; PlayerPrefs reads a plain key=value file, PlayerPrefs.txt,
// in the working folder.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }

        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    public class MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13
    }

    public static class Input
    {
        // Set by the start for one frame: the key that went down in it.
        public static KeyCode KeyDown;

        /// <summary>
        /// Only the key the start put in KeyDown counts as pressed; Unity reads the real keyboard.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return key == KeyDown; }
    }

    public static class PlayerPrefs
    {
        public static int GetInt(string key, int defaultValue = 0)
        {
            if (File.Exists("PlayerPrefs.txt"))
            {
                foreach (string line in File.ReadAllLines("PlayerPrefs.txt"))
                {
                    string[] parts = line.Split('=', 2);
                    if (parts.Length == 2 && parts[0].Trim() == key && int.TryParse(parts[1], out int value))
                        return value;
                }
            }
            return defaultValue;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
        public string text = "";
    }

    public class InputField
    {
        public string text = "";
        public bool interactable = true;
    }
}
