using System.Runtime.InteropServices;

namespace RdpClient.Rdp;

/// <summary>
/// Synthesised key presses for when the control refuses its own SendKeys. The Remote Desktop
/// session reads Ctrl+Alt+End as Ctrl+Alt+Del, and the focused control forwards it there.
/// </summary>
internal static class NativeKeys
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x1;
    private const uint KeyEventKeyUp = 0x2;
    private const ushort VkControl = 0x11;
    private const ushort VkMenu = 0x12;
    private const ushort VkEnd = 0x23;

    /// <summary>
    /// Presses Ctrl, Alt and End and releases them in reverse order. Returns false, never throws,
    /// when Windows did not take all six inputs.
    /// </summary>
    internal static bool SendCtrlAltEnd()
    {
        try
        {
            Input[] inputs =
            {
                Key(VkControl, 0), Key(VkMenu, 0), Key(VkEnd, KeyEventExtendedKey),
                Key(VkEnd, KeyEventExtendedKey | KeyEventKeyUp), Key(VkMenu, KeyEventKeyUp), Key(VkControl, KeyEventKeyUp),
            };
            return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static Input Key(ushort vk, uint flags) =>
        new() { Type = InputKeyboard, U = new InputUnion { Ki = new KeybdInput { Vk = vk, Flags = flags } } };

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// SendInput rejects a wrong size, and the union's largest member (the mouse input, with a
    /// pointer-sized field) sets it: 40 bytes on x64, 28 on x86. So all three members are declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion U;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mi;
        [FieldOffset(0)] public KeybdInput Ki;
        [FieldOffset(0)] public HardwareInput Hi;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HardwareInput
    {
        public uint Msg;
        public ushort ParamL;
        public ushort ParamH;
    }
}
