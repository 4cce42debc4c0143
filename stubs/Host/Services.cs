// Stand-in for the DordeTor Client host agent's small services: certificates, decryption, plug-in
// resolution, RDP session information and the hash DB download, with only the members the plug-in uses.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;

namespace Torritix.DordeTor.Client.SecurityHelper
{
    public interface ICertificateUtility
    {
        bool ValidateFileCertificate(string filePath, List<string> trustedSubjects);
    }

    /// <summary>No Authenticode here: a file is valid when it exists.</summary>
    public sealed class CertificateUtility : ICertificateUtility
    {
        public bool ValidateFileCertificate(string filePath, List<string> trustedSubjects) => File.Exists(filePath);
    }

    public interface ICertificateUtilityExtn
    {
        X509Certificate2 CreateSelfSignCertificate(string certificateDir);
    }

    public sealed class CertificateUtilityExtn : ICertificateUtilityExtn
    {
        public X509Certificate2 CreateSelfSignCertificate(string certificateDir)
        {
            using RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
            byte[] pfx = certificate.Export(X509ContentType.Pfx);
            Directory.CreateDirectory(certificateDir);
            File.WriteAllBytes(Path.Combine(certificateDir, "SreDiagnostics.pfx"), pfx);
            return X509CertificateLoader.LoadPkcs12(pfx, null);
        }
    }

    public interface IEncryptionDecryption
    {
        string DecryptString(string cipherText, string key);
    }

    /// <summary>AES-256-CBC; the key is the SHA-256 of the key text, the cipher text is base64 of IV + data.</summary>
    public sealed class EncryptionDecryption : IEncryptionDecryption
    {
        public string DecryptString(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}

namespace Torritix.DordeTor.Client.ServiceRegistry
{
    public interface IPluginResolver
    {
        object GetExternalPlugin(IAgent agent, Type pluginType, EServiceType serviceType = EServiceType.Local);
    }

    /// <summary>Asks the agent for the plug-in that serves the type.</summary>
    public sealed class PluginResolver : IPluginResolver
    {
        public object GetExternalPlugin(IAgent agent, Type pluginType, EServiceType serviceType = EServiceType.Local)
        {
            return (agent as IServiceProvider)?.GetService(pluginType);
        }
    }
}

namespace Torritix.DordeTor.Client.SystemInformation.RDP
{
    public interface IRdpSessionInfo
    {
        bool IsRdp { get; }
        string UserName { get; }
    }

    public sealed class RdpSessionInfo : IRdpSessionInfo
    {
        public bool IsRdp { get; set; }
        public string UserName { get; set; }
    }

    public interface IRdpSessionUtility
    {
        IRdpSessionInfo GetSessionInfo(bool includeUserName);
    }

    /// <summary>Never an RDP session; the user is the current one.</summary>
    public sealed class RdpSessionUtility : IRdpSessionUtility
    {
        public IRdpSessionInfo GetSessionInfo(bool includeUserName) => new RdpSessionInfo { IsRdp = false, UserName = Environment.UserName };
    }
}

namespace Torritix.DordeTor.Client.AutoUpdateUtilities
{
    public static class AutoUpdateConstants
    {
        public const string FtpServerPath = "hashdb/";
    }

    public interface IAutoUpdate
    {
        void DownloadHashDb(string downloadPath, WebProxy proxy);
    }

    /// <summary>Contacts nothing: the download is only logged.</summary>
    public sealed class AutoUpdate : IAutoUpdate
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(AutoUpdate));

        public void DownloadHashDb(string downloadPath, WebProxy proxy) => logger.Info($"Hash DB download skipped (stand-in): {downloadPath}");
    }
}
