// Stand-in for the Unity engine the dedicated server is built on: the behaviour base class with
// its coroutines, real-time waits, the frame time, quitting, and the graphics device (none on a
// dedicated server). The start steps the frames; nothing here runs on its own.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal float Waiting;
    }

    public class MonoBehaviour
    {
        private readonly List<Coroutine> _running = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine();
            c.Frames.Push(routine);
            _running.Add(c);
            Advance(c);
            return c;
        }

        // Called by the start once a frame, after Update: each coroutine goes on to its next
        // yield once the wait it yielded has passed in unscaled time.
        public void StepCoroutines()
        {
            foreach (Coroutine c in _running.ToArray())
            {
                c.Waiting -= Time.unscaledDeltaTime;
                if (c.Waiting <= 0f) Advance(c);
            }
        }

        private void Advance(Coroutine c)
        {
            c.Waiting = 0f;
            while (c.Frames.Count > 0)
            {
                IEnumerator top = c.Frames.Peek();
                if (!top.MoveNext())
                {
                    c.Frames.Pop();
                    continue;
                }
                if (top.Current is IEnumerator inner)
                {
                    c.Frames.Push(inner);
                    continue;
                }
                WaitForSecondsRealtime wait = top.Current as WaitForSecondsRealtime;
                c.Waiting = wait == null ? 0f : wait.Seconds;
                return;
            }
            _running.Remove(c);
        }
    }

    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }

        public float Seconds { get; }
    }

    public static class Time
    {
        // Set by the start every frame: the real seconds since the last frame.
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Application
    {
        // The code given to Quit, or null while running. The start ends the frame loop and exits
        // with it.
        public static int? ExitCode { get; private set; }

        public static void Quit(int exitCode)
        {
            ExitCode = exitCode;
        }

        public static void Reset()
        {
            ExitCode = null;
        }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null,
        Direct3D11,
        Vulkan,
    }
}
