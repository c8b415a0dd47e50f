namespace WelvaNia.Models.Flasher
{
    /// <summary>
    /// Launch-control settings; the characteristic carries them as "SS,RRRR,BBBB,TT,KKKK" in hex.
    /// </summary>
    public class FlasherLaunchControlType
    {
        public LCState LCState { get; set; }
        public int RPM { get; set; }
        public int Boost { get; set; }
        public int Trac { get; set; }
        public int Token { get; set; }
    }
}
