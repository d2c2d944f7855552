namespace ScoutUI.ViewModels
{
    /// <summary>
    /// Tells the upload page why masking the bundle failed.
    /// </summary>
    public class MaskBundleFailureEventArgs
    {
        public string ErrorString;
    }
}
