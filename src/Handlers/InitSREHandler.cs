/*
 * Answers a client's init message with an acknowledgement that carries the agent's settings:
 * locale, upload permission, EULA consent, a decrypted hash lookup URL, warranty status, launch
 * context or user, customer name, device identity and proxy details. Invoke builds that ack
 * through ConstructInitAckMessageStructure, which reads the central data store from the
 * diagnostics helper and fills the header's Message collection. Invoke then sends the ack to the
 * external client and tells the flow manager that the step succeeded. If anything throws while
 * building or sending, the reply becomes a failed ack to the external client plus an error
 * response to the internal client, and the flow step is marked failed.
 */
using System;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.AutoUpdateUtilities;
using Torritix.DordeTor.Client.Common;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.SystemInformation.RDP;
using Microsoft.Extensions.Configuration;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class InitSREHandler : BaseHandler
    {
        /// <summary>
        /// Current Logger
        /// </summary>

        private static readonly ILogger logger = LogManager.GetLogger(typeof(InitSREHandler));

        public ICentralDataStore CentralDataStore { get; set; }

        /// <summary>
        /// This variable holds the IConfigurationRoot instance
        /// </summary>
        private readonly IConfigurationRoot _configurationRoot;

        /// <summary>
        /// Decrypts the configured HashLookupURL, using the key obtained from
        /// _softwareDiagsKeyProvider.
        /// </summary>
        private readonly IEncryptionDecryption _encryptionDecryption;

        /// <summary>
        /// Receives either "Success" or "Failure", as enum names, once per init message.
        /// </summary>
        private readonly IFlowManager _flowManager;

        /// <summary>
        /// Builds the ack that mirrors the request and, on failure, the error response sent to the
        /// internal client.
        /// </summary>
        private readonly IRequestResponseHelper _requestResponseHelper;

        private readonly ISoftwareDiagsKeyProvider _softwareDiagsKeyProvider;

        /// <summary>
        /// Supplies both the central data store read during ack building and the current scan
        /// request, whose launch context decides the Context field.
        /// </summary>
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;

        /// <summary>
        /// Consulted only when an interactive launch yields no current user name.
        /// </summary>
        private readonly IRdpSessionUtility _rdpSessionUtility;

        public InitSREHandler(IConfigurationRoot configurationRoot, IEncryptionDecryption encryptionDecryption, IFlowManager flowManager, IRequestResponseHelper requestResponseHelper, ISoftwareDiagsHelper softwareDiagsHelper, ISoftwareDiagsKeyProvider softwareDiagsKeyProvider, IRdpSessionUtility rdpSessionUtility, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _configurationRoot = configurationRoot;
            _encryptionDecryption = encryptionDecryption;
            _flowManager = flowManager;
            _requestResponseHelper = requestResponseHelper;
            _softwareDiagsKeyProvider = softwareDiagsKeyProvider;
            _softwareDiagsHelper = softwareDiagsHelper;
            _rdpSessionUtility = rdpSessionUtility;
        }

        public override void Invoke(BaseModel message)
        {
            try
            {
                logger.Info($"Init message received from client : {message.MetaData.Source}");
                // send message to external client
                MessageRouter.SendMessageToExternalClient(ConstructInitAckMessageStructure(message));

                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Success.ToString());
            }

            catch (Exception ex)
            {
                logger.Error($"An error occurred while processing the init message from source: {message.MetaData.Source} : {ex.Message}");

                #region Send Ack With Failed Response
                // A fresh ack is built from the original request, because the one from the try
                // block may never have been finished. Only its Status is set to false, and it
                // carries none of the settings fields.
                BaseModel response = _requestResponseHelper.ConstructAckResponseMessage(message);
                response.MessageHeader.Status = false;
                MessageRouter.SendMessageToExternalClient(response);
                #endregion


                #region Send Error Response
                // The error response carries the incoming command, SreInitError as the reason and
                // SR as the scan source.
                MessageResponse errorResponse = _requestResponseHelper.ConstructErrorResponseMessage(message.MessageHeader.Command, SoftwareDiagsMessageInfo.SreInitError, EScanSource.SR);
                MessageRouter.SendMessageToInternalClient(errorResponse);

                // Failure is signalled only after both failure messages have been sent.
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failure.ToString());
                #endregion               
            }
        }

        private BaseModel ConstructInitAckMessageStructure(BaseModel request)
        {
            #region Prepare InitAck Response
            // Every field below is added to this ack's MessageHeader.Message collection, keyed by
            // the ESreInitMessage name. Each store read is resolved through GetAsyncResult before
            // it is used.
            BaseModel response = _requestResponseHelper.ConstructAckResponseMessage(request);
            logger.Info("Forming Ack message for MessageID - " + request.MessageHeader.MessageID + " and Command - " + request.MessageHeader.Command);
            #region Prepare Message Structure
            var centralDataStore = _softwareDiagsHelper.CentralDataStore;
            // A null or empty stored locale falls back to "en-US".
            string locale = centralDataStore.GetAppSettingsValueAsync(EAppSetting.Locale).GetAsyncResult();
            response.MessageHeader.Message.Add(ESreInitMessage.Locale.ToString(),
            !string.IsNullOrEmpty(locale) ? locale : "en-US");

            // Upload is sent as a boolean. Empty or null gives false, and "True" or "False" in any
            // letter case converts. Any other text makes Convert.ToBoolean throw a
            // FormatException, which sends Invoke down its failure path.
            string isCxModeAllowed = centralDataStore.GetAppSettingsValueAsync(EAppSetting.UploadIsAllowed).GetAsyncResult();
            response.MessageHeader.Message.Add(ESreInitMessage.Upload.ToString(),
                !string.IsNullOrEmpty(isCxModeAllowed) && Convert.ToBoolean(isCxModeAllowed));

            // Unlike Upload, EULA consent is passed on as the stored string, with the text "False"
            // when nothing is stored.
            string eulaConsent = centralDataStore.GetAppSettingsValueAsync(EAppSetting.EULA).GetAsyncResult();

            response.MessageHeader.Message.Add(ESreInitMessage.IsEulaAccepted.ToString(),
                (!string.IsNullOrEmpty(eulaConsent)) ? eulaConsent : "False");

            // The URL is stored encrypted in configuration and is decrypted with the access
            // provider key before it goes into the ack.
            response.MessageHeader.Message.Add(ESreInitMessage.HashLookupURL.ToString(),
                        _encryptionDecryption.DecryptString(_configurationRoot["HashLookupURL"],
                        _softwareDiagsKeyProvider.GetAccessProviderKey()));

            WarrantyDetails warrantyDetails = centralDataStore.GetWarrantyAsync().GetAsyncResult();
            // A missing warranty record reports EWarrantyStatus.Unknown rather than leaving the
            // key out.
            response.MessageHeader.Message.Add(ESreInitMessage.Entitlement.ToString(), warrantyDetails?.Status ?? EWarrantyStatus.Unknown);

            // For a non-interactive launch, Context is the launch context's enum name. For
            // Interactive, it is replaced below by a user name.
            string context = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext.ToString();
            if (_softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext == ELaunchContext.Interactive)
            {
                context = PluginHelper.SystemInfoUtility.GetCurrentUser();
                // With no current user, the user name from an RDP session is used. If the session
                // is not RDP, or no session info comes back, Context falls back to
                // Constants.SystemUserName.
                if (string.IsNullOrWhiteSpace(context))
                {
                    var sessionInfo = _rdpSessionUtility.GetSessionInfo(true);
                    logger.Info($"InitSREHandler RDP flag value -{sessionInfo?.IsRdp}");
                    context = (sessionInfo != null && sessionInfo.IsRdp) ? sessionInfo.UserName : Constants.SystemUserName;
                }
            }
            response.MessageHeader.Message.Add(ESreInitMessage.Context.ToString(), context);

            var registrationDetails = centralDataStore.GetRegistrationDetailsAsync().GetAsyncResult();

            // Customer names are sent only for a registered device whose first stored contact has
            // a non-empty first name. Otherwise FirstName and LastName are left out of the ack
            // entirely. Only the first contact is used, and LastName is copied even when it is
            // empty.
            if (!string.IsNullOrEmpty(registrationDetails.RegistrationId))
            {
                var customerContact = centralDataStore.GetContactDetailsAsync().GetAsyncResult();
                if (customerContact != null && customerContact.Count != 0 && customerContact[0] != null && !string.IsNullOrEmpty(customerContact[0].FirstName))
                {
                    response.MessageHeader.Message.Add(ESreInitMessage.FirstName.ToString(), customerContact[0].FirstName);
                    response.MessageHeader.Message.Add(ESreInitMessage.LastName.ToString(), customerContact[0].LastName);
                }
            }

            var deviceDetails = centralDataStore.GetDeviceDetailsAsync().GetAsyncResult();
            // Missing device details give empty Platform and ServiceTag values instead of omitted
            // keys.
            response.MessageHeader.Message.Add(ESreInitMessage.Platform.ToString(), deviceDetails?.Platform ?? string.Empty);
            response.MessageHeader.Message.Add(ESreInitMessage.ServiceTag.ToString(), deviceDetails?.ServiceTag ?? string.Empty);
            // Proxy fields are added last, after all other settings.
            SetProxyDetails(response, centralDataStore);
            #endregion
            #endregion
            return response;
        }

        private static void SetProxyDetails(BaseModel response, ICentralDataStore centralDataStore)
        {
            // Both branches add the same five keys, so the ack always contains every proxy field.
            Proxy proxy = centralDataStore.GetProxyAsync().GetAsyncResult();
            // A stored proxy whose option is Unknown is treated the same as having no proxy.
            if (proxy != null && proxy.ProxyOption != EProxyOption.Unknown)
            {
                // Values go in as stored: port and option keep their own types, and the secret
                // code is placed under ProxyPassword.
                response.MessageHeader.Message.Add(ESreInitMessage.ProxyIP.ToString(), proxy.ProxyAddress);
                response.MessageHeader.Message.Add(ESreInitMessage.ProxyPort.ToString(), proxy.ProxyPort);
                response.MessageHeader.Message.Add(ESreInitMessage.ProxyUser.ToString(), proxy.ProxyUserName);
                response.MessageHeader.Message.Add(ESreInitMessage.ProxyPassword.ToString(), proxy.ProxySecretCode);
                response.MessageHeader.Message.Add(ESreInitMessage.ProxyType.ToString(), proxy.ProxyOption);
                return;
            }

            // Without a usable proxy, each field is an empty string and ProxyType is the text
            // "Unknown". That is a string here, whereas the other branch adds the enum value
            // itself.
            response.MessageHeader.Message.Add(ESreInitMessage.ProxyIP.ToString(), string.Empty);
            response.MessageHeader.Message.Add(ESreInitMessage.ProxyPort.ToString(), string.Empty);
            response.MessageHeader.Message.Add(ESreInitMessage.ProxyUser.ToString(), string.Empty);
            response.MessageHeader.Message.Add(ESreInitMessage.ProxyPassword.ToString(), string.Empty);
            response.MessageHeader.Message.Add(ESreInitMessage.ProxyType.ToString(), EProxyOption.Unknown.ToString());
        }
    }
}
