using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class GalleTraTests
{
    /// <summary>
    /// EntId must parse as a GUID: PreviewModeChecksEntDetailsThenEditorCertificates relies on a
    /// non-GUID ent_id being refused.
    /// </summary>
    public const string OrgId = "11111111-2222-3333-4444-555555555555";
    public const string EntId = "66666666-7777-8888-9999-000000000000";

    /// <summary>
    /// An install as GalleTra expects it under InstallPath, with its registry values: unsigned
    /// fake nw.exe and ZenroNex.exe that record their arguments, the other nwjs files, version.json
    /// and ServerUrls.xml (read for the auto-update URL, which the registry lacks).
    /// </summary>
    public static string MakeInstall(ProgramRun run)
    {
        var install = Path.Combine(run.Root, "install");
        var nwjs = Path.Combine(install, "GalleTra", "nwjs-sdk-v0.86.0-win-x64");
        ProgramRun.FakeProgram(Path.Combine(nwjs, "nw.exe"));
        // Empty contents are enough, since CheckIfNwjsFilesExist returns True for these files.
        foreach (var file in new[] { "icudtl.dat", "node.dll", "nw_elf.dll", "resources.pak", "v8_context_snapshot.bin", "nw.dll", "ffmpeg.dll" })
            File.WriteAllText(Path.Combine(nwjs, file), "");
        File.WriteAllText(Path.Combine(install, "GalleTra", "version.json"), "{\"name\":\"GalleTra\",\"software_version\":\"1.2.3\"}");
        ProgramRun.FakeProgram(Path.Combine(install, "Taldabex Player", "ZenroNex.exe"));
        // hosted_path differs from the registry's HostedPath so the arguments show which source
        // wins.
        File.WriteAllText(Path.Combine(install, "Taldabex Player", "ServerUrls.xml"),
            "<urls><hosted_path>http://127.0.0.1:1/x</hosted_path><dev_domain>http://127.0.0.1:1</dev_domain><autoupdate_url>http://127.0.0.1:1/au</autoupdate_url></urls>");
        run.SetRegistry(new Dictionary<string, string>
        {
            { "InstallPath", install }, { "OrgID", OrgId }, { "HostedPath", "http://127.0.0.1:1/hosted" }, { "DevelopmentDomain", "http://127.0.0.1:1" }
        });
        return install;
    }

    [Fact]
    public void StartPlayerStartsHealthCheckerThenStopsAtCertificateCheck()
    {
        using (var run = new ProgramRun("GalleTra", "GalleTra.exe"))
        {
            var install = MakeInstall(run);

            // The exit code is 0 even though the certificate check below fails.
            Assert.Equal(0, run.Run("startplayer", "false"));

            // The start state is written before the certificate check stops the run.
            Assert.Equal("{\"PlayerState\":\"start\"}", File.ReadAllText(Path.Combine(install, "Taldabex Player", "GalleTraState.json")));
            // The health checker was started, with no arguments.
            Assert.Empty(ProgramRun.WaitForLines(Path.Combine(install, "Taldabex Player", "ZenroNex.exe.args")));
            var log = run.Log("GalleTra.log");
            Assert.Contains("[AppStart] Total process count for 'TaldabexUpgrader.exe'", log);
            Assert.Contains("Filepath is " + Path.Combine(install, "GalleTra", "nwjs-sdk-v0.86.0-win-x64", "nw.exe"), log);
            Assert.Contains("ERROR GalleTra.Program - Certification validation failed", log);
            // The unsigned nw.exe is never started once the check fails.
            Assert.False(File.Exists(Path.Combine(install, "GalleTra", "nwjs-sdk-v0.86.0-win-x64", "nw.exe.args")));
        }
    }

    [Fact]
    public void PreviewModeChecksEntDetailsThenEditorCertificates()
    {
        using (var run = new ProgramRun("GalleTra", "GalleTra.exe"))
        {
            var studio = Path.Combine(run.Root, "studio", "Taldabex Studio");
            ProgramRun.FakeProgram(Path.Combine(studio, "GalleTra", "nwjs-sdk-v0.86.0-win-x64", "nw.exe"));
            Directory.CreateDirectory(Path.Combine(run.Home, ".local", "share"));
            // The trailing newline must be trimmed, or the logged path below would not match.
            File.WriteAllText(Path.Combine(run.Home, ".local", "share", "TaldabexFolderPath.txt"), Path.Combine(run.Root, "studio") + "\n");

            // ProgramRun quotes each argument as it is, so the quotes of the JSON are escaped.
            var ent = ("{\"org_id\":\"" + OrgId + "\",\"config\":[{\"ent_id\":\"{0}\"}]}").Replace("\"", "\\\"");

            // An ent_id that is no GUID stops the run before preview init, still with exit code 0.
            Assert.Equal(0, run.Run("startplayerpreviewmode", "false", "x", "true", ent.Replace("{0}", "not-a-guid")));
            Assert.Contains("ERROR GalleTra.Program - Ent Details are not valid", run.Log("GalleTra.log"));
            Assert.DoesNotContain("Init galletra in preview mode", run.Log("GalleTra.log"));

            Assert.Equal(0, run.Run("startplayerpreviewmode", "false", "x", "true", ent.Replace("{0}", EntId)));
            var log = run.Log("GalleTra.log");
            Assert.Contains("Init galletra in preview mode", log);
            Assert.Contains("Filepath is " + Path.Combine(studio, "GalleTra", "nwjs-sdk-v0.86.0-win-x64", "nw.exe"), log);
            Assert.Contains("ERROR GalleTra.Program - Certification validation failed", log);
        }
    }

    [Fact]
    public void StopPlayerLooksUpPlayerAndHealthCheckerAndWritesStopState()
    {
        using (var run = new ProgramRun("GalleTra", "GalleTra.exe"))
        {
            var install = Path.Combine(run.Root, "install");
            Directory.CreateDirectory(Path.Combine(install, "Taldabex Player"));
            run.SetRegistry(new Dictionary<string, string> { { "InstallPath", install } });
            // Another nw.exe on the machine can also be counted, so the count below is only
            // checked to be at least 1.
            run.StartNamed(Path.Combine(install, "GalleTra", "nwjs-sdk-v0.86.0-win-x64", "nw.exe"));

            Assert.Equal(0, run.Run("stopplayer", "false"));

            var log = run.Log("GalleTra.log");
            Assert.True(int.Parse(Regex.Match(log, @"\[StopPlayer\] Total process count for 'nw.exe': (\d+)").Groups[1].Value) >= 1);
            Assert.Contains("[StopPlayer] Total process count for 'ZenroNex.exe'", log);
            Assert.Contains("GalleTra is stopped.", log);
            Assert.Equal("{\"PlayerState\":\"stop\"}", File.ReadAllText(Path.Combine(install, "Taldabex Player", "GalleTraState.json")));
        }
    }

    [Fact]
    public void UnknownActionIsLoggedAsInvalid()
    {
        using (var run = new ProgramRun("GalleTra", "GalleTra.exe"))
        {
            // An unknown action is only logged, and the exit code stays 0.
            Assert.Equal(0, run.Run("foo", "false"));

            Assert.Contains("ERROR GalleTra.Program - Invalid Argument", run.Log("GalleTra.log"));
        }
    }
}
