// Stands in for Microsoft.Maui.Networking.Connectivity (MAUI Essentials), which throws
// NotImplementedInReferenceAssemblyException on plain net10.0. Only NetworkAccess is called.
namespace Microsoft.Maui.Networking;

public static class Connectivity
{
    /// <summary>
    /// Internet by default; a test may set another value to play a phone without a connection.
    /// </summary>
    public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
}
