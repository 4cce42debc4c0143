/*
 * Checks the plug-in's start and stop and a rebuild of its static container. The first test starts
 * the plug-in, counts the registered handlers, and connects to the WebSocket port. It reads the
 * plug-in info, then stops the plug-in and expects the certificate file gone and the port closed.
 * The second test clears the container and the agent, shows that InitializeDependencies then
 * returns null, restores the agent and counts the handlers again.
 */
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation;
using Torritix.DordeTor.Client.WebSocketServer;

namespace SreDiagnostics.Tests;

public class PluginLifeTests
{
    [Fact]
    public void StartBuildsTheContainerAndListensThenStopClosesAndDeletesTheCertificate()
    {
        using var harness = new PluginHarness();
        IServiceProvider container = SoftwareDiagsDependencyResolver.InitializeDependencies;
        List<IBaseHandler> handlers = container.GetServices<IBaseHandler>().ToList();
        int port = container.GetRequiredService<IWebSocketServerManager>().WSSPort;
        // Exactly one .pfx file must exist; its path is kept so the test can check it is deleted
        // after stop.
        string certificate = Directory.GetFiles(Path.Combine(harness.ProgramDataDir, "Certificate"), "*.pfx").Single();

        Assert.Equal(EPluginExecutionState.Started, harness.Plugin.PluginState);
        Assert.Equal(91, handlers.Count);
        Assert.Contains(handlers, handler => handler.GetType().Name == "DIY20RecheckCompleteHandler");
        // The connect succeeds only while the server is listening on the reported port.
        using (var client = new TcpClient())
        {
            client.Connect("127.0.0.1", port);
        }
        AgentPluginInfo info = harness.Plugin.GetAgentPluginInfo();
        Assert.Equal("SreDiagnostics plugin", info.PluginName);
        Assert.Equal(new Guid("F88D97AD-D8D2-4103-9688-3B857D027DB1"), info.PluginGuid);
        Assert.Equal("Started", info.PluginState);

        harness.Plugin.OnStopPlugin();
        Assert.True(PluginHarness.WaitFor(() => harness.Plugin.PluginState == EPluginExecutionState.None, 10));

        Assert.Equal(EPluginExecutionState.None, harness.Plugin.PluginState);
        Assert.False(File.Exists(certificate));
        // Once nothing listens on the port, Connect throws SocketException.
        Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));
    }

    [Fact]
    public void AContainerBuiltAgainAfterTheDataStoreWasMissingRegistersEachHandlerOnce()
    {
        using var harness = new PluginHarness();
        PluginHarness.ResetContainer();
        // With the agent removed, the rebuild has nothing to build from, and
        // InitializeDependencies is asserted to be null.
        SoftwareDiagsDependencyResolver.PluginAgent = null;

        Assert.Null(SoftwareDiagsDependencyResolver.InitializeDependencies);
        SoftwareDiagsDependencyResolver.PluginAgent = harness.Agent;
        // The same count of 91 as after a normal start shows the failed attempt left no duplicate
        // handler registrations behind.
        Assert.Equal(91, SoftwareDiagsDependencyResolver.InitializeDependencies.GetServices<IBaseHandler>().Count());
    }
}
