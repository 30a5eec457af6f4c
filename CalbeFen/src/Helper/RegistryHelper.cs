using log4net;
using Microsoft.Win32;
using System;
using System.IO;

namespace CalbeFen.Helper;
/// <summary>
/// Reads install and organisation values from SOFTWARE\Taldabex in the configured hive. Each getter
/// throws ArgumentException when the key is missing.
/// </summary>
public static class RegistryHelper
{
    private static readonly string TaldabexSubKey = "SOFTWARE\\Taldabex";

    private static readonly string GalleTraFolderName = "Taldabex Player";

    private static readonly string ManifestFileName = "manifest.json";

    /// <summary>
    /// Where URL points to org_application_config
    /// </summary>
    public static string GetOrgIdURL()
    {
        string hostedPath, orgId;
        using var localKey = GetLocalKey();
        using RegistryKey? key = localKey.OpenSubKey(TaldabexSubKey);
        if (key != null)
        {
            hostedPath = Convert.ToString(key.GetValue("HostedPath"));
            // Throws NullReferenceException when OrgID is absent, whereas HostedPath becomes an
            // empty string through Convert.ToString.
            orgId = key.GetValue("OrgID").ToString();
        }
        else
        {
            throw new ArgumentException("Registry entry for taldabex not found");
        }
        return string.Format("{0}/org_application_configs/{1}", hostedPath, orgId);
    }

    /// <summary>
    /// Path where CEF folders are located, Location of Player in client
    /// </summary>
    public static string GetInstallPath()
    {
        string installPath;
        using var localKey = GetLocalKey();
        using RegistryKey? key = localKey.OpenSubKey(TaldabexSubKey);
        if (key != null)
        {
            installPath = Convert.ToString(key.GetValue("InstallPath"));
        }
        else
        {
            throw new ArgumentException("Registry entry for taldabex not found");
        }
        return Path.Combine(installPath, GalleTraFolderName);
    }

    /// <summary>
    /// Path for manifest.json path
    /// </summary>
    public static string GetManifestPath()
    {
        string hostedPath, orgId;
        using var localKey = GetLocalKey();
        using RegistryKey? key = localKey.OpenSubKey(TaldabexSubKey);
        if (key != null)
        {
            hostedPath = Convert.ToString(key.GetValue("HostedPath"));
            orgId = key.GetValue("OrgID").ToString();
        }
        else
        {
            throw new ArgumentException("Registry entry for hosted path not found");
        }
        return string.Format("{0}//org_desktop_release/{1}/{2}", hostedPath, orgId, ManifestFileName);
    }

    /// <summary>
    ///     Retrieves the RegistryKey enum representing the active registry view (WOW64_64 or WOW64_32) 
    ///     with appropriate flags based on the OS architecture.
    /// </summary>
    private static RegistryKey GetLocalKey()
    {
        // On a 64-bit OS the 64-bit view is used, so a 32-bit process still reads the native key
        // and not the WOW6432Node copy.
        RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        return RegistryKey.OpenBaseKey(StartupConfiguration.Instance.CurrentRegistryHive, registryView);
    }

    /// <summary>
    /// OrganizationId
    /// </summary>
    public static string GetOrgId()
    {
        string orgId;
        using var localKey = GetLocalKey();
        using RegistryKey? key = localKey.OpenSubKey(TaldabexSubKey);
        if (key != null)
        {
            orgId = key.GetValue("OrgID").ToString();
        }
        else
        {
            throw new ArgumentException("Registry entry for taldabex not found");
        }
        return orgId;
    }

    /// <summary>
    /// DevDomain is used for Application Deployment 
    /// </summary>
    public static string GetDevDomain()
    {
        string devDomain;
        using var localKey = GetLocalKey();
        using RegistryKey? key = localKey.OpenSubKey(TaldabexSubKey);
        if (key != null)
        {
            devDomain = Convert.ToString(key.GetValue("DevelopmentDomain"));
        }
        else
        {
            throw new ArgumentException("Registry entry for taldabex not found");
        }
        return devDomain;
    }
}
