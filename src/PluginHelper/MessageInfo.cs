namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Holds the message info which is used to compose message response.
    /// </summary>
    public class MessageInfo
    {
        /// <summary>
        /// Gets or sets the message code.
        /// </summary>
        public int MessageCode { get; set; }

        /// <summary>
        /// Gets or sets the message description.
        /// </summary>
        public string MessageDescription { get; set; }
    }
}
