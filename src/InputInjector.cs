using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using static ScreenShare.Client.NativeMethods;

namespace ScreenShare.Client;

// Tittarens mus och tangentbord på den delade skärmen, via SendInput.
public sealed class InputInjector(Rectangle bounds)
{
    // Knapparnas nedtryckning i webbläsarens ordning; släppet är flaggan gånger två.
    private const uint AbsoluteMove = 0xC001, Wheel = 0x0800, KeyUp = 0x0002;
    private static readonly uint[] ButtonDown = { 0x0002, 0x0020, 0x0008 };

    /// <summary>
    /// Held buttons and keys, so ReleaseAll can lift them.
    /// </summary>
    private readonly HashSet<int> _buttons = new();
    private readonly HashSet<ushort> _keys = new();

    public void Apply(JsonNode e)
    {
        var t = (string?)e["t"];
        // Missing fields count as 0; b is range-checked before it indexes ButtonDown.
        var b = (int?)e["b"] ?? 0;
        var k = (ushort)((int?)e["k"] ?? 0);
        if (t == "move") Mouse(e, AbsoluteMove);
        else if (t is "down" or "up" && b is >= 0 and <= 2)
        {
            if (t == "down") _buttons.Add(b); else _buttons.Remove(b);
            Mouse(e, AbsoluteMove | ButtonDown[b] * (t == "down" ? 1u : 2u));
        }
        // Webbläsarens positiva steg går nedåt, Windows positiva uppåt.
        else if (t == "wheel") Mouse(e, AbsoluteMove | Wheel, (int)(-((double?)e["d"] ?? 0) * 120));
        else if (t is "keydown" or "keyup")
        {
            if (t == "keydown") _keys.Add(k); else _keys.Remove(k);
            Key(k, t == "keyup");
        }
    }

    public void ReleaseAll()
    {
        // No move flag, so dx and dy are ignored and the pointer stays put.
        foreach (var b in _buttons) Send(new INPUT { u = new INPUTUNION { mi = new MOUSEINPUT { dwFlags = ButtonDown[b] * 2 } } });
        foreach (var k in _keys) Key(k, true);
        _buttons.Clear();
        _keys.Clear();
    }

    // Inom den delade skärmen, i hela skrivbordets 0–65535.
    private void Mouse(JsonNode e, uint flags, int data = 0)
    {
        var desk = SystemInformation.VirtualScreen;
        // x and y are clamped to 0–1. For example, x 0.5 on a 1920-wide screen at the desktop's
        // left edge gives 959.5, so dx = round(959.5 × 65535 / 1919) = 32768.
        var x = bounds.Left + Math.Min(Math.Max((double?)e["x"] ?? 0, 0), 1) * (bounds.Width - 1) - desk.Left;
        var y = bounds.Top + Math.Min(Math.Max((double?)e["y"] ?? 0, 0), 1) * (bounds.Height - 1) - desk.Top;
        var dx = (int)Math.Round(x * 65535 / (desk.Width - 1));
        var dy = (int)Math.Round(y * 65535 / (desk.Height - 1));
        Send(new INPUT { u = new INPUTUNION { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } } });
    }

    private static void Key(ushort k, bool up) =>
        Send(new INPUT { type = 1, u = new INPUTUNION { ki = new KEYBDINPUT { wVk = k, dwFlags = up ? KeyUp : 0 } } });

    private static void Send(INPUT input) => SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
}
