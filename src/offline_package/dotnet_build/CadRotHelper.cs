/*
 * Lists the entries of the COM Running Object Table with each moniker's display name, and adds
 * window handle, process id and version when the bound object looks like a CAD application.
 * EnumerateAll walks the table one moniker at a time, binds each one to its live object and passes
 * that object to DetectApp, which reads it late-bound through dynamic. The results come back as a
 * list of string-keyed dictionaries inside an already completed Task.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace CadRotHelper
{
    public class RotEnumerator
    {
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(uint reserved, out IRunningObjectTable prot);

        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Returns a fixed label when Name contains one of four product strings, ignoring case and
        /// checking them in order. Otherwise it returns Name, or the literal fallback if Name is
        /// null, provided Version can be read and is not null. A failure reading Name gives null.
        /// </summary>
        private static string DetectApp(dynamic app)
        {
            if (app == null) return null;
            try
            {
                string name = app.Name;
                if (name != null)
                {
                    if (name.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "AutoCAD";
                    if (name.IndexOf("ZWCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "ZWCAD";
                    if (name.IndexOf("GStarCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "GStarCAD";
                    if (name.IndexOf("BricsCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "BricsCAD";
                }
                try
                {
                    string ver = app.Version;
                    if (ver != null) return name ?? "CADApp";
                }
                catch { }
            }
            catch { }
            return null;
        }

        public Task<object> EnumerateAll(dynamic input)
        {
            var result = new List<Dictionary<string, object>>();
            IRunningObjectTable rot;
            GetRunningObjectTable(0, out rot);
            IEnumMoniker enumMoniker;
            rot.EnumRunning(out enumMoniker);

            // Next fills this one-slot array with one moniker per call and returns 0 while it
            // still delivers an item.
            IMoniker[] monikers = new IMoniker[1];
            IntPtr fetched = Marshal.AllocHGlobal(4);

            while (enumMoniker.Next(1, monikers, fetched) == 0)
            {
                IBindCtx bindCtx;
                CreateBindCtx(0, out bindCtx);
                string objName = null;
                monikers[0].GetDisplayName(bindCtx, null, out objName);

                // An exception on any entry drops only that entry, and the loop goes on.
                try
                {
                    object obj;
                    rot.GetObject(monikers[0], out obj);
                    string appName = null;
                    int hwnd = 0;
                    uint pid = 0;
                    string version = "";
                    if (obj != null)
                    {
                        dynamic dynObj = obj;
                        appName = DetectApp(dynObj);
                        // Objects that DetectApp rejects are still listed, with a null appName,
                        // zero pid and hwnd, and an empty version.
                        if (appName != null)
                        {
                            try { hwnd = (int)dynObj.HWND; } catch { }
                            if (hwnd != 0)
                            {
                                // The process id is looked up only from a non-zero window handle,
                                // so it stays 0 when HWND can't be read.
                                GetWindowThreadProcessId((IntPtr)hwnd, out pid);
                            }
                            try { version = dynObj.Version.ToString(); } catch { }
                        }
                    }

                    result.Add(new Dictionary<string, object>
                    {
                        { "name", objName ?? "" },
                        { "appName", appName },
                        { "pid", (int)pid },
                        { "hwnd", hwnd },
                        { "version", version }
                    });
                }
                catch { }
            }

            Marshal.FreeHGlobal(fetched);
            // All the work is done synchronously before this return.
            return Task.FromResult<object>(result);
        }
    }
}
