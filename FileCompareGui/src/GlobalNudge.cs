using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class NudgeBootstrapper
{
    /// <summary>
    /// Runs when the module loads, before any app code, so the hook exists from startup.
    /// </summary>
    [ModuleInitializer]
    public static void Init()
    {
        try { GlobalNudge.Enable(); }
        catch (Exception ) { /* never crash the app */ }
    }
}

internal static class GlobalNudge
{
    /// <summary>
    /// Held in a static field so the delegate stays alive while native code still holds a pointer
    /// to it; a collected delegate would crash the next callback.
    /// </summary>
    private static HookProc _proc;
    private static IntPtr _hook = IntPtr.Zero;

    // Win32
    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string lpModuleName);

    // Low-level hook constants
    private const int WH_KEYBOARD_LL = 13;
    /// <summary>
    /// Arrow keys pressed while Alt is held arrive as WM_SYSKEYDOWN, so both messages must be
    /// checked.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;

    private const int VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28;

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public int vkCode; public int scanCode; public int flags; public int time; public IntPtr dwExtraInfo;
    }

    public static void Enable()
    {
        if (_hook != IntPtr.Zero) return;
        _proc = HookCallback;
        // Thread id 0 with WH_KEYBOARD_LL installs a system-wide hook, so every keystroke on the
        // desktop passes through HookCallback.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        // Clean up on exit
        AppDomain.CurrentDomain.ProcessExit += (_, __) => Disable();
        Application.ApplicationExit += (_, __) => Disable();
    }

    public static void Disable()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        // Reset so the second exit handler does nothing and Enable can hook again.
        _hook = IntPtr.Zero;
    }

    // Modifier helpers
    private static bool AltDown => (Control.ModifierKeys & Keys.Alt) == Keys.Alt;
    private static bool ShiftDown => (Control.ModifierKeys & Keys.Shift) == Keys.Shift;

    /// <summary>
    /// Low-level keyboard hook — fires for every keystroke system-wide, regardless of focus.
    /// Moves the Control under the cursor that belongs to OUR process (buttons, listboxes, labels…)
    /// by 1 px (10 px with Shift) using Alt+Arrow.
    /// </summary>
    private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // A negative nCode must be passed straight on unprocessed.
        if (nCode >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN))
        {
            var kbd = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            int vk = kbd.vkCode;

            if (AltDown && (vk == VK_LEFT || vk == VK_RIGHT || vk == VK_UP || vk == VK_DOWN))
            {
                int step = ShiftDown ? 10 : 1;
                try
                {
                    IntPtr fgHwnd = GetForegroundWindow();
                    // With no foreground window the key is passed on; from here on, Alt+arrow
                    // inside this process is swallowed even when nothing moves.
                    if (fgHwnd == IntPtr.Zero) return CallNextHookEx(_hook, nCode, wParam, lParam);

                    GetWindowThreadProcessId(fgHwnd, out uint pid);
                    // Keys aimed at other processes' windows are always passed on untouched.
                    if ((int)pid != Process.GetCurrentProcess().Id)
                        return CallNextHookEx(_hook, nCode, wParam, lParam);

                    // FromHandle returns null for windows that are not WinForms controls, so the
                    // active form is used instead.
                    var form = Control.FromHandle(fgHwnd) as Form ?? Form.ActiveForm;
                    if (form == null) return (IntPtr)1;

                    Point cursor     = Cursor.Position;
                    Point clientPoint = form.PointToClient(cursor);

                    Control target = FindDeepestAtPoint(form, clientPoint);

                    // Fall back to the form's ActiveControl if cursor is over the form itself
                    if (target is Form)
                    {
                        var active = form.ActiveControl;
                        if (active != null) target = active;
                    }

                    if (target == null || target.Parent == null) return (IntPtr)1;

                    int newX = target.Left, newY = target.Top;
                    if      (vk == VK_LEFT)  newX -= step;
                    else if (vk == VK_RIGHT) newX += step;
                    else if (vk == VK_UP)    newY -= step;
                    else if (vk == VK_DOWN)  newY += step;

                    var parent = target.Parent;
                    // Clamps to the parent. With parent width 200 and target width 50, X stays
                    // within 0..150. A target wider than its parent stays at 0.
                    newX = Math.Max(0, Math.Min(newX, Math.Max(0, parent.ClientSize.Width  - target.Width)));
                    newY = Math.Max(0, Math.Min(newY, Math.Max(0, parent.ClientSize.Height - target.Height)));

                    // The control must be moved on its UI thread.
                    if (form.InvokeRequired)
                        form.BeginInvoke((Action)(() => target.SetBounds(newX, newY, target.Width, target.Height)));
                    else
                        target.SetBounds(newX, newY, target.Width, target.Height);

                    return (IntPtr)1;   // consume the key; don't let it reach anything else
                }
                catch (Exception) { return (IntPtr)1; }
            }
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Recursively descend the form's control tree to find the deepest Control
    /// whose bounds contain <paramref name="clientPoint"/> (coordinates relative to root).
    /// Invisible, disabled and transparent controls are skipped.
    /// </summary>
    private static Control FindDeepestAtPoint(Control root, Point clientPoint)
    {
        var current = root;
        var pt = clientPoint;

        while (true)
        {
            // Only recurse into visible, enabled, non-transparent children
            var child = current.GetChildAtPoint(pt,
                GetChildAtPointSkip.Invisible | GetChildAtPointSkip.Disabled | GetChildAtPointSkip.Transparent);
            if (child == null) break;

            // Left and Top are relative to the parent's client area, so subtracting them turns the
            // point into the child's coordinates.
            pt.Offset(-child.Left, -child.Top);
            current = child;
        }

        return current;
    }
}
