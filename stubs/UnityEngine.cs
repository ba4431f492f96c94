// Stand-in for the Unity engine: only the members that the plug-in and the example call.
using System.Reflection;

namespace UnityEngine
{
    public class GameObject
    {
        public string name;
    }

    public class MonoBehaviour
    {
        /// <summary>Calls this component's method of that name, private or not, as the engine calls Awake, Update and OnDestroy.</summary>
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Time
    {
        /// <summary>Seconds since the last frame; the host sets it before each Update.</summary>
        public static float deltaTime { get; set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
