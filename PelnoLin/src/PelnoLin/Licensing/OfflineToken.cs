/*
 * Keeps an offline licence token as a JSON file in the same folder as the account file, so it
 * outlasts the process. Save writes the token, its expiry and this machine's id. IsValid and
 * HasExpiredToken each reread the file through Load and compare the expiry with
 * AuthHostBridge.GetLocalSecureTime. Clear deletes the file.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using PelnoLin.Auth;

namespace PelnoLin.Licensing
{
    /// <summary>
    /// 离线授权令牌的本地存储。
    /// AuthService.ApplyOfflineAuth 只返回服务器签发的离线 token 而不落盘；
    /// 调用方在申请成功后调用 Save，令牌、到期时间与本机 machineId 一起写在 BelsabexAuth.json 所在目录。
    /// </summary>
    public static class OfflineToken
    {
        private const string TOKEN_FILE = "BelsabexOfflineToken.json";

        private class StoredToken
        {
            public string Token { get; set; }
            public DateTime ExpireDate { get; set; }
            public string MachineId { get; set; }
        }

        /// <summary>
        /// 保存 ApplyOfflineAuth 成功返回的离线 token（绑定本机 machineId）
        /// </summary>
        public static void Save(ApplyOfflineResponse response)
        {
            var stored = new StoredToken
            {
                Token = response.offline_token,
                ExpireDate = DateTime.Parse(response.expire_date),
                MachineId = AuthService.GetMachineId()
            };
            // Overwrites any token saved earlier, so at most one token is kept per config folder.
            File.WriteAllText(GetTokenPath(), JsonConvert.SerializeObject(stored, Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>
        /// 本机存有离线 token，且到期时间晚于可信时间
        /// </summary>
        public static bool IsValid()
        {
            var stored = Load();
            // The machine id must match as well, so a file copied in from another machine is not
            // valid here.
            return stored != null
                && string.Equals(stored.MachineId, AuthService.GetMachineId(), StringComparison.Ordinal)
                && stored.ExpireDate > AuthHostBridge.GetLocalSecureTime();
        }

        /// <summary>
        /// 存有离线 token，但已过期
        /// </summary>
        public static bool HasExpiredToken()
        {
            var stored = Load();
            // This check ignores the machine id. An expiry exactly equal to the secure time counts
            // as expired, matching IsValid's strict comparison.
            return stored != null && stored.ExpireDate <= AuthHostBridge.GetLocalSecureTime();
        }

        /// <summary>
        /// 删除本地离线 token
        /// </summary>
        public static void Clear()
        {
            string path = GetTokenPath();
            if (File.Exists(path)) File.Delete(path);
        }

        private static StoredToken Load()
        {
            string path = GetTokenPath();
            if (!File.Exists(path)) return null;
            var stored = JsonConvert.DeserializeObject<StoredToken>(File.ReadAllText(path, Encoding.UTF8));
            // A file whose token is missing or empty, or which deserializes to null, counts as
            // having no token.
            return string.IsNullOrEmpty(stored?.Token) ? null : stored;
        }

        private static string GetTokenPath()
        {
            return Path.Combine(Path.GetDirectoryName(AuthService.GetConfigPath()), TOKEN_FILE);
        }
    }
}
