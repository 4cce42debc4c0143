/*
 * Defines fixed pairs of message id and command name for the software diagnostics flows, one
 * CommandMapping per property, grouped by flow. The same command text, such as LaunchSRE or
 * Troubleshoot, recurs across flows, so only MessageID tells them apart. The properties are static
 * and initialized once with the class, so every read returns the same instance. All of them are
 * get-only except the DIY-1 UI handlers at the end. The class is internal and marked for Windows
 * only.
 */
using Torritix.DordeTor.Client.DomainModel;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Platform compatibility analysis warns on calls to these members from code that is not
    /// guarded for Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class SoftwareDiagsCommandTable
    {
        #region Clean Files Flow Command
        /// <summary>
        /// This is a get-only auto-property with an initializer: it is assigned once when the class
        /// initializes and cannot be reassigned, while its CommandMapping object is shared by every
        /// reader.
        /// </summary>
        internal static CommandMapping CleanFilesLaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "CleanFilesFlow",
            Command = "LaunchSRE"
        };

        /// <summary>
        /// This differs from the LaunchSRE mapping only in Command; all three clean-files mappings
        /// share MessageID CleanFilesFlow.
        /// </summary>
        internal static CommandMapping CleanFilesScanFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "CleanFilesFlow",
            Command = "Scan"
        };

        internal static CommandMapping CleanFilesFixFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "CleanFilesFlow",
            Command = "Fix"
        };
        #endregion

        #region Optimize Network Flow Command

        /// <summary>
        /// Network optimisation uses the same LaunchSRE, Scan and Fix triple as clean files, under
        /// OptimizeNetworkFlow.
        /// </summary>
        internal static CommandMapping OptimizeNetworkLaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "OptimizeNetworkFlow",
            Command = "LaunchSRE"
        };

        internal static CommandMapping OptimizeNetworkScanFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "OptimizeNetworkFlow",
            Command = "Scan"
        };

        internal static CommandMapping OptimizeNetworkFixFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "OptimizeNetworkFlow",
            Command = "Fix"
        };

        #endregion

        #region Tune Performance Flow Command

        /// <summary>
        /// Tune performance repeats the LaunchSRE, Scan and Fix triple under TunePerformanceFlow.
        /// </summary>
        internal static CommandMapping TunePerformanceLaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "TunePerformanceFlow",
            Command = "LaunchSRE"
        };

        internal static CommandMapping TunePerformanceScanFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "TunePerformanceFlow",
            Command = "Scan"
        };

        internal static CommandMapping TunePerformanceFixFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "TunePerformanceFlow",
            Command = "Fix"
        };

        #endregion
        #region Security Flow Command

        /// <summary>
        /// Security has LaunchSRE and Scan under SecurityFlow, but its fix mapping sits under a
        /// different id.
        /// </summary>
        internal static CommandMapping SecurityLaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
                MessageID = "SecurityFlow",
            Command = "LaunchSRE"
        };

        internal static CommandMapping SecurityScanFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "SecurityFlow",
            Command = "Scan"
        };

        /// <summary>
        /// Unlike the other security mappings, the fix step carries MessageID FixPupFlow rather
        /// than SecurityFlow, so it is not grouped with them by value.
        /// </summary>
        internal static CommandMapping SecurityPupFixFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "FixPupFlow",
            Command = "Fix"
        };

        #endregion

        #region DIY-13 Command Mapping

        /// <summary>
        /// DIY13 pairs LaunchSRE with Troubleshoot instead of Scan and Fix.
        /// </summary>
        internal static CommandMapping DIY13LaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY13Flow",
            Command = "LaunchSRE"
        };

        internal static CommandMapping DIY13TroubleshootFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY13Flow",
            Command = "Troubleshoot"
        };

        #endregion

        #region DIY-1 Command Mapping

        /// <summary>
        /// DIY1Flow has LaunchSRE and Troubleshoot here, plus a Recheck mapping placed in the
        /// DIY-20 region below.
        /// </summary>
        internal static CommandMapping DIY1LaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY1Flow",
            Command = "LaunchSRE"
        };

        internal static CommandMapping DIY1TroubleshootFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY1Flow",
            Command = "Troubleshoot"
        };

        #endregion

        #region DIY-20 Command Mapping

        /// <summary>
        /// DIY20Flow has no LaunchSRE mapping; its steps are TroubleshootNetwork and Recheck.
        /// </summary>
        internal static CommandMapping DIY20TroubleshootFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY20Flow",
            Command = "TroubleshootNetwork"
        };

        internal static CommandMapping DIY20RecheckFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY20Flow",
            Command = "Recheck"
        };

        /// <summary>
        /// Although it sits in the DIY-20 region, this mapping carries MessageID DIY1Flow, so by
        /// value it belongs to the DIY-1 flow.
        /// </summary>
        internal static CommandMapping DIY1RecheckCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY1Flow",
            Command = "Recheck"
        };

        /// <summary>
        /// Wireless and wired troubleshooting each get their own id, DIY1WirelessFlow and
        /// DIY1WiredFlow, rather than sharing DIY1Flow.
        /// </summary>
        internal static CommandMapping DIY1TroubleshootWirelessFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY1WirelessFlow",
            Command = "TroubleshootWireless"
        };

        internal static CommandMapping DIY1TroubleshootWiredFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY1WiredFlow",
            Command = "TroubleshootWired"
        };

        #endregion

        #region DIY-3 Command Mapping

        /// <summary>
        /// DIY3, DIY4, DIY6 and DIY15 each follow the same LaunchSRE plus Troubleshoot pair as
        /// DIY13 and DIY1.
        /// </summary>
        internal static CommandMapping DIY3LaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY3Flow",
            Command = "LaunchSRE"
        };

        internal static CommandMapping DIY3TroubleshootFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY3Flow",
            Command = "Troubleshoot"
        };

        #endregion

        #region DIY-4 Command Mapping

        internal static CommandMapping DIY4LaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY4Flow",
            Command = "LaunchSRE"
        };

        internal static CommandMapping DIY4TroubleshootFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY4Flow",
            Command = "Troubleshoot"
        };

        #endregion

        #region DIY-5 Command Mapping

        internal static CommandMapping DIY5LaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY5Flow",
            Command = "LaunchSRE"
        };

        /// <summary>
        /// DIY5's second step is TroubleshootWireless, not Troubleshoot, with MessageID DIY5Flow
        /// rather than a separate wireless id.
        /// </summary>
        internal static CommandMapping DIY5TroubleshootWirelessFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY5Flow",
            Command = "TroubleshootWireless"
        };

        #endregion

        #region DIY-6 Command Mapping
        /// <summary>
        /// DIY6 is the id that SoftwareCancelHelper saves as a security result on cancel, though
        /// its mappings use the plain LaunchSRE and Troubleshoot pair.
        /// </summary>
        internal static CommandMapping DIY6LaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY6Flow",
            Command = "LaunchSRE"
        };

        internal static CommandMapping DIY6TroubleshootFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY6Flow",
            Command = "Troubleshoot"
        };
        #endregion

        #region DIY-15 Command Mapping

        /// <summary>
        /// DIY15 is the id that SoftwareCancelHelper saves as a tune performance result on cancel.
        /// </summary>
        internal static CommandMapping DIY15LaunchSreFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY15Flow",
            Command = "LaunchSRE"
        };

        internal static CommandMapping DIY15TroubleshootFlowCommand
        {
            get;
        } = new CommandMapping
        {
            MessageID = "DIY15Flow",
            Command = "Troubleshoot"
        };

        #endregion

        #region DIY-1 UI Command Mapping

        /// <summary>
        /// The UI handlers use MessageID DIY1 without the Flow suffix used above. Unlike every
        /// other property, they have a setter, so code in this assembly can swap a mapping at
        /// runtime.
        /// </summary>
        internal static CommandMapping DIY1SuccessHandler
        {
            get;
            // The setter is static, so an assignment replaces the mapping for every later reader
            // in the process, not for one flow instance.
            set;
        } = new CommandMapping
        {
            MessageID = "DIY1",
            Command = "Success"
        };

        /// <summary>
        /// All UI handlers share MessageID DIY1, so Command alone separates, for example,
        /// UIAskOption from Success.
        /// </summary>
        internal static CommandMapping DIY1UIAskOptionHandler
        {
            get;
            set;
        } = new CommandMapping
        {
            MessageID = "DIY1",
            Command = "UIAskOption"
        };

        internal static CommandMapping DIY1UICableUnPluggedHandler
        {
            get;
            set;
        } = new CommandMapping
        {
            MessageID = "DIY1",
            Command = "CableUnPlugged"
        };

        internal static CommandMapping DIY1UIPowerCycleHandler
        {
            get;
            set;
        } = new CommandMapping
        {
            MessageID = "DIY1",
            Command = "PowerCycle"
        };


        internal static CommandMapping DIY1UIFaultyAdapterHandler
        {
            get;
            set;
        } = new CommandMapping
        {
            MessageID = "DIY1",
            Command = "FaultyAdapter"
        };

        internal static CommandMapping DIY1UIErrorHandler
        {
            get;
            set;
        } = new CommandMapping
        {
            MessageID = "DIY1",
            Command = "Error"
        };

        /// <summary>
        /// The command text WirelessNetworksAvilable has the same spelling as the property name;
        /// any code comparing against it needs this exact text.
        /// </summary>
        internal static CommandMapping DIY1UIWirelessNetworksAvilableHandler
        {
            get;
            set;
        } = new CommandMapping
        {
            MessageID = "DIY1",
            Command = "WirelessNetworksAvilable"
        };

        internal static CommandMapping DIY1UITurnOnWirelessHandler
        {
            get;
            set;
        } = new CommandMapping
        {
            MessageID = "DIY1",
            Command = "TurnOnWireless"
        };

        /// <summary>
        /// SystemOnline is the last DIY-1 UI mapping and, like the others, can be reassigned
        /// through its setter.
        /// </summary>
        internal static CommandMapping DIY1UISystemOnlineHandler
        {
            get;
            set;
        } = new CommandMapping
        {
            MessageID = "DIY1",
            Command = "SystemOnline"
        };
        #endregion
    }
}
