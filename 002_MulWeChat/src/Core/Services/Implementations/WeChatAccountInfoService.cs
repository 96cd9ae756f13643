/*
 * Keeps a list of messenger accounts (ID, nickname, avatar URL, local avatar path) in memory and
 * mirrors it to account_info.json, and works out which account a running client process has logged
 * in. For Version39 clients, account data comes from each wxid_ folder through the extractor, and
 * avatars are downloaded over HTTP. For Version40 clients, the account ID comes from the file
 * handles the process holds, as listed by handle.exe, or else from the most recently written wxid_
 * folder, and the avatar comes from CaptureWeChatAvatar with the process ID. The window-region
 * helpers grab part of a window's client area by trying several capture methods in turn. The list
 * is guarded by _cacheLock, must be loaded by InitializeAccountCache before it is read (most entry
 * points do this themselves), and every change is followed by SaveAccountInfoToJson, which
 * rewrites the whole file; failures become false, null or an empty list instead of exceptions.
 */
using System.Text.Json;
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using MulWeChat.Infrastructure.WinAPI;

namespace MulWeChat.Core.Services.Implementations
{
    public partial class WeChatAccountInfoService : IWeChatAccountInfoService
    {
        /// <summary>
        /// Supplies the client version, which is detected again on nearly every call rather than
        /// stored, so the branch taken can change while the service lives.
        /// </summary>
        private readonly IWeChatDetectionService _weChatDetectionService;
        /// <summary>
        /// Used only to learn which instances are online or logged in, so those accounts can be
        /// excluded when guessing an account or counting reusable logins.
        /// </summary>
        private readonly IWeChatInstanceManagerService _weChatInstanceManagerService;
        /// <summary>
        /// Resolved once in the constructor and read by the Version39 extraction; the folder-time
        /// fallback asks the detection service again instead of using this value.
        /// </summary>
        private readonly string _weChatFilesPath;
        /// <summary>
        /// The file that mirrors _cachedAccountInfo; it is created holding an empty JSON array on
        /// first load and overwritten in full on every save.
        /// </summary>
        private readonly string _accountInfoJsonPath;
        /// <summary>
        /// Null until InitializeAccountCache runs; the public entry points that read it either load
        /// it first or check _isCacheInitialized. It is replaced wholesale on load and refresh, and
        /// edited in place on login and rename.
        /// </summary>
        private List<WeChatAccountInfo> _cachedAccountInfo;
        /// <summary>
        /// Set to true even when loading fails, so a failed load is not retried by later calls;
        /// RefreshAccountCache leaves it unchanged.
        /// </summary>
        private bool _isCacheInitialized;
        /// <summary>
        /// C# lock is re-entrant on the same thread, which the code depends on when
        /// GetCachedAccountInfo calls InitializeAccountCache and UpdateNickname calls
        /// SaveAccountInfoToJson while already holding it.
        /// </summary>
        private readonly object _cacheLock = new object();

        /// <summary>
        /// Both services must be non-null or ArgumentNullException is thrown; the files path is
        /// fetched here once, so a later change is not seen by ExtractAndSaveAccountInfo or
        /// ProcessAccountInfoForVersion39.
        /// </summary>
        public WeChatAccountInfoService(IWeChatDetectionService weChatDetectionService, IWeChatInstanceManagerService weChatInstanceManagerService)
        {
            _weChatDetectionService = weChatDetectionService ?? throw new ArgumentNullException(nameof(weChatDetectionService));
            _weChatInstanceManagerService = weChatInstanceManagerService ?? throw new ArgumentNullException(nameof(weChatInstanceManagerService));
            _weChatFilesPath = _weChatDetectionService.GetWeChatFilesPath();
            _accountInfoJsonPath = AppDataPathManager.GetUserFilePath("account_info.json");
        }

        // 执行 handle，返回输出中包含 xwechat_files 的行，只针对单个 PID
        private string? ExecuteHandleCommandForWxId(int processId)
        {
            // Runs each handle.exe variant for the process in turn. It returns the filtered lines
            // from the first variant that starts, exits with code 0 and lists at least one path
            // containing xwechat_files, and null when every variant fails or an exception escapes.
            // ExtractWxIdFromHandleOutput parses the result.
            try
            {
                MessageMonitorLogger.LogDiagInfo($"调用函数: ExecuteHandleCommandForWxId，PID: {processId}");

                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var resourcesHandle = Path.Combine(baseDir, "Resources", "handle.exe");
                // These checks only write diagnostics; the executable that actually runs is chosen
                // from the candidate list below.
                if (!File.Exists(resourcesHandle))
                {
                    MessageMonitorLogger.LogDiagWarning($"未在Resources找到handle.exe，尝试应用目录: {Path.Combine(baseDir, "handle.exe")}");
                    var localHandle = Path.Combine(baseDir, "handle.exe");
                    if (!File.Exists(localHandle))
                    {
                        MessageMonitorLogger.LogDiagWarning("未在应用目录找到handle.exe，使用系统PATH中的handle.exe");
                    }
                }

                // 依次尝试各个 handle 变体
                var candidates = ProcessHandleHelper.GetHandleVariantsForCurrentOS();
                foreach (var candidate in candidates)
                {
                    // prepared holds the executable path and working directory to launch with, and
                    // both are used unchanged in the start info.
                    var prepared = ProcessHandleHelper.PrepareHandleExecutableVariantForWritableRun(candidate);
                    var handleExecutablePath = prepared.exePath;
                    string? workingDirForStart = prepared.workDir;
                    MessageMonitorLogger.LogDiagInfo($"尝试运行: {candidate}，路径: {handleExecutablePath}，参数: -accepteula -p {processId}");

                    // -accepteula keeps the tool from waiting on its licence prompt, and -p limits
                    // the listing to handles of this one process. Output is read as UTF-8 so
                    // non-ASCII path segments come through intact.
                    var psi = new ProcessStartInfo
                    {
                        FileName = handleExecutablePath,
                        Arguments = $"-accepteula -p {processId}",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        StandardOutputEncoding = System.Text.Encoding.UTF8,
                        WorkingDirectory = workingDirForStart
                    };

                    // Declared with using inside the loop, so each candidate's Process is disposed
                    // at the end of its own iteration, including after continue.
                    using var proc = new Process { StartInfo = psi };

                    // 抑制对丢失 VCRUNTIME140.dll 等模块的模式对话框
                    var oldMode = Kernel32.SetErrorMode(0x8003u);

                    bool started = false;
                    Exception? startEx = null;
                    // Up to three start attempts, with a 200 ms sleep after each failure, so a
                    // candidate that never starts costs about 600 ms before the next one is tried;
                    // startEx keeps the last error for the log.
                    for (int attempt = 1; attempt <= 3 && !started; attempt++)
                    {
                        try
                        {
                            proc.Start();
                            started = true;
                        }
                        catch (Exception ex)
                        {
                            startEx = ex;
                            MessageMonitorLogger.LogDiagWarning($"{candidate} 启动失败重试({attempt}): {ex.Message}");
                            // 小延迟后重试（短暂）
                            Thread.Sleep(200);
                        }
                    }

                    // The saved error mode is restored before each continue or return in this loop
                    // body, and only then does the loop move on.
                    if (!started)
                    {
                        MessageMonitorLogger.LogDiagError($"{candidate} 启动失败: {startEx?.Message}");
                        // 恢复 ErrorMode，继续下一个候选
                        Kernel32.SetErrorMode(oldMode);
                        continue;
                    }

                    // 同步读取完整输出（设置超时）
                    string fullStdOut = proc.StandardOutput.ReadToEnd();
                    string stdErr = proc.StandardError.ReadToEnd();
                    proc.WaitForExit(10000);
                    MessageMonitorLogger.LogDiagInfo($"{candidate} 退出码: {proc.ExitCode}");

                    if (!string.IsNullOrEmpty(stdErr))
                    {
                        MessageMonitorLogger.LogDiagWarning($"{candidate} 标准错误: {stdErr}");
                    }

                    // 记录完整输出到诊断（可能很大，谨慎）
                    if (!string.IsNullOrEmpty(fullStdOut))
                    {
                        // Diagnostics keep at most the first 4000 characters, with a truncation
                        // marker appended to longer output.
                        var truncatedFull = fullStdOut.Length > 4000 ? fullStdOut.Substring(0, 4000) + "...<truncated>" : fullStdOut;
                        MessageMonitorLogger.LogDiagInfo($"{candidate} 标准输出:\n{truncatedFull}");
                    }
                    else
                    {
                        MessageMonitorLogger.LogDiagWarning($"{candidate} 标准输出为空");
                    }

                    // A non-zero exit code discards this variant's output even when it is not
                    // empty.
                    if (proc.ExitCode != 0)
                    {
                        MessageMonitorLogger.LogDiagError($"{candidate} 执行失败，ExitCode: {proc.ExitCode}");
                        Kernel32.SetErrorMode(oldMode);
                        continue;
                    }

                    // 只提取包含 xwechat_files 的行（不区分大小写）
                    var xwechatLines = fullStdOut.Split('\n').Where(line =>
                        line.IndexOf("xwechat_files", StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToList();

                    // Only '\n' was split on, so kept lines may still end in '\r'; the wxid
                    // pattern applied later stops before that character.
                    if (xwechatLines.Any())
                    {
                        // The kept lines are rejoined with '\n' so the parser can split them again
                        // the same way.
                        var selectedOutput = string.Join("\n", xwechatLines);
                        // 记录过滤后的输出
                        var truncatedSel = selectedOutput.Length > 2000 ? selectedOutput.Substring(0, 2000) + "...<truncated>" : selectedOutput;
                        MessageMonitorLogger.LogDiagInfo($"{candidate} 过滤到包含 xwechat_files 的行:\n{truncatedSel}");
                        Kernel32.SetErrorMode(oldMode);
                        return selectedOutput;
                    }

                    Kernel32.SetErrorMode(oldMode);
                    // 如果没有找到 xwechat_files 行，尝试下一个候选变体
                    MessageMonitorLogger.LogDiagWarning($"{candidate} 未在输出中找到包含 xwechat_files 的行，继续尝试下一个");
                }

                // Reached only when every candidate failed to start, exited non-zero or listed no
                // matching path.
                return null;
            }
            catch (Exception ex)
            {
                // An exception outside the start retries, for example while reading output, ends
                // the whole search instead of moving on to the next candidate.
                MessageMonitorLogger.LogDiagError($"ExecuteHandleCommandForWxId 异常: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns the account ID from the first line that names a File handle under xwechat_files,
        /// with the folder suffix removed, or null. For the sample line in the comment below, the
        /// text after File is the path, the pattern matches wxid_abcdefg12345_1234, and
        /// ExtractWxIdFromFolderName strips the four-digit suffix to give wxid_abcdefg12345.
        /// </summary>
        private string? ExtractWxIdFromHandleOutput(string handleOutput)
        {
            try
            {
                // 解析handle命令的输出，查找包含 File 的行（大小写都可能）
                var lines = handleOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                // Lines are tried in output order and the first match wins, so when the process
                // holds files from several account folders the earliest listed one is returned.
                foreach (var line in lines)
                {
                    // 查找包含 File 的行（通常 handle 输出包含 "File" 对象类型）
                    if (line.Contains("File", StringComparison.OrdinalIgnoreCase) && line.IndexOf("xwechat_files", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // 提取完整路径中的wxid部分
                        // 例如：0000002BC 1234 File D:\Documents\xwechat_files\wxid_abcdefg12345_1234\data
                        // 需要提取出：wxid_abcdefg12345_1234

                        // 截取 "File" 之后的路径
                        var fileIndex = line.IndexOf("File", StringComparison.OrdinalIgnoreCase);
                        if (fileIndex >= 0)
                        {
                            // Skipping four characters drops the word File itself, and Trim
                            // removes the surrounding whitespace.
                            var pathPart = line.Substring(fileIndex + 4).Trim(); // "File" 后面的部分

                            // 正则表达式提取 wxid 部分（字母数字或下划线）
                            var wxidPattern = @"wxid_[a-zA-Z0-9_]+";
                            // The character class excludes '\' and '\r', so the match ends at the
                            // end of the account folder name rather than running into the rest of
                            // the path.
                            var match = System.Text.RegularExpressions.Regex.Match(pathPart, wxidPattern);

                            if (match.Success)
                            {
                                var folderName = match.Value;
                                // 使用统一的方法去除后缀
                                return ExtractWxIdFromFolderName(folderName);
                            }
                        }
                    }
                }

                // Null when no line has both markers or no wxid_ text follows File.
                return null;
            }
            catch (System.Exception)
            {
                // 忽略handle输出解析异常
                return null;
            }
        }

        /// <summary>
        /// Treats a directory as a client files root when it has one of the subfolders All Users,
        /// Applet or FileStorage. Failing that, it also accepts the directory when some subfolder
        /// with a 4- to 49-character name and no space contains FileStorage, Image, Video or Voice.
        /// A missing directory or any IO error gives false.
        /// </summary>
        private bool IsValidWeChatFilesDirectory(string path)
        {
            try
            {
                if (!System.IO.Directory.Exists(path))
                    return false;
                var standardDirs = new[] { "All Users", "Applet", "FileStorage" };
                int standardDirCount = 0;
                foreach (var dir in standardDirs)
                {
                    if (System.IO.Directory.Exists(System.IO.Path.Combine(path, dir)))
                        standardDirCount++;
                }
                if (standardDirCount > 0)
                    return true;
                var subDirs = System.IO.Directory.GetDirectories(path);
                foreach (var subDir in subDirs)
                {
                    var dirName = System.IO.Path.GetFileName(subDir);
                    // A subfolder named wxid_abc passes this name test (8 characters, no space),
                    // while one named "My Files" is skipped for its space.
                    if (!string.IsNullOrEmpty(dirName) && dirName.Length > 3 && dirName.Length < 50 && !dirName.Contains(" "))
                    {
                        var testSubDirs = new[] { "FileStorage", "Image", "Video", "Voice" };
                        foreach (var testDir in testSubDirs)
                        {
                            if (System.IO.Directory.Exists(System.IO.Path.Combine(subDir, testDir)))
                                return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the cache under the lock, creating the JSON file with an empty array if it is
        /// absent. A non-empty list on disk is used as is; otherwise, for Version39 clients only,
        /// the list is rebuilt from the account folders. Returns true when a list was loaded or
        /// rebuilt, and false when the result is empty or any step throws, including on malformed
        /// JSON; in every case the cache is marked initialized.
        /// </summary>
        public bool InitializeAccountCache()
        {
            lock (_cacheLock)
            {
                try
                {
                    if (!File.Exists(_accountInfoJsonPath))
                    {
                        // Dispose releases the handle from File.Create before WriteAllText reopens
                        // the same file.
                        File.Create(_accountInfoJsonPath).Dispose();
                        File.WriteAllText(_accountInfoJsonPath, "[]");
                    }
                    if (File.Exists(_accountInfoJsonPath))
                    {
                        var jsonContent = File.ReadAllText(_accountInfoJsonPath);
                        var cachedList = JsonSerializer.Deserialize<List<WeChatAccountInfo>>(jsonContent);
                        // An empty array falls through to the rebuild path, so a freshly created
                        // file triggers extraction on Version39 clients.
                        if (cachedList != null && cachedList.Count > 0)
                        {
                            _cachedAccountInfo = cachedList;
                            _isCacheInitialized = true;
                            return true;
                        }
                    }
                    // Version40 and any other version skip the rebuild and end with an empty cache
                    // and false.
                    var version = _weChatDetectionService.DetectWeChatVersion();
                    if (version == WeChatVersion.Version39)
                    {
                        if (ExtractAndSaveAccountInfo())
                        {
                            if (File.Exists(_accountInfoJsonPath))
                            {
                                var jsonContent = File.ReadAllText(_accountInfoJsonPath);
                                var cachedList = JsonSerializer.Deserialize<List<WeChatAccountInfo>>(jsonContent);
                                // ExtractAndSaveAccountInfo has just rewritten the file, so
                                // reading it back is how the new list reaches memory.
                                _cachedAccountInfo = cachedList ?? new List<WeChatAccountInfo>();
                            }
                            _isCacheInitialized = true;
                            return true;
                        }
                    }
                    _cachedAccountInfo = new List<WeChatAccountInfo>();
                    _isCacheInitialized = true;
                    return false;
                }
                catch (System.Exception)
                {
                    // Even after an exception the cache is marked initialized, so later reads see
                    // an empty list until a refresh or a login adds entries.
                    _cachedAccountInfo = new List<WeChatAccountInfo>();
                    _isCacheInitialized = true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns a new list holding the same account objects: callers may add or remove items
        /// freely, but property changes on an item reach the cache. Loads the cache on first use.
        /// </summary>
        public List<WeChatAccountInfo> GetCachedAccountInfo()
        {
            lock (_cacheLock)
            {
                if (!_isCacheInitialized)
                {
                    InitializeAccountCache();
                }
                return new List<WeChatAccountInfo>(_cachedAccountInfo);
            }
        }

        /// <summary>
        /// Rebuilds the JSON file from the account folders and reloads it, holding the lock through
        /// every avatar download. Returns false without touching the cache when extraction
        /// declines, which always happens for Version40 clients.
        /// </summary>
        public bool RefreshAccountCache()
        {
            lock (_cacheLock)
            {
                if (ExtractAndSaveAccountInfo())
                {
                    if (File.Exists(_accountInfoJsonPath))
                    {
                        var jsonContent = File.ReadAllText(_accountInfoJsonPath);
                        var cachedList = JsonSerializer.Deserialize<List<WeChatAccountInfo>>(jsonContent);
                        _cachedAccountInfo = cachedList ?? new List<WeChatAccountInfo>();
                    }
                    return true;
                }
                return false;
            }
        }

        public bool IsCacheInitialized()
        {
            lock (_cacheLock)
            {
                return _isCacheInitialized;
            }
        }

        /// <summary>
        /// 从文件中提取账号信息并保存到JSON文件中，只提取基本信息
        /// </summary>
        /// <returns></returns>
        public bool ExtractAndSaveAccountInfo()
        {
            // Builds a fresh list from every wxid_ folder that has config\AccInfo.dat, fetches
            // nickname and avatar URL through the extractor, downloads each avatar and overwrites
            // the JSON file. It neither takes the lock nor touches the in-memory cache, so callers
            // reload the file. Returns false for Version40, an empty files path, no wxid_ folders
            // or any exception; otherwise true, even if every folder was skipped and an empty
            // array was written.
            try
            {
                var version = _weChatDetectionService.DetectWeChatVersion();
                if (version == WeChatVersion.Version40)
                {
                    return false;
                }
                if (string.IsNullOrEmpty(_weChatFilesPath))
                {
                    return false;
                }
                // Folder names are used as account IDs exactly as they are, without the suffix
                // stripping that ExtractWxIdFromFolderName applies on the Version40 paths.
                var wxidDirs = Directory.GetDirectories(_weChatFilesPath).Where(dir => Path.GetFileName(dir).StartsWith("wxid_")).ToList();
                if (wxidDirs.Count == 0)
                {
                    return false;
                }
                var extractor = WeChatInfoExtractorFactory.CreateExtractor();
                // Avatars go into an avatars folder beside the JSON file, one file per account
                // named after its folder.
                var avatarsDir = Path.Combine(Path.GetDirectoryName(_accountInfoJsonPath), "avatars");
                if (!Directory.Exists(avatarsDir))
                {
                    Directory.CreateDirectory(avatarsDir);
                }
                var accountInfoList = new List<WeChatAccountInfo>();
                foreach (var wxidDir in wxidDirs)
                {
                    var wxid = Path.GetFileName(wxidDir);
                    var wxidFilesDir = Path.Combine(wxidDir, "config");
                    if (!Directory.Exists(wxidFilesDir) || !File.Exists(Path.Combine(wxidFilesDir, "AccInfo.dat")))
                    {
                        continue;
                    }
                    var accountInfo = new WeChatAccountInfo { WxId = wxid };
                    // The extractor is queried with a one-element list per account, and each
                    // result dictionary is checked for that key, so a missing entry leaves the
                    // field unset.
                    var wxIdList = new List<string> { wxid };
                    var nicknames = extractor.GetNicknameFromFile("WeChat", wxIdList, _weChatFilesPath);
                    if (nicknames.ContainsKey(wxid))
                    {
                        accountInfo.Nickname = nicknames[wxid];
                    }
                    var avatarUrls = extractor.GetAvatarUrlFromFile("WeChat", wxIdList, _weChatFilesPath);
                    if (avatarUrls.ContainsKey(wxid))
                    {
                        var avatarUrl = avatarUrls[wxid];
                        accountInfo.AvatarUrl = avatarUrl;
                        if (!string.IsNullOrEmpty(avatarUrl))
                        {
                            var avatarFileName = wxid + ".jpg";
                            var avatarFilePath = Path.Combine(avatarsDir, avatarFileName);
                            try
                            {
                                // LocalAvatarPath is set only after a successful download, so a
                                // failed fetch leaves it unset while AvatarUrl is still recorded.
                                if (DownloadAvatar(avatarUrl, avatarFilePath))
                                {
                                    accountInfo.LocalAvatarPath = avatarFilePath;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    accountInfoList.Add(accountInfo);
                }
                // The whole list is written at once, replacing everything the file held before.
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(accountInfoList, options);
                File.WriteAllText(_accountInfoJsonPath, json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads with a fresh HttpClient and a 10-second timeout, blocking on the result. The
        /// file is written only after the whole body has arrived and overwrites any earlier avatar;
        /// any failure, including a timeout or a bad URL, gives false.
        /// </summary>
        private bool DownloadAvatar(string url, string filePath)
        {
            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                var imageBytes = httpClient.GetByteArrayAsync(url).Result;
                File.WriteAllBytes(filePath, imageBytes);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取所有已登录账号信息
        /// </summary>
        /// <returns></returns>
        public List<WeChatAccountInfo> GetAllAccountInfo()
        {
            // Reads the JSON file directly rather than the in-memory cache, so it reflects the
            // last save; when the file is missing it first tries a rebuild, and any failure gives
            // an empty list.
            try
            {
                if (!File.Exists(_accountInfoJsonPath))
                {
                    if (!ExtractAndSaveAccountInfo())
                    {
                        return new List<WeChatAccountInfo>();
                    }
                }
                var jsonContent = File.ReadAllText(_accountInfoJsonPath);
                return JsonSerializer.Deserialize<List<WeChatAccountInfo>>(jsonContent) ?? new List<WeChatAccountInfo>();
            }
            catch (Exception)
            {
                return new List<WeChatAccountInfo>();
            }
        }

        /// <summary>
        /// 根据 WxId 获取头像路径
        /// </summary>
        /// <param name="wxId">微信 ID</param>
        /// <returns>头像路径，如果未找到则返回 null</returns>
        public string? GetAvatarPathByWxId(string wxId)
        {
            if (string.IsNullOrEmpty(wxId))
            {
                return null;
            }
            // Looks in three places in order: the in-memory cache when loaded, the JSON file, and
            // finally AvatarsDirectory\<wxId>.jpg. It returns only a path whose file exists right
            // now.
            try
            {
                // The flag is read without the lock; when the cache is not loaded yet, the lookup
                // goes straight to the file.
                if (_isCacheInitialized)
                {
                    lock (_cacheLock)
                    {
                        var cachedInfo = _cachedAccountInfo.FirstOrDefault(a => a.WxId == wxId);
                        if (cachedInfo != null && !string.IsNullOrEmpty(cachedInfo.LocalAvatarPath) && File.Exists(cachedInfo.LocalAvatarPath))
                        {
                            return cachedInfo.LocalAvatarPath;
                        }
                    }
                }
                var allAccountInfo = GetAllAccountInfo();
                var accountInfo = allAccountInfo.FirstOrDefault(a => a.WxId == wxId);
                if (accountInfo != null && !string.IsNullOrEmpty(accountInfo.LocalAvatarPath) && File.Exists(accountInfo.LocalAvatarPath))
                {
                    return accountInfo.LocalAvatarPath;
                }
                // Last resort for an avatar saved under the common folder but not recorded in any
                // entry.
                var commonAvatarPath = Path.Combine(AppDataPathManager.AvatarsDirectory, wxId + ".jpg");
                if (File.Exists(commonAvatarPath))
                {
                    return commonAvatarPath;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 根据 WxId 获取微信号名称
        /// </summary>
        /// <param name="wxId">微信 ID</param>
        /// <returns>微信号名称，如果未找到则返回 null</returns>
        public string? GetNicknameByWxId(string wxId)
        {
            if (string.IsNullOrEmpty(wxId))
            {
                return null;
            }
            // Same order as the avatar lookup without the file-name fallback, and an empty
            // nickname counts as not found. The Version40 placeholder nickname is non-empty, so it
            // is returned like any other.
            try
            {
                if (_isCacheInitialized)
                {
                    lock (_cacheLock)
                    {
                        var cachedInfo = _cachedAccountInfo.FirstOrDefault(a => a.WxId == wxId);
                        if (cachedInfo != null && !string.IsNullOrEmpty(cachedInfo.Nickname))
                        {
                            return cachedInfo.Nickname;
                        }
                    }
                }
                var allAccountInfo = GetAllAccountInfo();
                var accountInfo = allAccountInfo.FirstOrDefault(a => a.WxId == wxId);
                if (accountInfo != null && !string.IsNullOrEmpty(accountInfo.Nickname))
                {
                    return accountInfo.Nickname;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 处理用户登录后信息截取
        /// </summary>
        /// <param name="wxId">微信 ID</param>
        /// <returns>处理是否成功</returns>
        public bool ProcessAccountInfoAfterLogin(string wxId, int processId = 0)
        {
            if (string.IsNullOrEmpty(wxId))
            {
                MessageMonitorLogger.LogDiagWarning("wxId为空，无法处理账户信息");
                return false;
            }

            // Records nickname and avatar for an account that has just logged in, dispatching on
            // the client version; processId is used only on the Version40 path.
            try
            {
                MessageMonitorLogger.LogDiagInfo($"调用函数: ProcessAccountInfoAfterLogin，WxId: {wxId}，PID: {processId}");

                var version = _weChatDetectionService.DetectWeChatVersion();
                MessageMonitorLogger.LogDiagInfo($"检测到微信版本: {version}");

                if (!_isCacheInitialized)
                {
                    InitializeAccountCache();
                }

                lock (_cacheLock)
                {
                    var existingAccount = _cachedAccountInfo.FirstOrDefault(a => a.WxId == wxId);
                    // For clients other than Version40, an entry that already has a nickname and
                    // an existing avatar file is kept as is. Version40 always continues, so its
                    // avatar is obtained again on every login.
                    if (existingAccount != null && !string.IsNullOrEmpty(existingAccount.Nickname) && !string.IsNullOrEmpty(existingAccount.LocalAvatarPath) && File.Exists(existingAccount.LocalAvatarPath) && version != WeChatVersion.Version40)
                    {
                        return true;
                    }
                }

                if (version == WeChatVersion.Version39)
                {
                    return ProcessAccountInfoForVersion39(wxId);
                }
                else if (version == WeChatVersion.Version40)
                {
                    MessageMonitorLogger.LogDiagInfo($"调用函数: ProcessAccountInfoForVersion40，WxId: {wxId}，PID: {processId}");
                    return ProcessAccountInfoForVersion40(wxId, processId);
                }

                // Any other detected version is rejected.
                MessageMonitorLogger.LogDiagWarning($"不支持的微信版本: {version}");
                return false;
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagError($"处理用户登录信息发生错误，WxId: {wxId}，错误: {ex.Message}");
                return false;
            }
        }

        private bool ProcessAccountInfoForVersion39(string wxId)
        {
            // Rebuilds one entry from the extractor and downloads its avatar into
            // AvatarsDirectory, then swaps the entry into the cache and saves; the caller has
            // already loaded the cache.
            try
            {
                var extractor = WeChatInfoExtractorFactory.CreateExtractor();
                var avatarsDir = AppDataPathManager.AvatarsDirectory;
                if (!Directory.Exists(avatarsDir))
                {
                    Directory.CreateDirectory(avatarsDir);
                }
                var accountInfo = new WeChatAccountInfo { WxId = wxId };
                var wxIdList = new List<string> { wxId };
                var nicknames = extractor.GetNicknameFromFile("WeChat", wxIdList, _weChatFilesPath);
                if (nicknames.ContainsKey(wxId))
                {
                    accountInfo.Nickname = nicknames[wxId];
                }
                var avatarUrls = extractor.GetAvatarUrlFromFile("WeChat", wxIdList, _weChatFilesPath);
                if (avatarUrls.ContainsKey(wxId))
                {
                    var avatarUrl = avatarUrls[wxId];
                    accountInfo.AvatarUrl = avatarUrl;
                    if (!string.IsNullOrEmpty(avatarUrl))
                    {
                        var avatarFileName = wxId + ".jpg";
                        var avatarFilePath = Path.Combine(avatarsDir, avatarFileName);
                        try
                        {
                            if (DownloadAvatar(avatarUrl, avatarFilePath))
                            {
                                accountInfo.LocalAvatarPath = avatarFilePath;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                lock (_cacheLock)
                {
                    // RemoveAll followed by Add keeps at most one entry per ID; the updated entry
                    // moves to the end of the list and of the saved file.
                    _cachedAccountInfo.RemoveAll(a => a.WxId == wxId);
                    _cachedAccountInfo.Add(accountInfo);
                }
                SaveAccountInfoToJson();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool ProcessAccountInfoForVersion40(string wxId, int processId = 0)
        {
            // Builds the entry without reading any account files: the nickname starts as the
            // placeholder and the avatar comes from CaptureWeChatAvatar on the given process.
            // Returns true even when no avatar was obtained, in which case the entry is saved
            // without LocalAvatarPath.
            try
            {
                var avatarsDir = AppDataPathManager.AvatarsDirectory;
                if (!Directory.Exists(avatarsDir))
                {
                    Directory.CreateDirectory(avatarsDir);
                }

                var accountInfo = new WeChatAccountInfo { WxId = wxId, Nickname = "微信用户" };
                MessageMonitorLogger.LogDiagInfo($"初始化4.0账户信息，默认昵称为微信用户，WxId: {wxId}");

                lock (_cacheLock)
                {
                    var existingAccount = _cachedAccountInfo.FirstOrDefault(a => a.WxId == wxId);
                    // A cached nickname other than the placeholder wins, so a name set through
                    // UpdateNickname survives later logins.
                    if (existingAccount != null && !string.IsNullOrEmpty(existingAccount.Nickname) && existingAccount.Nickname != "微信用户")
                    {
                        accountInfo.Nickname = existingAccount.Nickname;
                        MessageMonitorLogger.LogDiagInfo($"使用缓存昵称，WxId: {wxId}，Nickname: {accountInfo.Nickname}");
                    }
                }

                var avatarFileName = wxId + ".jpg";
                var avatarFilePath = Path.Combine(avatarsDir, avatarFileName);
                var avatarCaptured = false;

                // With the default processId of 0 no capture is attempted.
                if (processId > 0)
                {
                    MessageMonitorLogger.LogDiagInfo($"调用函数: CaptureWeChatAvatar，PID: {processId}，目标: {avatarFilePath}，WxId: {wxId}");
                    avatarCaptured = CaptureWeChatAvatar(processId, avatarFilePath, wxId);
                    // The path is recorded only when the capture reports success and the file
                    // exists.
                    if (avatarCaptured && File.Exists(avatarFilePath))
                    {
                        accountInfo.LocalAvatarPath = avatarFilePath;
                        MessageMonitorLogger.LogDiagInfo($"截图头像成功，WxId: {wxId}，Path: {avatarFilePath}");
                    }
                }
                else
                {
                    MessageMonitorLogger.LogDiagWarning($"processId无效，无法截图头像，WxId: {wxId}");
                }

                if (!avatarCaptured)
                {
                    MessageMonitorLogger.LogDiagWarning($"未能找到头像文件，WxId: {wxId}");
                }

                // Replaces any earlier entry for this ID, so an earlier avatar path is dropped
                // when this capture failed.
                lock (_cacheLock)
                {
                    _cachedAccountInfo.RemoveAll(a => a.WxId == wxId);
                    _cachedAccountInfo.Add(accountInfo);
                }
                SaveAccountInfoToJson();
                MessageMonitorLogger.LogDiagInfo($"保存账户信息到JSON完成，WxId: {wxId}");
                return true;
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagError($"处理4.0版本登录信息错误，WxId: {wxId}，错误: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 保存账户信息到JSON
        /// </summary>
        private void SaveAccountInfoToJson()
        {
            // Writes the whole cache under the lock, which callers that already hold it can
            // re-enter. The version is detected at save time: for Version40 only WxId, Nickname
            // and LocalAvatarPath are written, so AvatarUrl is absent from the file and comes back
            // as its default when loaded. Write errors are swallowed, so callers cannot tell
            // whether the save succeeded.
            try
            {
                lock (_cacheLock)
                {
                    var version = _weChatDetectionService.DetectWeChatVersion();
                    var options = new JsonSerializerOptions { WriteIndented = true };

                    string json;
                    if (version == WeChatVersion.Version40)
                    {
                        // 4.0版本使用简化的格式，只保存基本信息
                        var simplifiedList = _cachedAccountInfo.Select(info => new
                        {
                            WxId = info.WxId,
                            Nickname = info.Nickname,
                            LocalAvatarPath = info.LocalAvatarPath
                        }).ToList();
                        json = JsonSerializer.Serialize(simplifiedList, options);
                    }
                    else
                    {
                        // 3.9版本使用完整格式
                        json = JsonSerializer.Serialize(_cachedAccountInfo, options);
                    }

                    File.WriteAllText(_accountInfoJsonPath, json);
                }
            }
            catch (Exception)
            {
                // 忽略保存错误
            }
        }

        private double GetDpiScale(IntPtr hWnd)
        {
            // Thin pass-through to WindowHelper.
            return WindowHelper.GetDpiScale(hWnd);
        }

        private System.Drawing.Bitmap? CaptureWindowRegion(IntPtr hWnd, int x, int y, int width, int height)
        {
            // Captures a rectangle given in client coordinates and returns a bitmap the caller
            // must dispose, or null. Three methods are tried in turn, and any result that
            // IsBitmapBlack judges mostly black is disposed in favour of the next method's.
            try
            {
                // 先尝试使用 PrintWindow API（对最小化窗口也可能生效）
                RECT clientRect;
                User32.GetClientRect(hWnd, out clientRect);

                // GetClientRect gives a rectangle starting at 0,0, so Right and Bottom are the
                // client width and height. With an 800x600 client area, a region at x 750 with
                // width 100 ends at 850 and is refused.
                if (x < 0 || y < 0 || x + width > clientRect.Right || y + height > clientRect.Bottom)
                {
                    return null;
                }

                // 尝试多种截图方法（先 PrintWindow -> window DC BitBlt -> 从桌面取样）
                var printResult = CaptureUsingPrintWindow(hWnd, x, y, width, height);
                if (printResult != null && !IsBitmapBlack(printResult))
                    return printResult;
                printResult?.Dispose();

                var bitBltResult = CaptureUsingBitBlt(hWnd, x, y, width, height);
                if (bitBltResult != null && !IsBitmapBlack(bitBltResult))
                    return bitBltResult;
                bitBltResult?.Dispose();

                // The desktop fallback copies whatever is on screen at the region, so it holds the
                // window's pixels only when nothing covers that part of the window.
                var desktopResult = CaptureFromDesktop(hWnd, x, y, width, height);
                if (desktopResult != null && !IsBitmapBlack(desktopResult))
                    return desktopResult;
                desktopResult?.Dispose();

                return null;
            }
            catch (System.Exception)
            {
                // 忽略窗口区域截图异常
                return null;
            }
        }

        private System.Drawing.Bitmap? CaptureUsingBitBlt(IntPtr hWnd, int x, int y, int width, int height)
        {
            // Copies the region from the window's device context into a memory bitmap and converts
            // it to a managed Bitmap. Image.FromHbitmap makes its own copy, so the GDI bitmap and
            // memory DC are freed right after. The old object is selected back first because GDI
            // does not delete a bitmap that is still selected into a DC. The window DC is released
            // in the finally on both outcomes.
            try
            {
                IntPtr hdcWindow = User32.GetDC(hWnd);
                if (hdcWindow == IntPtr.Zero)
                    return null;

                try
                {
                    IntPtr hdcMem = GDI32.CreateCompatibleDC(hdcWindow);
                    IntPtr hBitmap = GDI32.CreateCompatibleBitmap(hdcWindow, width, height);
                    IntPtr hOld = GDI32.SelectObject(hdcMem, hBitmap);

                    // GetDC gives the client-area DC, so x and y here are client coordinates, the
                    // same ones the bounds check used.
                    if (GDI32.BitBlt(hdcMem, 0, 0, width, height, hdcWindow, x, y, GDI32.SRCCOPY))
                    {
                        var bitmap = System.Drawing.Image.FromHbitmap(hBitmap);
                        GDI32.SelectObject(hdcMem, hOld);
                        GDI32.DeleteObject(hBitmap);
                        GDI32.DeleteDC(hdcMem);
                        return bitmap;
                    }

                    GDI32.SelectObject(hdcMem, hOld);
                    GDI32.DeleteObject(hBitmap);
                    GDI32.DeleteDC(hdcMem);
                    return null;
                }
                finally
                {
                    User32.ReleaseDC(hWnd, hdcWindow);
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private System.Drawing.Bitmap? CaptureFromDesktop(IntPtr hWnd, int x, int y, int width, int height)
        {
            // Uses the same memory-DC and cleanup sequence as CaptureUsingBitBlt, but reads from
            // the screen DC at the point ClientToScreen gives. A client origin at screen 100,200
            // with x,y of 10,20 reads from 110,220.
            try
            {
                RECT windowRect;
                User32.GetWindowRect(hWnd, out windowRect);

                // 计算在客户端坐标 (x,y) 的 screen 坐标
                POINT pt = new POINT { x = x, y = y };
                User32.ClientToScreen(hWnd, ref pt);

                int screenX = pt.x;
                int screenY = pt.y;

                IntPtr hdcDesktop = User32.GetDC(IntPtr.Zero);
                if (hdcDesktop == IntPtr.Zero)
                    return null;

                try
                {
                    IntPtr hdcMem = GDI32.CreateCompatibleDC(hdcDesktop);
                    IntPtr hBitmap = GDI32.CreateCompatibleBitmap(hdcDesktop, width, height);
                    IntPtr hOld = GDI32.SelectObject(hdcMem, hBitmap);

                    if (GDI32.BitBlt(hdcMem, 0, 0, width, height, hdcDesktop, screenX, screenY, GDI32.SRCCOPY))
                    {
                        var bitmap = System.Drawing.Image.FromHbitmap(hBitmap);
                        GDI32.SelectObject(hdcMem, hOld);
                        GDI32.DeleteObject(hBitmap);
                        GDI32.DeleteDC(hdcMem);
                        return bitmap;
                    }

                    GDI32.SelectObject(hdcMem, hOld);
                    GDI32.DeleteObject(hBitmap);
                    GDI32.DeleteDC(hdcMem);
                    return null;
                }
                finally
                {
                    // The screen DC is released with the same null window handle it was obtained
                    // with.
                    User32.ReleaseDC(IntPtr.Zero, hdcDesktop);
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private bool IsBitmapBlack(System.Drawing.Bitmap bitmap)
        {
            // Samples a grid and reports black when more than 90% of samples have all three
            // channels below 30. The step is a tenth of the shorter side, at least 1: a 96x96
            // image uses step 9, samples x and y at 0, 9, ..., 90, giving 11 by 11 = 121 pixels,
            // and needs at least 109 dark samples. A null bitmap counts as black, while an
            // exception counts as not black, so that capture is accepted.
            if (bitmap == null)
                return true;
            try
            {
                int blackPixels = 0;
                int totalPixels = 0;
                int stepSize = Math.Max(1, Math.Min(bitmap.Width, bitmap.Height) / 10);
                for (int x = 0; x < bitmap.Width; x += stepSize)
                {
                    for (int y = 0; y < bitmap.Height; y += stepSize)
                    {
                        var pixel = bitmap.GetPixel(x, y);
                        totalPixels++;
                        if (pixel.R < 30 && pixel.G < 30 && pixel.B < 30)
                            blackPixels++;
                    }
                }
                double blackRatio = (double)blackPixels / totalPixels;
                return blackRatio > 0.9;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private bool AreFilesIdentical(string file1, string file2)
        {
            // Compares two files byte by byte and gives false when either is missing, the lengths
            // differ or any 4096-byte chunk differs. The loop ends when both reads return 0 at end
            // of file, and a read error also gives false.
            try
            {
                if (!File.Exists(file1) || !File.Exists(file2))
                    return false;
                var fileInfo1 = new FileInfo(file1);
                var fileInfo2 = new FileInfo(file2);
                if (fileInfo1.Length != fileInfo2.Length)
                    return false;
                const int bufferSize = 4096;
                using var fs1 = File.OpenRead(file1);
                using var fs2 = File.OpenRead(file2);
                var buffer1 = new byte[bufferSize];
                var buffer2 = new byte[bufferSize];
                int bytesRead1, bytesRead2;
                do
                {
                    bytesRead1 = fs1.Read(buffer1, 0, bufferSize);
                    bytesRead2 = fs2.Read(buffer2, 0, bufferSize);
                    if (bytesRead1 != bytesRead2)
                        return false;
                    for (int i = 0; i < bytesRead1; i++)
                    {
                        if (buffer1[i] != buffer2[i])
                            return false;
                    }
                } while (bytesRead1 > 0);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 从最近修改的文件夹提取当前登录的wxid
        /// </summary>
        /// <param name="processId">微信进程ID</param>
        /// <returns>提取到的wxid，未找到则返回null</returns>
        public string? GetCurrentWxId(int processId)
        {
            try
            {
                // Version39 reads the current account from the client's config. Version40 first
                // asks handle.exe which account folder the process has open, and falls back to the
                // newest account folder only when that yields nothing. Other versions give null.
                var version = _weChatDetectionService.DetectWeChatVersion();
                if (version == WeChatVersion.Version39)
                    return ExtractWxIdFromConfig();
                if (version == WeChatVersion.Version40)
                {
                    var handleResult = ExtractWxIdFromHandle(processId);
                    if (!string.IsNullOrEmpty(handleResult))
                        return handleResult;
                    return ExtractWxIdFromFolderModificationTime();
                }
                return null;
            }
            catch (System.Exception)
            {
                // 忽略提取异常
                return null;
            }
        }

        private string? ExtractWxIdFromConfig()
        {
            try
            {
                // Any exception from the config manager becomes null.
                return WeChatAccountConfigManager.ExtractCurrentWxIdFromConfig();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string? ExtractWxIdFromHandle(int processId)
        {
            // Runs handle.exe for the process, logs at most 4000 characters of the filtered output
            // and parses it; each step that finds nothing logs a warning and gives null.
            try
            {
                MessageMonitorLogger.LogDiagInfo($"调用函数: ExtractWxIdFromHandle，PID: {processId}");

                var handleOutput = ExecuteHandleCommandForWxId(processId);
                if (string.IsNullOrEmpty(handleOutput))
                {
                    MessageMonitorLogger.LogDiagWarning("handle.exe 未返回有效输出，无法继续提取 wxid");
                    return null;
                }

                // Debug: 记录 handle 输出的前 4000 字符，避免日志过大
                var truncated = handleOutput.Length > 4000 ? handleOutput.Substring(0, 4000) + "...<truncated>" : handleOutput;
                MessageMonitorLogger.LogDiagInfo($"ExtractWxIdFromHandle 输入内容:\n{truncated}");

                // 解析handle输出，查找包含 "File" 的行（或其它 File 对象类型）
                var wxId = ExtractWxIdFromHandleOutput(handleOutput);
                if (!string.IsNullOrEmpty(wxId))
                {
                    MessageMonitorLogger.LogDiagInfo($"成功提取 wxid: {wxId}");
                    return wxId;
                }

                MessageMonitorLogger.LogDiagWarning("未能从 handle 输出提取到 wxid");
                return null;
            }
            catch (Exception ex)
            {
                MessageMonitorLogger.LogDiagError($"ExtractWxIdFromHandle 异常: {ex.Message}");
                return null;
            }
        }

        private string? ExtractWxIdFromFolderModificationTime()
        {
            // Guesses the account when handle.exe gives no answer. Among wxid_ folders sorted by
            // newest write first, it returns the newest one whose stripped ID no online instance
            // holds, or the newest overall if all are in use. Folders A (written most recently,
            // online) and B (older, offline) give B; if B were online too, A would be returned.
            try
            {
                // Reads the files path again from the detection service rather than using the
                // value stored at construction.
                var weChatFilesPath = _weChatDetectionService.GetWeChatFilesPath();
                if (string.IsNullOrEmpty(weChatFilesPath))
                    return null;

                // 获取所有wxid文件夹，按修改时间排序
                var wxidFolders = Directory.GetDirectories(weChatFilesPath, "wxid_*")
                    .Select(dir => new DirectoryInfo(dir))
                    .OrderByDescending(dir => dir.LastWriteTime)
                    .ToList();

                if (wxidFolders.Count == 0)
                    return null;

                // 检查当前已登录的账号
                var loggedInAccounts = GetCurrentLoggedInWxIds();

                // 优先选择：不在已登录账号中的、最近修改的文件夹
                var candidateFolders = new List<DirectoryInfo>();

                foreach (var folder in wxidFolders)
                {
                    var folderName = folder.Name;
                    // Names are stripped before the comparison so it uses the same form this
                    // method returns.
                    var wxId = ExtractWxIdFromFolderName(folderName);

                    // 如果这个wxid不在已登录账号列表中，作为候选
                    if (!loggedInAccounts.Contains(wxId))
                    {
                        candidateFolders.Add(folder);
                    }
                }

                // 如果有候选文件夹，返回最近修改的
                if (candidateFolders.Count > 0)
                {
                    var latestFolder = candidateFolders.OrderByDescending(f => f.LastWriteTime).First();
                    return ExtractWxIdFromFolderName(latestFolder.Name);
                }

                // 如果没有候选，返回最近修改的wxid文件夹
                if (wxidFolders.Count > 0)
                {
                    var recentFolder = wxidFolders.First();
                    return ExtractWxIdFromFolderName(recentFolder.Name);
                }

                return null;
            }
            catch (System.Exception)
            {
                // 忽略文件夹修改时间提取异常
                return null;
            }
        }

        /// <summary>
        /// 获取当前已登录的wxid列表
        /// </summary>
        /// <returns></returns>
        private List<string> GetCurrentLoggedInWxIds()
        {
            try
            {
                // Collects the IDs of online instances that already know their account. A failure
                // gives an empty list, which makes every folder a candidate for the caller.
                var loggedInAccounts = new List<string>();

                // 获取当前实例
                var instances = _weChatInstanceManagerService.GetWeChatInstances();

                foreach (var instance in instances)
                {
                    if (instance.IsOnline && !string.IsNullOrEmpty(instance.WxId))
                    {
                        loggedInAccounts.Add(instance.WxId);
                    }
                }

                return loggedInAccounts;
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// 从文件夹名称中提取wxid（去掉末尾的配置后缀）
        /// </summary>
        /// <param name="folderName">文件夹名称</param>
        /// <returns>提取到的wxid</returns>
        private string ExtractWxIdFromFolderName(string folderName)
        {
            try
            {
                // Strips a trailing segment of letters or digits, at most 6 long, that follows the
                // last underscore, but only when that underscore comes after the wxid_ prefix.
                // wxid_abc_de12 gives wxid_abc; wxid_abc stays unchanged because its last
                // underscore is at index 4; wxid_abc_defghijk stays unchanged because the segment
                // is longer than 6. Names without the prefix, and null or empty input, are
                // returned as given.
                if (string.IsNullOrEmpty(folderName))
                    return folderName;

                // 检查是否是wxid文件夹
                if (folderName.StartsWith("wxid_"))
                {
                    // 查找是否有末尾的_xxxx后缀
                    var lastUnderscoreIndex = folderName.LastIndexOf('_');
                    if (lastUnderscoreIndex > 4) // 确保不是从wxid_开头的
                    {
                        var suffix = folderName.Substring(lastUnderscoreIndex + 1);
                        // 后缀为字母数字且长度不超过6时才认为是配置后缀
                        if (System.Text.RegularExpressions.Regex.IsMatch(suffix, @"^[a-zA-Z0-9]+$") && suffix.Length <= 6)
                            return folderName.Substring(0, lastUnderscoreIndex);
                    }
                }

                // 如果没有配置后缀，返回原始文件夹名
                return folderName;
            }
            catch (Exception)
            {
                // 如果解析失败，返回原始文件夹名
                return folderName;
            }
        }

        /// <summary>
        /// 更新微信账号的昵称
        /// </summary>
        /// <param name="wxId"> 微信ID</param>
        /// <param name="newNickname"> 新昵称</param>
        /// <returns>是否更新成功</returns>
        public bool UpdateNickname(string wxId, string newNickname)
        {
            if (string.IsNullOrEmpty(wxId) || string.IsNullOrEmpty(newNickname))
            {
                return false;
            }

            // Changes the nickname only for an account already in the cache, never adding one, and
            // saves the whole list while still holding the lock. Returns true once the in-memory
            // change is made, since SaveAccountInfoToJson swallows write errors. A later
            // ExtractAndSaveAccountInfo rewrites the file from account data and replaces this
            // name.
            try
            {
                if (!_isCacheInitialized)
                {
                    InitializeAccountCache();
                }

                lock (_cacheLock)
                {
                    var accountInfo = _cachedAccountInfo.FirstOrDefault(a => a.WxId == wxId);
                    if (accountInfo != null)
                    {
                        accountInfo.Nickname = newNickname;
                        // 保存账户信息到JSON
                        SaveAccountInfoToJson();
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 检查是否有可用的已登陆账号记录
        /// </summary>
        /// <returns>是否有可用的已登陆账号记录</returns>
        public bool HasAvailableLoginRecords()
        {
            // Counts cached accounts that have a saved login config for the detected version and
            // are not currently logged in, and returns true only once that count reaches two. With
            // cache A, B and C all saved and A logged in, B and C give a count of 2 and true; with
            // only B free the result is false. Any exception gives false.
            try
            {
                // 获取保存的账号配置列表
                List<string> savedAccountConfigList;
                var version = _weChatDetectionService.DetectWeChatVersion();
                if (version == WeChatVersion.Version40)
                {
                    savedAccountConfigList = WeChatAccountConfigManagerV40.GetSavedAccountConfigList();
                }
                else
                {
                    savedAccountConfigList = WeChatAccountConfigManager.GetSavedAccountConfigList();
                }

                // 获取当前已登录的账号
                var loggedInAccounts = _weChatInstanceManagerService.GetLoggedInAccounts();

                // 检查是否有可用的已登陆账号（除了当前账号外）
                var cachedInfo = GetCachedAccountInfo();
                // GetCachedAccountInfo loads the cache if needed and returns a copy, so this loop
                // runs without holding the lock.
                if (cachedInfo != null && cachedInfo.Count > 0)
                {
                    int count = 0;
                    foreach (var info in cachedInfo)
                    {
                        if (savedAccountConfigList.Contains(info.WxId) && !loggedInAccounts.Contains(info.WxId))
                        {
                            count++;
                            if (count > 1) // 需要大于1个（除了当前账号）
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
