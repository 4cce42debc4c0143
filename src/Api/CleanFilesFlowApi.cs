/*
 * Routes Clean Files flow commands to the shared flow API helper, passing along this handler's
 * MessageRouter so the helper can send through it; no state is kept besides the helper.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{

    using System.Runtime.Versioning;

    /// <summary>
    /// Handler class for Clean Files Api process
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class CleanFilesFlowApi : BaseHandler
    {
        private readonly IFlowApiHelper _flowApiHelper;
        public CleanFilesFlowApi(IFlowApiHelper flowApiHelper, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _flowApiHelper = flowApiHelper;
        }
        public override void Invoke(BaseCommand message)
        {
            // The message is passed on unchanged, and any exception reaches the caller.
            _flowApiHelper.ProcessCommand(MessageRouter, message);
        }
    }
}
