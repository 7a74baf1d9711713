using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ElbeVio.Service
{
    /// <summary>
    /// The enrollment that ServiceBridge.ConfigureAndInstall writes: JSON with api_base,
    /// service_token, service_id, device_hash, version and capabilities, protected with DPAPI in
    /// the LocalMachine scope so the service account can read it.
    /// </summary>
    public sealed class ServiceConfig
    {
        public string ApiBase, ServiceToken, ServiceId, DeviceHash, Version;
        public string[] Capabilities = new string[0];

        /// <summary>Where the installed service keeps its configuration.</summary>
        public static string DefaultPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarsaTor", "Service", "service.bin"); } }

        /// <summary>
        /// Decrypts and checks a configuration: the API must be an absolute https address and the
        /// token, service id and device must be present. Anything else throws InvalidDataException.
        /// </summary>
        public static ServiceConfig Read(string path)
        {
            Dictionary<string, object> data;
            try { data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine))); }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException) { throw new InvalidDataException("Конфигурация службы повреждена: " + ex.Message); }
            Func<string, string> text = key => data != null && data.ContainsKey(key) ? Convert.ToString(data[key]) ?? "" : "";
            var config = new ServiceConfig { ApiBase = text("api_base").TrimEnd('/'), ServiceToken = text("service_token"), ServiceId = text("service_id"), DeviceHash = text("device_hash"), Version = text("version") };
            var capabilities = data != null && data.ContainsKey("capabilities") ? data["capabilities"] as System.Collections.IEnumerable : null;
            if (capabilities != null) config.Capabilities = capabilities.Cast<object>().Select(Convert.ToString).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            Uri api;
            if (!Uri.TryCreate(config.ApiBase, UriKind.Absolute, out api) || api.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("В конфигурации службы нет HTTPS-адреса API.");
            if (config.ServiceToken == "" || config.ServiceId == "" || config.DeviceHash == "") throw new InvalidDataException("Конфигурация службы неполная: нет токена, идентификатора службы или устройства.");
            return config;
        }

        public void Save(string path)
        {
            var data = new Dictionary<string, object> { { "api_base", ApiBase }, { "service_token", ServiceToken }, { "service_id", ServiceId }, { "device_hash", DeviceHash }, { "version", Version }, { "capabilities", Capabilities } };
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data)), null, DataProtectionScope.LocalMachine));
        }
    }
}
