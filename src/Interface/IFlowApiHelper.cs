/*
 * Contract for processing a flow command, given the message router of the calling handler.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface
{
    public interface IFlowApiHelper
    {
        public void ProcessCommand(IMessageRouterManager messageRouterManager, BaseCommand message);
    }
}
