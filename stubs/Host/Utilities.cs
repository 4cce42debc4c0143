// Stand-in for the DordeTor Client host agent's utilities: dictionary and conversion helpers, folder
// layout, JSON writer, retry loop, process launcher and the small services the plug-in registers.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Utilities.Contracts;

namespace Torritix.DordeTor.Client.Utilities
{
    public static class DictionaryUtility
    {
        public static string GetDictionaryKeyValue(this Dictionary<string, object> dictionary, string key)
        {
            return dictionary != null && dictionary.TryGetValue(key, out object value) && value != null ? value.ToString() : string.Empty;
        }

        public static int GetDictionaryKeyIntegerValue(this Dictionary<string, object> dictionary, string key)
        {
            return (int)GetDictionaryKeyLongValue(dictionary, key);
        }

        public static long GetDictionaryKeyLongValue(this Dictionary<string, object> dictionary, string key)
        {
            string value = GetDictionaryKeyValue(dictionary, key);
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? (long)number : 0;
        }
    }

    public static class ExtensionUtility
    {
        public static bool GetBoolValueFromString(this string value, bool defaultValue = false)
        {
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        public static T GetAsyncResult<T>(this Task<T> task)
        {
            return task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static long ToUnixTimeStamp(this DateTime dateTime)
        {
            return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
        }

        public static DateTime ConvertToSystemDateTimeFromUnixTimeStamp(this long unixTimeStamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTimeStamp).LocalDateTime;
        }

        public static WebProxy ConvertProxyToWebProxy(this Proxy proxy)
        {
            if (proxy == null || proxy.ProxyOption == EProxyOption.Unknown || string.IsNullOrEmpty(proxy.ProxyAddress))
            {
                return null;
            }
            var webProxy = new WebProxy($"http://{proxy.ProxyAddress}:{proxy.ProxyPort}");
            if (!string.IsNullOrEmpty(proxy.ProxyUserName))
            {
                webProxy.Credentials = new NetworkCredential(proxy.ProxyUserName, proxy.ProxySecretCode);
            }
            return webProxy;
        }
    }

    public enum EFeaurePath
    {
        Certificate, SoftwareRemediationEngine, SWDiagReportCleanFile, SWDiagReportOptimizeNetwork,
        SWDiagReportTunePerformance, SWDiagReportSecurity, SWDiagReportDIY
    }

    public static class FolderPath
    {
        public static string GetFolderPath(EFeaurePath feature, string baseDir)
        {
            string subFolder = feature switch
            {
                EFeaurePath.Certificate => "Certificate",
                EFeaurePath.SWDiagReportCleanFile => Path.Combine("Reports", "CleanFiles"),
                EFeaurePath.SWDiagReportOptimizeNetwork => Path.Combine("Reports", "OptimizeNetwork"),
                EFeaurePath.SWDiagReportTunePerformance => Path.Combine("Reports", "TunePerformance"),
                EFeaurePath.SWDiagReportSecurity => Path.Combine("Reports", "Security"),
                EFeaurePath.SWDiagReportDIY => Path.Combine("Reports", "DIY"),
                _ => string.Empty
            };
            return Path.Combine(baseDir, subFolder);
        }

        public static string GetExecutableFilePath(EFeaurePath feature, string installDir)
        {
            string executable = feature == EFeaurePath.SoftwareRemediationEngine ? "SRE" : feature.ToString();
            return Path.Combine(installDir, OperatingSystem.IsWindows() ? executable + ".exe" : executable);
        }
    }

    public static class JsonFileWriter
    {
        public static void WriteJsonFileData(string path, object data)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public static class CreateGuid
    {
        public enum SessionIdKey { Remediation }

        public static string GenerateSessionId(SessionIdKey key) => $"{key}-{Guid.NewGuid()}";
    }

    public static class HandlerUtilities
    {
        public static ConcurrentDictionary<string, EApiMessageId> JobDetails { get; } = new ConcurrentDictionary<string, EApiMessageId>();

        public static void AddJobDetails(string requestId, EApiMessageId messageId) => JobDetails[requestId] = messageId;
    }

    public sealed class RetryOptions<T>
    {
        internal Func<T, int, bool> Condition { get; private set; } = (result, count) => false;
        internal int Interval { get; private set; }
        internal int Attempts { get; private set; } = 1;
        internal Func<T, int, T> OnEnd { get; private set; } = (result, count) => result;

        public RetryOptions<T> RetryWhen(Func<T, int, bool> condition) { Condition = condition; return this; }
        public RetryOptions<T> SetRetryInterval(int milliseconds) { Interval = milliseconds; return this; }
        public RetryOptions<T> RetryAttempts(int attempts) { Attempts = attempts; return this; }
        public RetryOptions<T> OnEndRetry(Func<T, int, T> onEnd) { OnEnd = onEnd; return this; }
    }

    public static class RetryPolicyManager
    {
        public static async Task<T> ExecuteAsync<T>(Func<T> action, Action<RetryOptions<T>> configure)
        {
            var options = new RetryOptions<T>();
            configure(options);
            int retryCount = 0;
            T result = action();
            while (options.Condition(result, retryCount) && retryCount < options.Attempts)
            {
                retryCount++;
                await Task.Delay(options.Interval);
                result = action();
            }
            return options.OnEnd(result, retryCount);
        }
    }

    public sealed class ServiceWindowLauncher : IServiceWindowLauncher
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ServiceWindowLauncher));

        public int StartProcess(string path, string arguments)
        {
            try
            {
                using Process process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false });
                return process == null ? 1 : 0;
            }
            catch (Exception ex)
            {
                logger.Error($"Unable to start {path}: {ex.Message}");
                return 1;
            }
        }

        public bool CheckAdminPrivilegesForCurrentUser() => Environment.IsPrivilegedProcess;
    }

    /// <summary>Only registered by the plug-in; nothing is called on it.</summary>
    public sealed class DllImports : IDllImports { }

    /// <summary>Only registered by the plug-in; nothing is called on it.</summary>
    public sealed class RegistryUtility : IRegistryUtility { }
}

namespace Torritix.DordeTor.Client.Utilities.Contracts
{
    public interface IServiceWindowLauncher
    {
        int StartProcess(string path, string arguments);
        bool CheckAdminPrivilegesForCurrentUser();
    }

    public interface IDllImports { }

    public interface IRegistryUtility { }
}

namespace Torritix.DordeTor.Client.Utilities.KeyCodeConverters
{
    public interface IKeyCodeConverter { }

    /// <summary>Only registered by the plug-in; nothing is called on it.</summary>
    public sealed class KeyCodeConverter : IKeyCodeConverter { }

    public static class TorritixServerAccessProvider
    {
        /// <summary>The key the host's endpoints file is encrypted with.</summary>
        public const string AccessProviderKey = "DordeTor-StandIn-EndPoints-Key";
    }
}

namespace Torritix.DordeTor.Client.Utilities.FlowStepsHelper
{
    /// <summary>Host setting that caps every flow step's timeout, so the timeout path can be tried quickly.</summary>
    public static class FlowStepSettings
    {
        /// <summary>Largest step timeout in seconds; 0 leaves the steps' own timeouts.</summary>
        public static int MaxStepTimeoutSeconds { get; set; }
    }
}
