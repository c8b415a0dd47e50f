// Stands in for Android.App.Activity from the Android API (Mono.Android), which exists only in
// the Android workload. It is only passed to the AndroidLifecycle events; the host makes one.
namespace Android.App;

public class Activity
{
}
