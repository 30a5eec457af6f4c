using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CalbeFen.LoggerUtil;
using Newtonsoft.Json.Linq;

/// <summary>
/// The library's caller (the player's native agent) in a child Mono process that ProgramRun starts
/// with its own HOME and registry: `Tests.exe -caller Class.Method value...` sets up CalbeFen's
/// logger as the caller does, from the log4net configuration in data/caller.config, then runs that
/// static method of this assembly with the values.
/// </summary>
public static class Caller
{
    public const string OrgId = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    /// <summary>
    /// A Tests.exe copy with the caller's log4net configuration, the registry's HKLM kept under its
    /// HOME too, an install folder with its version files and, when a config is given, a running
    /// config server stand-in serving it as the org config.
    /// </summary>
    public static ProgramRun Start(string config = null)
    {
        var run = new ProgramRun("tests", "Tests.exe");
        File.Copy(Path.Combine(StandinDesktop.Data, "caller.config"), run.Exe + ".config", true);
        run.Environment["MONO_REGISTRY_PATH"] = Path.Combine(run.Home, ".mono/registry");
        run.Environment["LC_ALL"] = "C";
        var player = Path.Combine(run.Root, "install", "Taldabex Player");
        Directory.CreateDirectory(player);
        File.WriteAllText(Path.Combine(player, "version.json"), "{\"software_version\":\"1.2.3\",\"main_nwjs_version\":\"0.86.0\",\"embed_version\":\"2.1\"}");
        File.WriteAllText(Path.Combine(player, "auto_updater_version.json"), "{\"software_version\":\"7.4\"}");
        var values = new Dictionary<string, string> { { "InstallPath", Path.Combine(run.Root, "install") }, { "OrgID", OrgId } };
        if (config != null)
        {
            values["HostedPath"] = run.StartConfigServer();
            File.WriteAllText(OrgConfig(run), config);
        }
        run.SetRegistry(values);
        return run;
    }

    public static string OrgConfig(ProgramRun run) => Path.Combine(run.Data, OrgId + ".json");

    /// <summary>The JSON lines the child wrote on stdout.</summary>
    public static List<JObject> Json(ProgramRun run) =>
        run.Output.Result.Split('\n').Where(line => line.StartsWith("{")).Select(JObject.Parse).ToList();

    /// <summary>The other lines the child wrote on stdout.</summary>
    public static string[] Printed(ProgramRun run) =>
        run.Output.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(line => !line.StartsWith("{")).ToArray();

    public static void Run(string[] args)
    {
        LoggerInitializer.InitializeStudioLogger(typeof(Caller), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"));
        var name = args[1].Split('.');
        typeof(Caller).Assembly.GetType(name[0]).GetMethod(name[1], BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args.Skip(2).ToArray<object>());
    }
}
