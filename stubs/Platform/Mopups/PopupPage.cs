// Stands in for Mopups.Pages.PopupPage from the Mopups package, which no registry here serves.
// The app only stores and hands back a page, so a plain ContentPage is enough.
namespace Mopups.Pages;

using Microsoft.Maui.Controls;

public class PopupPage : ContentPage
{
}
