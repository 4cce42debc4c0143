using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.ServiceRegistry;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers
{
    /// <summary>
    /// Handler class for security scan status message.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class SecurityScanStatusHandler : BaseHandler
    {
        #region Private Members

        private readonly ISoftwareScanInvokeHandler _softwareScanInvokeHandler;

        #endregion
        #region Constructor
        /// <summary>
        /// Constructor. Initializes a new instance of <see cref="SecurityScanStatusHandler"/> class.
        /// </summary>
        /// <param name="softwareScanInvokeHandler">The software scan invoke handler instance.</param>
        /// <param name="messageRouterManager">The message router manager instance.</param>
        public SecurityScanStatusHandler(ISoftwareScanInvokeHandler softwareScanInvokeHandler, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            // Held for the handler's lifetime, so every status message routed here is served by
            // this one instance.
            _softwareScanInvokeHandler = softwareScanInvokeHandler;
        }
        #endregion

        /// <summary>
        /// Method to invoke a command request.
        /// </summary>
        /// <param name="message">The message request.</param>
        public override void Invoke(BaseModel message)
        {
            // Only the status path of the invoke handler is reached here; starting a scan goes
            // through SecurityScanHandler. The message is passed on unchecked, and exceptions
            // propagate to the caller.
            _softwareScanInvokeHandler.ProcessScanStatusMessage(message);
        }
    }
}
