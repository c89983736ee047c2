// Start of the CAD stand-in, called through edge-js like the project: Start({ name, version })
// makes one CAD instance (Cad.cs) with its window and one blank drawing, registers it in the
// running object table (RunningObjectTable.cs) under "!<name>.Application.<n>" and returns
// that moniker. It also stands behind the window calls of libuser32.so (user32.c): each is
// answered by the instance that owns the handle. Window({ hwnd }) tells a test what the
// window shows: whether it is visible and the foreground one.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CadStub
{
    public class Host
    {
        private delegate uint ThreadProcessIdCallback(IntPtr hWnd, out uint processId);
        private delegate bool ForegroundCallback(IntPtr hWnd);
        private delegate bool PostMessageCallback(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern void SetWindowCallbacks(ThreadProcessIdCallback threadProcessId, ForegroundCallback foreground, PostMessageCallback postMessage);

        // Kept here so that the collector leaves the callbacks that libuser32.so holds.
        private static readonly ThreadProcessIdCallback threadProcessId = ThreadProcessId;
        private static readonly ForegroundCallback foreground = SetForeground;
        private static readonly PostMessageCallback postMessage = PostMessage;
        private static readonly Dictionary<int, Application> windows = new Dictionary<int, Application>();
        private static int foregroundWindow;

        public Task<object> Start(dynamic input)
        {
            if (windows.Count == 0) SetWindowCallbacks(threadProcessId, foreground, postMessage);
            int n = windows.Count + 1;
            var application = new Application((string)input.name, (string)input.version, 0x10000 + 2 * n);
            windows[application.HWND] = application;
            string moniker = "!" + application.Name + ".Application." + n;
            RunningObjectTable.Instance.Register(0, application, new ItemMoniker(moniker));
            return Task.FromResult<object>(moniker);
        }

        public Task<object> Window(dynamic input)
        {
            int hwnd = (int)input.hwnd;
            return Task.FromResult<object>(new Dictionary<string, object> {
                { "visible", windows[hwnd].Visible },
                { "foreground", foregroundWindow == hwnd }
            });
        }

        private static uint ThreadProcessId(IntPtr hWnd, out uint processId)
        {
            Application application;
            bool known = windows.TryGetValue((int)hWnd, out application);
            processId = known ? (uint)Process.GetCurrentProcess().Id : 0;
            return known ? (uint)application.ThreadId : 0;
        }

        /// <summary>
        /// Any known window gets the foreground here. Windows can refuse it to a process that may
        /// not set the foreground, and then returns false.
        /// </summary>
        private static bool SetForeground(IntPtr hWnd)
        {
            if (!windows.ContainsKey((int)hWnd)) return false;
            foregroundWindow = (int)hWnd;
            return true;
        }

        private static bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            Application application;
            if (!windows.TryGetValue((int)hWnd, out application)) return false;
            // Other messages are accepted and dropped, while Windows would queue them for the
            // window.
            if (msg == 0x100) application.KeyDown((int)wParam); // WM_KEYDOWN
            return true;
        }
    }
}
