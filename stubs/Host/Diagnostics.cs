// Stand-in for the DordeTor Client host agent's flow manager: runs a flow's steps one after another
// through the message router, moves on by the plug-in's signals, times a step out and reports the end.
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Utilities.FlowStepsHelper;

namespace Torritix.DordeTor.Client.Diagnostics
{
    public enum FlowStateSignalStatus
    {
        Active, Success, Wait, InProgress, ScanCompletedWithFix, Completed, Terminate, Failure, Failed, Errored, ErrorFromPlugin
    }

    public enum ECompletedReason { STEP_TIMEOUT, REMEDIATION_COMPLETED }

    public class FlowManagerReturnData
    {
        public ECompletedReason completedReason { get; set; }

        public override string ToString() => completedReason.ToString();
    }

    public interface IFlowStep
    {
        string FlowName { get; }
        BaseCommand Command { get; }
        int TimeOutInSeconds { get; }
    }

    public class FlowStep(string flowName, BaseCommand command, int timeOutInSeconds) : IFlowStep
    {
        public string FlowName { get; } = flowName;
        public BaseCommand Command { get; } = command;
        public int TimeOutInSeconds { get; } = timeOutInSeconds;
    }

    public interface IFlowManager
    {
        event EventHandler<FlowManagerReturnData> OnScanStatusChanged;
        void Start(List<IFlowStep> flowSteps, IMessageRouterManager messageRouter, bool flag = false);
        void SignalStepStatusChaged(string status);
        bool IsFlowNameExists(string flowName);
    }

    public sealed class FlowManager : IFlowManager
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(FlowManager));
        private static readonly HashSet<string> StepDone = new() { "Success", "Wait", "InProgress", "ScanCompletedWithFix" };
        private static readonly HashSet<string> FlowEnd = new() { "Completed", "Terminate", "Failure", "Failed", "Errored", "ErrorFromPlugin" };

        private readonly object _sync = new();
        private List<IFlowStep> _steps;
        private IMessageRouterManager _router;
        private int _current = -1;
        private int _generation;
        private Timer _timer;

        public event EventHandler<FlowManagerReturnData> OnScanStatusChanged;

        /// <summary>True while a flow has steps running (for the host's program).</summary>
        public bool IsRunning
        {
            get { lock (_sync) { return _steps != null; } }
        }

        public void Start(List<IFlowStep> flowSteps, IMessageRouterManager messageRouter, bool flag = false)
        {
            lock (_sync)
            {
                logger.Info($"Flow started: {string.Join(", ", flowSteps.Select(step => $"{step.FlowName}({step.Command.MessageId}/{step.Command.Command})"))}");
                _steps = new List<IFlowStep>(flowSteps);
                _router = messageRouter;
                RunStep(0);
            }
        }

        public void SignalStepStatusChaged(string status)
        {
            lock (_sync)
            {
                if (_steps == null)
                {
                    logger.Debug($"Signal {status} with no flow running");
                    return;
                }
                logger.Debug($"Signal {status} on step {_steps[_current].FlowName}");
                if (status == nameof(FlowStateSignalStatus.Active))
                {
                    ArmTimeout();
                }
                else if (StepDone.Contains(status))
                {
                    RunStep(_current + 1);
                }
                else if (FlowEnd.Contains(status))
                {
                    EndFlow(null);
                }
                else if (!Enum.TryParse(status, out FlowStateSignalStatus _))
                {
                    // A step's name: this step is done and the next step of that name is skipped.
                    int skipped = _steps.FindIndex(_current + 1, step => step.FlowName == status);
                    if (skipped > 0)
                    {
                        _steps.RemoveAt(skipped);
                    }
                    RunStep(_current + 1);
                }
            }
        }

        public bool IsFlowNameExists(string flowName)
        {
            lock (_sync)
            {
                return _steps != null && _steps.Skip(_current + 1).Any(step => step.FlowName == flowName);
            }
        }

        /// <summary>The SRE's connection closed: a running flow ends as completed.</summary>
        public void OnClientDisconnected()
        {
            lock (_sync)
            {
                if (_steps != null)
                {
                    logger.Info("SRE connection closed while a flow runs");
                    EndFlow(ECompletedReason.REMEDIATION_COMPLETED);
                }
            }
        }

        private void RunStep(int index)
        {
            if (index >= _steps.Count)
            {
                EndFlow(ECompletedReason.REMEDIATION_COMPLETED);
                return;
            }
            _current = index;
            IFlowStep step = _steps[index];
            ArmTimeout();
            logger.Info($"Running step {step.FlowName}: {step.Command.MessageId} -> {step.Command.Command}");
            try
            {
                _router.ProcessInternalRequest(step.Command);
            }
            catch (Exception ex)
            {
                logger.Error($"Step {step.FlowName} failed: {ex.Message}");
            }
        }

        private void ArmTimeout()
        {
            int seconds = _steps[_current].TimeOutInSeconds;
            if (FlowStepSettings.MaxStepTimeoutSeconds > 0)
            {
                seconds = Math.Min(seconds, FlowStepSettings.MaxStepTimeoutSeconds);
            }
            int generation = ++_generation;
            _timer?.Dispose();
            _timer = new Timer(_ => OnTimeout(generation), null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
        }

        private void OnTimeout(int generation)
        {
            lock (_sync)
            {
                if (_steps != null && generation == _generation)
                {
                    logger.Error($"Step {_steps[_current].FlowName} timed out");
                    EndFlow(ECompletedReason.STEP_TIMEOUT);
                }
            }
        }

        private void EndFlow(ECompletedReason? reason)
        {
            _timer?.Dispose();
            _timer = null;
            _generation++;
            _steps = null;
            _current = -1;
            logger.Info($"Flow ended{(reason == null ? string.Empty : ": " + reason)}");
            if (reason != null)
            {
                OnScanStatusChanged?.Invoke(this, new FlowManagerReturnData { completedReason = reason.Value });
            }
        }
    }
}
