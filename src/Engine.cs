/*
 * Runs the embedded PowerShell fix engine and turns its text output into RunResult values or
 * lists. The script is copied from a manifest resource into a ValriLor folder under the temp path,
 * and the cached path is reused while that file still exists. Run and the list helpers start the
 * engine unelevated through Raw, which captures stdout and stderr. RunElevated uses the shell
 * "runas" verb, which cannot redirect output, so the engine writes to a temp file that is read
 * back afterwards. Both paths pass their text to Parse, which removes the status marker and stores
 * its value in Status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace ValriLor
{
    // Bridges the WPF exe to the PowerShell engine (the single source of truth for the
    // fixes). The engine is embedded in the exe and extracted to %TEMP% on first use.
    internal static class Engine
    {
        /// <summary>
        /// Null until the first extraction. If the temp file is deleted later, EnginePath copies
        /// the script out again.
        /// </summary>
        private static string _enginePath;

        private static string EnginePath()
        {
            if (_enginePath != null && File.Exists(_enginePath)) return _enginePath;
            Assembly asm = Assembly.GetExecutingAssembly();
            string res = null;
            // The first resource name that ends with the script file name is used, so any
            // namespace prefix on the resource name does not matter.
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith("quanerex-fix-engine.ps1", StringComparison.OrdinalIgnoreCase)) { res = n; break; }
            if (res == null) throw new InvalidOperationException("engine resource not found");
            string dir = Path.Combine(Path.GetTempPath(), "ValriLor");
            Directory.CreateDirectory(dir);
            string dst = Path.Combine(dir, "quanerex-fix-engine.ps1");
            // FileMode.Create overwrites an existing copy, so each extraction writes the script
            // bundled with this exe.
            using (Stream s = asm.GetManifestResourceStream(res))
            using (FileStream fs = new FileStream(dst, FileMode.Create, FileAccess.Write))
                s.CopyTo(fs);
            _enginePath = dst;
            return dst;
        }

        private static string Raw(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "powershell.exe";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            psi.StandardErrorEncoding = new UTF8Encoding(false);
            // ArgumentList quotes each entry separately, so a user name containing spaces still
            // arrives at the script as one argument.
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-ExecutionPolicy"); psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-File"); psi.ArgumentList.Add(EnginePath());
            foreach (string a in args) psi.ArgumentList.Add(a);
            StringBuilder sb = new StringBuilder();
            try {
                using (Process p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    p.WaitForExit(120000);
                    sb.Append(o);
                    // Non-blank stderr is trimmed and added after stdout on a new line, so Parse
                    // can still find a marker in either stream.
                    if (!string.IsNullOrWhiteSpace(e)) { if (sb.Length > 0) sb.AppendLine(); sb.Append(e.Trim()); }
                }
            } catch (Exception ex) { return "שגיאה בהרצת המנוע: " + ex.Message; }
            return sb.ToString();
        }

        // Run a fix. @@STATUS:OK|FAIL|BLOCKED...@@ is extracted into Status and
        // stripped from the displayed text, so callers can tell a real failure from
        // a guided/advisory outcome. Missing status defaults to OK (treated as done).
        public static RunResult Run(string action, string fix, string user, string mode,
                                    string pids = null, string sid = null, bool noBounce = false)
        {
            // Optional flags are added only when their value is non-empty. For example, Run("run",
            // "printer", "bob", "client") passes -Action run -Fix printer -User bob -Mode client.
            var a = new System.Collections.Generic.List<string> { "-Action", action };
            if (!string.IsNullOrEmpty(fix)) { a.Add("-Fix"); a.Add(fix); }
            if (!string.IsNullOrEmpty(user)) { a.Add("-User"); a.Add(user); }
            if (!string.IsNullOrEmpty(mode)) { a.Add("-Mode"); a.Add(mode); }
            if (!string.IsNullOrEmpty(pids)) { a.Add("-Pids"); a.Add(pids); }
            if (!string.IsNullOrEmpty(sid)) { a.Add("-Sid"); a.Add(sid); }
            if (noBounce) a.Add("-NoBounce");
            return Parse(Raw(a.ToArray()));
        }

        // Raise ONE UAC prompt and run the engine hidden (no window), writing the
        // result to a temp file:  -File <engine> -Action run ... -OutFile <file>.
        public static RunResult RunElevated(string fix, string user, string sid, string mode)
        {
            // The "N" format gives 32 hex digits without hyphens, so concurrent elevated runs each
            // write to a different file.
            string outf = Path.Combine(Path.GetTempPath(), "ValriLor", "elevated-" + Guid.NewGuid().ToString("N") + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(outf));
            var sb = new System.Text.StringBuilder();
            // With shell execute the arguments are one string rather than an ArgumentList, so each
            // value goes through Q to be quoted.
            sb.Append("-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File ").Append(Q(EnginePath()));
            sb.Append(" -Action run -Fix ").Append(Q(fix)).Append(" -User ").Append(Q(user)).Append(" -Mode ").Append(Q(mode));
            if (!string.IsNullOrEmpty(sid)) sb.Append(" -Sid ").Append(Q(sid));
            sb.Append(" -OutFile ").Append(Q(outf));
            // UseShellExecute set to true with the runas verb raises the UAC prompt. In this mode
            // stdout cannot be redirected, which is why the -OutFile argument is needed.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe", UseShellExecute = true, Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden, Arguments = sb.ToString()
            };
            try
            {
                // A null process or no exit within 180 seconds is reported as FAIL without reading
                // the output file.
                using (var p = Process.Start(psi)) { if (p == null || !p.WaitForExit(180000)) return new RunResult { Text = "התיקון לקח יותר מדי זמן. נסה שוב.", Status = "FAIL" }; }
            }
            catch (System.ComponentModel.Win32Exception) { return new RunResult { Text = "האישור בוטל. לא בוצע שום שינוי.", Status = "FAIL" }; }
            catch (Exception ex) { return new RunResult { Text = "שגיאה בהרצת המנוע: " + ex.Message, Status = "FAIL" }; }
            try
            {
                if (!File.Exists(outf)) return new RunResult { Text = "לא התקבלה תשובה מהתיקון.", Status = "FAIL" };
                // The result file is deleted right after it is read, and a failed delete is
                // ignored.
                string raw = File.ReadAllText(outf, Encoding.UTF8); try { File.Delete(outf); } catch { }
                return Parse(raw);
            }
            catch (Exception ex) { return new RunResult { Text = "שגיאה בקריאת התוצאה: " + ex.Message, Status = "FAIL" }; }
        }
        /// <summary>
        /// Wraps the value in double quotes after removing any quotes inside it. For example, C:\a
        /// "b" becomes "C:\a b". A null value becomes "".
        /// </summary>
        private static string Q(string v) { return "\"" + (v ?? "").Replace("\"", "") + "\""; }

        // Extract the @@STATUS:...@@ marker from captured engine output.
        private static RunResult Parse(string raw)
        {
            // Status stays "OK" unless a marker line is found. If several lines carry markers, the
            // last one wins.
            string status = "OK";
            var keep = new System.Collections.Generic.List<string>();
            string[] lines = raw.Replace("\r\n", "\n").Split('\n');
            foreach (string ln0 in lines)
            {
                string ln = ln0.TrimEnd();
                int s = ln.IndexOf("@@STATUS:", StringComparison.Ordinal);
                if (s >= 0)
                {
                    // The search for the closing @@ starts inside the marker, past its opening @@.
                    // The value begins at s + 9, the length of "@@STATUS:". For example,
                    // "@@STATUS:BLOCKED@@" gives BLOCKED. A line with no closing @@ is still
                    // dropped and leaves the status unchanged.
                    int e = ln.IndexOf("@@", s + 2, StringComparison.Ordinal);
                    if (e > s) status = ln.Substring(s + 9, e - (s + 9)).Trim();
                    continue; // marker line is consumed/hidden
                }
                keep.Add(ln);
            }
            return new RunResult { Text = string.Join("\n", keep).Trim(), Status = status };
        }

        // Best-effort: output is ignored.
        public static void Bounce()
        {
            // Any error text returned by Raw is discarded as well.
            Raw("-Action", "bounce");
        }

        public static System.Collections.Generic.List<string> ListUsers()
        {
            var list = new System.Collections.Generic.List<string>();
            // Trimming removes the trailing \r of CRLF output, and blank lines are skipped.
            string[] lines = Raw("-Action", "listusers").Split('\n');
            foreach (string ln0 in lines)
            {
                string ln = ln0.Trim();
                if (ln.Length > 0) list.Add(ln);
            }
            return list;
        }

        public static System.Collections.Generic.List<UserItem> ListAllUsers()
        {
            var list = new System.Collections.Generic.List<UserItem>();
            string raw = Raw("-Action", "listallusers");
            foreach (string ln0 in raw.Replace("\r\n", "\n").Split('\n'))
            {
                // The limit of 3 keeps any further pipes inside the status field. For example,
                // "DOM\bob|S-1-5-21-x|Active" gives Name DOM\bob, Short bob, and the SID and
                // status as separate fields.
                string[] f = ln0.TrimEnd('\r').Split(new char[] { '|' }, 3);
                if (f.Length < 3) continue;
                string dom = f[0].Trim();
                if (dom.Length == 0 || !f[1].Trim().StartsWith("S-1-")) continue;   // exact SID; unique key vs duplicate usernames
                list.Add(new UserItem { Name = dom, Short = dom.Contains("\\") ? dom.Substring(dom.IndexOf('\\') + 1) : dom, Sid = f[1].Trim(), Status = f[2].Trim() });
            }
            return list;
        }

        // Live per-user app list. mode = "tech" (session of `user`) | "client" (own).
        public static System.Collections.Generic.List<AppItem> ListApps(string user, string mode)
        {
            var list = new System.Collections.Generic.List<AppItem>();
            string raw = Raw("-Action", "listapps", "-User", user ?? "", "-Mode", mode);
            foreach (string ln0 in raw.Split('\n'))
            {
                // The limit of 4 lets a title contain pipes. Lines whose pid is not numeric are
                // skipped, and a memory value that fails to parse stays 0, which MemText shows as
                // empty.
                string[] f = ln0.TrimEnd('\r').Split(new char[] { '|' }, 4);
                if (f.Length < 4) continue;
                int pid;
                if (!int.TryParse(f[0].Trim(), out pid)) continue;
                int mem; int.TryParse(f[2].Trim(), out mem);
                // A hung flag field of "0" marks the item as hung. Hwnd and Proc stay at their
                // defaults, so AppList.CloseSelected reports these items as already closed and
                // never treats them as critical.
                list.Add(new AppItem { Pid = pid, Hung = (f[1].Trim() == "0"), MemMB = mem, Title = f[3].Trim() });
            }
            return list;
        }
    }
}
