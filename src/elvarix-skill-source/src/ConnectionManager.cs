/*
 * Keeps live COM automation objects for running CAD applications, found by exact display name in
 * the Running Object Table, and runs operations on them by a key the caller chooses. RotConnect
 * must run first for a key: it stores the object in a shared static dictionary that every other
 * Rot method looks up, and RotDisconnect drops it again. Each operation returns an already
 * completed Task holding a string-keyed dictionary, and reports results through success/error or
 * status fields rather than by throwing. RotSendWithResult builds on plain command sending: it
 * writes LISP files to a temp folder under the user profile, has CAD load them, and polls for a
 * result file that the CAD side writes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CadRotHelper
{
    /// <summary>
    /// The methods are instance methods, but the dictionary they share is static, so every instance
    /// of this class sees the same connections.
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// Maps a caller key to one CAD application object. Reconnecting with the same key replaces
        /// the entry. When a key is absent, each operation reports "Not connected" or a neutral
        /// status such as not busy, no document.
        /// </summary>
        private static readonly Dictionary<string, object> _connections = new Dictionary<string, object>();

        // ===== ROT / Win32 API =====

        [DllImport("ole32.dll", EntryPoint = "GetRunningObjectTable")]
        private static extern int GetRunningObjectTable(uint reserved, out IRunningObjectTable prot);

        /// <summary>
        /// Provides the bind context that GetDisplayName needs when the ROT monikers are scanned.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "CreateBindCtx")]
        private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The return value is the window's thread id, and the out parameter is the process id.
        /// Only the process id is used.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Queues a message on the window's thread and returns without waiting for it to be
        /// handled.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Deletes each path that is non-null and exists, and swallows errors file by file so one
        /// locked file does not stop the rest. Null entries come from temp paths that were not yet
        /// assigned when an error occurred.
        /// </summary>
        private static void CleanupFiles(params string[] files)
        {
            foreach (var file in files)
            {
                try
                {
                    if (file != null && File.Exists(file))
                        File.Delete(file);
                }
                catch { }
            }
        }

        // ===== 核心 API =====

        private static string DetectPlatform(dynamic cad)
        {
            // Maps the application's Name to a platform tag by case-insensitive substring search.
            // The four checks run in a fixed order and the first match wins. A null name, a
            // failing property read or no match all fall through to the first tag as the default.
            try
            {
                string name = cad.Name;
                if (name != null)
                {
                    if (name.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "AutoCAD";
                    if (name.IndexOf("ZWCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "ZWCAD";
                    if (name.IndexOf("GStarCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "GStarCAD";
                    if (name.IndexOf("BricsCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "BricsCAD";
                }
            }
            catch { }
            
            return "AutoCAD";
        }

        // ===== 核心：连接 =====
        public Task<object> RotConnect(dynamic input)
        {
            // The moniker must match a ROT display name exactly, because the comparison below is
            // plain ordinal string equality.
            string key = (string)input.key;
            string moniker = (string)input.moniker;

            // The old entry is dropped before the search. A reconnect that finds nothing therefore
            // leaves the key disconnected, not pointing at the previous object.
            if (_connections.ContainsKey(key))
            {
                _connections.Remove(key);
            }

            IRunningObjectTable rot;
            GetRunningObjectTable(0, out rot);
            IEnumMoniker monikerEnum;
            rot.EnumRunning(out monikerEnum);

            IMoniker[] monikers = new IMoniker[1];
            // This four-byte unmanaged buffer receives the fetched count from Next. It is freed
            // before each of the two returns below.
            IntPtr fetched = Marshal.AllocHGlobal(4);

            // Next returns 0 (S_OK) only when it fetched the one moniker requested, so the loop
            // stops once the table is exhausted.
            while (monikerEnum.Next(1, monikers, fetched) == 0)
            {
                IBindCtx bindCtx;
                // A fresh bind context is created for each moniker before its display name is
                // read.
                CreateBindCtx(0, out bindCtx);
                string displayName;
                monikers[0].GetDisplayName(bindCtx, null, out displayName);

                if (displayName == moniker)
                {
                    object cadObj;
                    rot.GetObject(monikers[0], out cadObj);
                    
                    // If GetObject yields null, the scan simply goes on to the next moniker
                    // instead of failing.
                    if (cadObj != null)
                    {
                        dynamic storedCad = cadObj;
                        _connections[key] = storedCad;
                        
                        // 检测平台和版本
                        string platform = DetectPlatform(storedCad);
                        // Version and HWND are optional. A failing read leaves an empty version or
                        // a zero handle, and the connect still succeeds.
                        string version = "";
                        try
                        {
                            version = storedCad.Version.ToString();
                        }
                        catch { }
                        
                        // 获取进程 ID
                        int hwnd = 0;
                        try
                        {
                            hwnd = (int)storedCad.HWND;
                        }
                        catch { }

                        uint processId = 0;
                        // With no window handle the process id stays 0, so the caller gets pid 0
                        // rather than an error.
                        if (hwnd != 0)
                        {
                            GetWindowThreadProcessId((IntPtr)hwnd, out processId);
                        }
                        
                        Marshal.FreeHGlobal(fetched);
                        return Task.FromResult<object>(new Dictionary<string, object> {
                            { "success", true },
                            { "platform", platform },
                            { "version", version },
                            { "pid", (int)processId }
                        });
                    }
                }
            }

            Marshal.FreeHGlobal(fetched);
            return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "ROT moniker not found: " + moniker } });
        }

        /// <summary>
        /// Removing an absent key does nothing, so this reports success whether or not the key was
        /// connected. The object is only dropped from the dictionary.
        /// </summary>
        public Task<object> RotDisconnect(dynamic input)
        {
            string key = (string)input.key;
            _connections.Remove(key);
            return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
        }

        // ===== 发送命令 =====
        public Task<object> RotSendCommand(dynamic input)
        {
            string key = (string)input.key;
            // A newline is appended so the text is submitted as a finished command line; for
            // example, "(princ 1)" is sent as "(princ 1)\n".
            string code = input.code + "\n";

            object cadObject;
            if (!_connections.TryGetValue(key, out cadObject))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "Not connected" } });
            }
            dynamic cad = cadObject;

            try
            {
                dynamic activeDoc = cad.ActiveDocument;
                if (activeDoc == null)
                {
                    return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "No active document" } });
                }

                // Nothing here waits for the command to finish or reads its output. Success means
                // only that the call did not throw.
                activeDoc.SendCommand(code);
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", ex.Message } });
            }
        }

        // ===== 发送命令并获取结果（通过结果文件）=====
        public Task<object> RotSendWithResult(dynamic input)
        {
            string key = (string)input.key;
            string code = (string)input.code;
            // An absent encoding becomes an empty string, which selects the automatic UTF-8/GBK
            // detection further down.
            string encoding = (input.encoding ?? "").ToString();

            // The paths start out null so the outer catch can hand all three to CleanupFiles,
            // whichever step failed.
            string resultFile = null;
            string codeFile = null;
            string userFile = null;
            
            try
            {
                object cadObject;
                if (!_connections.TryGetValue(key, out cadObject))
                {
                    return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "Not connected" } });
                }
                dynamic cad = cadObject;

                // The folder under the user profile is created on demand. CreateDirectory does
                // nothing if it already exists.
                var tmpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "@lisp", "tmp");
                Directory.CreateDirectory(tmpDir);

                // 生成返回文件路径
                resultFile = Path.Combine(tmpDir, "elvarix_result_" + Guid.NewGuid().ToString("N") + ".txt");

                // 生成随机 ID 的临时文件
                var prefix = Guid.NewGuid().ToString("N");
                // The user file and the code file share one GUID prefix, while the result file
                // gets its own GUID, so separate calls work on distinct file names.
                userFile = Path.Combine(tmpDir, "elvarix_user_" + prefix + ".lsp");
                codeFile = Path.Combine(tmpDir, "elvarix_code_" + prefix + ".lsp");

                // 写入用户代码
                File.WriteAllText(userFile, code, Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage));

                // 写入执行代码：(load) 后删除用户代码文件，再建结果文件写入结果
                var codeContent = "(progn" +
                    "(setq r(vl-catch-all-apply '(lambda ()(load \"" + userFile.Replace("\\", "\\\\") + "\"))))" +
                    "(vl-file-delete \"" + userFile.Replace("\\", "\\\\") + "\")" +
                    "(setq f(open \"" + resultFile.Replace("\\", "\\\\") + "\" \"w\"))" +
                    "(if (vl-catch-all-error-p r)(princ(strcat \"ERROR:\"(vl-catch-all-error-message r)) f)(princ r f))" +
                    "(close f)(princ))";

                // Both LISP files use the current culture's ANSI code page. The wrapper loads the
                // user file inside vl-catch-all-apply, which turns a LISP error into a value, then
                // deletes the user file. It then opens the result file and princs either "ERROR:"
                // plus the error message or the value. Backslashes are doubled for LISP string
                // literals, so C:\tmp\a.lsp becomes C:\\tmp\\a.lsp.
                File.WriteAllText(codeFile, codeContent, Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage));

                dynamic activeDoc = cad.ActiveDocument;
                // If there is no active document, the call ends with an error before any command
                // is sent to CAD.
                if (activeDoc == null)
                {
                    return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "No active document" } });
                }

                // Sends a one-line form that loads the wrapper and then deletes it, so the code
                // file removes itself once CAD has run it.
                activeDoc.SendCommand("(progn(load \"" + codeFile.Replace("\\", "\\\\") + "\")(vl-file-delete \"" + codeFile.Replace("\\", "\\\\") + "\"))\n");

                // 等待结果文件
                var maxWait = 10;
                // Polls up to 10 times at 200 ms intervals, about 2 seconds in all. The wait ends
                // as soon as the file exists, even if the CAD side has not finished writing it.
                while (maxWait > 0 && !File.Exists(resultFile))
                {
                    Thread.Sleep(200);
                    maxWait--;
                }

                string result = null;

                if (File.Exists(resultFile))
                {
                    // Up to 5 read attempts, 200 ms apart, absorb an IOException while the file is
                    // locked. If all five fail, result stays null and the call reports that it
                    // cannot read the file.
                    var retries = 5;
                    while (retries > 0)
                    {
                        try
                        {
                            // 先读取原始字节
                            var rawBytes = File.ReadAllBytes(resultFile);
                            
                            // A caller-given encoding name is used as is. An unknown name throws
                            // ArgumentException, not IOException, so it skips the retries and
                            // reaches the outer catch.
                            if (!string.IsNullOrEmpty(encoding))
                            {
                                result = Encoding.GetEncoding(encoding).GetString(rawBytes).Trim();
                            }
                            else
                            {
                                // 默认尝试 UTF-8，失败则尝试 GBK
                                var utf8Text = Encoding.UTF8.GetString(rawBytes);
                                // UTF-8 decoding replaces invalid byte sequences with U+FFFD, so
                                // finding that character is taken to mean the bytes are not UTF-8,
                                // and they are decoded as GBK instead. If the GBK lookup throws,
                                // the default encoding is used. A file that really does contain
                                // U+FFFD is also decoded again this way.
                                if (utf8Text.Contains("�")) // UTF-8 解码失败
                                {
                                    try { result = Encoding.GetEncoding("gbk").GetString(rawBytes).Trim(); }
                                    catch { result = Encoding.Default.GetString(rawBytes).Trim(); }
                                }
                                else
                                {
                                    result = utf8Text.Trim();
                                }
                            }
                            break;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(200);
                            retries--;
                        }
                    }
                }
                else
                {
                    // 超时：CAD 可能稍后仍要加载代码文件（加载后由执行代码自行删除），此处不删
                    return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "Timed out waiting for the result" } });
                }

                // The temp files are removed only after the read attempts, so the locked-file
                // retries above never compete with deletion.
                CleanupFiles(resultFile, codeFile, userFile);

                if (result == null)
                {
                    return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "Cannot read the result file" } });
                }

                // "ERROR:" is six characters long, so Substring(6) keeps the LISP error text. For
                // example, "ERROR: bad argument" yields "bad argument" after Trim.
                if (result.StartsWith("ERROR:"))
                {
                    return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", result.Substring(6).Trim() } });
                }

                // Any other text counts as success, including an empty string. The value is
                // whatever princ printed, so LISP values arrive in their printed form.
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true }, { "result", result } });
            }
            catch (Exception ex)
            {
                CleanupFiles(resultFile, codeFile, userFile);
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", ex.Message } });
            }
        }

        // ===== 检测 CAD 是否忙碌 =====
        public Task<object> RotIsBusy(dynamic input)
        {
            // An unknown key reports not busy rather than an error, just like a failed check
            // further down.
            string key = (string)input.key;

            object cadObject;
            if (!_connections.TryGetValue(key, out cadObject))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "isBusy", false } });
            }
            dynamic cad = cadObject;

            try
            {
                // 优先检测平台
                string platform = DetectPlatform(cad);

                // The platform is detected again on each call from the Name property. One tag uses
                // GetZcadState; every other tag, including the default, goes to GetAcadState.
                if (platform == "ZWCAD")
                {
                    // ZWCAD: 用 GetZcadState 替代 GetAcadState
                    return Task.FromResult<object>(new Dictionary<string, object> {
                        { "isBusy", !cad.GetZcadState().IsQuiescent }
                    });
                }

                // AutoCAD/GstarCAD: 用 GetAcadState().IsQuiescent
                // IsQuiescent 为 False 时 CAD 忙碌
                return Task.FromResult<object>(new Dictionary<string, object> {
                    { "isBusy", !cad.GetAcadState().IsQuiescent }
                });
            }
            catch
            {
                // 检测失败时假定不忙碌
                return Task.FromResult<object>(new Dictionary<string, object> { { "isBusy", false } });
            }
        }

        // ===== 检查文档是否存在 =====
        public Task<object> RotHasDoc(dynamic input)
        {
            // hasDoc is simply docCount > 0. An unknown key and a failed Documents read both
            // report false with a count of 0.
            string key = (string)input.key;

            object cadObject;
            if (!_connections.TryGetValue(key, out cadObject))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "hasDoc", false }, { "docCount", 0 } });
            }
            dynamic cad = cadObject;

            try
            {
                int docCount = cad.Documents.Count;
                return Task.FromResult<object>(new Dictionary<string, object> { { "hasDoc", docCount > 0 }, { "docCount", docCount } });
            }
            catch
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "hasDoc", false }, { "docCount", 0 } });
            }
        }

        // ===== 获取活动文档信息 =====
        public Task<object> RotGetActiveDocInfo(dynamic input)
        {
            string key = (string)input.key;

            object cadObject;
            if (!_connections.TryGetValue(key, out cadObject))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "hasDoc", false }, { "docCount", 0 }, { "docName", "" }, { "docPath", "" } });
            }
            dynamic cad = cadObject;

            try
            {
                // The document count is read first. If this read fails, the whole result falls
                // back to the empty defaults in the catch below.
                int docCount = cad.Documents.Count;
                string docName = "";
                string docPath = "";
                // Name and FullName are read separately. If there is no active document, or one
                // property fails, the count is still returned, with empty strings for what could
                // not be read.
                try
                {
                    docName = cad.ActiveDocument.Name;
                }
                catch { }
                try
                {
                    docPath = cad.ActiveDocument.FullName;
                }
                catch { }

                return Task.FromResult<object>(new Dictionary<string, object> { 
                    { "hasDoc", docCount > 0 }, 
                    { "docCount", docCount },
                    { "docName", docName },
                    { "docPath", docPath }
                });
            }
            catch
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "hasDoc", false }, { "docCount", 0 }, { "docName", "" }, { "docPath", "" } });
            }
        }

        // ===== 前置窗口 =====
        public Task<object> RotBringToFront(dynamic input)
        {
            string key = (string)input.key;

            object cadObject;
            if (!_connections.TryGetValue(key, out cadObject))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "Not connected" } });
            }
            dynamic cad = cadObject;

            try
            {
                // Only sets Visible to true. Unlike RotSendEsc, it does not call
                // SetForegroundWindow on the window handle.
                cad.Visible = true;
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", ex.Message } });
            }
        }

        // ===== 发送 ESC =====
        public Task<object> RotSendEsc(dynamic input)
        {
            string key = (string)input.key;

            bool front = true;
            try
            {
                // A missing front means true. Otherwise only the exact text "False" turns it off:
                // a boolean false prints as "False" and disables it, but the string "false" leaves
                // it on.
                front = input.front == null || input.front.ToString() != "False";
            }
            catch { }

            object cadObject;
            if (!_connections.TryGetValue(key, out cadObject))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "Not connected" } });
            }
            dynamic cad = cadObject;

            try
            {
                IntPtr hwnd = (IntPtr)cad.HWND;

                // A zero handle means there is no window, and the call fails before any message is
                // posted.
                if (hwnd == IntPtr.Zero)
                {
                    return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "No window handle" } });
                }

                if (front)
                {
                    // Bringing the window to the front is best effort. Its result is ignored and
                    // ESC is posted either way.
                    try { SetForegroundWindow(hwnd); } catch { }
                }

                const uint WM_KEYDOWN = 0x100;
                const uint WM_KEYUP = 0x101;
                IntPtr VK_ESCAPE = new IntPtr(0x1B);

                // A key-down then key-up pair for VK_ESCAPE (0x1B) is posted to the main window.
                // PostMessage results are not checked, so success means only that the handle was
                // nonzero.
                PostMessage(hwnd, WM_KEYDOWN, VK_ESCAPE, IntPtr.Zero);
                PostMessage(hwnd, WM_KEYUP, VK_ESCAPE, IntPtr.Zero);
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", ex.Message } });
            }
        }

        // ===== 新建空白文档 =====
        public Task<object> RotNewDoc(dynamic input)
        {
            string key = (string)input.key;

            object cadObject;
            if (!_connections.TryGetValue(key, out cadObject))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "Not connected" } });
            }
            dynamic cad = cadObject;

            try
            {
                // Add is called with no template argument, and the new document is neither stored
                // nor returned.
                cad.Documents.Add();
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", ex.Message } });
            }
        }

        // ===== 打开文档 =====
        public Task<object> RotOpenDoc(dynamic input)
        {
            string key = (string)input.key;

            // A null filePath becomes an empty string and is rejected below. That check comes
            // after the connection lookup, so an unknown key reports "Not connected" first.
            string filePath = (input.filePath ?? "").ToString();

            object cadObject;
            if (!_connections.TryGetValue(key, out cadObject))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "Not connected" } });
            }
            dynamic cad = cadObject;

            if (string.IsNullOrEmpty(filePath))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "filePath is required" } });
            }

            try
            {
                // A missing file is reported from this process's view of the path, before
                // Documents.Open is called.
                if (!File.Exists(filePath))
                {
                    return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "File not found: " + filePath } });
                }

                dynamic newDoc = cad.Documents.Open(filePath);
                
                string name = "";
                try
                {
                    // Even when Open succeeded, the name falls back to an empty string if reading
                    // FullName throws.
                    name = newDoc.FullName;
                }
                catch { }

                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true }, { "name", name } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", ex.Message } });
            }
        }

        // ===== 保存文档 =====
        public Task<object> RotSaveDoc(dynamic input)
        {
            string key = (string)input.key;

            // An absent or empty filePath selects a plain Save of the active document. Any other
            // value goes to SaveAs unchecked, with no existence or folder test.
            string filePath = (input.filePath ?? "").ToString();

            object cadObject;
            if (!_connections.TryGetValue(key, out cadObject))
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "Not connected" } });
            }
            dynamic cad = cadObject;

            try
            {
                dynamic activeDoc = cad.ActiveDocument;
                if (activeDoc == null)
                {
                    return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", "No active document" } });
                }

                if (string.IsNullOrEmpty(filePath))
                {
                    // 保存到当前路径
                    activeDoc.Save();
                }
                else
                {
                    // 另存为指定路径
                    activeDoc.SaveAs(filePath);
                }

                string name = "";
                try
                {
                    // FullName is read after saving, so the reported name is whatever the document
                    // carries once Save or SaveAs has returned.
                    name = activeDoc.FullName;
                }
                catch { }

                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true }, { "name", name } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", false }, { "error", ex.Message } });
            }
        }
    }
}
