/*
 * Passes every status message to ProcessDIYStatusMessage on the shared scan invoke handler;
 * DIY13ScanStatusHandler and DIY6ScanStatusHandler forward to that same method.
 */
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.MessageRouter.Handler;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class DIY15ScanStatusHandler : BaseHandler
    {
        /// <summary>
        /// The one dependency Invoke uses; assigned in the constructor and readonly afterwards.
        /// </summary>
        private readonly ISoftwareScanInvokeHandler _softwareScanInvokeHandler;

        public DIY15ScanStatusHandler(ISoftwareScanInvokeHandler softwareScanInvokeHandler, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _softwareScanInvokeHandler = softwareScanInvokeHandler;
        }

        public override void Invoke(BaseModel message)
        {
            // The message is neither inspected nor altered here.
            _softwareScanInvokeHandler.ProcessDIYStatusMessage(message);
        }
    }
}
