// Stand-in for user32's SendInput in the net48 build (no user32 under Mono): it prints each input.
namespace ScreenShare.Client;

internal static class NativeMethods
{
    internal struct INPUT { public uint type; public INPUTUNION u; }
    internal struct INPUTUNION { public MOUSEINPUT mi; public KEYBDINPUT ki; }
    internal struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags; }
    internal struct KEYBDINPUT { public ushort wVk; public uint dwFlags; }

    internal static uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize)
    {
        foreach (var i in pInputs)
            Console.WriteLine(i.type == 0
                ? $"mouse {i.u.mi.dx} {i.u.mi.dy} {i.u.mi.mouseData} 0x{i.u.mi.dwFlags:x}"
                : $"key {i.u.ki.wVk} 0x{i.u.ki.dwFlags:x}");
        return nInputs;
    }
}
