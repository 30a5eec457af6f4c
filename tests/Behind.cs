using System;
using System.IO;
using System.Reflection;

/// <summary>
/// Calls GalleTra code that lies behind its certificate check directly, in a child Mono process
/// that ProgramRun starts with its own HOME from a folder holding GalleTra.exe and its config:
/// `Tests.exe Member value... Member value...`, where Member is Program.x or TaldabexHelper.x. A
/// field takes one value; a method takes as many as it has parameters and its result is printed.
/// </summary>
public static class Behind
{
    public static ProgramRun Start()
    {
        var run = new ProgramRun("tests", "Tests.exe");
        var output = Path.Combine(ProgramRun.RepoRoot, "GalleTra", "bin", ProgramRun.Configuration, "net48");
        File.Copy(Path.Combine(output, "GalleTra.exe"), Path.Combine(run.App, "GalleTra.exe"));
        File.Copy(Path.Combine(output, "GalleTra.exe.config"), Path.Combine(run.App, "Tests.exe.config"), true);
        File.Copy(Path.Combine(output, "startup.config.xml"), Path.Combine(run.App, "startup.config.xml"), true);
        // The system language, which GalleTra passes on to NW.js as --locale.
        run.Environment["LC_ALL"] = "de_DE.UTF-8";
        return run;
    }

    public static void Main(string[] args)
    {
        if (args[0] == "-caller") { Caller.Run(args); return; }
        var galleTra = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalleTra.exe"));
        const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        var program = galleTra.GetType("GalleTra.Program");
        program.GetMethod("SetLogPath", flags).Invoke(null, null);
        CalbeFen.Logger.Initialize((log4net.ILog)program.GetField("Log").GetValue(null));
        program.GetMethod("InitRegistry", flags).Invoke(null, null);
        for (int i = 0; i < args.Length;)
        {
            var name = args[i++].Split('.');
            var type = galleTra.GetType("GalleTra." + name[0]);
            var field = type.GetField(name[1], flags);
            if (field != null)
            {
                field.SetValue(null, Convert.ChangeType(args[i++], field.FieldType));
                continue;
            }
            var method = type.GetMethod(name[1], flags);
            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            for (int p = 0; p < values.Length; p++) values[p] = Convert.ChangeType(args[i++], parameters[p].ParameterType);
            var result = method.Invoke(null, values);
            if (method.ReturnType != typeof(void)) Console.WriteLine(result);
        }
    }
}
