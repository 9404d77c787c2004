/*
 * Hosts the dashboard page in a Sciter window. Main first rewrites ui/live-data.js from
 * LiveData.Build, then gets the API table from sciter.dll and binds two of its entries as
 * delegates through Fn. It then creates and titles the window, sets its icon, loads dashboard.htm
 * and runs the Win32 message loop on this thread until the loop ends. Each failure shows an error
 * box and returns its own exit code: 1 for no API, 2 for no window, 3 for a failed load and 9 for
 * any exception, with 0 after a normal close.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;

internal static class Program {
    [DllImport("sciter.dll", EntryPoint = "SciterAPI", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SciterAPI();

    [DllImport("user32.dll")] private static extern bool GetMessage(out MSG msg, IntPtr hWnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool UpdateWindow(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool SetWindowText(IntPtr hWnd, string text);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadImage(IntPtr hinst, string name, uint type, int cx, int cy, uint load);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    private const int SW_SHOWNORMAL = 1;
    private const uint WM_SETICON = 0x0080;
    private const int ICON_SMALL = 0;
    private const int ICON_BIG = 1;
    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x00000010;
    private const uint MB_ICONERROR = 0x00000010;

    /// <summary>
    /// Table entries are pointer-sized slots after an 8-byte header, and the first 4 bytes of that
    /// header hold the version read in Main; in a 64-bit process index 30 is read at offset 8 + 30
    /// * 8 = 248.
    /// </summary>
    private static IntPtr Fn(IntPtr api, int index) {
        return Marshal.ReadIntPtr(api, 8 + index * IntPtr.Size);
    }

    /// <summary>
    /// The calling convention and character set must match the table entry each delegate wraps, or
    /// the call corrupts the stack or garbles the path string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate IntPtr FnCreateWindow(uint flags, ref RECT frame, IntPtr wdelegate, IntPtr wdelegateParam, IntPtr parent);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate bool FnLoadFile(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string filename);

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int x; public int y; }
    /// <summary>
    /// Field order mirrors the Win32 MSG layout that GetMessage fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public POINT pt; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int left, top, right, bottom; }

    [STAThread]
    private static int Main() {
        try {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string uiDir = Path.Combine(appDir, "ui");
            string htmPath = Path.Combine(uiDir, "dashboard.htm");
            string iconPath = Path.Combine(appDir, "SurfGuard.ico");

            // Refresh the live-data snapshot before the window loads.
            try { File.WriteAllText(Path.Combine(uiDir, "live-data.js"), LiveData.Build(appDir)); } catch {}

            IntPtr api = SciterAPI();
            if (api == IntPtr.Zero) {
                MsgBox("SciterAPI() returned null \u2014 sciter.dll not loaded.");
                return 1;
            }
            // The version is used only in the window-creation error text.
            uint ver = (uint)Marshal.ReadInt32(api, 0);

            var fnCreate = (FnCreateWindow)Marshal.GetDelegateForFunctionPointer(Fn(api, 30), typeof(FnCreateWindow));
            var fnLoad = (FnLoadFile)Marshal.GetDelegateForFunctionPointer(Fn(api, 6), typeof(FnLoadFile));

            // 0x0080 makes it the main window: closing it posts the quit message that ends the loop.
            uint flags = 0x3000u | 0x0072u | 0x0080u;
            // Screen coordinates place the window at left 100, top 60, with a 1200 by 860 frame.
            RECT r; r.left = 100; r.top = 60; r.right = 1300; r.bottom = 920;

            // No delegate and no parent are passed, so the window is top-level and has no host
            // callback.
            IntPtr hwnd = fnCreate(flags, ref r, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (hwnd == IntPtr.Zero) { MsgBox("SciterCreateWindow failed (api v" + ver + ")."); return 2; }

            SetWindowText(hwnd, "Surf Guard DNS");

            if (File.Exists(iconPath)) {
                // Zero sizes with LR_LOADFROMFILE load the icon from the file at its own size; a
                // failed load leaves the default icon in place.
                IntPtr hIcon = LoadImage(IntPtr.Zero, iconPath, IMAGE_ICON, 0, 0, LR_LOADFROMFILE);
                if (hIcon != IntPtr.Zero) {
                    // The big icon serves Alt+Tab and the taskbar, and the small one the title
                    // bar.
                    SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_BIG, hIcon);
                    SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_SMALL, hIcon);
                }
            }

            // The page is loaded before the window is shown, so it first appears with its content.
            if (!fnLoad(hwnd, htmPath)) { MsgBox("SciterLoadFile failed for:\n" + htmPath); return 3; }

            ShowWindow(hwnd, SW_SHOWNORMAL);
            UpdateWindow(hwnd);

            MSG m;
            // GetMessage returns false once the quit message arrives, which ends the loop.
            while (GetMessage(out m, IntPtr.Zero, 0, 0)) {
                TranslateMessage(ref m);
                DispatchMessage(ref m);
            }
            return 0;
        } catch (Exception ex) {
            MsgBox("Host error:\n" + ex.ToString());
            return 9;
        }
    }

    /// <summary>
    /// Shows an owner-less error box captioned with the application title; every failure path calls
    /// it before returning.
    /// </summary>
    private static void MsgBox(string s) {
        MessageBox(IntPtr.Zero, s, "Surf Guard DNS", MB_ICONERROR);
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr h, string text, string caption, uint type);
}
