using System.Collections.Generic;
using System.IO;
using Xunit;

// RalteZo looks for a player process named calrifen anywhere on the machine, so tests that start
// one run in this collection, one after another.
[Collection("Player processes")]
public class RalteZoTests
{
    [Fact]
    public void LinkOfGalleTraProtocolStartsGalleTraWhenNoPlayerRuns()
    {
        using (var run = new ProgramRun("RalteZo", "RalteZo.exe"))
        {
            var install = Path.Combine(run.Root, "install");
            ProgramRun.FakeProgram(Path.Combine(install, "GalleTra.exe"));
            run.SetRegistry(new Dictionary<string, string> { { "CompleteInstallPath", install } });

            Assert.Equal(0, run.Run("wfxflow://flow=F1&process=P1"));
            Assert.Contains("Taldabex Flow is not found in args", run.Log("RalteZo.log"));
            Assert.False(File.Exists(Path.Combine(install, "GalleTra.exe.args")));

            // GalleTra registers the protocol ZalveliaFlow; links reach RalteZo with the scheme in lower case.
            var link = "zalveliaflow://flow=F1&process=P1";
            Assert.Equal(0, run.Run(link));
            Assert.Equal(new[] { "startplayer", "false", link }, ProgramRun.WaitForLines(Path.Combine(install, "GalleTra.exe.args")));
        }
    }

    [Fact]
    public void LinkWritesFlowDataWhenPlayerRuns()
    {
        using (var run = new ProgramRun("RalteZo", "RalteZo.exe"))
        {
            run.StartNamed(Path.Combine(run.Root, "calrifen"));
            var flowData = Path.Combine(run.Home, ".local/share/Taldabex/Player/flow-launch.json");

            Assert.Equal(0, run.Run("zalveliaflow://flow=F1"));
            Assert.False(File.Exists(flowData));
            Assert.Equal(0, run.Run("zalveliaflow://flow=F1&process=P1/"));

            Assert.StartsWith("{\"Process\":\"P1\",\"Flow\":\"F1\",\"Created\":", File.ReadAllText(flowData));
        }
    }
}
