// Stand-in for the Rewired input library: the joysticks read by reflection. Pads, buttons and axes are state the host or a test sets.
using System.Collections.Generic;
using System.Linq;

namespace Rewired;

public static class ReInput
{
    public static ControllerHelper controllers { get; } = new();
}

public sealed class ControllerHelper
{
    public List<Joystick> Joysticks { get; } = new();
    /// <summary>
    /// The pad is found by its position in Joysticks, whereas Rewired's GetJoystick looks a
    /// joystick up by its joystick id.
    /// </summary>
    public Joystick GetJoystick(int index) => index >= 0 && index < Joysticks.Count ? Joysticks[index] : null;
}

public sealed class Joystick
{
    public Joystick(params string[] buttonNames) => Buttons = buttonNames.Select(n => new Button(n)).ToList();
    public List<Button> Buttons { get; }
    public int buttonCount => Buttons.Count;
    public float[] Axes { get; } = new float[2];
    public bool GetButton(int index) => index >= 0 && index < Buttons.Count && Buttons[index].Held;
    public bool GetButtonDown(int index) => index >= 0 && index < Buttons.Count && Buttons[index].Down;
    public float GetAxisRaw(int index) => index >= 0 && index < Axes.Length ? Axes[index] : 0f;
}

public sealed class Button
{
    public Button(string name) => elementIdentifier = new ControllerElementIdentifier { name = name };
    public ControllerElementIdentifier elementIdentifier { get; }
    public bool Held { get; set; }
    public bool Down { get; set; }
}

public sealed class ControllerElementIdentifier
{
    public string name { get; set; }
}
