/*
 * One data root for the program under the user's application data folder (MulWeChat), with a
 * folder per kind of file, each created once, on first use. Shipped resources (emoji images, the login
 * page) sit in the Resources folder beside the program.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace MulWeChat.Infrastructure.Utils
{
    /// <summary>
    /// 应用数据路径管理
    /// </summary>
    public static class AppDataPathManager
    {
        /// <summary>
        /// 已创建过的目录，避免每次访问（如每条日志）都去创建
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> CreatedDirectories = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// 数据根目录：%APPDATA%\MulWeChat
        /// </summary>
        public static string AppDataDirectory =>
            Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MulWeChat"));

        /// <summary>
        /// 数据目录（话术库、WebView2 数据）
        /// </summary>
        public static string DataDirectory => Ensure(Path.Combine(AppDataDirectory, "Data"));

        /// <summary>
        /// 配置目录
        /// </summary>
        public static string ConfigurationDirectory => Ensure(Path.Combine(AppDataDirectory, "Config"));

        /// <summary>
        /// 用户目录（账号信息）
        /// </summary>
        public static string UserDirectory => Ensure(Path.Combine(AppDataDirectory, "User"));

        /// <summary>
        /// 头像目录，与账号信息文件同级的 avatars
        /// </summary>
        public static string AvatarsDirectory => Ensure(Path.Combine(UserDirectory, "avatars"));

        /// <summary>
        /// 导入的媒体文件目录
        /// </summary>
        public static string ImportedFilesDirectory => Ensure(Path.Combine(DataDirectory, "ImportedFiles"));

        /// <summary>
        /// 日志目录
        /// </summary>
        public static string LogsDirectory => Ensure(Path.Combine(AppDataDirectory, "Logs"));

        /// <summary>
        /// 随程序发布的资源目录（表情图片、登录页）
        /// </summary>
        public static string ResourcesDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

        public static string GetConfigurationFilePath(string fileName) => Path.Combine(ConfigurationDirectory, fileName);

        public static string GetDataFilePath(string fileName) => Path.Combine(DataDirectory, fileName);

        public static string GetUserFilePath(string fileName) => Path.Combine(UserDirectory, fileName);

        private static string Ensure(string directory)
        {
            return CreatedDirectories.GetOrAdd(directory, d =>
            {
                Directory.CreateDirectory(d);
                return d;
            });
        }
    }
}
