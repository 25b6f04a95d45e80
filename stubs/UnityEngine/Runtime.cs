// Stand-in for the Unity engine (UnityEngine): Time, Application, Screen, Input, Debug, audio and
// colliders in their plainest working forms.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Application
    {
        // The game is made for phones.
        public static bool isEditor
        {
            get { return false; }
        }

        public static bool isWebPlayer
        {
            get { return false; }
        }

        public static bool isMobilePlatform
        {
            get { return true; }
        }

        // The scene changes at the end of the frame (Host.Step).
        public static void LoadLevel(string name)
        {
            Host.pendingLevel = name;
        }

        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL " + url);
        }

        public static void Quit()
        {
            Host.QuitRequested = true;
        }
    }

    public static class Screen
    {
        public static int width
        {
            get { return 1280; }
        }

        public static int height
        {
            get { return 720; }
        }

        public static int sleepTimeout { get; set; }
    }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public enum KeyCode
    {
        Escape = 27,
    }

    // A key pressed by the host reads as down and up during the next frame.
    public static class Input
    {
        private static HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> current = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return current.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return current.Contains(key);
        }

        internal static void Press(KeyCode key)
        {
            pressed.Add(key);
        }

        internal static void BeginFrame()
        {
            current = pressed;
            pressed = new HashSet<KeyCode>();
        }

        internal static void EndFrame()
        {
            current.Clear();
        }

        internal static void Clear()
        {
            pressed.Clear();
            current.Clear();
        }
    }

    // One line on standard error per call; safe from any thread.
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message == null ? "Null" : message.ToString());
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    // No sound is played outside the engine.
    public class AudioSource : Behaviour
    {
        public void Play()
        {
        }
    }

    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }
}
