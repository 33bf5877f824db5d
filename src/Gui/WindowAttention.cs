using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrataDex.Gui
{
    /// <summary>
    /// Brings a window to the operator's attention. Best effort on every path: the user32 calls
    /// exist only on Windows, elsewhere the managed Form calls stand in and flashing is left out.
    /// </summary>
    internal static class WindowAttention
    {
        /// <summary>
        /// ASFW_ANY: lets any process take the foreground, not one chosen by id.
        /// </summary>
        private const int AsfwAny = -1;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;
        private const uint FlashwStop = 0;
        private const uint FlashwAll = 0x3;
        private const uint FlashwTimerNoFg = 0xC;
        /// <summary>
        /// HWND_TOP: places the window at the top of the z-order.
        /// </summary>
        private static readonly IntPtr HwndTop = IntPtr.Zero;

        private static bool OnWindows
        {
            // Every user32 call sits behind this check.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>Hands this process's foreground right on to the window about to open.</summary>
        public static void LetNextWindowTakeForeground()
        {
            if (!OnWindows) { return; }
            // The result is ignored; a refusal or a failed call changes nothing.
            try { AllowSetForegroundWindow(AsfwAny); }
            catch (Exception) { }
        }

        public static void BringToForeground(IntPtr hwnd)
        {
            try
            {
                // Windows may refuse the foreground change; the result is ignored.
                if (OnWindows) { SetForegroundWindow(hwnd); return; }
                Form form = Control.FromHandle(hwnd) as Form;
                if (form != null) { form.Activate(); }
            }
            catch (Exception) { }
        }

        public static void RaiseWithoutStealingFocus(IntPtr hwnd)
        {
            try
            {
                // The zero position and size are ignored because of NoMove and NoSize; NoActivate
                // leaves the focus where it was.
                if (OnWindows) { SetWindowPos(hwnd, HwndTop, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate); return; }
                Control control = Control.FromHandle(hwnd);
                if (control != null) { control.BringToFront(); }
            }
            catch (Exception) { }
        }

        public static void Flash(IntPtr hwnd)
        {
            // FLASHW_ALL with FLASHW_TIMERNOFG flashes caption and taskbar button until the window
            // comes to the foreground.
            FlashWith(hwnd, FlashwAll | FlashwTimerNoFg);
        }

        public static void StopFlashing(IntPtr hwnd)
        {
            FlashWith(hwnd, FlashwStop);
        }

        private static void FlashWith(IntPtr hwnd, uint flags)
        {
            if (!OnWindows) { return; }
            try
            {
                FLASHWINFO info = new FLASHWINFO();
                // cbSize must hold the struct size. uCount and dwTimeout stay 0, which leaves the
                // default blink rate.
                info.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
                info.hwnd = hwnd;
                info.dwFlags = flags;
                FlashWindowEx(ref info);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sequential layout keeps the field order the native FLASHWINFO expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO info);
    }
}
