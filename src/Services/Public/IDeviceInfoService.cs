/*
 * Declares access to device and app details such as name, model, OS version, platform, UUID and
 * versions, along with display info and haptic feedback, plus a stored Mopups top page with a
 * matching setter and getter.
 */
using Microsoft.Maui.Devices;
using Mopups.Pages;

namespace WelvaNia.Services.Public
{
    public interface IDeviceInfoService
    {
        public string   GetDeviceName();
        public string   GetManufacturer();
        public string   GetModel();
        public string   GetOS_Version();
        public string   GetPlatform();
        public string   GetUUID();
        public string   GetAPPVersion();
        public string   GetBuildnumber();
        public DisplayInfo GetDisplayInformation();
        public void     PerfomHapticFeedback();
        public string   GetAssemblyVersion();
        
        public void     SetTopPage(PopupPage toppage);
        public PopupPage GetTopPage();
    }
}
