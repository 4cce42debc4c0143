/*
 * Checks that an incoming request carries a scan id, and logs a rejection when it does not.
 */
namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    using System.Runtime.Versioning;
    using DomainModel;
    using Interface;
    using Torritix.DordeTor.Client.Logger;

    [SupportedOSPlatform("windows")]
    internal static class MessageValidator
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(MessageValidator));

        /// <summary>
        /// Method to validate the incoming request
        /// </summary>
        public static bool IsValidRequest(string scanID)
        {
            bool isValid = false;
            // Null, empty and whitespace-only ids such as "  " return false; any id with a
            // non-whitespace character returns true.
            if (string.IsNullOrWhiteSpace(scanID))
            {
                logger.Info("Invalid request received");
                logger.Debug($"Received an invalid request since the MessageId or Command is null");
            }
            else
            {
                isValid = true;
            }
            return isValid;
        }
    }
}
