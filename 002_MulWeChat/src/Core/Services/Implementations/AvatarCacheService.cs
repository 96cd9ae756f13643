/*
 * Stores downloaded avatar images as files named by the MD5 of the user id and returns them as
 * frozen BitmapImage objects. GetAvatarAsync uses a cached file younger than seven days; otherwise
 * it downloads the image, writes the file, trims the folder if it exceeds 100 MB and decodes the
 * bytes on the UI dispatcher. A background sweep started in the constructor also removes expired
 * files. Public methods swallow errors and return null, zero or false instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using MulWeChat.Core.Services.Interfaces;
using MulWeChat.Infrastructure.Utils;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 头像缓存服务实现 - 简洁的图片缓存功能
    /// </summary>
    public class AvatarCacheService : IAvatarCacheService, IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _cacheDirectory;
        /// <summary>
        /// A file whose last write is less than 7 days old counts as fresh. Cleanup deletes only
        /// files strictly older than 7 days, so a file exactly 7 days old is downloaded again but
        /// not swept.
        /// </summary>
        private const int CACHE_EXPIRY_DAYS = 7; // 缓存过期天数
        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600 bytes; trimming stops once the total is at or below 80%
        /// of this, 83,886,080 bytes.
        /// </summary>
        private const long MAX_CACHE_SIZE = 100 * 1024 * 1024; // 最大缓存100MB

        public AvatarCacheService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // 🎯 使用统一的数据管理器路径管理
            _cacheDirectory = AppDataPathManager.AvatarsDirectory;

            // 确保缓存目录存在
            if (!Directory.Exists(_cacheDirectory))
            {
                Directory.CreateDirectory(_cacheDirectory);
            }
            
            // 异步清理过期缓存
            _ = Task.Run(CleanExpiredCacheAsync);
        }

        /// <summary>
        /// 获取头像图片
        /// </summary>
        public async Task<BitmapImage?> GetAvatarAsync(string avatarUrl, string userId)
        {
            // Both values are required: the URL is used for the download and the user id names the
            // cache file.
            if (string.IsNullOrEmpty(avatarUrl) || string.IsNullOrEmpty(userId))
                return null;

            try
            {
                // 检查缓存
                var cachePath = GetCacheFilePath(userId);
                if (File.Exists(cachePath))
                {
                    var fileInfo = new FileInfo(cachePath);
                    if (DateTime.Now - fileInfo.LastWriteTime < TimeSpan.FromDays(CACHE_EXPIRY_DAYS))
                    {
                        // A stale, missing or undecodable cached file falls through to a fresh
                        // download, which overwrites the file.
                        var cachedImage = await LoadImageFromFileAsync(cachePath);
                        if (cachedImage != null)
                            return cachedImage;
                    }
                }

                // 下载新头像
                return await DownloadAndCacheAvatarAsync(avatarUrl, userId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 清除指定用户的头像缓存
        /// </summary>
        public void ClearUserAvatarCache(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;

            try
            {
                var cachePath = GetCacheFilePath(userId);
                if (File.Exists(cachePath))
                {
                    File.Delete(cachePath);
                }
            }
            catch (Exception)
            {
                // 清除失败不影响程序运行
            }
        }

        /// <summary>
        /// 清除所有头像缓存
        /// </summary>
        public void ClearAllAvatarCache()
        {
            try
            {
                if (Directory.Exists(_cacheDirectory))
                {
                    // Only *.jpg files are removed, which matches the names GetCacheFilePath
                    // produces.
                    var files = Directory.GetFiles(_cacheDirectory, "*.jpg");
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception)
            {
                // 清除失败不影响程序运行
            }
        }

        /// <summary>
        /// 获取缓存大小（字节） - 使用数据管理器路径
        /// </summary>
        public long GetCacheSize()
        {
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                    return 0;

                var files = Directory.GetFiles(_cacheDirectory, "*.jpg");
                long totalSize = 0;
                
                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    totalSize += fileInfo.Length;
                }
                
                return totalSize;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// 检查头像是否已缓存
        /// </summary>
        public bool IsAvatarCached(string userId)
        {
            if (string.IsNullOrEmpty(userId))
                return false;

            try
            {
                var cachePath = GetCacheFilePath(userId);
                if (File.Exists(cachePath))
                {
                    var fileInfo = new FileInfo(cachePath);
                    // Uses the same freshness rule as GetAvatarAsync, so true means the next
                    // GetAvatarAsync call tries the file before downloading.
                    return DateTime.Now - fileInfo.LastWriteTime < TimeSpan.FromDays(CACHE_EXPIRY_DAYS);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取缓存文件路径 - 使用数据管理器路径
        /// </summary>
        private string GetCacheFilePath(string userId)
        {
            var hash = ComputeMD5Hash(userId);
            return Path.Combine(_cacheDirectory, $"{hash}.jpg");
        }

        /// <summary>
        /// 计算MD5哈希
        /// </summary>
        private string ComputeMD5Hash(string input)
        {
            using var md5 = MD5.Create();
            var inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            var hashBytes = md5.ComputeHash(inputBytes);
            // The 16 MD5 bytes print as 47 characters such as AB-CD-...; removing the dashes
            // leaves 32 lowercase hex characters that are valid in a file name, and the same id
            // always maps to the same file.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// 下载并缓存头像
        /// </summary>
        private async Task<BitmapImage?> DownloadAndCacheAvatarAsync(string avatarUrl, string userId)
        {
            try
            {
                var response = await _httpClient.GetAsync(avatarUrl);
                if (!response.IsSuccessStatusCode)
                    return null;

                var imageBytes = await response.Content.ReadAsByteArrayAsync();
                if (imageBytes == null || imageBytes.Length == 0)
                    return null;

                // 保存到缓存
                var cachePath = GetCacheFilePath(userId);
                // The file is written before trimming, so it has the newest write time and is the
                // last to be deleted when the oldest files are removed.
                await File.WriteAllBytesAsync(cachePath, imageBytes);
                
                // 检查缓存大小，如果超限则清理旧文件
                await CheckAndCleanCacheAsync();

                // Decodes the downloaded bytes directly instead of reading the file back.
                return await CreateBitmapImageAsync(imageBytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 从文件加载图像
        /// </summary>
        private async Task<BitmapImage?> LoadImageFromFileAsync(string filePath)
        {
            try
            {
                var imageBytes = await File.ReadAllBytesAsync(filePath);
                return await CreateBitmapImageAsync(imageBytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 从图像字节数组创建BitmapImage
        /// </summary>
        private async Task<BitmapImage?> CreateBitmapImageAsync(byte[] imageBytes)
        {
            // Decoding runs on the WPF application's dispatcher thread, and awaiting InvokeAsync
            // hands the bitmap back to the caller.
            return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = new MemoryStream(imageBytes);
                    // OnLoad decodes all pixels during EndInit, so the bitmap no longer needs the
                    // stream afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze(); // 冻结以便跨线程使用
                    return bitmap;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// 清理过期的缓存文件 - 使用数据管理器路径
        /// </summary>
        private async Task CleanExpiredCacheAsync()
        {
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                    return;

                var files = Directory.GetFiles(_cacheDirectory, "*.jpg");
                var cleanedCount = 0;

                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (DateTime.Now - fileInfo.LastWriteTime > TimeSpan.FromDays(CACHE_EXPIRY_DAYS))
                    {
                        File.Delete(file);
                        cleanedCount++;
                    }
                }

            }
            catch (Exception)
            {
                // 清理失败不影响程序运行
            }
        }

        /// <summary>
        /// 检查缓存大小并清理（如果需要） - 使用数据管理器路径
        /// </summary>
        private async Task CheckAndCleanCacheAsync()
        {
            try
            {
                var cacheSize = GetCacheSize();
                if (cacheSize > MAX_CACHE_SIZE)
                {
                    
                    // 按修改时间排序，删除最旧的文件
                    var files = Directory.GetFiles(_cacheDirectory, "*.jpg")
                        .Select(f => new FileInfo(f))
                        .OrderBy(f => f.LastWriteTime)
                        .ToArray();

                    long deletedSize = 0;
                    var deletedCount = 0;
                    
                    foreach (var file in files)
                    {
                        // Deletes the oldest files first until the remaining size is at most 80%.
                        // For example, at 110 MB files are removed until at least 30 MB has gone.
                        // Sizes come from the scan above, so files written meanwhile are not
                        // counted.
                        if (cacheSize - deletedSize <= MAX_CACHE_SIZE * 0.8) // 清理到80%容量
                            break;
                            
                        deletedSize += file.Length;
                        file.Delete();
                        deletedCount++;
                    }
                }
            }
            catch (Exception)
            {
                // 清理失败不影响程序运行
            }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
