/*
 * The program's stored settings (client install path, client files path, script usage count) in
 * one JSON file of AppConfiguration under the configuration folder. Setters change the loaded copy;
 * SaveConfiguration writes it. The usage counter is written as soon as it changes.
 */
using System;
using System.IO;
using System.Text.Json;
using MulWeChat.Core.Models;

namespace MulWeChat.Infrastructure.Utils
{
    /// <summary>
    /// 应用配置读写
    /// </summary>
    public static class ConfigurationHelper
    {
        private const string ConfigFileName = "app_config.json";
        private static readonly object _lock = new object();
        private static AppConfiguration? _configuration;

        public static string? GetWeChatAppPath() => NullIfEmpty(Configuration.WeChatAppPath);

        public static void SetWeChatAppPath(string path) => Update(c => c.WeChatAppPath = path ?? string.Empty);

        public static string? GetWeChatFilesPath() => NullIfEmpty(Configuration.WeChatFilesPath);

        public static void SetWeChatFilesPath(string path) => Update(c => c.WeChatFilesPath = path ?? string.Empty);

        public static int GetScriptUsageCount() => Configuration.ScriptUsageCount;

        public static void IncrementScriptUsageCount()
        {
            Update(c => c.ScriptUsageCount++);
            try
            {
                SaveConfiguration();
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogError("保存话术使用次数失败", ex);
            }
        }

        /// <summary>
        /// 保存配置，失败时抛出异常
        /// </summary>
        public static void SaveConfiguration()
        {
            lock (_lock)
            {
                var json = JsonSerializer.Serialize(Configuration, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(AppDataPathManager.GetConfigurationFilePath(ConfigFileName), json);
            }
        }

        private static AppConfiguration Configuration
        {
            get
            {
                lock (_lock)
                {
                    return _configuration ??= Load();
                }
            }
        }

        private static AppConfiguration Load()
        {
            try
            {
                var path = AppDataPathManager.GetConfigurationFilePath(ConfigFileName);
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(path)) ?? new AppConfiguration();
                }
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogError("读取配置失败", ex);
            }
            return new AppConfiguration();
        }

        private static void Update(Action<AppConfiguration> change)
        {
            lock (_lock)
            {
                change(Configuration);
                Configuration.UpdatedAt = DateTime.Now;
            }
        }

        private static string? NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;
    }
}
