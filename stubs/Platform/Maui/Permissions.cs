// Stands in for Microsoft.Maui.ApplicationModel.Permissions (MAUI Essentials), which throws
// NotImplementedInReferenceAssemblyException on plain net10.0. It keeps the Android-only
// RequiredPermissions of BasePlatformPermission, and answers from a set of granted Android
// permission names that a test may change, in place of the phone's permission store and prompt.
namespace Microsoft.Maui.ApplicationModel;

using Android;

public static class Permissions
{
    static readonly object Gate = new();

    /// <summary>
    /// The Android permissions the user has granted. By default every permission this app's
    /// manifest declares (all of Android.Manifest.Permission here) is granted.
    /// </summary>
    public static ISet<string> GrantedAndroidPermissions { get; } = new HashSet<string>(DeclaredAndroidPermissions());

    /// <summary>
    /// When true, the user answers every permission prompt with "deny".
    /// </summary>
    public static bool UserDeniesRequests { get; set; }

    /// <summary>
    /// Back to the start: every declared permission granted, prompts answered with "allow".
    /// </summary>
    public static void ResetStandIn()
    {
        lock (Gate)
        {
            GrantedAndroidPermissions.Clear();
            GrantedAndroidPermissions.UnionWith(DeclaredAndroidPermissions());
            UserDeniesRequests = false;
        }
    }

    public static Task<PermissionStatus> CheckStatusAsync<TPermission>()
        where TPermission : BasePermission, new()
        => new TPermission().CheckStatusAsync();

    public static Task<PermissionStatus> RequestAsync<TPermission>()
        where TPermission : BasePermission, new()
        => new TPermission().RequestAsync();

    static string[] DeclaredAndroidPermissions() =>
    [
        Manifest.Permission.Bluetooth,
        Manifest.Permission.BluetoothAdmin,
        Manifest.Permission.BluetoothScan,
        Manifest.Permission.BluetoothConnect,
        Manifest.Permission.AccessFineLocation,
        Manifest.Permission.AccessCoarseLocation,
    ];

    public abstract class BasePermission
    {
        public abstract Task<PermissionStatus> CheckStatusAsync();

        public abstract Task<PermissionStatus> RequestAsync();
    }

    public abstract class BasePlatformPermission : BasePermission
    {
        /// <summary>
        /// The Android permissions this permission stands for, as on the phone.
        /// </summary>
        public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => [];

        /// <summary>
        /// Granted only when every required Android permission is granted, else Denied.
        /// </summary>
        public override Task<PermissionStatus> CheckStatusAsync()
        {
            lock (Gate)
            {
                return Task.FromResult(AllGranted() ? PermissionStatus.Granted : PermissionStatus.Denied);
            }
        }

        /// <summary>
        /// Granted at once when all are granted already. Otherwise the user is asked: unless
        /// UserDeniesRequests is set, the user allows and the permissions are granted from then on.
        /// </summary>
        public override Task<PermissionStatus> RequestAsync()
        {
            lock (Gate)
            {
                if (!AllGranted())
                {
                    if (UserDeniesRequests)
                    {
                        return Task.FromResult(PermissionStatus.Denied);
                    }

                    foreach (var (androidPermission, _) in RequiredPermissions)
                    {
                        GrantedAndroidPermissions.Add(androidPermission);
                    }
                }

                return Task.FromResult(PermissionStatus.Granted);
            }
        }

        bool AllGranted() => RequiredPermissions.All(required => GrantedAndroidPermissions.Contains(required.androidPermission));
    }
}
