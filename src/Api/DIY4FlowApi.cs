/*
 * Relays every incoming command, as is, to the injected flow API helper with the base handler's
 * message router. The helper handles the command entirely, and no other state is held here.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    [SupportedOSPlatform("windows")]
    internal class DIY4FlowApi: BaseHandler
    {
        private readonly IFlowApiHelper _flowApiHelper;
        public DIY4FlowApi(IMessageRouterManager messageRouterManager, IFlowApiHelper flowApiHelper) : base(messageRouterManager)
        {
            _flowApiHelper = flowApiHelper;
        }

        public override void Invoke(BaseCommand message)
        {
            _flowApiHelper.ProcessCommand(MessageRouter, message);
        }
    }
}
