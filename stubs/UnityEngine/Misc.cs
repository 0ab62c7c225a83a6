// Stand-in for Unity's Time, Input, Debug and small asset/physics types (the engine is not available here); written from CraftFrom's callers.
namespace UnityEngine;

public static partial class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float realtimeSinceStartup { get; private set; }
    public static float fixedTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float dt, bool reset = false)
    {
        if (reset) { time = unscaledTime = realtimeSinceStartup = fixedTime = 0f; frameCount = 0; dt = 0f; }
        else frameCount++;
        deltaTime = dt;
        // realtimeSinceStartup and fixedTime move only by frame steps here; in Unity the first
        // follows the wall clock and the second moves in fixed-timestep steps.
        time += dt; unscaledTime += dt; realtimeSinceStartup += dt; fixedTime += dt;
    }
}

public static partial class Input
{
    private static readonly HashSet<KeyCode> Held = new();
    public static bool GetKey(KeyCode key) => Held.Contains(key);

    /// Stand-in only: the host holds or releases a key.
    public static void SetKey(KeyCode key, bool held)
    {
        if (held) Held.Add(key);
        else Held.Remove(key);
    }
    internal static void Clear() => Held.Clear();
}

/// <summary>
/// Members number from zero in order here, so their int values differ from Unity's KeyCode values.
/// </summary>
public enum KeyCode
{
    None, Backspace, Tab, Return, Escape, Space, Delete,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    UpArrow, DownArrow, RightArrow, LeftArrow, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightApple, LeftApple, LeftWindows, RightWindows,
    Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}

public static partial class Debug
{
    /// Stand-in only: where log lines go (the host or tests may replace it).
    public static Action<string> Sink = line => Console.Error.WriteLine(line);
    public static void Log(object message) => Sink("[Info] " + message);
    public static void LogWarning(object message) => Sink("[Warning] " + message);
    public static void LogError(object message) => Sink("[Error] " + message);
    public static void LogException(Exception exception) => Sink("[Exception] " + exception);
}

public partial class ScriptableObject : Object { }
public partial class Sprite : Object { }
public partial class Rigidbody : Component { }
