/*
 * Keeps a copy of the chat client's sign-in configuration per account, so a later launch can start
 * as that account: after a sign-in the client's shared configuration folder is copied under the
 * program's user folder, named by WxId, and restoring copies it back before the client starts.
 * 3.9 keeps it in "{WeChat Files}/All Users/config", 4.0 in "{xwechat_files}/all_users/config".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MulWeChat.Infrastructure.Utils
{
    /// <summary>
    /// 微信 3.9 账号配置管理
    /// </summary>
    public static class WeChatAccountConfigManager
    {
        private static readonly AccountConfigStore Store = new AccountConfigStore("3.9", Path.Combine("All Users", "config"));

        public static bool SaveAccountConfig(string wxId) => Store.Save(wxId);

        public static bool RestoreAccountConfig(string wxId) => Store.Restore(wxId);

        public static List<string> GetSavedAccountConfigList() => Store.List();

        /// <summary>
        /// 从当前登录配置中提取 wxid
        /// </summary>
        public static string? ExtractCurrentWxIdFromConfig()
        {
            var liveDirectory = Store.LiveDirectory;
            if (liveDirectory == null) return null;
            var configFile = Path.Combine(liveDirectory, "config.data");
            if (!File.Exists(configFile)) return null;
            var text = Encoding.UTF8.GetString(File.ReadAllBytes(configFile));
            var match = Regex.Match(text, @"wxid_[A-Za-z0-9_-]+");
            return match.Success ? match.Value : null;
        }
    }

    /// <summary>
    /// 微信 4.0 账号配置管理
    /// </summary>
    public static class WeChatAccountConfigManagerV40
    {
        private static readonly AccountConfigStore Store = new AccountConfigStore("4.0", Path.Combine("all_users", "config"));

        public static bool SaveAccountConfig(string wxId) => Store.Save(wxId);

        public static bool RestoreAccountConfig(string wxId) => Store.Restore(wxId);

        public static List<string> GetSavedAccountConfigList() => Store.List();
    }

    /// <summary>
    /// 按账号保存的配置目录
    /// </summary>
    internal class AccountConfigStore
    {
        private readonly string _versionFolder;
        private readonly string _liveRelativePath;

        public AccountConfigStore(string versionFolder, string liveRelativePath)
        {
            _versionFolder = versionFolder;
            _liveRelativePath = liveRelativePath;
        }

        /// <summary>
        /// 微信当前使用的配置目录；未知微信文件路径时为 null
        /// </summary>
        public string? LiveDirectory
        {
            get
            {
                var filesPath = ConfigurationHelper.GetWeChatFilesPath();
                return string.IsNullOrEmpty(filesPath) ? null : Path.Combine(filesPath, _liveRelativePath);
            }
        }

        private string SavedRoot => Path.Combine(AppDataPathManager.UserDirectory, "AccountConfigs", _versionFolder);

        public bool Save(string wxId)
        {
            var live = LiveDirectory;
            if (live == null || !Directory.Exists(live) || !IsValidWxId(wxId)) return false;
            return Copy(live, Path.Combine(SavedRoot, wxId));
        }

        public bool Restore(string wxId)
        {
            var live = LiveDirectory;
            var saved = Path.Combine(SavedRoot, wxId);
            if (live == null || !IsValidWxId(wxId) || !Directory.Exists(saved)) return false;
            return Copy(saved, live);
        }

        public List<string> List()
        {
            return Directory.Exists(SavedRoot)
                ? Directory.GetDirectories(SavedRoot).Select(d => Path.GetFileName(d)!).OrderBy(n => n).ToList()
                : new List<string>();
        }

        private static bool IsValidWxId(string wxId) =>
            !string.IsNullOrWhiteSpace(wxId) && wxId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

        private static bool Copy(string source, string target)
        {
            try
            {
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(file, destination, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagWarning($"复制账号配置失败: {source} -> {target}，{ex.Message}");
                return false;
            }
        }
    }
}
