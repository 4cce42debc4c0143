using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers
{
    /// <summary>
    /// Message handler to handle clean files fix status message
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class CleanFilesFixStatusHandler : BaseHandler
    {
        /// <summary>
        /// The only field: the handler keeps no state of its own.
        /// </summary>
        private readonly ISoftwareScanInvokeHandler _softwareScanInvokeHandler;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="softwareScanInvokeHandler"> ISoftwareScanInvokeHandler instance </param>
        /// <param name="messageRouterManager"> IMessageRouterManager instance </param>
        public CleanFilesFixStatusHandler(ISoftwareScanInvokeHandler softwareScanInvokeHandler, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            // Stored without a null check, so a null argument fails only when Invoke is first
            // called.
            _softwareScanInvokeHandler = softwareScanInvokeHandler;
        }

        /// <summary>
        /// Method to handle clean files fix status message
        /// </summary>
        /// <param name="message"> Fix status message </param>
        public override void Invoke(BaseModel message)
        {
            // The message is forwarded as received, with no type or null check here.
            _softwareScanInvokeHandler.ProcessFixStatusMessage(message);
        }
    }
}
