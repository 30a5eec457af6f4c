using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// Runs one of the built programs under Mono the way its README command does, from a private copy
/// of its output folder and with its own HOME, so registry, data folders and log stay per test.
/// </summary>
public class ProgramRun : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "prog-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Root, "home");
    public string App => Path.Combine(Root, "app");
    public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(ProgramRun).Assembly.Location));
            while (!File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public static string Configuration => new DirectoryInfo(Path.GetDirectoryName(typeof(ProgramRun).Assembly.Location)).Parent.Name;

    public ProgramRun(string part, string exe)
    {
        Directory.CreateDirectory(Home);
        var output = Path.Combine(RepoRoot, part, "bin", Configuration, "net48");
        Directory.CreateDirectory(App);
        foreach (var file in Directory.GetFiles(output))
            File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
        Exe = Path.Combine(App, exe);
    }

    public string Exe { get; }

    /// <summary>Writes string values under HKCU\SOFTWARE\Taldabex as Mono stores them.</summary>
    public void SetRegistry(Dictionary<string, string> values, string key = "software/taldabex")
    {
        var dir = Path.Combine(Home, ".mono/registry/CurrentUser", key);
        Directory.CreateDirectory(dir);
        var xml = new System.Xml.Linq.XElement("values", values.Select(v =>
            new System.Xml.Linq.XElement("value", new System.Xml.Linq.XAttribute("name", v.Key),
                new System.Xml.Linq.XAttribute("type", "string"), v.Value)));
        File.WriteAllText(Path.Combine(dir, "values.xml"), xml.ToString());
    }

    /// <summary>An executable shell script that records its arguments, one per line.</summary>
    public static void FakeProgram(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > \"$0.args\"\n");
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
    }

    /// <summary>Waits up to ten seconds for a file that a started program writes.</summary>
    public static string[] WaitForLines(string path)
    {
        for (int i = 0; i < 100 && !File.Exists(path); i++) System.Threading.Thread.Sleep(100);
        System.Threading.Thread.Sleep(100);
        return File.ReadAllLines(path);
    }

    /// <summary>Runs the program without a display and waits up to a minute for its exit code.</summary>
    public int Run(params string[] args)
    {
        var process = Start(false, args);
        if (!process.WaitForExit(60000)) return -1;
        return process.ExitCode;
    }

    public System.Threading.Tasks.Task<string> Output { get; private set; }

    public string Log(string name)
    {
        var path = Path.Combine(App, "log", name);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public void Dispose()
    {
        foreach (var process in started) try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    readonly List<Process> started = new List<Process>();

    /// <summary>Starts the program, with the display kept, and returns at once; Dispose ends it.</summary>
    public Process Start(params string[] args) => Start(true, args);

    Process Start(bool display, string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            WorkingDirectory = Root,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        if (!display) info.EnvironmentVariables.Remove("DISPLAY");
        foreach (var pair in Environment) info.EnvironmentVariables[pair.Key] = pair.Value;
        var process = Process.Start(info);
        started.Add(process);
        Output = process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEndAsync();
        return process;
    }

    /// <summary>Runs a copy of /bin/sleep at the given path, a process of that name until Dispose.</summary>
    public Process StartNamed(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.Copy("/bin/sleep", path);
        var process = Process.Start(path, "600");
        started.Add(process);
        return process;
    }

    /// <summary>
    /// Starts the config server stand-in on a free 127.0.0.1 port with its data folder Root/data;
    /// gives its address.
    /// </summary>
    public string StartConfigServer()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Directory.CreateDirectory(Data);
        var server = Path.Combine(RepoRoot, "stubs", "ConfigServer", "bin", Configuration, "net48", "ConfigServer.exe");
        var process = Process.Start(new ProcessStartInfo("mono", $"\"{server}\" {port} \"{Data}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        started.Add(process);
        process.StandardOutput.ReadLine();
        return "http://127.0.0.1:" + port;
    }

    public string Data => Path.Combine(Root, "data");

    /// <summary>Waits up to 30 seconds for the log to hold the text the given number of times.</summary>
    public string WaitForLog(string name, string text, int times = 1)
    {
        for (int i = 0; i < 300 && System.Text.RegularExpressions.Regex.Matches(Log(name), System.Text.RegularExpressions.Regex.Escape(text)).Count < times; i++)
            System.Threading.Thread.Sleep(100);
        return Log(name);
    }
}
