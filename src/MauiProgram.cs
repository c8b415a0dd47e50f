using WelvaNia.Services;

namespace WelvaNia;

/// <summary>
/// The app's start: the host calls CreateMauiApp() and then creates the Application.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFlasherServices();

        return builder.Build();
    }
}
