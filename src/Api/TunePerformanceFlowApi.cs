/*
 * Receives tune-performance flow commands and forwards each one, with this handler's message
 * router, to the shared flow API helper, which does all the processing.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    [SupportedOSPlatform("windows")]
    internal class TunePerformanceFlowApi : BaseHandler
    {
        private readonly IFlowApiHelper _flowApiHelper;
        /// <summary>
        /// Parametrized constructor
        /// </summary>
        /// <param name="messageRouterManager"></param>
        /// <param name="flowApiHelper"></param>
        public TunePerformanceFlowApi(IMessageRouterManager messageRouterManager, IFlowApiHelper flowApiHelper) : base(messageRouterManager)
        {
            _flowApiHelper = flowApiHelper;
        }

        /// <summary>
        /// Nothing is logged or caught here; errors from ProcessCommand propagate to the caller.
        /// </summary>
        public override void Invoke(BaseCommand message)
        {
            _flowApiHelper.ProcessCommand(MessageRouter, message);
        }
    }
}
