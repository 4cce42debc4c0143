/*
 * Receives security flow commands and forwards each one, with this handler's message router, to
 * the shared flow API helper.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    /// <summary>
    /// This class handles the API call from Flow Manager
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class SecurityFlowApi : BaseHandler
    {
        private readonly IFlowApiHelper _flowApiHelper;
        /// <summary>
        /// Parametrized constructor
        /// </summary>
        /// <param name="flowApiHelper"></param>
        /// <param name="messageRouterManager"></param>
        public SecurityFlowApi(IFlowApiHelper flowApiHelper, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _flowApiHelper = flowApiHelper;
        }

        /// <summary>
        /// The same ProcessCommand call serves the DIY6, network and tune-performance flow
        /// handlers, so any difference in behavior lives in the helper, not here.
        /// </summary>
        public override void Invoke(BaseCommand message)
        {
            _flowApiHelper.ProcessCommand(MessageRouter, message);
        }
    }
}
