using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CalbeFen;
using Xunit;

/// <summary>GalleTra code that runs once the certificate check has passed, called directly.</summary>
public class GalleTraBehindCheckTests
{
    [Fact]
    public void StartPlayerBuildsFullNwArgumentsRegistersProtocolAndFindsNwjsFiles()
    {
        using (var run = Behind.Start())
        {
            var install = GalleTraTests.MakeInstall(run);
            run.SetRegistry(new Dictionary<string, string>(), "software/classes");
            var galleTra = Path.Combine(install, "GalleTra");

            Assert.Equal(0, run.Run("Program.GetNWArguments", "False", "False", "Program.RegisterTaldabexFlowURLProtocol", Path.Combine(galleTra, "RalteZo.exe"),
                "Program.installPath", galleTra, "Program.CheckIfNwjsFilesExist"));

            var output = run.Output.Result.Split('\n');
            // HostedPath and DevDomain come from the registry values of MakeInstall (/hosted, not
            // the /x of ServerUrls.xml). AutoUpdateUrl is read from ServerUrls.xml because the
            // registry lacks it. Spacing is compared exactly, including doubled and trailing
            // spaces.
            Assert.Equal("--disable-gpu-compositing  --force-cpu-draw  --enable-logging  --remote-debugging-port=9222 --orgId=" + GalleTraTests.OrgId +
                " --HostedPath=http://127.0.0.1:1/hosted --DevDomain=http://127.0.0.1:1 --AutoUpdateUrl=http://127.0.0.1:1/au --ISSELFHOSTED=0 --EnvType= \"--InstallPath=" +
                install + "\" \"--PlayerPath=" + install + "\" \" --user-data-dir=" + install + "\\GalleTra\\TaldabexData\" \"--PlayerInstallDisk=ULI\" \"--PlayerVersion=1.2.3\" \" --locale=de-DE \" ", output[0]);
            // The registry here is a file store under Home. Each key is a folder holding
            // values.xml, and the XML escapes the quotes of the command as &quot;.
            var command = File.ReadAllText(Path.Combine(run.Home, ".mono/registry/CurrentUser/software/classes/zalveliaflow/shell/open/command/values.xml"));
            // %1 is where the shell puts the zalveliaflow link being opened.
            Assert.Contains("&quot;" + Path.Combine(galleTra, "RalteZo.exe") + "&quot; &quot;startplayer&quot; &quot;false&quot; &quot;%1&quot;", command);
            Assert.Contains(">ZalveliaFlow<", File.ReadAllText(Path.Combine(run.Home, ".mono/registry/CurrentUser/software/classes/zalveliaflow/values.xml")));
            Assert.Equal("True", output[1]);
        }
    }

    [Fact]
    public void NwArgumentsNeedNoPortAndAreNeverGivenInPart()
    {
        using (var run = Behind.Start())
        {
            var install = GalleTraTests.MakeInstall(run);
            var config = Path.Combine(run.App, "Tests.exe.config");
            // Dropping the NWJSPort setting must drop the remote-debugging flag as well, so
            // nothing else may depend on it.
            File.WriteAllText(config, File.ReadAllText(config).Replace("<add key=\"NWJSPort\" value=\"9222\" />", ""));

            Assert.Equal(0, run.Run("Program.GetNWArguments", "False", "False"));
            Assert.StartsWith("--disable-gpu-compositing  --force-cpu-draw  --enable-logging --orgId=" + GalleTraTests.OrgId + " ", run.Output.Result);
            Assert.Contains("\"--PlayerVersion=1.2.3\"", run.Output.Result);

            // Without an OrgID the arguments cannot be built, and none are handed back.
            run.SetRegistry(new Dictionary<string, string> { { "InstallPath", install } });
            Assert.NotEqual(0, run.Run("Program.GetNWArguments", "False", "False"));
            Assert.Equal("", run.Output.Result);
        }
    }

    [Fact]
    public void PreviewArgumentsComeFromEntDetailsAndEditorFolder()
    {
        using (var run = Behind.Start())
        {
            var studio = Path.Combine(run.Root, "studio");
            Directory.CreateDirectory(Path.Combine(studio, "Taldabex Studio", "GalleTra"));
            // The version in this file, not the one of an install, becomes --PlayerVersion in
            // preview.
            File.WriteAllText(Path.Combine(studio, "Taldabex Studio", "GalleTra", "version.json"), "{\"software_version\":\"4.5.6\"}");
            Directory.CreateDirectory(Path.Combine(run.Home, ".local", "share"));
            // The file names the folder that holds "Taldabex Studio". The editor folder and its
            // GalleTra subfolder are found from it.
            File.WriteAllText(Path.Combine(run.Home, ".local", "share", "TaldabexFolderPath.txt"), studio);
            var ent = "{\"org_id\":\"" + GalleTraTests.OrgId + "\",\"config\":[{\"ent_id\":\"" + GalleTraTests.EntId + "\",\"hosted_path\":\"http://127.0.0.1:1/h\",\"dev_domain\":\"http://127.0.0.1:1\"}]}";

            // ProgramRun quotes each argument as it is, so the quotes of the JSON are escaped.
            Assert.Equal(0, run.Run("Program.entDetails", ent.Replace("\"", "\\\""), "Program.GetNWArguments", "True", "True"));

            var editor = Path.Combine(studio, "Taldabex Studio");
            // With both flags True the arguments gain IgnoreStopTaldabex and ISDEV. AutoUpdateUrl
            // takes the hosted_path of the ent details, and PlayerPath stays empty.
            Assert.Equal("--disable-gpu-compositing  --force-cpu-draw  --enable-logging  --remote-debugging-port=9222  --IgnoreStopTaldabex=true  --ISDEV=1 --orgId=" +
                GalleTraTests.OrgId + " --HostedPath=http://127.0.0.1:1/h --DevDomain=http://127.0.0.1:1 --AutoUpdateUrl=http://127.0.0.1:1/h --entId=" + GalleTraTests.EntId +
                " --ISSELFHOSTED=0 --EnvType= \"--InstallPath=" + editor + "\" \"--PlayerPath=\" \" --user-data-dir=" + editor + "\\GalleTra\\TaldabexData\" \"--PlayerInstallDisk=ULI\" \"--PlayerVersion=4.5.6\" \" --locale=de-DE \" ",
                run.Output.Result.TrimEnd('\n'));
        }
    }

    [Fact]
    public void ProcessesOfNameAndOwnerAreEndedOnlyWhenTheirCommandLineNamesThePlayer()
    {
        using (var run = Behind.Start())
        {
            // A random name keeps unrelated processes out of the lookup by name.
            var name = "nw" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe";
            var player = Path.Combine(run.Root, "GalleTra", name);
            var other = Path.Combine(run.Root, "other", name);
            var playerProcess = run.StartNamed(player);
            var otherProcess = run.StartNamed(other);

            // GetOwner gives user and computer name for a local account; GalleTra compares them as
            // "COMPUTER-user".
            Assert.Equal(0, run.Run("TaldabexHelper.KillProcessByProcessNameandOwner", name, Environment.MachineName + "-" + Environment.UserName, "StopPlayer"));

            // Both processes share name and owner, and only the one under the GalleTra folder may
            // end.
            Assert.True(playerProcess.WaitForExit(5000));
            Assert.False(otherProcess.HasExited);
        }
    }

    [Fact]
    public void QuoteArgumentKeepsQuotesBackslashesAndSpacesOfAnArgument()
    {
        // QuoteArgument is private and static, so it is reached by reflection on the built exe.
        var quote = Assembly.LoadFrom(Path.Combine(ProgramRun.RepoRoot, "GalleTra", "bin", ProgramRun.Configuration, "net48", "GalleTra.exe"))
            .GetType("GalleTra.Program").GetMethod("QuoteArgument", BindingFlags.Static | BindingFlags.NonPublic);
        var fake = Path.Combine(Path.GetTempPath(), "quote-" + Guid.NewGuid().ToString("N"), "nw.exe");
        ProgramRun.FakeProgram(fake);
        // Spaces, inner quotes, backslashes before a quote and a trailing backslash are the cases
        // that Windows command-line parsing treats specially.
        var value = "--PlayLive=zalveliaflow://flow=a \"b\"&process=c\\d\\\"e\\";

        // Without the shell the string reaches the process as its command line unchanged.
        Process.Start(new ProcessStartInfo(fake, (string)quote.Invoke(null, new object[] { value })) { UseShellExecute = false }).WaitForExit();

        // Exactly one recorded argument equal to the input means the quoting neither split nor
        // altered it.
        Assert.Equal(new[] { value }, ProgramRun.WaitForLines(fake + ".args"));
        Directory.Delete(Path.GetDirectoryName(fake), true);
    }

    [Fact]
    public void CertificateCheckRefusesUnsignedNw()
    {
        var folder = Path.Combine(Path.GetTempPath(), "cert-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "nwjs-sdk-v0.86.0-win-x64"));
        // A file without any signature must never pass the check.
        File.WriteAllText(Path.Combine(folder, "nwjs-sdk-v0.86.0-win-x64", "nw.exe"), "MZ not signed");

        Assert.False(CommonUtil.ValidateBinariesCertificates(folder));
        Directory.Delete(folder, true);
    }
}
