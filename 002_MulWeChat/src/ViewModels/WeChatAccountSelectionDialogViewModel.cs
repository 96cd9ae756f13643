/*
 * Builds the list for the account-selection dialog: accounts that have a saved configuration but
 * are not running at the moment, each with an avatar image. The constructor detects the client
 * version once, and that value picks both the configuration manager that supplies the saved ids
 * and the way avatars are loaded. Loading runs synchronously inside the constructor, so
 * WeChatAccounts is already filled when construction returns. The ids of running accounts come
 * from the instance manager, and names and avatar data come from the account-info service's cache.
 * An avatar comes from a local file or, for versions other than Version40, may be downloaded into
 * the app-data avatars directory; if neither works, a bundled default image is used.
 */
using MulWeChat.Core.Models;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System;

namespace MulWeChat.ViewModels
{
    /// <summary>
    /// 微信账号选择对话框视图模型
    /// </summary>
    public class WeChatAccountSelectionDialogViewModel : BindableBase
    {
        private readonly IWeChatAccountInfoService _accountInfoService;
        private readonly IWeChatInstanceManagerService _weChatInstanceManagerService;
        private readonly IWeChatDetectionService _weChatDetectionService;
        /// <summary>
        /// Set once in the constructor before any loading runs. GetSavedAccountConfigList and
        /// LoadAccounts both branch on it.
        /// </summary>
        private readonly WeChatVersion _currentWeChatVersion;

        /// <summary>
        /// Backing field for WeChatAccounts. The loader clears and adds to the existing collection
        /// instead of assigning a new one.
        /// </summary>
        private ObservableCollection<WeChatAccountItemViewModel> _weChatAccounts;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="accountInfoService">账号信息服务</param>
        public WeChatAccountSelectionDialogViewModel(
            IWeChatAccountInfoService accountInfoService,
            IWeChatInstanceManagerService weChatInstanceManagerService,
            IWeChatDetectionService weChatDetectionService)
        {
            _accountInfoService = accountInfoService;
            _weChatInstanceManagerService = weChatInstanceManagerService;
            _weChatDetectionService = weChatDetectionService;
            
            // 检测当前微信版本
            _currentWeChatVersion = _weChatDetectionService.DetectWeChatVersion();

            // The collection must exist before LoadAccounts runs, because that method calls
            // Clear and Add on it and would otherwise throw, ending the load in its catch block.
            WeChatAccounts = new ObservableCollection<WeChatAccountItemViewModel>();
            
            
            // 执行微信基础检查
            PerformBasicChecks();
            
            // 直接使用已加载的账号信息
            LoadAccounts();
        }
        
        /// <summary>
        /// 执行微信基础检查
        /// </summary>
        private void PerformBasicChecks()
        {
            try
            {
                // 检查微信文件夹
                var weChatFilesPath = _weChatDetectionService.GetWeChatFilesPath();
                if (!string.IsNullOrEmpty(weChatFilesPath) && Directory.Exists(weChatFilesPath))
                {
                    var accountDirs = Directory.GetDirectories(weChatFilesPath)
                        .Where(dir => Path.GetFileName(dir).StartsWith("wxid_"))
                        .ToArray();
                    
                    foreach (var dir in accountDirs)
                    {
                        var dirName = Path.GetFileName(dir);
                        var hasConfig = File.Exists(Path.Combine(dir, "config", "AccInfo.dat"));
                        
                    }
                }

                // 检查微信账号信息文件
                var accountInfoPath = AppDataPathManager.GetUserFilePath("account_info.json");
                if (File.Exists(accountInfoPath))
                {
                    var fileInfo = new FileInfo(accountInfoPath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 微信账号列表
        /// </summary>
        public ObservableCollection<WeChatAccountItemViewModel> WeChatAccounts
        {
            get => _weChatAccounts;
            // SetProperty raises PropertyChanged only when a different collection is assigned.
            // Items added to the current collection reach the view through the collection's own
            // change notifications.
            set => SetProperty(ref _weChatAccounts, value);
        }

        /// <summary>
        /// 获取保存的账号配置列表
        /// </summary>
        /// <returns>保存的账号ID列表</returns>
        private List<string> GetSavedAccountConfigList()
        {
            // 检测微信版本并使用对应的管理器
            if (_currentWeChatVersion == WeChatVersion.Version40)
            {
                // Only Version40 uses this manager. Every other detected value falls through to
                // the older manager below.
                return WeChatAccountConfigManagerV40.GetSavedAccountConfigList();
            }
            else
            {
                return WeChatAccountConfigManager.GetSavedAccountConfigList();
            }
        }

        /// <summary>
        /// 加载账号信息- 只显示有登录记录的账号
        /// </summary>
        private void LoadAccounts()
        {
            // All three sources are read before Clear runs. If one of those reads throws, the list
            // is left untouched; if something throws later, the list keeps only the items added
            // before the failure.
            try
            {
                // 1. 读取配置中保存的账号WxId
                var savedAccountIds = GetSavedAccountConfigList();
                
                
                // 2. 读取当前正在运行的微信实例中的WxId
                var loggedInAccounts = _weChatInstanceManagerService.GetLoggedInAccounts();
                
                // 3. 获取完整账号信息
                var validAccounts = _accountInfoService.GetCachedAccountInfo();
                
                // 清空现有账号
                WeChatAccounts.Clear();
                
                // 只处理实际存在账号信息的账号
                if (validAccounts != null && validAccounts.Count > 0)
                {
                    // Example: saved ids {a, b, c}, running {b}, cached accounts a, b and d. Only
                    // a is added: b is skipped because it is running, and d is skipped because it
                    // has no saved configuration. An empty nickname is shown as the id.
                    foreach (var account in validAccounts)
                    {
                        // 4. 只显示配置中存在且未在运行实例中的账号
                        if (savedAccountIds.Contains(account.WxId) && !loggedInAccounts.Contains(account.WxId))
                        {
                              // 这个账号在配置中存在但未运行，将在列表中显示
                            
                            var viewModel = new WeChatAccountItemViewModel
                            {
                                WxId = account.WxId,
                                Nickname = string.IsNullOrEmpty(account.Nickname) ? account.WxId : account.Nickname,
                                AvatarUrl = account.AvatarUrl,
                                LocalAvatarPath = account.LocalAvatarPath
                            };
                            
                            // 4.0版本直接加载本地头像，3.9版本加载本地或远程头像
                            if (_currentWeChatVersion == WeChatVersion.Version40)
                            {
                                // 4.0版本：直接检查并加载本地头像
                                if (!string.IsNullOrEmpty(account.LocalAvatarPath) && File.Exists(account.LocalAvatarPath))
                                {
                                    // Like LoadAvatar, a path or image that cannot be loaded
                                    // gives the default image for this one account.
                                    try
                                    {
                                        var avatarBitmap = new BitmapImage();
                                        avatarBitmap.BeginInit();
                                        avatarBitmap.UriSource = new Uri(Path.GetFullPath(account.LocalAvatarPath));
                                        // OnLoad reads the whole file during EndInit, so the file is
                                        // not held open afterwards. Freeze makes the image immutable
                                        // so any thread can use it.
                                        avatarBitmap.CacheOption = BitmapCacheOption.OnLoad;
                                        avatarBitmap.EndInit();
                                        avatarBitmap.Freeze();
                                        viewModel.AvatarImage = avatarBitmap;
                                    }
                                    catch (Exception)
                                    {
                                        viewModel.AvatarImage = GetDefaultAvatar();
                                    }
                                }
                                else
                                {
                                    // May be null if the bundled image cannot be loaded.
                                    viewModel.AvatarImage = GetDefaultAvatar();
                                }
                            }
                            else
                            {
                                // 3.9版本：加载头像
                                LoadAvatar(viewModel);
                            }
                            
                            // 是这个账号配置中存在，但当前微信还没运行的账号
                            WeChatAccounts.Add(viewModel);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 加载头像，优先使用本地文件
        /// </summary>
        private void LoadAvatar(WeChatAccountItemViewModel accountItem)
        {
            // Order of preference: an existing local file, then a download when a URL is present,
            // then the default image. Any failure affects only this one item.
            try
            {
                // 优先加载本地缓存图片
                if (!string.IsNullOrEmpty(accountItem.LocalAvatarPath) && File.Exists(accountItem.LocalAvatarPath))
                {
                    // 直接从本地文件加载，避免网络延迟
                    var avatarBitmap = new BitmapImage();
                    avatarBitmap.BeginInit();
                    // UriKind.Absolute requires a rooted path. A relative stored path throws here
                    // and the item gets the default image.
                    avatarBitmap.UriSource = new Uri(accountItem.LocalAvatarPath, UriKind.Absolute);
                    avatarBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    avatarBitmap.EndInit();
                    avatarBitmap.Freeze();
                    accountItem.AvatarImage = avatarBitmap;
                }
                else if (!string.IsNullOrEmpty(accountItem.AvatarUrl))
                {
                    // 本地不存在，下载头像
                    DownloadAvatar(accountItem);
                }
                else
                {
                    // 使用默认头像
                    accountItem.AvatarImage = GetDefaultAvatar(); 
                }
            }
            catch (Exception)
            {
                accountItem.AvatarImage = GetDefaultAvatar();
            }
        }
        /// <summary>
        /// 下载头像并保存到本地
        /// </summary>
        private void DownloadAvatar(WeChatAccountItemViewModel accountItem)
        {
            try
            {
                // 检查头像URL是否有效
                if (string.IsNullOrEmpty(accountItem.AvatarUrl))
                {
                    accountItem.AvatarImage = GetDefaultAvatar();
                    return;
                }
                
                // 使用AppData头像目录
                var avatarsDir = AppDataPathManager.AvatarsDirectory;
                if (!Directory.Exists(avatarsDir))
                {
                    // Creates the directory on first use, so the write below has a place to go.
                    Directory.CreateDirectory(avatarsDir);
                }
                
                // 头像文件保存路径
                var avatarFileName = $"{accountItem.WxId}.jpg";
                // One file per account id, so a new download replaces that account's earlier file.
                // Example: id abc is saved as abc.jpg inside the avatars directory.
                var localPath = Path.Combine(avatarsDir, avatarFileName);
                
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    // Caps each avatar request at ten seconds.
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    // Waits synchronously for the bytes, so the constructor does not return until
                    // every missing avatar has been fetched or has failed. A timeout or HTTP error
                    // is raised as an exception and gives this item the default image.
                    var imageBytes = httpClient.GetByteArrayAsync(accountItem.AvatarUrl).Result;
                    
                    // 保存到本地
                    File.WriteAllBytes(localPath, imageBytes);
                    // Updates only this row's view model, so later loads of this row use the saved
                    // file.
                    accountItem.LocalAvatarPath = localPath;
                    
                    // 加载头像
                    var avatarBitmap = new BitmapImage();
                    avatarBitmap.BeginInit();
                    avatarBitmap.UriSource = new Uri(localPath, UriKind.Absolute);
                    avatarBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    avatarBitmap.EndInit();
                    avatarBitmap.Freeze();
                    accountItem.AvatarImage = avatarBitmap;
                    
                }
            }
            catch (Exception)
            {
                accountItem.AvatarImage = GetDefaultAvatar();
            }
        }
        
        /// <summary>
        /// 获取默认头像
        /// </summary>
        private BitmapImage GetDefaultAvatar()
        {
            // Builds a new frozen bitmap on every call instead of sharing one instance.
            try
            {
                 // 默认头像路径
                 var defaultAvatarPath = "pack://application:,,,/MulWeChat;component/Resources/Images/DefaultAvatar.jpg";
                
                // 创建默认头像
                var avatarBitmap = new BitmapImage();
                avatarBitmap.BeginInit();
                // The pack URI points to a resource compiled into the MulWeChat assembly, not to a
                // file on disk.
                avatarBitmap.UriSource = new Uri(defaultAvatarPath, UriKind.Absolute);
                avatarBitmap.CacheOption = BitmapCacheOption.OnLoad;
                avatarBitmap.EndInit();
                avatarBitmap.Freeze();
                
                return avatarBitmap;
            }
            catch (Exception)
            {
                // 如果默认图片也加载失败，返回null让默认的PackIcon显示
                return null;
            }
        }
    }
}
