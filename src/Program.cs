using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace EVRANOHost
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            // Learn who called us: the browser passes "chrome-extension://ID/" (or an
            // id/origin) as an argument to a native-messaging host. Pass it along as the
            // "caller" hint. No arguments when run by hand.
            try
            {
                foreach (var raw in args ?? new string[0])
                {
                    string a = (raw ?? string.Empty).Trim();
                    // Only the first argument that looks like an extension origin or id is taken.
                    // It must be under 120 characters and use only word characters and @ . : / { } -.
                    if ((a.StartsWith("chrome-extension://") || a.Contains("@") || a.StartsWith("{")) && a.Length < 120
                        && Regex.IsMatch(a, @"^[\w@.:/{}\-]+$")) { caller = a; break; }
                }
            }
            catch { }
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            try
            {
                while (true)
                {
                    string msg = ReadFrame(input);
                    if (msg == null) break; // browser closed the pipe
                    string answer = Forward(msg);
                    WriteFrame(output, answer);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Failures are still sent as a framed JSON reply, so the browser gets an error
                // object rather than a dropped pipe.
                try { WriteFrame(output, "{\"ok\":false,\"error\":" + Quote("EVRANO helper: " + ex.Message) + "}"); } catch { }
                return 1;
            }
        }

        // Launch the app fully detached: breakaway from any job (so it survives when
        // the browser that started us gets cleaned up), new process group, no console.
        // Tries CreateProcess with breakaway, then WMI, then a plain launch.
        const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;
        const uint CREATE_NEW_PROCESS_GROUP  = 0x00000200;
        const uint DETACHED_PROCESS          = 0x00000008;
        const uint CREATE_NO_WINDOW          = 0x08000000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcess(string app, string cmd, IntPtr pa, IntPtr ta, bool inherit,
            uint flags, IntPtr env, string curDir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr h);

        static void LaunchDetached(string exe, string args)
        {
            try
            {
                var si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                PROCESS_INFORMATION pi;
                // The exe path is quoted so paths with spaces stay one argument.
                string cmdLine = "\"" + exe + "\" " + args;
                uint flags = CREATE_BREAKAWAY_FROM_JOB | CREATE_NEW_PROCESS_GROUP | DETACHED_PROCESS | CREATE_NO_WINDOW;
                if (CreateProcess(exe, cmdLine, IntPtr.Zero, IntPtr.Zero, false, flags, IntPtr.Zero,
                    Path.GetDirectoryName(exe), ref si, out pi))
                { CloseHandle(pi.hThread); CloseHandle(pi.hProcess); return; }
            }
            catch { }

            // CreateProcess failed (e.g. breakaway disallowed).
            // Use WMI (Win32_Process.Create) instead.
            try
            {
                using (var mc = new System.Management.ManagementClass("Win32_Process"))
                using (var inParams = mc.GetMethodParameters("Create"))
                {
                    inParams["CommandLine"] = "\"" + exe + "\" " + args;
                    inParams["CurrentDirectory"] = Path.GetDirectoryName(exe);
                    var result = mc.InvokeMethod("Create", inParams, null);
                    // Win32_Process.Create reports success with ReturnValue 0. Any other value
                    // falls through to the plain launch.
                    if (result != null && Convert.ToInt32(result["ReturnValue"]) == 0) return;
                }
            }
            catch { }

            // Last resort: plain launch.
            try { var psi = new ProcessStartInfo(exe, args); psi.UseShellExecute = false; Process.Start(psi); } catch { }
        }

        static string ReadFrame(Stream s)
        {
            byte[] lenBuf = new byte[4];
            if (!ReadExact(s, lenBuf, 4)) return null;
            int len = BitConverter.ToInt32(lenBuf, 0);
            // The length prefix is read in machine byte order, which BitConverter gives as
            // little-endian on Windows. A zero, negative or over-8 MiB length returns null, which
            // Main treats as a closed pipe and exits with 0.
            if (len <= 0 || len > 8 * 1024 * 1024) return null;
            byte[] data = new byte[len];
            if (!ReadExact(s, data, len)) return null;
            return Encoding.UTF8.GetString(data);
        }

        static bool ReadExact(Stream s, byte[] b, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }

        static void WriteFrame(Stream s, string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            // 1024 × 1000 = 1,024,000 bytes. Larger answers are replaced by a short error so the
            // frame is still sent.
            if (data.Length > 1024 * 1000) // Chrome's limit on a message from the host
                data = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"Answer too large\"}");
            s.Write(BitConverter.GetBytes(data.Length), 0, 4);
            s.Write(data, 0, data.Length);
            s.Flush();
        }

        static string Quote(string v)
        {
            var sb = new StringBuilder("\"");
            foreach (char ch in v)
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        static string InfoFile()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // If portable.txt sits next to the host, the info file is read from the local data
            // folder instead of the per-user one.
            if (File.Exists(Path.Combine(dir, "portable.txt")))
                return Path.Combine(dir, "data", "ipc.json");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRANO", "ipc.json");
        }

        // Pull "name":value out of a flat JSON object (strings are unescaped; others read raw).
        static string Field(string json, string name)
        {
            // This matches the first occurrence of the name anywhere, including inside nested
            // objects or string values. Only "name": with no space before the colon is found.
            string pattern = "\"" + name + "\":";
            int i = json.IndexOf(pattern, StringComparison.Ordinal);
            if (i < 0) return null;
            i += pattern.Length;
            while (i < json.Length && json[i] == ' ') i++;
            if (i < json.Length && json[i] == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < json.Length && json[i] != '"')
                {
                    // The character after a backslash is kept literally.
                    if (json[i] == '\\' && i + 1 < json.Length) { i++; sb.Append(json[i]); }
                    else sb.Append(json[i]);
                    i++;
                }
                return sb.ToString();
            }
            int start = i;
            while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-')) i++;
            return json.Substring(start, i - start);
        }

        static string Forward(string msg)
        {
            string info = InfoFile();
            // Two attempts: the first covers the common case (EVRANO is running). If it isn't,
            // start EVRANO, wait for its info file to appear, then connect again.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                string r = TrySend(info, msg);
                if (r != null) return r;
                if (attempt == 0)
                {
                    // A hello probe only reports status and never starts the app.
                    if (msg.Contains("\"cmd\":\"hello\"")) return "{\"ok\":false,\"error\":\"EVRANO isn't running\"}";
                    string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EVRANO.exe");
                    if (!File.Exists(exe)) return "{\"ok\":false,\"error\":\"EVRANO.exe not found next to EVRANOHost.exe\"}";
                    // Drop a stale port file first: otherwise a leftover file left by a EVRANO that
                    // has since exited would point us at a port nothing is listening on.
                    try { if (File.Exists(info)) File.Delete(info); } catch { }
                    LaunchDetached(exe, "--tray");
                    // This waits up to 100 × 200 ms = 20 s for the info file. If the file never
                    // appears, the second TrySend returns null and "didn't start" is reported.
                    for (int w = 0; w < 100 && !File.Exists(info); w++) System.Threading.Thread.Sleep(200);
                    System.Threading.Thread.Sleep(300); // give the listener a moment after the file appears
                }
            }
            return "{\"ok\":false,\"error\":\"EVRANO didn't start\"}";
        }

        static string TrySend(string info, string msg)
        {
            try
            {
                if (!File.Exists(info)) return null;
                string infoJson = File.ReadAllText(info);
                // A missing "port" gives Field null, so int.Parse throws. The catch below turns
                // that into null, the same result as no info file.
                int port = int.Parse(Field(infoJson, "port"));
                string token = Field(infoJson, "token");
                using (var tc = new TcpClient())
                {
                    var ar = tc.BeginConnect(IPAddress.Loopback, port, null, null);
                    // The connect waits at most 2 s. Null from here makes Forward start the app on
                    // the first attempt.
                    if (!ar.AsyncWaitHandle.WaitOne(2000)) return null;
                    tc.EndConnect(ar);
                    tc.ReceiveTimeout = 180000; // the answer may be waiting on a login or an installer
                    var ns = tc.GetStream();
                    // Inject the token, then strip line breaks so the only '\n' on
                    // the wire is the one terminating the line.
                    string trimmed = msg.Trim();
                    // A message that is not one JSON object is answered directly and never
                    // relaunches the app.
                    if (!trimmed.StartsWith("{") || !trimmed.EndsWith("}") || trimmed.Length < 2) return "{\"ok\":false,\"error\":\"Bad message\"}";
                    string body = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    // For example, {"cmd":"x"} with token T becomes
                    // {"token":"T","cmd":"x","caller":""}. An empty body "{}" adds no comma, so
                    // the JSON stays valid.
                    string envelope = "{\"token\":" + Quote(token) + (body.Length > 0 ? "," + body : "") + ",\"caller\":" + Quote(caller) + "}";
                    // The reply is read as a single line, so the app must answer on one line. If
                    // the app closes the connection without answering, ReadLine yields null, and
                    // Forward takes that as "not running" and relaunches.
                    byte[] wire = Encoding.UTF8.GetBytes(envelope.Replace("\r", "").Replace("\n", "") + "\n");
                    ns.Write(wire, 0, wire.Length);
                    return new StreamReader(ns, Encoding.UTF8).ReadLine();
                }
            }
            catch { return null; }
        }

        // Who called us (chrome-extension://ID/ or similar); sent along as a "caller" hint.
        static string caller = string.Empty;
    }
}
