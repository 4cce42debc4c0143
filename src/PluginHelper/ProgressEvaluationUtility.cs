/*
 * Turns the CurrentValue and MaximumValue of an SRE progress header into a percentage. Scan and
 * fix progress share one static overallProgress: plain scans fill 0 to 90 (or 0 to 100 when
 * canExcludeFixValue is false), antivirus scans fill a fixed band per stage, and fix messages fill
 * 90 to 100. A message that cannot be evaluated returns the last stored value. Boost performance
 * progress is computed without that shared state and splits 0 to 100 across a CleanFiles phase and
 * a TunePerformance phase. Reset must run before a new run, or early returns report the previous
 * run's value.
 */
namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    using DomainModel;
    using System.Runtime.Versioning;
    using Microsoft.Extensions.Configuration;
    using System;
    using Torritix.DordeTor.Client.Utilities;
    using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity;
    using Torritix.DordeTor.Client.Logger;

    [SupportedOSPlatform("windows")]
    public static class ProgressEvaluationUtility
    {
        #region members

        /// <summary>
        /// Kept between calls for all callers; besides Reset, only GetScanProgressPercentage,
        /// GetAntivirusProgressPercentage and GetFixProgressPercentage write it.
        /// </summary>
        private static int overallProgress = default;
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ProgressEvaluationUtility));

        #endregion

        #region methods

        public static int GetScanProgressPercentage(BaseModel message, bool canExcludeFixValue = true)
        {
            try
            {
                if(message.MessageHeader.Progress != null)
                {
                    var currValue = message.MessageHeader.Progress.GetDictionaryKeyIntegerValue(nameof(ESreResponseKeys.CurrentValue));
                    var maxValue = message.MessageHeader.Progress.GetDictionaryKeyIntegerValue(nameof(ESreResponseKeys.MaximumValue));

                    // The maxValue > 0 test prevents division by zero. The id parse is
                    // case-sensitive, and when the parse fails or the maximum is not positive, the
                    // stored value is returned unchanged.
                    if(maxValue > 0 && Enum.TryParse(message.MessageHeader.MessageID, out ESoftwareDiagsMessageId diagsType))
                    {
                        if(diagsType == ESoftwareDiagsMessageId.Security)
                        {
                            GetAntivirusProgressPercentage(message, canExcludeFixValue);
                        }
                        else
                        {
                            // Example: CurrentValue 1 and MaximumValue 20 give 90/20 = 4.5, which
                            // Math.Round rounds to the even value 4; with canExcludeFixValue false
                            // they give 100/20 = 5.
                            overallProgress =  canExcludeFixValue ? (int)Math.Round((double)(currValue * 90) / maxValue) : (int)Math.Round((double)(currValue * 100) / maxValue);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // An exception leaves overallProgress as it was, so the caller still gets the last
                // stored value.
                logger.Error($"An internal error occurred while calculating scan progress percentage : {ex.Message}");
            }
            return overallProgress;
        }

        /// <summary>
        /// Weights a boost performance message into its phase band: a Scan message scales to 45
        /// points and any other type to 5, then GetScanProgress adds the phase offset. Example: a
        /// TunePerformance scan at 30 of 60 gives 1350/60 = 22.5, rounded to the even 22, plus 50 =
        /// 72.
        /// </summary>
        public static int GetBoostPerformanceProgress(BaseModel message, ProgressMessageType progressMessageType)
        {
            int progress = default;
            try
            {
                if (message.MessageHeader.Progress != null)
                {
                    var currValue = message.MessageHeader.Progress.GetDictionaryKeyIntegerValue(nameof(ESreResponseKeys.CurrentValue));
                    var maxValue = message.MessageHeader.Progress.GetDictionaryKeyIntegerValue(nameof(ESreResponseKeys.MaximumValue));

                    if (maxValue > 0 && Enum.TryParse(message.MessageHeader.MessageID, out ESoftwareDiagsMessageId diagsType))
                    {
                        int progressPercentage = progressMessageType == ProgressMessageType.Scan ? 45 : 5;

                        progress = (int)Math.Round((double)(currValue * progressPercentage) / maxValue);
                        progress = GetScanProgress(progress, diagsType, progressMessageType);

                    }
                    // Logged even when the maximum is not positive or the id does not parse; in
                    // that case progress stays 0.
                    logger.Debug($"BoostPerformanceScanProgress CurrVal->{currValue}, MaxVal->{maxValue}, Progress->{progress}");
                }
                else
                {
                    // Without progress data, the fixed starting point of the phase is returned
                    // instead.
                    progress = ModifyProgressWhenProgressIsNull(message);
                }

            }
            catch (Exception ex)
            {
                logger.Error($"An internal error occurred while calculating scan progress percentage : {ex.Message}");
            }
            return progress;
        }

        /// <summary>
        /// Returns the point where each phase begins, matching the offsets in GetScanProgress: 45
        /// for a CleanFiles fix, 50 for a TunePerformance scan and 95 for a TunePerformance fix.
        /// Any other id or command, including a CleanFiles scan, gives 0. Cases compare exact,
        /// case-sensitive enum names.
        /// </summary>
        private static int ModifyProgressWhenProgressIsNull(BaseModel message)
        {
            int progress = 0;
            switch (message.MessageHeader.MessageID)
            {
                case nameof(ESoftwareDiagsMessageId.CleanFiles):
                    {
                        switch (message.MessageHeader.Command)
                        {
                            case nameof(ESoftwareDiagsCommand.Fix):
                                {
                                    progress = 45;
                                    break;
                                }
                            case nameof(ESoftwareDiagsCommand.FixStatus):
                                {
                                    progress = 45;
                                    break;
                                }
                            default:
                                break;
                        }

                        break;
                    }
                case nameof(ESoftwareDiagsMessageId.TunePerformance):
                    {
                        switch (message.MessageHeader.Command)
                        {
                            case nameof(ESoftwareDiagsCommand.Scan):
                                {
                                    progress = 50;
                                    break;
                                }
                            case nameof(ESoftwareDiagsCommand.ScanStatus):
                                {
                                    progress = 50; 
                                    break;
                                }
                            case nameof(ESoftwareDiagsCommand.Fix):
                                {
                                    progress = 95;
                                    break;
                                }
                            case nameof(ESoftwareDiagsCommand.FixStatus):
                                {
                                    progress = 95;
                                    break;
                                }
                            default:
                                break;
                        }
                        break;
                    }
            }
            return progress;
        }

        /// <summary>
        /// For CurrentValue between 0 and MaximumValue, the offsets make the four parts fill 0 to
        /// 100 in order: CleanFiles scan 0 to 45, CleanFiles fix 45 to 50, TunePerformance scan 50
        /// to 95, and TunePerformance fix 95 to 100. Any other id gets no offset.
        /// </summary>
        private static int GetScanProgress(int currentProgress, ESoftwareDiagsMessageId diagsType, ProgressMessageType progressMessageType)
        {
            int progress = currentProgress;
            switch (diagsType)
            {
                case ESoftwareDiagsMessageId.CleanFiles:
                    {
                        progress += progressMessageType == ProgressMessageType.Scan ? 0 : 45;
                        break;
                    }
                case ESoftwareDiagsMessageId.TunePerformance:
                    {
                        progress += progressMessageType == ProgressMessageType.Scan ? 50 : 95;
                        break;
                    }
            }
            return progress;
        }

        /// <summary>
        /// Writes overallProgress instead of returning a value; GetScanProgressPercentage returns
        /// the stored value after this call.
        /// </summary>
        private static void GetAntivirusProgressPercentage(BaseModel message, bool canExcludeFixValue = true)
        {
            if (message.MessageHeader.Progress != null)
            {
                var currValue = message.MessageHeader.Progress.GetDictionaryKeyIntegerValue(nameof(ESreResponseKeys.CurrentValue));
                var maxValue = message.MessageHeader.Progress.GetDictionaryKeyIntegerValue(nameof(ESreResponseKeys.MaximumValue));
                // The stage comes from the Message dictionary, not from Progress.
                var stage = message.MessageHeader.Message.GetDictionaryKeyValue(nameof(ESreResponseKeys.CurrentActivity));

                var command = message.MessageHeader.Command;

                if (maxValue > 0)
                {
                    // A status message with no stage leaves overallProgress unchanged and only
                    // logs the value being kept; Contains here is ordinal and case-sensitive.
                    if (command.Contains("Status") && string.IsNullOrEmpty(stage))
                    {
                        logger.Warning($"{overallProgress} value we are sending..");
                        return;
                    }
                    // For CurrentValue between 0 and MaximumValue, each stage fills a fixed band:
                    // STAGE1 0 to 9, STAGE2 9 to 23, STAGE3 23 to 29, STAGE4 29 to 36, STAGE5 36
                    // to 44 and STAGE6 45 to 90. Example: STAGE2 at 50 of 100 gives 6.75, rounded
                    // to 7, plus 9 = 16. Stage names match case-sensitively.
                    switch (stage)
                    {
                        case "STAGE1":
                            {
                                overallProgress = (int)Math.Round((double)(currValue * 9) / maxValue);
                                break;
                            }
                        case "STAGE2":
                            {
                                overallProgress = (int)(Math.Round((currValue * 13.5) / maxValue)) + 9;
                                break;
                            }
                        case "STAGE3":
                            {
                                overallProgress = (int)(Math.Round((currValue * 6.3)/ maxValue)) + 23;
                                break;
                            }
                        case "STAGE4":
                            {
                                overallProgress = (int)(Math.Round((currValue * 7.2)/ maxValue)) + 29;
                                break;
                            }
                        case "STAGE5":
                            {
                                overallProgress = (int)(Math.Round((double)(currValue * 8) / maxValue)) + 36;
                                break;
                            }
                        case "STAGE6":
                            {
                                overallProgress = (int)(Math.Round((double)(currValue * 45) / maxValue)) + 45;
                                break;
                            }
                        default:
                            {
                                // Any other stage, including an empty one on a non-status command,
                                // uses the plain 0 to 90 (or 0 to 100) scale.
                                overallProgress = canExcludeFixValue ? (int)Math.Round((double)(currValue * 90) / maxValue) : (int)Math.Round((double)(currValue * 100) / maxValue);
                                break;
                            }
                    }
                }
            }
        }

        public static int GetFixProgressPercentage(BaseModel message)
        {
            try
            {
                if (message.MessageHeader.Progress != null)
                {
                    var currValue = message.MessageHeader.Progress.GetDictionaryKeyIntegerValue(nameof(ESreResponseKeys.CurrentValue));
                    var maxValue = message.MessageHeader.Progress.GetDictionaryKeyIntegerValue(nameof(ESreResponseKeys.MaximumValue));

                    if (maxValue > 0)
                    {
                        // Fix progress fills 90 to 100, after the scan's 0 to 90. Example: 3 of 4
                        // gives 7.5, rounded to the even 8, plus 90 = 98.
                        overallProgress = (int)Math.Round((double)(currValue * 10) / maxValue) + 90;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"An internal error occurred while calculating fix progress percentage : {ex.Message}");
            }
            return overallProgress;
        }

        /// <summary>
        /// Clears the shared value so the next run starts from 0.
        /// </summary>
        public static void Reset()
        {
            overallProgress = default;
        }
        #endregion
    }
}
