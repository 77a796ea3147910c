// Stand-in for Unity's runtime services: the clock (advanced by StandInEngine.Step, never the wall
// clock), the log (kept in Debug.Lines for tests, also printed), physics overlap queries over
// live objects, layers, and the sprite type the game's inventories name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            frameCount++;
        }
    }

    public static partial class Debug
    {
        /// <summary>Every line logged so far, as "[Level] message".</summary>
        public static readonly List<string> Lines = new List<string>();

        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);

        private static void Write(string level, object message)
        {
            string line = "[" + level + "] " + message;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public partial class Sprite : Object { }

    public partial class Rigidbody : Component { }

    public partial class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
    }

    public partial struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "piece", "terrain", "", "item" };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static partial class Physics
    {
        // Every live collider whose object sits within the radius on a layer in the mask.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            StandInEngine.Objects.Where(o => o.activeInHierarchy && (layerMask & 1 << o.layer) != 0 &&
                (o.transform.position - position).sqrMagnitude <= radius * radius)
                .SelectMany(o => o.GetComponents<Collider>()).ToArray();
    }
}
