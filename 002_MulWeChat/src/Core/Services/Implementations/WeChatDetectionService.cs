/*
 * Finds which major version of the chat client is installed, where its executable and data folder
 * are, and launches it. Detection tests the 4.x layout before the 3.x one through registry keys
 * and then a fixed list of drive paths, and caches the result in fields shared under one lock.
 * Executable and data-folder lookups reuse that cached version, and any path they find is written
 * back to the application's configuration. The data folder comes from the saved setting, a list of
 * likely folders, or an external handle-listing tool run against the live client, whose output is
 * parsed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using MulWeChat.Infrastructure.WinAPI;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 微信检测服务实现 - 支持多版本检测
    /// </summary>
    public class WeChatDetectionService : IWeChatDetectionService
    {
        /// <summary>
        /// Null means nothing has been detected yet, while Unknown means detection ran and found
        /// nothing. Read and written only inside _cacheLock.
        /// </summary>
        private WeChatVersion? _cachedVersion;
        /// <summary>
        /// Always written together with _cachedVersion, from the same detected value.
        /// </summary>
        private WeChatVersionInfo? _cachedVersionInfo;
        /// <summary>
        /// C# lock is re-entrant, so GetInstalledVersionInfo can call DetectWeChatVersion while
        /// already holding this lock.
        /// </summary>
        private readonly object _cacheLock = new object();

        // 3.x 版本默认安装路径
        private readonly string[] _defaultPaths39 = new[]
        {
            @"C:\Program Files\Tencent\WeChat\WeChat.exe",
            @"C:\Program Files (x86)\Tencent\WeChat\WeChat.exe",
            @"D:\Program Files\Tencent\WeChat\WeChat.exe",
            @"D:\Program Files (x86)\Tencent\WeChat\WeChat.exe",
            @"E:\Program Files\Tencent\WeChat\WeChat.exe",
            @"E:\Program Files (x86)\Tencent\WeChat\WeChat.exe",
            @"F:\Program Files\Tencent\WeChat\WeChat.exe",
            @"F:\Program Files (x86)\Tencent\WeChat\WeChat.exe",
            @"G:\Program Files\Tencent\WeChat\WeChat.exe",
            @"G:\Program Files (x86)\Tencent\WeChat\WeChat.exe",
            @"C:\WeChat\WeChat.exe",
            @"D:\WeChat\WeChat.exe",
            @"E:\WeChat\WeChat.exe",
            @"F:\WeChat\WeChat.exe",
            @"G:\WeChat\WeChat.exe"
        };

        // 4.x 版本默认安装路径
        private readonly string[] _defaultPaths40 = new[]
        {
            @"C:\Program Files\Tencent\Weixin\Weixin.exe",
            @"C:\Program Files (x86)\Tencent\Weixin\Weixin.exe",
            @"D:\Program Files\Tencent\Weixin\Weixin.exe",
            @"D:\Program Files (x86)\Tencent\Weixin\Weixin.exe",
            @"E:\Program Files\Tencent\Weixin\Weixin.exe",
            @"E:\Program Files (x86)\Tencent\Weixin\Weixin.exe",
            @"F:\Program Files\Tencent\Weixin\Weixin.exe",
            @"F:\Program Files (x86)\Tencent\Weixin\Weixin.exe",
            @"G:\Program Files\Tencent\Weixin\Weixin.exe",
            @"G:\Program Files (x86)\Tencent\Weixin\Weixin.exe",
            @"C:\Weixin\Weixin.exe",
            @"D:\Weixin\Weixin.exe",
            @"E:\Weixin\Weixin.exe",
            @"F:\Weixin\Weixin.exe",
            @"G:\Weixin\Weixin.exe"
        };

        /// <summary>
        /// 检测已安装的微信版本
        /// </summary>
        /// <returns>检测到的微信版本</returns>
        public WeChatVersion DetectWeChatVersion()
        {
            // A cached Unknown is not trusted: each call detects again until a version is found,
            // so an install made while the app runs is picked up on the next call, while a found
            // version stays until the cache is refreshed.
            lock (_cacheLock)
            {
                // 如果已有缓存且不是未知版本，直接返回
                if (_cachedVersion.HasValue && _cachedVersion.Value != WeChatVersion.Unknown)
                {
                    return _cachedVersion.Value;
                }

                // 执行检测逻辑
                var detectedVersion = DetectWeChatVersionInternal();

                // 缓存检测结果
                _cachedVersion = detectedVersion;
                _cachedVersionInfo = WeChatVersionInfo.GetVersionInfo(detectedVersion);

                return detectedVersion;
            }
        }

        /// <summary>
        /// 内部微信版本检测逻辑
        /// </summary>
        /// <returns>检测到的版本</returns>
        private WeChatVersion DetectWeChatVersionInternal()
        {
            // 优先检测4.x版本（因为4.x版本支持更多功能）
            var version40Info = WeChatVersionInfo.GetVersionInfo(WeChatVersion.Version40);
            // Because 4.x is tested first, a machine with both versions reports Version40, and all
            // later path lookups then use the 4.x executable and folder names.
            if (IsVersionInstalled(version40Info))
            {
                return WeChatVersion.Version40;
            }

            // 检测3.x版本
            var version39Info = WeChatVersionInfo.GetVersionInfo(WeChatVersion.Version39);
            if (IsVersionInstalled(version39Info))
            {
                return WeChatVersion.Version39;
            }

            return WeChatVersion.Unknown;
        }

        /// <summary>
        /// 初始化版本缓存（应用启动时调用）
        /// </summary>
        public void InitializeVersionCache()
        {
            lock (_cacheLock)
            {
                // Detects only when nothing was ever cached; unlike DetectWeChatVersion, a cached
                // Unknown counts as done and is left alone.
                if (!_cachedVersion.HasValue)
                {
                    var detectedVersion = DetectWeChatVersionInternal();
                    _cachedVersion = detectedVersion;
                    _cachedVersionInfo = WeChatVersionInfo.GetVersionInfo(detectedVersion);
                }
            }
        }

        /// <summary>
        /// 手动刷新版本缓存（用户主动触发）
        /// </summary>
        public void RefreshVersionCache()
        {
            // Unlike InitializeVersionCache and DetectWeChatVersion, this always detects again and
            // replaces even a found version, e.g. after the user moves from 3.x to 4.x.
            lock (_cacheLock)
            {
                _cachedVersion = null;
                _cachedVersionInfo = null;

                var detectedVersion = DetectWeChatVersionInternal();
                _cachedVersion = detectedVersion;
                _cachedVersionInfo = WeChatVersionInfo.GetVersionInfo(detectedVersion);
            }
        }

        /// <summary>
        /// 获取已安装微信的完整版本信息
        /// </summary>
        /// <returns>微信版本信息</returns>
        public WeChatVersionInfo? GetInstalledVersionInfo()
        {
            lock (_cacheLock)
            {
                // When no info is cached, detection fills both cache fields, and the info just
                // written is returned.
                if (_cachedVersionInfo != null)
                {
                    return _cachedVersionInfo;
                }

                // 如果没有缓存，先执行检测
                DetectWeChatVersion();
                return _cachedVersionInfo;
            }
        }

        /// <summary>
        /// 检查是否已安装微信
        /// </summary>
        /// <returns>是否已安装</returns>
        public bool IsWeChatInstalled()
        {
            // Goes through DetectWeChatVersion, so an empty or Unknown cache triggers a fresh
            // detection.
            return DetectWeChatVersion() != WeChatVersion.Unknown;
        }

        /// <summary>
        /// 智能检测微信是否已安装
        /// </summary>
        /// <returns>是否已安装</returns>
        public bool IsWeChatInstalledSmartCheck()
        {
            // Gives the same answer as IsWeChatInstalled: a found version comes from the cache,
            // and an empty or Unknown cache leads to a fresh detection whose result replaces both
            // fields.
            lock (_cacheLock)
            {
                // 如果已有确定的缓存结果，直接返回
                if (_cachedVersion.HasValue && _cachedVersion.Value != WeChatVersion.Unknown)
                {
                    return true;
                }

                // 执行检测并更新缓存
                _cachedVersion = null;
                _cachedVersionInfo = null;

                var detectedVersion = DetectWeChatVersionInternal();
                _cachedVersion = detectedVersion;
                _cachedVersionInfo = WeChatVersionInfo.GetVersionInfo(detectedVersion);

                return detectedVersion != WeChatVersion.Unknown;
            }
        }

        /// <summary>
        /// 获取微信可执行文件路径（使用当前检测到的版本）
        /// </summary>
        /// <returns>微信路径，如果未找到则返回 null</returns>
        public string? GetWeChatPath()
        {
            // Until the cache is refreshed, the cached version decides which executable is
            // searched for.
            var version = DetectWeChatVersion();
            return GetWeChatPathForVersion(version);
        }

        /// <summary>
        /// 获取指定版本的微信可执行文件路径
        /// </summary>
        /// <param name="version">微信版本</param>
        /// <returns>微信路径，如果未找到则返回 null</returns>
        public string? GetWeChatPathForVersion(WeChatVersion version)
        {
            // Unknown returns null before any registry, disk or configuration lookup, so even a
            // saved path is not returned.
            if (version == WeChatVersion.Unknown)
            {
                return null;
            }

            var versionInfo = WeChatVersionInfo.GetVersionInfo(version);

            // 优先从注册表获取路径
            var registryPath = GetWeChatPathFromRegistry(versionInfo);
            // The search order is registry, then the version's default list, then the saved
            // setting. The first two write the found path back to the configuration on every call,
            // while a path taken from the configuration is returned without being saved again.
            if (!string.IsNullOrEmpty(registryPath) && IsValidWeChatPath(registryPath))
            {
                // 检测到微信路径后，自动保存到配置文件
                SaveWeChatPathToConfiguration(registryPath);
                return registryPath;
            }

            // 从默认路径中查找
            var defaultPaths = version == WeChatVersion.Version40 ? _defaultPaths40 : _defaultPaths39;
            // The list is scanned in order: every Program Files and Program Files (x86) entry from
            // C: to G: comes before the drive-root folders, and the first file that passes
            // IsValidWeChatPath wins.
            foreach (var path in defaultPaths)
            {
                if (IsValidWeChatPath(path))
                {
                    // 检测到微信路径后，自动保存到配置文件
                    SaveWeChatPathToConfiguration(path);
                    return path;
                }
            }

            // 从配置文件中获取用户设置的路径（如果以上都没找到）
            try
            {
                // The saved path gets the same validation as detected paths, so a setting that
                // points at a removed file yields null.
                var configPath = ConfigurationHelper.GetWeChatAppPath();
                if (!string.IsNullOrEmpty(configPath) && IsValidWeChatPath(configPath))
                {
                    return configPath;
                }
            }
            catch (Exception)
            {
                // 配置文件读取失败，忽略
            }

            return null;
        }

        /// <summary>
        /// 将检测到的微信路径保存到配置文件
        /// </summary>
        /// <param name="weChatPath">检测到的微信路径</param>
        private void SaveWeChatPathToConfiguration(string weChatPath)
        {
            // A failed write of the setting is swallowed, so a found path is still returned.
            try
            {
                ConfigurationHelper.SetWeChatAppPath(weChatPath);
                ConfigurationHelper.SaveConfiguration();
            }
            catch (Exception)
            {
                // 保存配置失败，忽略
            }
        }

        /// <summary>
        /// 验证微信路径是否有效
        /// </summary>
        /// <param name="path">路径</param>
        /// <returns>是否有效</returns>
        public bool IsValidWeChatPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                // 检查文件是否存在
                if (!File.Exists(path))
                    return false;

                // 检查文件名是否为微信可执行文件
                var fileName = new FileInfo(path).Name.ToLower();
                // Lowering the name makes this test case-insensitive: only the two expected
                // executable names pass, in any casing, and a renamed copy fails. The file must
                // then also carry a matching vendor or product name in its version resource, and
                // any exception while reading it counts as invalid.
                if (fileName != "wechat.exe" && fileName != "weixin.exe")
                    return false;

                // 检查文件版本信息
                var versionInfo = FileVersionInfo.GetVersionInfo(path);

                // 微信可执行文件应该包含特定的版本信息
                // 兼容3.x版本（"WeChat"）和4.x版本（"Weixin"）
                return versionInfo.CompanyName?.Contains("Tencent") == true ||
                       versionInfo.ProductName?.Contains("WeChat") == true ||
                       versionInfo.ProductName?.Contains("微信") == true ||
                       versionInfo.ProductName?.Contains("Weixin") == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 启动微信
        /// </summary>
        /// <param name="path">微信路径（可选）</param>
        /// <returns>是否成功启动</returns>
        public bool LaunchWeChat(string? path = null)
        {
            // Gives true only when a Process object came back, which is then disposed. An empty
            // path, a start that throws, or a shell start that returns no process all give false.
            using var process = LaunchWeChatWithProcess(path);
            return process != null;
        }

        /// <summary>
        /// 启动微信并返回进程对象
        /// </summary>
        /// <param name="path">微信路径（可选）</param>
        /// <returns>微信进程对象，如果启动失败则返回 null</returns>
        public Process? LaunchWeChatWithProcess(string? path = null)
        {
            // An explicit path is used as given, without validation; only a null path triggers
            // detection and the full path search.
            var wechatPath = path ?? GetWeChatPath();
            return LaunchWeChatProcess(wechatPath);
        }

        /// <summary>
        /// 启动指定版本的微信
        /// </summary>
        /// <param name="version">微信版本</param>
        /// <param name="customPath">自定义路径（可选）</param>
        /// <returns>微信进程对象，如果启动失败则返回 null</returns>
        public Process? LaunchWeChatForVersion(WeChatVersion version, string? customPath = null)
        {
            // Searches the requested version's paths instead of the cached version's, so a caller
            // can start a version other than the detected one.
            var wechatPath = customPath ?? GetWeChatPathForVersion(version);
            return LaunchWeChatProcess(wechatPath);
        }

        /// <summary>
        /// 内部方法：实际启动微信进程
        /// </summary>
        /// <param name="wechatPath">微信路径</param>
        /// <returns>进程对象，如果启动失败则返回 null</returns>
        private Process? LaunchWeChatProcess(string? wechatPath)
        {
            if (string.IsNullOrEmpty(wechatPath))
                return null;

            try
            {
                // The working directory is the executable's own folder, e.g.
                // C:\Apps\Client\client.exe starts in C:\Apps\Client. Any exception from the start
                // becomes null.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = wechatPath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(wechatPath)
                };

                return Process.Start(processStartInfo);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 检查指定版本是否已安装
        /// </summary>
        /// <param name="versionInfo">版本信息</param>
        /// <returns>是否已安装</returns>
        private bool IsVersionInstalled(WeChatVersionInfo versionInfo)
        {
            if (versionInfo == null)
                return false;

            // 优先从注册表检测
            var registryPath = GetWeChatPathFromRegistry(versionInfo);
            if (!string.IsNullOrEmpty(registryPath) && IsValidWeChatPath(registryPath))
            {
                return true;
            }

            // 从默认路径检测
            var defaultPaths = versionInfo.Version == WeChatVersion.Version40 ? _defaultPaths40 : _defaultPaths39;
            // Last, a path the user picked and saved counts when it is this version's executable.
            var configPath = ConfigurationHelper.GetWeChatAppPath();
            return defaultPaths.Any(IsValidWeChatPath)
                || (configPath != null && IsValidWeChatPath(configPath)
                    && string.Equals(Path.GetFileName(configPath), versionInfo.ExecutableName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 从注册表获取指定版本的微信路径
        /// </summary>
        /// <param name="versionInfo">版本信息</param>
        /// <returns>微信路径</returns>
        private string? GetWeChatPathFromRegistry(WeChatVersionInfo versionInfo)
        {
            try
            {
                // 方案1: 检查当前用户注册表（最常见的安装方式）
                using (var key = Registry.CurrentUser.OpenSubKey(versionInfo.RegistryPath))
                {
                    // The current-user key wins over the machine-wide one. A key is used only when
                    // its InstallPath value is a non-empty string and the version's executable
                    // exists in that folder; otherwise the next source is tried. Only existence is
                    // checked here, and callers validate the file.
                    if (key != null)
                    {
                        var installPath = key.GetValue("InstallPath") as string;
                        if (!string.IsNullOrEmpty(installPath))
                        {
                            var exePath = Path.Combine(installPath, versionInfo.ExecutableName);
                            if (File.Exists(exePath))
                            {
                                return exePath;
                            }
                        }
                    }
                }

                // 方案2: 检查本地机器注册表（所有用户安装）
                using (var key = Registry.LocalMachine.OpenSubKey(versionInfo.RegistryPath))
                {
                    if (key != null)
                    {
                        var installPath = key.GetValue("InstallPath") as string;
                        if (!string.IsNullOrEmpty(installPath))
                        {
                            var exePath = Path.Combine(installPath, versionInfo.ExecutableName);
                            if (File.Exists(exePath))
                            {
                                return exePath;
                            }
                        }
                    }
                }

                // 方案3: 搜索卸载注册表（更广泛的搜索）
                return GetPathFromUninstallRegistry(versionInfo);
            }
            catch
            {
                // Any exception while reading these two keys ends the whole registry search with
                // null, skipping the uninstall list, so callers fall back to the default paths.
                return null;
            }
        }

        /// <summary>
        /// 从卸载注册表中搜索微信路径（支持4.x和3.x版本）
        /// </summary>
        /// <param name="versionInfo">版本信息</param>
        /// <returns>微信路径</returns>
        private string? GetPathFromUninstallRegistry(WeChatVersionInfo versionInfo)
        {
            // The machine's uninstall list is searched in both the native and the 32-bit registry
            // views, in that order; the current user's uninstall list is not searched.
            var uninstallPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var uninstallPath in uninstallPaths)
            {
                // Each view has its own try, so a failure in the first still lets the second be
                // searched.
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(uninstallPath))
                    {
                        if (key != null)
                        {
                            var subKeyNames = key.GetSubKeyNames();

                            foreach (var subKeyName in subKeyNames)
                            {
                                using (var subKey = key.OpenSubKey(subKeyName))
                                {
                                    // A subkey that cannot be opened gives null here, and
                                    // IsWeChatDisplayName rejects null, so the subKey! dereference
                                    // below is only reached with an open key.
                                    var displayName = subKey?.GetValue("DisplayName") as string;

                                    // 微信应用检测逻辑，支持4.x和3.x版本
                                    if (IsWeChatDisplayName(displayName))
                                    {
                                        var installLocation = subKey!.GetValue("InstallLocation") as string;
                                        if (!string.IsNullOrEmpty(installLocation))
                                        {
                                            // The display-name test matches both versions, so the
                                            // version's executable name is what tells them apart:
                                            // when looking for 4.x, an entry whose folder holds
                                            // only the 3.x executable is skipped and the search
                                            // continues.
                                            var exePath = Path.Combine(installLocation, versionInfo.ExecutableName);
                                            if (File.Exists(exePath))
                                            {
                                                return exePath;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // 忽略注册表访问错误，继续搜索其他路径
                }
            }

            return null;
        }

        /// <summary>
        /// 检查显示名称是否为微信应用（支持3.x和4.x版本）
        /// </summary>
        /// <param name="displayName">应用显示名称</param>
        /// <returns>是否为微信应用</returns>
        private bool IsWeChatDisplayName(string? displayName)
        {
            // These are case-sensitive substring checks, so a name that contains one of the listed
            // words in different capitalisation does not match.
            if (string.IsNullOrEmpty(displayName))
                return false;

            // 支持多种微信应用名称变体
            return displayName.Contains("微信") ||
                   displayName.Contains("WeChat") ||
                   displayName.Contains("Weixin");
        }

        #region 存储路径检测方法

        /// <summary>
        /// 获取微信存储路径（优先配置文件，兜底自动检测）
        /// </summary>
        /// <returns>微信存储路径，如果未找到则返回 null</returns>
        public string? GetWeChatFilesPath()
        {
            // The detected version decides which folder layout is valid. With Unknown,
            // IsValidWeChatStoragePath rejects every path, so both the saved setting and the
            // candidate list fail and null is returned.
            try
            {
                // 先获取微信版本
                var version = DetectWeChatVersion();

                // 优先从配置文件获取路径
                try
                {
                    var configPath = ConfigurationHelper.GetWeChatFilesPath();
                    // A saved folder is used only if it still has the version's expected
                    // subfolders, and it is then written back to the configuration unchanged.
                    if (IsValidWeChatStoragePath(configPath, version))
                    {
                        return SaveAndReturnStoragePath(configPath, "配置文件");
                    }
                }
                catch (Exception)
                {
                    // 配置文件读取失败，忽略
                }

                // 兜底：尝试多个可能路径检测微信存储路径
                var detectedPath = TryMultiplePossibleStoragePaths(version);
                if (!string.IsNullOrEmpty(detectedPath))
                {
                    return SaveAndReturnStoragePath(detectedPath, "可能路径");
                }

                return null;
            }
            catch (Exception ex)
            {
                // The error goes only to the console; the caller just sees null.
                Console.WriteLine($"获取微信存储路径失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 从微信进程获取存储路径
        /// </summary>
        /// <returns>微信存储路径</returns>
        public string? GetWeChatFilesPathFromProcess()
        {
            try
            {
                // 检测微信版本
                var version = DetectWeChatVersion();

                string processName;
                string folderName;
                
                // The version picks both the process name passed to the tool and the folder name
                // searched for in its output, e.g. Version40 uses xwechat_files. Unknown returns
                // null without running anything.
                switch (version)
                {
                    case WeChatVersion.Version39:
                        processName = "WeChat";
                        folderName = "WeChat Files";
                        break;
                    case WeChatVersion.Version40:
                        processName = "Weixin";
                        folderName = "xwechat_files";
                        break;
                    default:
                        return null;
                }

                // Only a running client's open handles can reveal its folder. If no variant of the
                // tool prints a line mentioning the folder, null comes back and nothing is saved.
                var handleOutput = ExecuteHandleCommand(processName, folderName);
                if (string.IsNullOrEmpty(handleOutput))
                {
                    return null;
                }

                var storagePath = ExtractPathFromHandleOutput(handleOutput, folderName);
                // The extracted folder must pass the same subfolder check as the other sources
                // before it is saved.
                if (!string.IsNullOrEmpty(storagePath) && IsValidWeChatStoragePath(storagePath, version))
                {
                    return SaveAndReturnStoragePath(storagePath, "handle.exe进程检测");
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 将存储路径保存到配置文件并返回该路径
        /// </summary>
        /// <param name="path">存储路径</param>
        /// <param name="source">路径来源</param>
        /// <returns>存储路径</returns>
        private string SaveAndReturnStoragePath(string path, string source)
        {
            try
            {
                // Paths from every source are written back, including one read from the
                // configuration itself; a failed write is ignored and the path is still returned.
                ConfigurationHelper.SetWeChatFilesPath(path);
                ConfigurationHelper.SaveConfiguration();
            }
            catch (Exception)
            {
                // 保存配置失败，忽略
            }

            return path;
        }

        /// <summary>
        /// 验证微信存储路径的有效性 - 根据版本验证特定结构
        /// </summary>
        /// <param name="path">存储路径</param>
        /// <param name="version">微信版本</param>
        /// <returns>是否有效</returns>
        public bool IsValidWeChatStoragePath(string path, WeChatVersion version)
        {
            // A valid folder must exist and contain both a shared-users folder and WMPF. The
            // shared folder is All Users for 3.x and all_users for 4.x, so a 4.x data folder
            // checked as Version39 fails. Unknown and any other value are always invalid.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return false;

            try
            {
                // 版本特定的验证逻辑
                switch (version)
                {
                    case WeChatVersion.Version39:
                        // 验证3.x版本的特定文件夹结构
                        string allUsersPath39 = Path.Combine(path, "All Users");
                        string wmpfPath39 = Path.Combine(path, "WMPF");
                        return Directory.Exists(allUsersPath39) && Directory.Exists(wmpfPath39);
                        
                    case WeChatVersion.Version40:
                        // 验证4.x版本的特定文件夹结构
                        string allUsersPath40 = Path.Combine(path, "all_users");
                        string wmpfPath40 = Path.Combine(path, "WMPF");
                        return Directory.Exists(allUsersPath40) && Directory.Exists(wmpfPath40);
                        
                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 执行handle.exe命令
        /// </summary>
        /// <param name="processName">进程名称</param>
        /// <param name="folderName">文件夹名称</param>
        /// <returns>handle.exe输出内容</returns>
        private string? ExecuteHandleCommand(string processName, string folderName)
        {
            try
            {
                // 依次尝试多种变体：64 -> 32 -> 直接命令名
                var variants = ProcessHandleHelper.GetHandleVariantsForCurrentOS();

                // Variants are tried in turn until one exits with code 0 and prints at least one
                // line mentioning folderName. A variant that cannot start, exits with an error or
                // prints nothing useful is skipped, and null means none succeeded.
                foreach (var exeName in variants)
                {
                    // 选择可写输出目录，复制 exe 并设置工作目录
                    var (chosenExePath, workDir) = ProcessHandleHelper.PrepareHandleExecutableVariantForWritableRun(exeName);

                    // 记录即将执行的完整命令以便排查
                    MessageMonitorLogger.LogDiagInfo($"尝试运行: {exeName}，路径: {chosenExePath}，参数: -accepteula -p {processName}");

                    // The process name goes after -p. Output is redirected so it can be parsed,
                    // decoded as UTF-8, and no window is shown.
                    var processStartInfo = new ProcessStartInfo
                    {
                        FileName = chosenExePath,
                        Arguments = $"-accepteula -p {processName}",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        StandardOutputEncoding = System.Text.Encoding.UTF8,
                        WorkingDirectory = workDir
                    };

                    // Declared with using inside the loop, so each variant's process object is
                    // disposed at the end of its own iteration, including when continue skips
                    // ahead.
                    using var process = new Process();
                    process.StartInfo = processStartInfo;

                    // 在启动前关闭系统错误对话框，防止缺少 DLL 时弹窗阻塞
                    var previousErrorMode = MulWeChat.Infrastructure.WinAPI.Kernel32.SetErrorMode(0x8003);

                    // The saved error mode is restored before continuing after a failed start or a
                    // non-zero exit code, before returning matched lines, and at the end of an
                    // iteration where nothing matched.
                    bool started = false;
                    Exception? lastStartEx = null;
                    // Up to three start attempts are made, with 200 ms between them: a first
                    // failure followed by a success costs one 200 ms pause. After three failures
                    // the last exception is logged and the next variant is tried.
                    for (int attempt = 1; attempt <= 3 && !started; attempt++)
                    {
                        try
                        {
                            process.Start();
                            started = true;
                        }
                        catch (Exception ex)
                        {
                            lastStartEx = ex;
                            // 等待一会重试（例如文件未完全写入或防病毒短暂占用）
                            System.Threading.Thread.Sleep(200);
                        }
                    }

                    if (!started)
                    {
                        MessageMonitorLogger.LogDiagError($"{exeName} 启动失败: {lastStartEx?.Message}");
                        // 恢复 ErrorMode 之后再尝试下一个变体
                        MulWeChat.Infrastructure.WinAPI.Kernel32.SetErrorMode(previousErrorMode);
                        continue;
                    }

                    // 读取输出，因为我们使用了重定向，所以必须读取输出缓冲区以避免阻塞
                    var stdout = process.StandardOutput.ReadToEnd();
                    // Both redirected streams are read to the end before the wait, which is capped
                    // at 10 seconds.
                    var stderr = process.StandardError.ReadToEnd();

                    // 等待进程退出（防止无限等待）
                    process.WaitForExit(10000);
                    MessageMonitorLogger.LogDiagInfo($"{exeName} 退出码: {process.ExitCode}");

                    if (!string.IsNullOrEmpty(stderr))
                    {
                        MessageMonitorLogger.LogDiagWarning($"{exeName} 标准错误: {stderr}");
                    }

                    if (!string.IsNullOrEmpty(stdout))
                    {
                        // 记录前若干字符（避免日志过大）
                        var snippet = stdout.Length > 4000 ? stdout.Substring(0, 4000) + "...<truncated>" : stdout;
                        // The log holds only the first 4000 characters plus a marker, e.g. 10000
                        // characters of output are logged as 4000; matching still uses the full
                        // text.
                        MessageMonitorLogger.LogDiagInfo($"{exeName} 标准输出:\n{snippet}");
                    }
                    else
                    {
                        MessageMonitorLogger.LogDiagWarning($"{exeName} 标准输出为空");
                    }

                    // 如果退出码不为0，则跳过该变体
                    if (process.ExitCode != 0)
                    {
                        MessageMonitorLogger.LogDiagError($"{exeName} 执行失败，ExitCode: {process.ExitCode}");
                        // 恢复 ErrorMode
                        MulWeChat.Infrastructure.WinAPI.Kernel32.SetErrorMode(previousErrorMode);
                        // 继续下一个 variant
                        continue;
                    }

                    // 确认输出中包含目标文件夹名，判断是否找到有意义的信息
                    var matched = stdout.Split('\n')
                        .Where(line => line.IndexOf(folderName, StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToList();

                    // Only lines containing folderName in any casing are kept and joined with
                    // newlines, so ExtractPathFromHandleOutput receives just the candidate lines.
                    if (matched.Any())
                    {
                        var combined = string.Join("\n", matched);
                        // 恢复 ErrorMode
                        MulWeChat.Infrastructure.WinAPI.Kernel32.SetErrorMode(previousErrorMode);
                        return combined;
                    }

                    // 恢复 ErrorMode 并继续
                    MulWeChat.Infrastructure.WinAPI.Kernel32.SetErrorMode(previousErrorMode);
                }

                // 没有任何 variant 能成功读取到包含 folderName 的输出，返回 null。
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 从handle.exe输出中提取存储路径
        /// </summary>
        /// <param name="handleOutput">handle.exe输出</param>
        /// <param name="folderName">文件夹名称</param>
        /// <returns>存储路径</returns>
        private string? ExtractPathFromHandleOutput(string handleOutput, string folderName)
        {
            try
            {
                var lines = handleOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                // The first line that mentions both File and folderName, and whose cut-down path
                // exists as a directory, wins; later lines are tried only when an earlier one
                // fails these checks.
                foreach (var line in lines)
                {
                    // 查找包含文件夹名的文件路径
                    if (line.Contains("File", StringComparison.OrdinalIgnoreCase) &&
                        line.IndexOf(folderName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // 提取文件路径部分
                        var fileIndex = line.IndexOf("File", StringComparison.OrdinalIgnoreCase);
                        if (fileIndex >= 0)
                        {
                            // The 4 skips the word File itself. The rest is trimmed and cut right
                            // after the first folderName occurrence, e.g. File
                            // D:\Data\xwechat_files\acct\msg.db becomes D:\Data\xwechat_files.
                            var pathPart = line.Substring(fileIndex + 4).Trim();

                            // 查找目标文件夹名的位置
                            var folderIndex = pathPart.IndexOf(folderName, StringComparison.OrdinalIgnoreCase);
                            if (folderIndex >= 0)
                            {
                                // 提取到微信文件夹的完整路径
                                var fullPath = pathPart.Substring(0, folderIndex + folderName.Length);

                                // 验证路径是否存在
                                if (Directory.Exists(fullPath))
                                {
                                    return fullPath;
                                }
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取指定微信版本的存储文件夹名称
        /// </summary>
        /// <param name="version">微信版本</param>
        /// <returns>存储文件夹名称</returns>
        private string GetStorageFolderName(WeChatVersion version)
        {
            // Unknown falls back to the 3.x folder name, so the candidate search can still build
            // paths, but IsValidWeChatStoragePath rejects them for Unknown.
            return version switch
            {
                WeChatVersion.Version39 => "WeChat Files",
                WeChatVersion.Version40 => "xwechat_files",
                _ => "WeChat Files" // 默认使用3.x版本文件夹名称
            };
        }

        /// <summary>
        /// 尝试多个可能路径检测微信存储路径
        /// </summary>
        /// <param name="version">微信版本</param>
        /// <returns>第一个有效存储路径</returns>
        private string? TryMultiplePossibleStoragePaths(WeChatVersion version)
        {
            string storageFolderName = GetStorageFolderName(version);

            // Candidates are checked in this order, and the first folder that passes
            // IsValidWeChatStoragePath wins, so a copy in Documents beats one on the desktop or a
            // drive root. The Program Files and application-data candidates get an extra vendor
            // folder segment.
            var possiblePaths = new[]
            {
                // User documents folder
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), storageFolderName),
                // Desktop folder
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), storageFolderName),
                // Common directories
                Path.Combine(@"D:\", storageFolderName),
                Path.Combine(@"C:\", storageFolderName),
                // Tencent related paths
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), storageFolderName),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), storageFolderName),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tencent", storageFolderName),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tencent", storageFolderName),
                // From WeChat config folder
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tencent", storageFolderName),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tencent", storageFolderName)
            };

            foreach (var path in possiblePaths)
            {
                // A failure on one candidate is skipped, so the rest are still tried.
                try
                {
                    if (IsValidWeChatStoragePath(path, version))
                    {
                        return path;
                    }
                }
                catch (Exception)
                {
                    // 忽略单个路径检测错误
                }
            }

            return null;
        }

        #endregion

    }
}
