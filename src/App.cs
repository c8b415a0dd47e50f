namespace WelvaNia;

/// <summary>
/// The app's Application; its pages are not part of this project.
/// </summary>
public class App : Application
{
}
