using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

// Drop-in replacement for FwUpdateCmd_Intel.exe that runs the real tool and,
// for EnumUpdatableDevices, keeps only the devices whose VID/PID pairs are
// configured in UpdateTools.ini.
//
// The INI is looked up in this app's directory and then in each parent directory.

class FwUpdateCmdFilter
{
    const string RealTool = "FwUpdateCmd_Intel.exe";
    const string IniName = "UpdateTools.ini";

    static int Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string exe = Path.Combine(dir, RealTool);
        if (!File.Exists(exe)) { Console.Error.WriteLine("Error: " + RealTool + " not found in " + dir); return 1; }

        // Pass the caller's arguments through verbatim. Passing the pre-split
        // args[] array to ProcessStartInfo joins them with bare spaces, which
        // destroys quoting: a path containing a literal space becomes a second
        // argument, and a bare "" result argument disappears entirely.
        ProcessStartInfo psi = new ProcessStartInfo(exe, RawArguments())
        {
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            WorkingDirectory       = Environment.CurrentDirectory
        };
        Process proc = Process.Start(psi);
        // Read stderr concurrently to avoid deadlock if either pipe buffer fills
        string stderrStr = null;
        Thread t = new Thread(delegate() { stderrStr = proc.StandardError.ReadToEnd(); });
        t.Start();
        string stdoutStr = proc.StandardOutput.ReadToEnd();
        t.Join();
        // Both streams are drained first, so this wait cannot block on a full pipe.
        proc.WaitForExit();

        bool isEnum = args.Length > 0 && string.Equals(args[0], "EnumUpdatableDevices", StringComparison.OrdinalIgnoreCase);
        Console.Write(isEnum ? FilterEnum(stdoutStr, LoadVidPid(dir)) : stdoutStr);
        Console.Error.Write(stderrStr);

        return proc.ExitCode;
    }

    // The unparsed tail of our own command line, for forwarding to the child unchanged.
    static string RawArguments()
    {
        string cl = Environment.CommandLine.TrimStart();
        int end;
        if (cl.StartsWith("\""))
        {
            // A quoted program path ends just after its closing quote, so the arguments start
            // there.
            end = cl.IndexOf('"', 1) + 1;
        }
        else
        {
            // An unquoted program path ends at the first space; with no space there are no
            // arguments and an empty string is forwarded.
            end = cl.IndexOf(' ');
            if (end < 0) end = cl.Length;
        }
        // Only the separating whitespace is trimmed, so the callee sees the caller's quoting
        // unchanged.
        return cl.Substring(end).TrimStart();
    }

    static string FilterEnum(string output, List<KeyValuePair<int, int>> ids)
    {
        // No IDs configured -> can't filter, preserve prior behavior.
        if (ids.Count == 0) return output;

        List<string> kept = new List<string>();
        foreach (string line in output.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = line.Split('\t');
            // Lines with fewer than three tab-separated fields cannot carry a VID and PID, so they
            // are dropped.
            if (f.Length < 3) continue;
            int vid, pid;
            if (TryHex(f[1], out vid) && TryHex(f[2], out pid) && ids.Exists(delegate(KeyValuePair<int, int> x) { return x.Key == vid && x.Value == pid; }))
                kept.Add(line);
        }

        // Kept lines are rejoined with CRLF regardless of the child's line endings, and empty
        // lines are lost.
        if (kept.Count > 0) return string.Join("\r\n", kept) + "\r\n";

        // Target device absent -> report no devices.
        return "";
    }

    static List<KeyValuePair<int, int>> LoadVidPid(string dir)
    {
        List<KeyValuePair<int, int>> res = new List<KeyValuePair<int, int>>();
        DirectoryInfo d = new DirectoryInfo(dir);
        while (d != null)
        {
            string ini = Path.Combine(d.FullName, IniName);
            if (File.Exists(ini))
            {
                Dictionary<string, string> vids = new Dictionary<string, string>();
                Dictionary<string, string> pids = new Dictionary<string, string>();
                Regex re = new Regex(@"^\s*(VID|PID)_(\d+)\s*=\s*([0-9A-Fa-fx]+)", RegexOptions.IgnoreCase);
                foreach (string line in File.ReadAllLines(ini))
                {
                    Match m = re.Match(line);
                    if (!m.Success) continue;
                    (m.Groups[1].Value.ToUpper() == "VID" ? vids : pids)[m.Groups[2].Value] = m.Groups[3].Value;
                }
                // VID_n pairs only with PID_n of the same n, compared as text, so "1" and "01" do
                // not match. A later duplicate key overwrites an earlier one.
                foreach (KeyValuePair<string, string> kv in vids)
                {
                    int vid, pid;
                    if (pids.ContainsKey(kv.Key) && TryHex(kv.Value, out vid) && TryHex(pids[kv.Key], out pid))
                        res.Add(new KeyValuePair<int, int>(vid, pid));
                }
                // Only the nearest INI is used, even if it yields no pairs; parent directories are
                // not searched after it.
                break;
            }
            d = d.Parent;
        }
        return res;
    }

    static bool TryHex(string s, out int v)
    {
        s = s.Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
        // HexNumber rejects a "0x" prefix, hence the stripping above; "0x1A" gives 26.
        return int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out v);
    }
}
