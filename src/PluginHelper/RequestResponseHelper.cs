/*
 * Turns messages from the remediation engine (SRE) into UI-facing MessageResponse objects, builds
 * acknowledgements and outbound commands for the external client, and writes scan and fix results
 * to the central data store through the injected ISoftwareDiagsHelper. Most builders read the
 * active SoftwareScanRequest, its ScanID and the CurrentTask from that helper, so a scan request
 * must be set on it before they are called. RecordId links the calls. A scan save stores its new
 * record id there, a later FixComplete save reuses that id, and the DIY summary reads fix details
 * by it. The DIY summary and the session-expiry path then reset it to zero. CancelScanEvent lets a
 * stop or cancel request block until another thread signals that the engine has handled it.
 */
namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    using Torritix.DordeTor.Client.AgentContracts;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.MessageRouter;
    using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
    using Torritix.DordeTor.Client.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Versioning;
    using System.Text.Json;
    using System.Threading;

    /// <summary>
    /// Per-session state (RecordId, SecurityScanCompleteMessage, CancelScanEvent) lives in plain
    /// properties with no locking, so one instance tracks one scan-then-fix sequence at a time.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class RequestResponseHelper : IRequestResponseHelper
    {
        /// <summary>
        /// Id of the last saved scan record in the central data store, where 0 means none is
        /// tracked. FixComplete saves write under this id, and a DIY network analysis switches from
        /// insert to update once it is non-zero.
        /// </summary>
        public long RecordId { get; set; }

        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        private readonly ILogger logger = LogManager.GetLogger(typeof(RequestResponseHelper));
        /// <summary>
        /// Auto-reset event: one Set releases one waiter and returns the event to unsignaled. A Set
        /// that arrives before the wait leaves it signaled, so the next WaitOne returns at once.
        /// </summary>
        public AutoResetEvent CancelScanEvent { get; }
        /// <summary>
        /// Kept so SetLatestAntivirusScanSessionExpired can generate a report from it when its
        /// InfectedHits count is above zero. That method clears it on every exit.
        /// </summary>
        public BaseModel SecurityScanCompleteMessage { get; set; }

        public RequestResponseHelper(ISoftwareDiagsHelper softwareDiagsHelper)
        {
            _softwareDiagsHelper = softwareDiagsHelper;
            // Created unsignaled so the first wait blocks until a reply is signaled.
            CancelScanEvent = new AutoResetEvent(false);
        }


        /// <summary>
        /// Builds the acknowledgement by mirroring the request. Source and Target are swapped so
        /// the reply goes back to the sender, while MessageID, Command, SequenceNumber, Version and
        /// SessionSignature are copied so the sender can match it. AckRequired is false so the ack
        /// is not itself acknowledged, and Message and Progress are empty dictionaries rather than
        /// null.
        /// </summary>
        public BaseModel ConstructAckResponseMessage(BaseModel request)
        {
            logger.Info("Forming Ack message for MessageID - " + request.MessageHeader.MessageID + " and Command - " + request.MessageHeader.Command);

            return new BaseModel()
            {
                MetaData = new MetaData()
                {
                    Source = request.MetaData.Target,
                    Target = request.MetaData.Source,
                    SequenceNumber = request.MetaData.SequenceNumber,
                    Version = request.MetaData.Version,
                    MessageType = EMessageType.Response,
                    AckRequired = false,
                    SessionSignature = request.MetaData.SessionSignature
                },
                MessageHeader = new MessageHeader()
                {
                    MessageID = request.MessageHeader.MessageID,
                    Command = request.MessageHeader.Command,
                    Status = true,
                    Message = new Dictionary<string, object>(),
                    Progress = new Dictionary<string, object>()

                }
            };
        }

        /// <summary>
        /// Creates a fresh command from SoftwareRemediation to the External client, with
        /// AckRequired set and a fixed version string. The Message dictionary starts empty so
        /// callers can add payload keys, as SendTerminateOrCancelScanMessageToSre does with the job
        /// id.
        /// </summary>
        public BaseModel ConstructNewExternalCommand(IMessageRouterManager messageRouter, string messageId, string command)
        {
            return new BaseModel()
            {
                MetaData = new MetaData()
                {
                    AckRequired = true,
                    MessageType = EMessageType.Command,
                    Source = EClientSource.SoftwareRemediation,
                    Target = EClientSource.External,
                    Version = "1.0.0"
                },
                MessageHeader = new MessageHeader()
                {
                    MessageID = messageId,
                    Command = command,
                    Status = true,
                    Message = new Dictionary<string, object>()
                }
            };
        }

        /// <summary>
        /// Final fix status for the UI. Progress is reported as 10 of 10 so it shows complete, and
        /// IsRedirectRequired is set. Request id and scan source come from the active scan request,
        /// which must not be null.
        /// </summary>
        public MessageResponse ConstructFinalMessageToUI()
        {
            return new MessageResponse()
            {
                ResponseData = new SreResponseData()
                {
                    ScanName = _softwareDiagsHelper.SoftwareScanRequest.ScanID,
                    Command = ESoftwareDiagsCommand.FixUIStatus.ToString(),
                    IsRedirectRequired = true,
                    MaxValue = 10,
                    CurrValue = 10
                },
                RequestDetails = new List<RequestDetails>() {
                        new RequestDetails()
                        {
                            RequestId = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.RequestId,
                            ScanSource = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource
                         }
                    }
            };
        }

        /// <summary>
        /// Fix, FixComplete and FixStatus map to FixUIStatus, and every other command, including
        /// unknown ones, maps to ScanUIStatus; for example "ScanComplete" yields ScanUIStatus. The
        /// error response always reports progress 100 of 100.
        /// </summary>
        public MessageResponse ConstructErrorResponseMessage(string command, MessageInfo errorInfo, EScanSource scanSource = EScanSource.None, string requestId = "")
        {
            string uiCommand = (command == ESoftwareDiagsCommand.Fix.ToString()
                    || command == ESoftwareDiagsCommand.FixComplete.ToString()
                    || command == ESoftwareDiagsCommand.FixStatus.ToString()) ?
                     ESoftwareDiagsCommand.FixUIStatus.ToString()
                     : ESoftwareDiagsCommand.ScanUIStatus.ToString();
            return new MessageResponse()
            {
                ResponseData = new SreResponseData()
                {
                    ScanName = _softwareDiagsHelper.SoftwareScanRequest.ScanID,
                    Command = uiCommand,
                    MaxValue = 100,
                    CurrValue = 100
                },
                ErrorDetails = new ErrorDetails()
                {
                    Code = errorInfo.MessageCode,
                    Description = errorInfo.MessageDescription
                },
                RequestDetails = new List<RequestDetails>() {
                        new RequestDetails()
                        {
                            // Caller values win. An empty requestId or EScanSource.None falls back
                            // to the values of the active scan request.
                            RequestId = string.IsNullOrEmpty(requestId)? _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.RequestId : requestId,
                            ScanSource = scanSource == EScanSource.None ? _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource : scanSource
                         }
                    }
            };
        }

        public MessageResponse ConstructProgressMessage(BaseModel request)
        {
            string currentTask = DictionaryUtility.GetDictionaryKeyValue(request.MessageHeader.Message, ESreResponseKeys.CurrentTask.ToString());

            // CurrentTask is sticky: an empty or absent CurrentTask key keeps the value from
            // earlier messages, so partial updates do not blank the task shown.
            _softwareDiagsHelper.CurrentTask = !string.IsNullOrEmpty(currentTask) ? currentTask : _softwareDiagsHelper.CurrentTask;

            // Info carries the engine's HitCount value, while stage, stage status and the current
            // PUP name are passed through as the strings read from Message.
            SreArguments args = new()
            {
                SreResponseData = new SreResponseData()
                {
                    CurrentTask = _softwareDiagsHelper.CurrentTask,
                    ScanName = _softwareDiagsHelper.SoftwareScanRequest.ScanID,
                    RebootRequired = false,
                    ScanStage = DictionaryUtility.GetDictionaryKeyValue(request.MessageHeader.Message, ESreResponseKeys.Stage.ToString()),
                    StageStatus = DictionaryUtility.GetDictionaryKeyValue(request.MessageHeader.Message, ESreResponseKeys.StageStatus.ToString()),
                    Info = DictionaryUtility.GetDictionaryKeyValue(request.MessageHeader.Message, ESreResponseKeys.HitCount.ToString()),
                    CurrentPUPName = DictionaryUtility.GetDictionaryKeyValue(request.MessageHeader.Message, ESreResponseKeys.CurrentPUPName.ToString()),
                }
            };

            // An engine error forces progress to 100 of 100 and reports the generic ErrorfromSRE
            // code. The engine's own error object survives only as the description, via ToString.
            if (request.MessageHeader.ErrorDetails != null)
            {
                args.ErrorDetails = new ErrorDetails()
                {
                    Code = SoftwareDiagsMessageInfo.ErrorfromSRE.MessageCode,
                    Description = request.MessageHeader.ErrorDetails.ToString()
                };

                args.SreResponseData.MaxValue = 100;
                args.SreResponseData.CurrValue = 100;
            }
            else
            {
                // Without an error, progress is read from the Progress dictionary rather than
                // Message; for example MaxProgressValue 40 and CurrentProgressValue 10 show a
                // quarter done.
                args.SreResponseData.MaxValue = DictionaryUtility.GetDictionaryKeyIntegerValue(request.MessageHeader.Progress, ESreResponseKeys.MaxProgressValue.ToString());
                args.SreResponseData.CurrValue = DictionaryUtility.GetDictionaryKeyIntegerValue(request.MessageHeader.Progress, ESreResponseKeys.CurrentProgressValue.ToString());
            }

            // Same command mapping as ConstructErrorResponseMessage: only the three fix commands
            // give FixUIStatus.
            args.SreResponseData.Command = (request.MessageHeader.Command == ESoftwareDiagsCommand.Fix.ToString()
                || request.MessageHeader.Command == ESoftwareDiagsCommand.FixComplete.ToString()
                || request.MessageHeader.Command == ESoftwareDiagsCommand.FixStatus.ToString())
                ? ESoftwareDiagsCommand.FixUIStatus.ToString()
                : ESoftwareDiagsCommand.ScanUIStatus.ToString();

            return new MessageResponse()
            {
                ResponseData = args.SreResponseData,
                ErrorDetails = args.ErrorDetails,
                RequestDetails = new List<RequestDetails>() {
                        new RequestDetails()
                        {
                            RequestId = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.RequestId,
                            ScanSource =  _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource
                         }
                    }
            };
        }

        /// <summary>
        /// Builds the UI message for a scan or fix completion and stamps ScanEndTime on the shared
        /// helper.
        /// </summary>
        public MessageResponse ConstructCompleteMessage(BaseModel message)
        {
            string currentTask = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.CurrentTask.ToString());
            _softwareDiagsHelper.CurrentTask = !string.IsNullOrEmpty(currentTask) ? currentTask : _softwareDiagsHelper.CurrentTask;
            // ScanEndTime is a UTC Unix timestamp. The Save…AndCheckForFixAvailability methods
            // copy it into the stored record, so they store whatever value the last stamping call
            // set.
            _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp();

            SreArguments arguments = new()
            {
                SreResponseData = new SreResponseData()
                {
                    CurrentTask = _softwareDiagsHelper.CurrentTask,
                    ScanName = _softwareDiagsHelper.SoftwareScanRequest.ScanID,
                    RebootRequired = false,
                    ScanStage = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.Stage.ToString()),
                    StageStatus = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.StageStatus.ToString()),
                    Info = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.HitCount.ToString())
                }
            };
            if (message.MessageHeader.ErrorDetails != null)
            {
                arguments.ErrorDetails = new ErrorDetails()
                {
                    Code = SoftwareDiagsMessageInfo.ErrorfromSRE.MessageCode,
                    Description = message.MessageHeader.ErrorDetails.ToString()
                };

                arguments.SreResponseData.MaxValue = 100;
                arguments.SreResponseData.CurrValue = 100;
            }
            else
            {
                arguments.SreResponseData.MaxValue = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Progress, ESreResponseKeys.MaxProgressValue.ToString());
                arguments.SreResponseData.CurrValue = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Progress, ESreResponseKeys.CurrentProgressValue.ToString());
            }
            // A Security FixComplete is passed through as FixComplete. Otherwise only ScanComplete
            // maps to ScanUIStatus, and every other command maps to FixUIStatus. This is the
            // reverse default of the progress mapping, where unknown commands get the scan status.
            if (message.MessageHeader.MessageID.Equals(ESoftwareDiagsMessageId.Security.ToString()) && message.MessageHeader.Command.Equals(ESoftwareDiagsCommand.FixComplete.ToString()))
            {
                arguments.SreResponseData.Command = ESoftwareDiagsCommand.FixComplete.ToString();
            }
            else
            {
                arguments.SreResponseData.Command = (message.MessageHeader.Command == ESoftwareDiagsCommand.ScanComplete.ToString()) ? ESoftwareDiagsCommand.ScanUIStatus.ToString() : ESoftwareDiagsCommand.FixUIStatus.ToString();
            }
            // Redirect happens only after a FixComplete whose MessageID is not CleanFiles,
            // compared ignoring case. For example TunePerformance with FixComplete gives true,
            // while "cleanfiles" with FixComplete, or any ScanComplete, gives false.
            arguments.SreResponseData.IsRedirectRequired = (!string.Equals(message.MessageHeader.MessageID, ESoftwareDiagsMessageId.CleanFiles.ToString(), StringComparison.InvariantCultureIgnoreCase) && message.MessageHeader.Command == ESoftwareDiagsCommand.FixComplete.ToString());

            return new MessageResponse()
            {
                ResponseData = arguments.SreResponseData,
                ErrorDetails = arguments.ErrorDetails,
                RequestDetails = new List<RequestDetails>() {
                        new RequestDetails()
                        {
                            RequestId = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.RequestId,
                            ScanSource =  _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource
                         }
                    }
            };
        }

        /// <summary>
        /// Records a DIY network analysis result in the data store and builds its UI message.
        /// </summary>
        public MessageResponse ConstructDIYNetworkTroubleshootCompleteMessage(BaseModel message)
        {
            string messageId = message.MessageHeader.MessageID;
            string state = _softwareDiagsHelper.GetDIYScanStatus(message).ToString();
            string hitCount = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.HitCount.ToString());

            // The fixed order [messageId, state, hitCount] is what the store's save and update
            // calls receive, and index 2 is reused below as Info.
            string[] args = new string[3] { messageId, state, hitCount };

            // Same end-time stamp as in ConstructCompleteMessage.
            _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp();

            // The first completion inserts a record and keeps its id. Later completions update
            // that same record until RecordId is reset to 0 by the DIY troubleshoot summary or by
            // the antivirus session expiry. GetResult blocks and rethrows any store exception
            // straight to the caller.
            if (RecordId == 0)
            {
                RecordId = _softwareDiagsHelper.CentralDataStore.SaveDIYNetworkAnalysisAsync(args).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            else
            {
                _softwareDiagsHelper.CentralDataStore.UpdateDIYNetworkAnalysisAsync(RecordId, args).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            SreArguments arguments = new()
            {
                SreResponseData = new SreResponseData()
                {
                    CurrentTask = _softwareDiagsHelper.CurrentTask,
                    ScanName = _softwareDiagsHelper.SoftwareScanRequest.ScanID,
                    Info = args[2],
                    IsRedirectRequired = true
                }
            };

            if (message.MessageHeader.ErrorDetails != null)
            {
                arguments.ErrorDetails = new ErrorDetails()
                {
                    Code = SoftwareDiagsMessageInfo.ErrorfromSRE.MessageCode,
                    Description = message.MessageHeader.ErrorDetails.ToString()
                };

                arguments.SreResponseData.MaxValue = 100;
                arguments.SreResponseData.CurrValue = 100;
            }
            else
            {
                arguments.SreResponseData.MaxValue = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Progress, ESreResponseKeys.MaxProgressValue.ToString());
                arguments.SreResponseData.CurrValue = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Progress, ESreResponseKeys.CurrentProgressValue.ToString());
            }

            // The command is chosen by the helper from the message, not by the fixed scan/fix
            // mapping used in the other builders.
            arguments.SreResponseData.Command = _softwareDiagsHelper.GetDIYCommandBasedOnMessageInfo(message);

            return new MessageResponse()
            {
                ResponseData = arguments.SreResponseData,
                ErrorDetails = arguments.ErrorDetails,
                RequestDetails = new List<RequestDetails>() {
                        new RequestDetails()
                        {
                            RequestId = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.RequestId,
                            ScanSource =  _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource
                         }
                    }
            };
        }

        /// <summary>
        /// Final DIY troubleshooting summary. ScanName is the MessageID here rather than the
        /// request's ScanID, and progress is fixed at 100 of 100. ErrorDetails is never set, so the
        /// response carries none.
        /// </summary>
        public MessageResponse ConstructDIYTroubleshootCompleteMessage(BaseModel message)
        {
            SreArguments arguments = new()
            {
                SreResponseData = new SreResponseData()
                {
                    Command = ESoftwareDiagsCommand.UITroubleshootComplete.ToString(),
                    ScanName = message.MessageHeader.MessageID,
                    CurrentTask = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.CurrentTask.ToString()),
                    MaxValue = 100,
                    CurrValue = 100
                }
            };

            // Must run before RecordId is reset below, because the DIY13 and DIY15 summaries load
            // fix details from the store by RecordId.
            PopulateDIYScanSummary(message, arguments);
            string rebootRequired = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.RebootRequired.ToString());
            // A missing value means no reboot. Any non-empty value goes through Convert.ToBoolean,
            // which accepts only "true" or "false", ignoring case and surrounding whitespace, and
            // throws FormatException for anything else.
            arguments.SreResponseData.RebootRequired = !string.IsNullOrEmpty(rebootRequired) && Convert.ToBoolean(rebootRequired);
            arguments.SreResponseData.IsRedirectRequired = true;
            // Ends the DIY sequence so the next network analysis inserts a new record.
            RecordId = 0;

            return new MessageResponse()
            {
                ResponseData = arguments.SreResponseData,
                ErrorDetails = arguments.ErrorDetails,
                RequestDetails = new List<RequestDetails>() {
                        new RequestDetails()
                        {
                            RequestId = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.RequestId,
                            ScanSource =  _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource
                         }
                    }
            };

        }

        /// <summary>
        /// Saves a completed scan or fix to the store by feature and reports whether a fix can be
        /// offered. Paired ids share a saver: CleanFiles and DIY13, TunePerformance and DIY15,
        /// Security and DIY6. Ids that parse but have no case save nothing and return false, yet
        /// still go through the report check.
        /// </summary>
        public bool SaveScannedDataAndCheckForFixAvailability(BaseModel message)
        {
            bool areFixesAvailable = false;

            // Enum.TryParse is case-sensitive here and also accepts numeric strings, which map to
            // the enum member with that value.
            if (Enum.TryParse(message.MessageHeader.MessageID, out ESoftwareDiagsMessageId messageId))
            {
                switch (messageId)
                {
                    case ESoftwareDiagsMessageId.CleanFiles:
                    case ESoftwareDiagsMessageId.DIY13:
                        areFixesAvailable = CleanFilesSaveAndCheckForFixAvailability(message);
                        break;
                    case ESoftwareDiagsMessageId.OptimizeNetwork:
                        areFixesAvailable = OptimizeNetworkSaveAndCheckForFixAvailability(message);
                        break;
                    case ESoftwareDiagsMessageId.TunePerformance:
                    case ESoftwareDiagsMessageId.DIY15:
                        areFixesAvailable = TunePerformanceSaveAndCheckForFixAvailability(message);
                        break;
                    case ESoftwareDiagsMessageId.Security:
                    case ESoftwareDiagsMessageId.DIY6:
                        areFixesAvailable = SecurityScanSaveAndCheckForFixAvailability(message);
                        break;
                    default:
                        break;
                }

                // Runs after the save, so the report receives the RecordId just stored or reused.
                if (IsReportGenerationRequired(areFixesAvailable, message))
                {
                    logger.Info($"Proceeding to generate the software scan report for {messageId}...");
                    SoftwareDiagsReportUtility.GenerateSoftwareScanReport(_softwareDiagsHelper, message, RecordId);
                }
            }
            else
            {
                // An unparsable id skips both the save and the report and returns false.
                logger.Error("Unable to save scanned data in the cds due to invalid message id");
            }

            return areFixesAvailable;
        }

        /// <summary>
        /// Acts only when a scan request is already active and the helper reports system context.
        /// It then sends StopSRE, which blocks with no timeout until CancelScanEvent is signaled.
        /// </summary>
        public void StopScheduleScanIfRunning(IMessageRouterManager messageRouterManager, SoftwareScanRequest? request)
        {
            if (_softwareDiagsHelper.SoftwareScanRequest is not null && _softwareDiagsHelper.IsSystemContext())
            {
                logger.Info($"Cancelling software schedule scan as new scan request received from {request.RequestDetails.ScanSource}");
                SendTerminateOrCancelScanMessageToSre(messageRouterManager, ESoftwareDiagsMessageId.SoftwareScan, ESoftwareDiagsCommand.StopSRE);
            }
        }

        /// <summary>
        /// Sends a stop or cancel command tagged with the helper's CurrentJobID, then waits on
        /// CancelScanEvent for the engine's reply.
        /// </summary>
        public void SendTerminateOrCancelScanMessageToSre(IMessageRouterManager messageRouterManager, ESoftwareDiagsMessageId messageId, ESoftwareDiagsCommand command)
        {
            logger.Info($"Sending {command} command to the SRE process..");
            var message = ConstructNewExternalCommand(messageRouterManager, messageId.ToString(), command.ToString());
            message.MessageHeader.Message.Add(ESreResponseKeys.JobId.ToString(), _softwareDiagsHelper.CurrentJobID);
            messageRouterManager.SendMessageToExternalClient(message);

            // StopSRE waits indefinitely. Any other command first marks the latest antivirus
            // session expired, which also resets RecordId, and then waits at most five seconds.
            // The wait result is discarded, so the closing log line is written whether or not the
            // signal arrived.
            if (command == ESoftwareDiagsCommand.StopSRE)
                _ = CancelScanEvent.WaitOne();
            else
            {
                SetLatestAntivirusScanSessionExpired();
                _ = CancelScanEvent.WaitOne(TimeSpan.FromSeconds(5));
            }
            logger.Info($"{command} command successfully processed by the SRE");
        }

        /// <summary>
        /// Marks the newest stored antivirus scan as session-expired if it is not already, then
        /// resets the per-session state.
        /// </summary>
        public void SetLatestAntivirusScanSessionExpired()
        {
            try
            {
                ICentralDataStore centralDataStore = _softwareDiagsHelper.CentralDataStore;
                // Both store calls block on GetResult. Any exception they raise is caught below.
                AntiVirus antiVirus = centralDataStore.GetAntiVirusLatestScanResultAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                if (antiVirus is not null && !antiVirus.IsSessionExpired)
                {
                    logger.Info($"Trying to update session state of the latest antivirus scan record..");
                    antiVirus.IsSessionExpired = true;
                    centralDataStore.UpdateLatestAntivirusScanSessionStateAsync(antiVirus).ConfigureAwait(false).GetAwaiter().GetResult();
                    // A report is produced only when the kept security completion message shows
                    // InfectedHits above zero. It uses the current RecordId, before the finally
                    // block clears it.
                    if (DictionaryUtility.GetDictionaryKeyIntegerValue(SecurityScanCompleteMessage?.MessageHeader.Message, ESreResponseKeys.InfectedHits.ToString()) > 0)
                    {
                        SoftwareDiagsReportUtility.GenerateSoftwareScanReport(_softwareDiagsHelper, SecurityScanCompleteMessage, RecordId);
                    }
                    logger.Info($"Updated session state of the latest antivirus scan record");
                }
            }
            catch (Exception ex)
            {
                // Store and report failures are logged and swallowed, so callers such as
                // SendTerminateOrCancelScanMessageToSre still go on to their wait.
                logger.Error("An exception occurred while updating the latest antivirus scan session state : " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including when no record exists or the update failed, so the
                // next scan starts with no tracked record or kept message.
                RecordId = 0;
                SecurityScanCompleteMessage = null;
            }
        }

        /// <summary>
        /// Stores a CleanFiles result. Scan completions parse PathJson and other commands parse
        /// FixPathJson, each into a list of per-category details.
        /// </summary>
        private bool CleanFilesSaveAndCheckForFixAvailability(BaseModel message)
        {
            // ElapsedTime uses Convert.ToInt32 on the message string, which gives 0 for a null
            // string and throws FormatException for non-numeric text.
            var cleanFile = new CleanFile
            {
                StartTime = _softwareDiagsHelper.ScanStartTime,
                EndTime = _softwareDiagsHelper.ScanEndTime,
                ElapsedTime = Convert.ToInt32(DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.ElapsedTime.ToString())),
                ScanSource = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource.ToString(),
                LaunchContext = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext.ToString(),
                ScanType = GetScanTypeStringContent(message.MessageHeader.Command),
                Status = GetFinalResultStringContent(message.MessageHeader.Command),
                DIY = !string.IsNullOrEmpty(_softwareDiagsHelper.SoftwareScanRequest.Type) ? _softwareDiagsHelper.SoftwareScanRequest.Type : string.Empty
            };

            // Deserializing the JSON literal null yields a null list, which is why the later uses
            // go through ?. guards.
            List<CleanFileDetails> listCleanFileDetails = JsonSerializer.Deserialize<List<CleanFileDetails>>(
                (message.MessageHeader.Command == ESoftwareDiagsCommand.ScanComplete.ToString()
                    ? DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.PathJson.ToString())
                    : DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.FixPathJson.ToString())
                    ).ToString());

            // A fix is available only when at least one detail entry exists and the user is
            // entitled to CleanFiles. The entitlement check is skipped for a null or empty list.
            bool fixAvailable = listCleanFileDetails?.Count > 0 && _softwareDiagsHelper.CheckForFixEntitlement(EFeatureName.CleanFiles);
            if (fixAvailable)
            {
                // The fix branch runs only for FixComplete with a fix available. Every other case,
                // including FixComplete without entitlement, falls through and saves a new scan
                // record, replacing RecordId.
                if (message.MessageHeader.Command == ESoftwareDiagsCommand.FixComplete.ToString())
                {
                    cleanFile.Id = RecordId; //It will be the scanned record Id which is updated by AR
                    // Each category's Size and Count become its reclaimed amount and success
                    // count. For example, Sizes 100 and 50 with Counts 3 and 2 add 150 to
                    // RecoveredStorageInMB and 5 to DeletedFiles.
                    listCleanFileDetails.ForEach(item =>
                    {
                        cleanFile.RecoveredStorageInMB += item.Size;
                        cleanFile.DeletedFiles += item.Count;
                        item.ReclaimedInMB = item.Size;
                        item.SuccessCount = item.Count;
                    });
                    // RecordId is left unchanged after a fix save, so the DIY summary can still
                    // load these fix details by it.
                    _softwareDiagsHelper.CentralDataStore.SaveCleanFilesFixResultAsync(cleanFile, listCleanFileDetails).ConfigureAwait(false).GetAwaiter().GetResult();
                    return fixAvailable;
                }
            }
            // On the scan path the same sums are recorded as potential recovery and scanned files,
            // per category and in total.
            listCleanFileDetails?.ForEach(item =>
            {
                cleanFile.PotentialRecoveryInMB += item.Size;
                cleanFile.ScannedFiles += item.Count;
                item.PotentialRecoveryInMB = item.Size;
                item.AvailableCount = item.Count;
            });
            // The new scan record id replaces RecordId for the fix that may follow.
            RecordId = _softwareDiagsHelper.CentralDataStore.SaveCleanFilesScanResultAsync(cleanFile, listCleanFileDetails).ConfigureAwait(false).GetAwaiter().GetResult();
            return fixAvailable;
        }

        /// <summary>
        /// Network optimisation follows the CleanFiles pattern under the NetworkOptimization
        /// entitlement. Each detail's Count is recorded as optimisations done on a fix save, or as
        /// optimisations available on a scan save, and is summed onto the summary record.
        /// </summary>
        private bool OptimizeNetworkSaveAndCheckForFixAvailability(BaseModel message)
        {
            var optimizeNetwork = new Torritix.DordeTor.Client.DomainModel.OptimizeNetwork
            {
                ScanSource = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource.ToString(),
                LaunchContext = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext.ToString(),
                ScanType = GetScanTypeStringContent(message.MessageHeader.Command),
                Status = GetFinalResultStringContent(message.MessageHeader.Command),
                DIY = !string.IsNullOrEmpty(_softwareDiagsHelper.SoftwareScanRequest.Type) ? _softwareDiagsHelper.SoftwareScanRequest.Type : string.Empty,
                StartTime = _softwareDiagsHelper.ScanStartTime,
                EndTime = _softwareDiagsHelper.ScanEndTime,
                ElapsedTime = Convert.ToInt32(DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.ElapsedTime.ToString()))
            };

            List<OptimizeNetworkDetails> networkFixDetails = JsonSerializer.Deserialize<List<OptimizeNetworkDetails>>((message.MessageHeader.Command == ESoftwareDiagsCommand.ScanComplete.ToString()
                    ? DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.PathJson.ToString())
                    : DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.FixPathJson.ToString())
                    ).ToString());
            bool fixAvailable = networkFixDetails?.Count > 0 && _softwareDiagsHelper.CheckForFixEntitlement(EFeatureName.NetworkOptimization);
            if (fixAvailable)
            {
                if (message.MessageHeader.Command == ESoftwareDiagsCommand.FixComplete.ToString())
                {
                    // Reuses the scan record id so the fix result is stored against the scan it
                    // resolves.
                    optimizeNetwork.Id = RecordId; //It will be the scanned record Id which is updated by AR
                    networkFixDetails.ForEach(item =>
                    {
                        item.OptimizationsDone = item.Count;
                        optimizeNetwork.OptimizationsDone += item.Count;
                    });
                    _softwareDiagsHelper.CentralDataStore.SaveOptimizeNetworkFixResultAsync(optimizeNetwork, networkFixDetails).ConfigureAwait(false).GetAwaiter().GetResult();
                    return fixAvailable;
                }
            }
            networkFixDetails?.ForEach(item =>
            {
                item.OptimizationsAvailable = item.Count;
                optimizeNetwork.OptimizationsAvailable += item.Count;
            });

            // A scan save, or a fix save with no fix available, replaces RecordId with the new
            // record id.
            RecordId = _softwareDiagsHelper.CentralDataStore.SaveOptimizeNetworkScanResultAsync(optimizeNetwork, networkFixDetails).ConfigureAwait(false).GetAwaiter().GetResult();
            return fixAvailable;
        }

        /// <summary>
        /// Performance tuning follows the same pattern under the PerformanceTuning entitlement. For
        /// example, Counts 2 and 5 add 7 to OptimizationsAvailable after a scan, or 7 to
        /// OptimizationsDone after a fix.
        /// </summary>
        private bool TunePerformanceSaveAndCheckForFixAvailability(BaseModel message)
        {
            var tunePerformance = new Torritix.DordeTor.Client.DomainModel.TunePerformance
            {
                ElapsedTime = Convert.ToInt32(DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.ElapsedTime.ToString())),
                ScanType = GetScanTypeStringContent(message.MessageHeader.Command),
                Status = GetFinalResultStringContent(message.MessageHeader.Command),
                DIY = !string.IsNullOrEmpty(_softwareDiagsHelper.SoftwareScanRequest.Type) ? _softwareDiagsHelper.SoftwareScanRequest.Type : string.Empty,
                ScanSource = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource.ToString(),
                LaunchContext = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext.ToString(),
                StartTime = _softwareDiagsHelper.ScanStartTime,
                EndTime = _softwareDiagsHelper.ScanEndTime
            };
            var beastModeFixDetails = JsonSerializer.Deserialize<List<TunePerformanceDetails>>((message.MessageHeader.Command == ESoftwareDiagsCommand.ScanComplete.ToString()
                    ? DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.PathJson.ToString())
                    : DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.FixPathJson.ToString())
                    ).ToString());

            bool fixAvailable = beastModeFixDetails?.Count > 0 && _softwareDiagsHelper.CheckForFixEntitlement(EFeatureName.PerformanceTuning);
            if (fixAvailable)
            {
                if (message.MessageHeader.Command == ESoftwareDiagsCommand.FixComplete.ToString())
                {
                    // As in the other savers, the fix result is written under the scan record id
                    // kept in RecordId.
                    tunePerformance.Id = RecordId; //It will be the scanned record Id which is updated by AR
                    beastModeFixDetails.ForEach(item =>
                    {
                        item.OptimizationsDone = item.Count;
                        tunePerformance.OptimizationsDone += item.Count;
                    });
                    _softwareDiagsHelper.CentralDataStore.SaveTunePerformanceFixResultAsync(tunePerformance, beastModeFixDetails).ConfigureAwait(false).GetAwaiter().GetResult();
                    return fixAvailable;
                }
            }
            beastModeFixDetails?.ForEach(item =>
            {
                item.OptimizationsAvailable = item.Count;
                tunePerformance.OptimizationsAvailable += item.Count;
            });
            RecordId = _softwareDiagsHelper.CentralDataStore.SaveTunePerformanceScanResultAsync(tunePerformance, beastModeFixDetails).ConfigureAwait(false).GetAwaiter().GetResult();
            return fixAvailable;
        }

        /// <summary>
        /// Stores an antivirus result. Its counters are read as longs directly from the message
        /// rather than summed from the detail list, which is only passed on to the store.
        /// </summary>
        private bool SecurityScanSaveAndCheckForFixAvailability(BaseModel message)
        {
            var antiVirus = new AntiVirus
            {
                FilesScanned = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.FilesScanned.ToString()),
                VirusDetected = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.VirusDetected.ToString()),
                VirusDeleted = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.VirusDeleted.ToString()),
                SpywareDetected = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.SpywareDetected.ToString()),
                SpywareDeleted = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.SpywareDeleted.ToString()),
                SpywareMarkedToDelete = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.SpywareMarkedToDelete.ToString()),
                MarkedForDeletion = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.MarkedForDeletion.ToString()),
                TotalUnknowns = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.TotalUnknowns.ToString()),
                UploadedtoSGS = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.UploadedtoSGS.ToString()),
                RebootRequired = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.RebootRequired.ToString()).GetBoolValueFromString(),
                ElapsedTime = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Message, ESreResponseKeys.ElapsedTime.ToString()),
                CurrentJobId = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.JobId.ToString()),
                ScanType = GetScanTypeStringContent(message.MessageHeader.Command),
                Status = GetFinalResultStringContent(message.MessageHeader.Command),
                DIY = !string.IsNullOrEmpty(_softwareDiagsHelper.SoftwareScanRequest.Type) ? _softwareDiagsHelper.SoftwareScanRequest.Type : string.Empty,
                ScanSource = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource.ToString(),
                LaunchContext = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext.ToString(),
                StartTime = _softwareDiagsHelper.ScanStartTime,
                EndTime = _softwareDiagsHelper.ScanEndTime
            };
            var malwareFixDetails = JsonSerializer.Deserialize<List<AntiVirusDetails>>((message.MessageHeader.Command == ESoftwareDiagsCommand.ScanComplete.ToString()
                    ? DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.PathJson.ToString())
                    : DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.FixPathJson.ToString())
                    ).ToString());
            // Besides deciding fix availability, this call sets antiVirus.IsSessionExpired.
            var fixAvailable = CheckAntivirusFixCriteria(antiVirus, malwareFixDetails);
            if (fixAvailable)
            {
                if (message.MessageHeader.Command == ESoftwareDiagsCommand.FixComplete.ToString())
                {
                    antiVirus.Id = RecordId; //It will be the scanned record Id which is updated by AR
                    // On a fix save the session expires only when all detected spyware was
                    // deleted; for example SpywareDetected 4 and SpywareDeleted 3 leave it open.
                    // This overrides the value set by CheckAntivirusFixCriteria.
                    antiVirus.IsSessionExpired = antiVirus.SpywareDetected == antiVirus.SpywareDeleted;
                    _softwareDiagsHelper.CentralDataStore.SaveAntiVirusFixResultAsync(antiVirus, malwareFixDetails).ConfigureAwait(false).GetAwaiter().GetResult();
                    return fixAvailable;
                }
            }
            // The scan record is saved even when the detail list is null, and its id replaces
            // RecordId.
            RecordId = _softwareDiagsHelper.CentralDataStore.SaveAntiVirusScanResultAsync(antiVirus, malwareFixDetails).ConfigureAwait(false).GetAwaiter().GetResult();
            return fixAvailable;
        }

        /// <summary>
        /// Maps the command name to a step type by exact, case-sensitive match on the enum member
        /// names. Anything other than FixComplete counts as a scan.
        /// </summary>
        private static string GetScanTypeStringContent(string command)
        {
            return (command switch
            {
                nameof(ESoftwareDiagsCommand.ScanComplete) => EStepType.Scan,
                nameof(ESoftwareDiagsCommand.FixComplete) => EStepType.Fix,
                _ => EStepType.Scan
            }).ToString();
        }

        /// <summary>
        /// ScanComplete is stored as SystemHasIssues and FixComplete as IssuesCanBeResolved. Any
        /// other command is recorded as FailedToScan.
        /// </summary>
        private static string GetFinalResultStringContent(string command)
        {
            return (command switch
            {
                nameof(ESoftwareDiagsCommand.ScanComplete) => EScanFinalResult.SystemHasIssues,
                nameof(ESoftwareDiagsCommand.FixComplete) => EScanFinalResult.IssuesCanBeResolved,
                _ => EScanFinalResult.FailedToScan
            }).ToString();
        }

        /// <summary>
        /// Fills DIY-specific summary fields. Unparsable or unlisted ids leave Info and the totals
        /// untouched.
        /// </summary>
        private void PopulateDIYScanSummary(BaseModel message, SreArguments arguments)
        {
            if (Enum.TryParse(message.MessageHeader.MessageID, out ESoftwareDiagsMessageId messageId))
            {
                switch (messageId)
                {
                    case ESoftwareDiagsMessageId.DIY13:
                        arguments.SreResponseData.Info = "DIY0013";
                        // Fix details are loaded from the store by RecordId, the scan record id
                        // that the fix save also used. A null result leaves the per-item lists
                        // unset and the totals unchanged.
                        var fixCleanFile = _softwareDiagsHelper.CentralDataStore.GetCleanFileFixDetailsAsync(RecordId).ConfigureAwait(false).GetAwaiter().GetResult();
                        if (fixCleanFile != null)
                        {
                            arguments.SreResponseData.DeletedFilesList = new List<DiyOptimization>();
                            arguments.SreResponseData.SpaceRecoveredList = new List<DiyOptimization>();
                            fixCleanFile.ForEach(x =>
                            {
                                // Totals and per-item lists are built in one pass. For example,
                                // items with SuccessCount 3 and 2 add 5 to DeletedFiles and
                                // produce two DeletedFilesList entries.
                                arguments.SreResponseData.ScannedFiles += x.AvailableCount;
                                arguments.SreResponseData.DeletedFiles += x.SuccessCount;
                                arguments.SreResponseData.ScannedSpace += x.PotentialRecoveryInMB;
                                arguments.SreResponseData.SpaceRecovered += x.ReclaimedInMB;
                                arguments.SreResponseData.DeletedFilesList.Add(new DiyOptimization() { Id = x.ID, Count = x.SuccessCount });
                                arguments.SreResponseData.SpaceRecoveredList.Add(new DiyOptimization() { Id = x.ID, Count = x.ReclaimedInMB });
                            });
                        }
                        break;
                    case ESoftwareDiagsMessageId.DIY15:
                        arguments.SreResponseData.Info = "DIY0015";
                        // Same lookup by RecordId for tuning details. A null result leaves
                        // OptimizationsDoneList unset.
                        var fixTunePerformance = _softwareDiagsHelper.CentralDataStore.GetTunePerformanceFixDetailsAsync(RecordId).ConfigureAwait(false).GetAwaiter().GetResult();
                        if (fixTunePerformance != null)
                        {
                            arguments.SreResponseData.OptimizationsDoneList = new List<DiyOptimization>();
                            fixTunePerformance.ForEach(x =>
                            {
                                arguments.SreResponseData.OptimizationsAvailable += x.OptimizationsAvailable;
                                arguments.SreResponseData.OptimizationsDone += x.OptimizationsDone;
                                arguments.SreResponseData.OptimizationsDoneList.Add(new DiyOptimization() { Id = x.ID, Count = x.OptimizationsDone });
                            });
                        }
                        break;
                    case ESoftwareDiagsMessageId.DIY6:
                        arguments.SreResponseData.Info = "DIY006";
                        // Antivirus counts come directly from the message as integers, not from
                        // the store.
                        arguments.SreResponseData.VirusDetected = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Message, ESreResponseKeys.VirusDetected.ToString());
                        arguments.SreResponseData.VirusDeleted = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Message, ESreResponseKeys.VirusDeleted.ToString());
                        arguments.SreResponseData.SpywareDetected = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Message, ESreResponseKeys.SpywareDetected.ToString());
                        arguments.SreResponseData.SpywareDeleted = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Message, ESreResponseKeys.SpywareDeleted.ToString());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Decides whether a threat fix can be offered and sets the session-expiry flag as a side
        /// effect. The entitlement is always checked here, unlike the other features, which skip it
        /// on an empty list.
        /// </summary>
        private bool CheckAntivirusFixCriteria(AntiVirus antivirus, List<AntiVirusDetails> fixDetails)
        {
            bool fixAvailable = false;
            bool isThreatFixEntitled = _softwareDiagsHelper.CheckForFixEntitlement(EFeatureName.ThreatCleanup);
            if (isThreatFixEntitled)
            {
                // Any detected virus, any detected spyware, or any detail entry is enough. For
                // example, VirusDetected 2 with SpywareDetected 0 and no details gives true.
                fixAvailable = antivirus.VirusDetected > 0 || antivirus.SpywareDetected > 0 || fixDetails?.Count > 0;
            }
            // The session stays open only when the user is entitled and spyware was found. In the
            // example above it expires even though a fix is available.
            antivirus.IsSessionExpired = (!isThreatFixEntitled || antivirus.SpywareDetected <= 0);
            return fixAvailable;
        }

        /// <summary>
        /// Decides whether a scan report is written after saving. It returns true when no fix is
        /// available, for every FixComplete, and whenever InfectedHits is above zero.
        /// </summary>
        private bool IsReportGenerationRequired(bool isFixesAvailable, BaseModel message)
        {
            var spywareInfectedHitsCount = DictionaryUtility.GetDictionaryKeyLongValue(message.MessageHeader.Message, ESreResponseKeys.InfectedHits.ToString());
            if (!isFixesAvailable || (message.MessageHeader.Command == ESoftwareDiagsCommand.FixComplete.ToString() || spywareInfectedHitsCount > 0))
                return true;

            // The remaining case is a scan with fixes available. A report is produced only when
            // the helper asks for reports on scan completion and no virus was detected; for
            // example VirusDetected 3 returns false.
            var virusDetected = DictionaryUtility.GetDictionaryKeyIntegerValue(message.MessageHeader.Message, ESreResponseKeys.VirusDetected.ToString());
            if (_softwareDiagsHelper.GenerateReportOnScanComplete && virusDetected <= 0)
            {
                return true;
            }

            logger.Debug($"IsFixesAvailable: {isFixesAvailable} | Total virus detected: {virusDetected}");

            return false;
        }
    }
}
