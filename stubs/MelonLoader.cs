/*
 * Plain stand-in for the MelonLoader mod loader: only the members the mod calls, plus the step call
 * that the example host uses to run the started coroutines once a frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    /// <summary>Names the mod's type in its assembly, so that a loader can find and create it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("WARNING: " + text);
        public static void Error(string text) => Console.WriteLine("ERROR: " + text);
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> _running = new List<IEnumerator>();

        public static object Start(IEnumerator routine)
        {
            _running.Add(routine);
            return routine;
        }

        /// <summary>
        /// Moves each started coroutine on by one step, except one held by a WaitForSecondsRealtime
        /// whose end Time.unscaledTime has not reached; a finished one is dropped.
        /// </summary>
        public static void Step()
        {
            foreach (IEnumerator routine in _running.ToArray())
            {
                if (routine.Current is WaitForSecondsRealtime wait && Time.unscaledTime < wait.End) continue;
                if (!routine.MoveNext()) _running.Remove(routine);
            }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>UserData under the game folder, which is the current directory.</summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
