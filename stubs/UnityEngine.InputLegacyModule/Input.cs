// Stand-in for UnityEngine.InputLegacyModule: the legacy Input class as state the host or a test sets (Press/Release, mouse), read by the plug-in by reflection.
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    static readonly HashSet<KeyCode> held = new(), down = new();
    static readonly HashSet<int> mouseHeld = new(), mouseDown = new();
    static Input() => Engine.FrameEnd += EndFrame;
    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    public static bool GetMouseButtonDown(int button) => mouseDown.Contains(button);
    public static Vector3 mousePosition { get => Engine.mousePosition; set => Engine.mousePosition = value; }

    public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
    public static void Release(KeyCode key) => held.Remove(key);
    public static void PressMouse(int button) { if (mouseHeld.Add(button)) mouseDown.Add(button); }
    public static void ReleaseMouse(int button) => mouseHeld.Remove(button);
    public static void ReleaseAll() { held.Clear(); mouseHeld.Clear(); EndFrame(); }
    static void EndFrame() { down.Clear(); mouseDown.Clear(); }
}
