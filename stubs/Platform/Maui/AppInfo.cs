// Stands in for Microsoft.Maui.ApplicationModel.AppInfo (MAUI Essentials), which throws
// NotImplementedInReferenceAssemblyException on plain net10.0. A phone's build writes the app
// title and versions into the package; here the build file writes them as AssemblyMetadata
// (ApplicationTitle, ApplicationDisplayVersion, ApplicationVersion) into this assembly.
namespace Microsoft.Maui.ApplicationModel;

using System.Reflection;

public static class AppInfo
{
    public static AppInfoStandIn Current { get; } = new();

    /// <summary>
    /// The app title from the build file (ApplicationTitle).
    /// </summary>
    public static string Name => Current.Name;

    internal static string BuildMetadata(string key)
    {
        return typeof(AppInfo).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value
            ?? throw new InvalidOperationException($"The build file writes no AssemblyMetadata \"{key}\".");
    }
}

/// <summary>
/// What AppInfo.Current answers.
/// </summary>
public sealed class AppInfoStandIn
{
    public string Name => AppInfo.BuildMetadata("ApplicationTitle");

    /// <summary>
    /// The version shown to the user (ApplicationDisplayVersion).
    /// </summary>
    public string VersionString => AppInfo.BuildMetadata("ApplicationDisplayVersion");

    /// <summary>
    /// The build number (ApplicationVersion).
    /// </summary>
    public string BuildString => AppInfo.BuildMetadata("ApplicationVersion");
}
