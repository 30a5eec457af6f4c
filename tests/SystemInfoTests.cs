using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CalbeFen;
using Xunit;

/// <summary>
/// System facts through the WMI stand-in and Mono's registry, in a child whose HKLM lies under its
/// HOME: the CurrentVersion key holds what Windows keeps there, under the names Windows gives them.
/// </summary>
public class SystemInfoTests
{
    const string CurrentVersion = "../LocalMachine/software/microsoft/windows nt/currentversion";

    static void Describe()
    {
        Console.WriteLine(string.Join("|", WindowsSystemInfo.GetCpuInformation(), WindowsSystemInfo.GetRamInfo(), WindowsSystemInfo.GetCurrentSystemLanguage(),
            WindowsSystemInfo.GetCurrentTimeZone(), WindowsSystemInfo.GetOsVersion(), CommonUtil.GetWindowsVersion()));
    }

    static void WindowsVersion()
    {
        Console.WriteLine(CommonUtil.GetWindowsVersion());
    }

    /// <summary>
    /// Returns the text after the first colon of the first line starting with the name.
    /// </summary>
    static string CpuInfo(string name) => File.ReadLines("/proc/cpuinfo").First(l => l.StartsWith(name)).Split(new[] { ':' }, 2)[1].Trim();

    [Fact]
    public void CpuMemoryLanguageTimeZoneAndWindowsVersionAreRead()
    {
        using (var run = Caller.Start())
        {
            run.SetRegistry(new Dictionary<string, string> { { "ProductName", "Windows 10 Pro" }, { "DisplayVersion", "22H2" }, { "CurrentBuild", "19045" }, { "UBR", "3803" } }, CurrentVersion);
            // German locale: the language is expected as "German (Germany)".
            run.Environment["LC_ALL"] = "de_DE.UTF-8";

            Assert.Equal(0, run.Run("-caller", "SystemInfoTests.Describe"));

            var facts = Caller.Printed(run).Single().Split('|');
            Assert.StartsWith(" DeviceID  : CPU", facts[0]);
            Assert.Contains(" Name  : " + CpuInfo("model name") + ", ", facts[0]);
            Assert.Contains(" Manufacturer  : " + CpuInfo("vendor_id") + ", ", facts[0]);
            // MemTotal is in kB. For example, 16314880 kB is 15.56 GiB, which rounds to "16 GB".
            var memory = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s*(\d+)").Groups[1].Value) * 1024;
            Assert.Equal(Math.Round(memory / (1024.0 * 1024 * 1024)) + " GB", facts[1]);
            Assert.Equal("German (Germany)", facts[2]);
            Assert.Equal(TimeZoneInfo.Local.DisplayName, facts[3]);
            // Mono's registry tells value names apart by case, and GetOsVersion asks for "displayVersion".
            Assert.Equal("", facts[4]);
            // Built from ProductName and DisplayVersion; CurrentBuild and UBR do not appear.
            Assert.Equal("Windows 10 Pro 22H2", facts[5]);
        }
    }

    [Fact]
    public void WindowsVersionTakesTheReleaseIdWithoutADisplayVersion()
    {
        using (var run = Caller.Start())
        {
            // Without DisplayVersion, ReleaseId follows the product name.
            run.SetRegistry(new Dictionary<string, string> { { "ProductName", "Windows 10 Enterprise" }, { "ReleaseId", "2009" } }, CurrentVersion);

            Assert.Equal(0, run.Run("-caller", "SystemInfoTests.WindowsVersion"));

            Assert.Equal(new[] { "Windows 10 Enterprise 2009" }, Caller.Printed(run));
        }
    }
}
