using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using static ScreenShare.Client.NativeMethods;

namespace ScreenShare.Client;

// Tittarens mus och tangentbord på den delade skärmen, via SendInput.
public sealed class InputInjector
{
    private const uint Move = 0x0001, Wheel = 0x0800, VirtualDesk = 0x4000, Absolute = 0x8000, KeyUp = 0x0002;
    // Nedtryckning för webbläsarens knappar 0 (vänster), 1 (mitten) och 2 (höger); släppet är flaggan gånger två.
    private static readonly uint[] ButtonDown = { 0x0002, 0x0020, 0x0008 };

    private readonly Rectangle _bounds;
    private readonly HashSet<int> _buttons = new();
    private readonly HashSet<ushort> _keys = new();

    public InputInjector(Rectangle bounds) => _bounds = bounds;

    public void Apply(JsonNode e)
    {
        var t = (string?)e["t"];
        var b = (int?)e["b"] ?? 0;
        var k = (ushort)((int?)e["k"] ?? 0);
        if (t == "move") Mouse(e, 0);
        else if (t is "down" or "up" && b is >= 0 and <= 2)
        {
            if (t == "down") _buttons.Add(b); else _buttons.Remove(b);
            Mouse(e, t == "down" ? ButtonDown[b] : ButtonDown[b] * 2);
        }
        // Webbläsarens positiva steg går nedåt, Windows positiva uppåt.
        else if (t == "wheel") Mouse(e, Wheel, (int)(-((double?)e["d"] ?? 0) * 120));
        else if (t is "keydown" or "keyup")
        {
            if (t == "keydown") _keys.Add(k); else _keys.Remove(k);
            Key(k, t == "keyup");
        }
    }

    // Släpper det som hålls nere, och bara det.
    public void ReleaseAll()
    {
        foreach (var b in _buttons) Send(new INPUT { u = new INPUTUNION { mi = new MOUSEINPUT { dwFlags = ButtonDown[b] * 2 } } });
        foreach (var k in _keys) Key(k, true);
        _buttons.Clear();
        _keys.Clear();
    }

    // Punkten hålls inom den delade skärmen och räknas om till hela skrivbordets 0–65535.
    private void Mouse(JsonNode e, uint flags, int data = 0)
    {
        var x = _bounds.Left + Math.Min(Math.Max((double?)e["x"] ?? 0, 0), 1) * (_bounds.Width - 1);
        var y = _bounds.Top + Math.Min(Math.Max((double?)e["y"] ?? 0, 0), 1) * (_bounds.Height - 1);
        var desk = SystemInformation.VirtualScreen;
        var mi = new MOUSEINPUT
        {
            dx = (int)Math.Round((x - desk.Left) * 65535 / (desk.Width - 1)),
            dy = (int)Math.Round((y - desk.Top) * 65535 / (desk.Height - 1)),
            mouseData = data,
            dwFlags = flags | Move | Absolute | VirtualDesk,
        };
        Send(new INPUT { u = new INPUTUNION { mi = mi } });
    }

    private static void Key(ushort k, bool up) =>
        Send(new INPUT { type = 1, u = new INPUTUNION { ki = new KEYBDINPUT { wVk = k, dwFlags = up ? KeyUp : 0 } } });

    private static void Send(INPUT input) => SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
}
