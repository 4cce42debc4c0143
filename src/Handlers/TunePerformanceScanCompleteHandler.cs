/*
 * Forwards tune-performance scan-complete messages to the shared scan invoke handler's
 * ProcessScanCompleteMessage, which does all the processing; this class keeps no state besides
 * that handler.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers
{
    using System.Runtime.Versioning;

    [SupportedOSPlatform("windows")]
    internal class TunePerformanceScanCompleteHandler : BaseHandler
    {
        private readonly ISoftwareScanInvokeHandler _softwareScanInvokeHandler;
        public TunePerformanceScanCompleteHandler(ISoftwareScanInvokeHandler softwareScanInvokeHandler, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _softwareScanInvokeHandler = softwareScanInvokeHandler;
        }

        public override void Invoke(BaseModel message)
        {
            // The message is passed on unchanged; nothing here catches exceptions, so failures
            // raised by the handler reach the caller.
            _softwareScanInvokeHandler.ProcessScanCompleteMessage(message);
        }
    }
}
