namespace WelvaNia.Models.Flasher
{
    /// <summary>
    /// One line of live diagnostic data from the flasher. No member is read yet.
    /// </summary>
    public class FlasherDiagnosticDataType
    {
    }
}
