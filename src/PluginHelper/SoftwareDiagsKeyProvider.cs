/*
 * Supplies the access provider key held by TorritixServerAccessProvider through the
 * ISoftwareDiagsKeyProvider interface; the class keeps no state and simply forwards that static
 * value on each call.
 */
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Utilities.KeyCodeConverters;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    [SupportedOSPlatform("windows")]
    internal sealed class SoftwareDiagsKeyProvider : ISoftwareDiagsKeyProvider
    {
        public string GetAccessProviderKey()
        {
            return TorritixServerAccessProvider.AccessProviderKey;
        }
    }
}
