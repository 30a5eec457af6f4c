using System.Collections.Generic;
using System.IO;
using Xunit;

public class GalleTraTests
{
    [Fact]
    public void StopPlayerWritesStopState()
    {
        using (var run = new ProgramRun("003_GalleTra", "GalleTra.exe"))
        {
            var install = Path.Combine(run.Root, "install");
            Directory.CreateDirectory(Path.Combine(install, "Taldabex Player"));
            run.SetRegistry(new Dictionary<string, string> { { "InstallPath", install } });

            Assert.Equal(0, run.Run("stopplayer", "false"));

            Assert.Contains("GalleTra is stopped.", run.Log("GalleTra.log"));
            Assert.Equal("{\"PlayerState\":\"stop\"}", File.ReadAllText(Path.Combine(install, "Taldabex Player", "GalleTraState.json")));
        }
    }

    [Fact]
    public void UnknownActionIsLoggedAsInvalid()
    {
        using (var run = new ProgramRun("003_GalleTra", "GalleTra.exe"))
        {
            Assert.Equal(0, run.Run("foo", "false"));

            Assert.Contains("ERROR GalleTra.Program - Invalid Argument", run.Log("GalleTra.log"));
        }
    }
}
