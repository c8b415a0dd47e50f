// Stands in for Microsoft.Maui.ApplicationModel.VersionTracking (MAUI Essentials), which throws
// NotImplementedInReferenceAssemblyException on plain net10.0. Only CurrentBuild is called.
namespace Microsoft.Maui.ApplicationModel;

public static class VersionTracking
{
    public static VersionTrackingStandIn Default { get; } = new();
}

/// <summary>
/// What VersionTracking.Default answers.
/// </summary>
public sealed class VersionTrackingStandIn
{
    /// <summary>
    /// The build number of the running app: ApplicationVersion from the build file.
    /// </summary>
    public string CurrentBuild => AppInfo.Current.BuildString;
}
