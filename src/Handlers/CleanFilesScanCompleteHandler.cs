/*
 * Passes a clean-files scan-complete message to the shared software scan invoke handler. The class
 * keeps no state of its own, and Invoke hands the message on unchanged.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers
{
    [SupportedOSPlatform("windows")]
    internal class CleanFilesScanCompleteHandler : BaseHandler
    {
        private readonly ISoftwareScanInvokeHandler _softwareScanInvokeHandler;

        public CleanFilesScanCompleteHandler(ISoftwareScanInvokeHandler softwareScanInvokeHandler, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _softwareScanInvokeHandler = softwareScanInvokeHandler;
        }

        /// <summary>
        /// Nothing is caught here, so any exception from ProcessScanCompleteMessage reaches the
        /// router's caller.
        /// </summary>
        public override void Invoke(BaseModel message)
        {
            _softwareScanInvokeHandler.ProcessScanCompleteMessage(message);
        }
    }
}
