namespace WelvaNia.Models.Flasher
{
    /// <summary>
    /// A connection fault of the flasher, handed to the ErrorHandler.
    /// </summary>
    public class FlasherErrorInformationType
    {
        public FlasherErrorType FlasherError { get; set; }

        public override string ToString() => FlasherError.ToString();
    }
}
