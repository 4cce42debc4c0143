namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface
{
    /// <summary>
    /// Responsible to save the cancelled operation status
    /// </summary>
    public interface ISoftwareCancelHelper
    {
        /// <summary>
        /// Saves the cancelled operation status
        /// </summary>
        void SaveCancelledOperation();
    }
}
