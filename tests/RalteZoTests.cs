using System.Collections.Generic;
using System.IO;
using Xunit;

public class RalteZoTests
{
    [Fact]
    public void LinkStartsGalleTraWhenNoPlayerRuns()
    {
        using (var run = new ProgramRun("002_RalteZo", "RalteZo.exe"))
        {
            var install = Path.Combine(run.Root, "install");
            ProgramRun.FakeProgram(Path.Combine(install, "GalleTra.exe"));
            run.SetRegistry(new Dictionary<string, string> { { "CompleteInstallPath", install } });
            var link = "wfxflow://flow=F1&process=P1";

            Assert.Equal(0, run.Run(link));

            Assert.Equal(new[] { "startplayer", "false", link }, ProgramRun.WaitForLines(Path.Combine(install, "GalleTra.exe.args")));
        }
    }
}
