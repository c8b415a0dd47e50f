/*
 * Bundles the text, colours, font sizes, progress values and visibility flags that a running
 * process hands to the UI. The constructor picks the process label from the running app's name.
 * Only processName is turned by the toolkit into an observable ProcessName property, so setting
 * any of the other public fields raises no change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvaNia.Models.App
{
    public partial class UIControlElementsType : ObservableObject
    {
        public UIControlElementsType()
        {
            // Any app name not matched below falls back to "Flashing".
            switch (AppInfo.Name)
            {
                case "Vehicle Optimizer":
                    ProcessName = "Optimizing";
                    break;
                case "CodeShooter":
                    ProcessName = "Shooting";
                    break;
                case "Speedloader":
                    ProcessName = "Loading";
                    break;
                default:
                    ProcessName = "Flashing";
                    break;
            }
        }

        [ObservableProperty]
        public string processName;

        public string Iconcolor = "ZENVERENGreen";
        public string Message = string.Empty;
        public int messageFontSize = 16;
        public int progressLabelFontSize = 16;
        public double Progress;
        public string ProgressStr;
        public bool ProgressBarVisble;
        public bool ButtonVisible;

        public bool SpecialFunctionActive;//disable other functions while processing
        public bool doneEcuBackupTaskCheckboxIsVisible = false;
        public string checkBoxLabelText = "";

    }
}
