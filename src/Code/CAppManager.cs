using System.Collections.Specialized;
using System.Web.Configuration;
using System.Web.Hosting;

/// <summary>
/// The site's paths and settings
/// </summary>
public static class CAppManager
{
    /// <summary>
    /// The site's root folder
    /// </summary>
    public static string FilePathBase
    {
        get { return HostingEnvironment.ApplicationPhysicalPath; }
    }

    /// <summary>
    /// The folder of the project's files; the pages join paths to it Windows-style, so it ends in a backslash
    /// </summary>
    public static string ProjectFilePathBase
    {
        get { return FilePathBase + AppSettings["ProjectFileFolder"] + "\\"; }
    }

    public static NameValueCollection AppSettings
    {
        get { return WebConfigurationManager.AppSettings; }
    }
}
