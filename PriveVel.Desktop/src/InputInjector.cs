using System.Runtime.InteropServices;
using PriveVel.Core;

namespace PriveVel.Desktop;

/// <summary>
/// Applies a viewer's input on the shared (primary) screen through user32, and remembers the
/// buttons and keys it holds down so that ReleaseAll lets go of them.
/// </summary>
internal sealed class InputInjector
{
    private const uint MouseWheel = 0x0800;
    private const uint KeyUp = 0x0002;
    /// <summary>Left, right and middle button down flags; each up flag is the next bit.</summary>
    private static readonly uint[] ButtonDown = [0x0002, 0x0008, 0x0020];

    private readonly HashSet<int> _buttons = [];
    private readonly HashSet<int> _keys = [];

    public void Apply(InputCommand command)
    {
        switch (command.Kind)
        {
            case "move":
                var screen = Screen.PrimaryScreen!.Bounds;
                SetCursorPos(
                    screen.Left + (int)Math.Round(Math.Max(0, Math.Min(1, command.X)) * (screen.Width - 1)),
                    screen.Top + (int)Math.Round(Math.Max(0, Math.Min(1, command.Y)) * (screen.Height - 1)));
                break;
            case "down" when command.Value is >= 0 and <= 2:
                _buttons.Add(command.Value);
                mouse_event(ButtonDown[command.Value], 0, 0, 0, UIntPtr.Zero);
                break;
            case "up" when command.Value is >= 0 and <= 2:
                _buttons.Remove(command.Value);
                mouse_event(ButtonDown[command.Value] << 1, 0, 0, 0, UIntPtr.Zero);
                break;
            case "wheel":
                mouse_event(MouseWheel, 0, 0, command.Value, UIntPtr.Zero);
                break;
            case "keyDown" when command.Value is > 0 and < 256:
                _keys.Add(command.Value);
                keybd_event((byte)command.Value, 0, 0, UIntPtr.Zero);
                break;
            case "keyUp" when command.Value is > 0 and < 256:
                _keys.Remove(command.Value);
                keybd_event((byte)command.Value, 0, KeyUp, UIntPtr.Zero);
                break;
            case "releaseAll":
                ReleaseAll();
                break;
        }
    }

    public void ReleaseAll()
    {
        foreach (var button in _buttons) mouse_event(ButtonDown[button] << 1, 0, 0, 0, UIntPtr.Zero);
        foreach (var key in _keys) keybd_event((byte)key, 0, KeyUp, UIntPtr.Zero);
        _buttons.Clear();
        _keys.Clear();
    }

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);
}
