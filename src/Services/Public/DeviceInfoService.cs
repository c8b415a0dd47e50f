/*
 * Reads device and app facts from MAUI Essentials, logs them when constructed, and keeps a
 * per-install id in Preferences. GetDisplayInformation reads the main display on the UI thread. It
 * then publishes derived width and height sizes into the application resource dictionary, where
 * XAML can look them up by key. The class also holds one popup page reference, set by SetTopPage
 * and returned by GetTopPage.
 */
namespace WelvaNia.Services.Public;

using System.Reflection;
using Mopups.Pages;
using Serilog;

internal class DeviceInfoService : IDeviceInfoService
{
    /// <summary>
    /// Stays null until SetTopPage is called; nothing in this class clears it.
    /// </summary>
    PopupPage TopPage ;

    /// <summary>
    /// Registered as a singleton, so this startup log block is written once per container, when the
    /// service is first resolved.
    /// </summary>
    public DeviceInfoService()
    {
        Log.Information("\n\n\nAPP STARTING");
        Log.Information("DeviceName: " + GetDeviceName());
        Log.Information("Manufacturer: " + GetManufacturer());
        Log.Information("Model: " + GetModel());
        Log.Information("OS Version: " + GetOS_Version());
        Log.Information("Platform: " + GetPlatform());
        Log.Information("App-Version: " + GetAPPVersion());
        Log.Information("Assembly-Version: " + GetAssemblyVersion());
        Log.Information("CallingAssembly: " + GetAppName().ToUpper());
    }

    public string GetUUID()
    {
        // The first call stores a new GUID; later calls return that same value until preferences
        // are cleared. The key is used exactly as spelled, so changing it would lose existing ids.
        string result = Preferences.Get("UniqueInstalltionID", string.Empty);
        if (string.IsNullOrEmpty(result))
        {
            result = Guid.NewGuid().ToString();
            Preferences.Set("UniqueInstalltionID", result);
        }
        return result;
    }

    public void PerfomHapticFeedback()
    {
        // Runs later on the main thread, so the call returns at once. The feedback is skipped when
        // the "hapticFeedback" preference is false (it defaults to true) or the device has no
        // support.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (Preferences.Get("hapticFeedback", true))
            {
                if (HapticFeedback.Default.IsSupported)
                {
                    HapticFeedback.Default.Perform(HapticFeedbackType.LongPress);
                }
            }
        });
    }



    public string GetDeviceName()
    {
        return DeviceInfo.Current.Name;
    }

    public string GetManufacturer()
    {
        return DeviceInfo.Current.Manufacturer;
    }

    public string GetModel()
    {
        return DeviceInfo.Current.Model;
    }

    public string GetPlatform()
    {
        return DeviceInfo.Current.Platform.ToString();
    }

    public string GetOS_Version()
    {
        return DeviceInfo.Current.VersionString;
    }

    public string GetAPPVersion()
    {
        // Combines the app version and build number, for example "1.2.3" and build "45" give
        // "1.2.3-B45".
        return AppInfo.Current.VersionString + "-B" + GetBuildnumber();
    }

    public string GetBuildnumber()
    {
        return VersionTracking.Default.CurrentBuild;
    }

    public string GetAssemblyVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    private static string GetAppName()
    {
        return AppInfo.Name;
    }

    public DisplayInfo GetDisplayInformation()
    {
        // Starts as a default value so it is never null when passed to the main-thread read below.
        DisplayInfo displayinformation = new();
        // The read runs on the main thread, and the code below waits for it.
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            displayinformation = DeviceDisplay.Current.MainDisplayInfo;
        }).Wait();

        try
        {
            // Both factors reduce to Height / (2 * Width). Example: a 1080 x 2340 pixel display at
            // density 3 gives 2340 / 2160 ≈ 1.0833 for each.
            double Calc_Width = 1.0 / (displayinformation.Width / displayinformation.Height / .5);
            double Calc_Height = displayinformation.Height / displayinformation.Width / 2;

            // Each width key is that fraction of Width / Density times Calc_Width. With the
            // example, Width100pctScreen = 360 * 1.0833 = 390 and Width50pctScreen = 195.
            // Algebraically the width keys depend only on Height / (2 * Density).
            Application.Current.Resources["Width100pctScreen"] = 1.0 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width95pctScreen"] = 0.95 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width90pctScreen"] = 0.9 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width85pctScreen"] = 0.85 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width80pctScreen"] = 0.8 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width75pctScreen"] = 0.75 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width70pctScreen"] = 0.7 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width66pctScreen"] = 0.66 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width65pctScreen"] = 0.65 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width60pctScreen"] = 0.6 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width50pctScreen"] = 0.5 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width45pctScreen"] = 0.45 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width40pctScreen"] = 0.4 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width35pctScreen"] = 0.35 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width33pctScreen"] = 0.33 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width30pctScreen"] = 0.3 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width25pctScreen"] = 0.25 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width20pctScreen"] = 0.2 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width15pctScreen"] = 0.15 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width10pctScreen"] = 0.1 * displayinformation.Width / displayinformation.Density * Calc_Width;
            Application.Current.Resources["Width5pctScreen"] = 0.05 * displayinformation.Width / displayinformation.Density * Calc_Width;

            // Height keys use Height / Density times Calc_Height. With the example,
            // Height100pctScreen = 780 * 1.0833 = 845 and Height50pctScreen = 422.5.
            Application.Current.Resources["Height100pctScreen"] = 1.0 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height95pctScreen"] = 0.95 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height90pctScreen"] = 0.9 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height85pctScreen"] = 0.85 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height80pctScreen"] = 0.8 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height75pctScreen"] = 0.75 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height70pctScreen"] = 0.7 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height66pctScreen"] = 0.66 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height65pctScreen"] = 0.65 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height60pctScreen"] = 0.6 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height50pctScreen"] = 0.5 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height45pctScreen"] = 0.45 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height40pctScreen"] = 0.4 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height35pctScreen"] = 0.35 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height33pctScreen"] = 0.33 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height30pctScreen"] = 0.3 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height25pctScreen"] = 0.25 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height20pctScreen"] = 0.2 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height15pctScreen"] = 0.15 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height10pctScreen"] = 0.1 * displayinformation.Height / displayinformation.Density * Calc_Height;
            Application.Current.Resources["Height5pctScreen"] = 0.05 * displayinformation.Height / displayinformation.Density * Calc_Height;

            // These keys hold raw pixel values and density. DisplayRatio is Height / Width, about
            // 2.1667 in the example.
            Application.Current.Resources["DisplayHeight"] = displayinformation.Height;
            Application.Current.Resources["DisplayWidth"] = displayinformation.Width;
            Application.Current.Resources["DisplayDensity"] = displayinformation.Density;
            Application.Current.Resources["DisplayRatio"] = displayinformation.Height / displayinformation.Width;
        }
        catch (Exception ex)
        {
            Log.Error(ex,"Exception occurred");
        }

        // The display info is returned even when publishing the resources failed.
        return displayinformation;
    }

    public void SetTopPage(PopupPage toppage)
    {
        TopPage = toppage;
    }

    public PopupPage GetTopPage()
    {
        return TopPage;
    }
}
