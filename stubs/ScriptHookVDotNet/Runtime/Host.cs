// Part of the game stand-in: the runtime that plays ScriptHookVDotNet's host. It loads the mod
// assembly, creates its scripts, runs frames (input, world, ticks, key events) and prints the
// "screen" as lines of text.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GTA;

namespace StandIn
{
    public static class Host
    {
        private const double FrameSeconds = 0.016;
        private static readonly object OutputLock = new object();
        private static readonly List<Script> Scripts = new List<Script>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _frameStart;
        private static List<string> _drawing = new List<string>();

        /// <summary>Where the screen lines go; GameHost prints them, tests collect them.</summary>
        public static TextWriter Out { get; set; } = Console.Out;

        public static float LastFrameTime { get; private set; } = (float)FrameSeconds;
        public static long FrameCount { get; private set; }
        public static bool QuitRequested { get; internal set; }
        public static Assembly BetterChases { get; private set; }

        /// <summary>What was drawn in the last whole frame (LemonUI, rects, markers), for the screen command.</summary>
        internal static List<string> Drawn { get; private set; } = new List<string>();

        /// <summary>Real milliseconds since the host started.</summary>
        public static double NowMs => Clock.Elapsed.TotalMilliseconds;

        public static void Print(string line)
        {
            lock (OutputLock)
            {
                Out.WriteLine(line);
                Out.Flush();
            }
        }

        /// <summary>Called by whatever draws this frame (menus, timer bars, banners, rects, markers) in place of drawing.</summary>
        public static void Draw(string line) => _drawing.Add(line);

        internal static void Register(Script script) => Scripts.Add(script);

        /// <summary>
        /// Creates scripts/ in the working folder, loads Better Chases+ when a path is given, then the mod,
        /// and creates every public, non-abstract Script of the mod that has a parameterless constructor.
        /// </summary>
        public static void Start(string modPath, string betterChasesPath = null)
        {
            Directory.CreateDirectory("scripts");
            if (betterChasesPath != null)
            {
                BetterChases = Assembly.LoadFrom(betterChasesPath);
                AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                    new AssemblyName(e.Name).Name == BetterChases.GetName().Name ? BetterChases : null;
            }

            Assembly mod = Assembly.LoadFrom(modPath);
            _frameStart = Clock.Elapsed.TotalSeconds;
            foreach (Type type in mod.GetTypes())
            {
                if (!type.IsVisible || type.IsAbstract || !type.IsSubclassOf(typeof(Script))) continue;
                if (type.GetConstructor(Type.EmptyTypes) == null) continue;
                int registered = Scripts.Count;
                try
                {
                    Activator.CreateInstance(type);
                }
                catch (TargetInvocationException e)
                {
                    // The real host skips a script whose constructor throws.
                    Scripts.RemoveRange(registered, Scripts.Count - registered);
                    Print($"[script error] {type.Name}: {e.InnerException?.Message}");
                }
            }
        }

        /// <summary>One whole frame: input, world, script ticks, key events, then per-frame reset.</summary>
        public static void RunFrame()
        {
            BeginFrame();
            DateTime now = DateTime.UtcNow;
            foreach (Script script in Scripts.ToArray())
            {
                if (script.Aborted || now < script.NextTickUtc) continue;
                script.NextTickUtc = now.AddMilliseconds(script.Interval);
                Guard(script, script.RaiseTick);
            }
            foreach (var key in Input.TakeKeyEvents())
                foreach (Script script in Scripts.ToArray())
                    if (!script.Aborted) Guard(script, () => script.RaiseKey(key.Item1, key.Item2));
            EndFrame();
            Drawn = _drawing;
            _drawing = new List<string>();
        }

        /// <summary>Script.Wait: world frames until ms have passed, without ticking other scripts.</summary>
        public static void Wait(int ms)
        {
            double until = NowMs + ms;
            do
            {
                BeginFrame();
                EndFrame();
            } while (NowMs < until);
        }

        private static void BeginFrame()
        {
            double due = _frameStart + FrameSeconds;
            double now = Clock.Elapsed.TotalSeconds;
            if (now < due) Thread.Sleep(TimeSpan.FromSeconds(due - now));
            now = Clock.Elapsed.TotalSeconds;
            LastFrameTime = (float)(now - _frameStart);
            _frameStart = now;
            FrameCount++;
            Input.BeginFrame();
            Sim.Advance(LastFrameTime);
        }

        private static void EndFrame() => Input.EndFrame();

        private static void Guard(Script script, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // As the real host does, a script that throws is aborted.
                script.Aborted = true;
                Print($"[script error] {script.GetType().Name}: {e.Message}");
                Console.Error.WriteLine(e);
            }
        }
    }
}
