/*
 * Provides a per-machine identifier that persists across runs through a text file under the
 * roaming application data folder. GetDeviceId returns the in-memory copy if there is one, then
 * the trimmed file contents, and generates a new id only when both are empty. Generation hashes
 * WMI hardware values, the machine name, the user name and the current Unix time with SHA-256,
 * keeps 32 modified Base64 characters and writes them to the file. Because the timestamp is part
 * of the hash, every generation yields a different id, so the id stays the same across runs only
 * while the file remains. ResetDeviceId clears both copies so the next call generates a new id.
 */
using MulWeChat.Core.Services.Interfaces;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Management;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 设备标识服务实现
    /// 生成和管理设备唯一标识符
    /// </summary>
    public class DeviceIdentificationService : IDeviceIdentificationService
    {
        /// <summary>
        /// Serializes GetDeviceId and ResetDeviceId on this instance so that reads and resets of
        /// _cachedDeviceId and the file do not interleave.
        /// </summary>
        private readonly object _lock = new object();
        private static readonly string DeviceIdPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MulWeChat", "device_id.txt");
        private const string DEVICE_ID_FILE = "device_id.txt";
        private string? _cachedDeviceId;

        /// <summary>
        /// 获取设备ID
        /// 如果设备ID文件存在则从文件读取，否则生成新的并保存
        /// </summary>
        public string GetDeviceId()
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(_cachedDeviceId))
                {
                    return _cachedDeviceId;
                }

                if (File.Exists(DeviceIdPath))
                {
                    try
                    {
                        // File content that is only whitespace trims to empty and falls through to
                        // generating a new id; a read error also leads to a new id.
                        _cachedDeviceId = File.ReadAllText(DeviceIdPath).Trim();
                        if (!string.IsNullOrEmpty(_cachedDeviceId))
                        {
                            return _cachedDeviceId;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[DeviceIdentificationService] 读取设备ID文件失败: {ex.Message}");
                    }
                }

                // The new id is cached here; GenerateNewDeviceId has already written it to the
                // file.
                _cachedDeviceId = GenerateNewDeviceId();
                return _cachedDeviceId;
            }
        }

        /// <summary>
        /// 生成新的设备ID（基于硬件信息）
        /// </summary>
        public string GenerateNewDeviceId()
        {
            try
            {
                // 获取硬件指纹信息
                var hardwareFingerprint = GetHardwareFingerprint();
                
                // 添加时间戳确保唯一性
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var combinedString = $"{hardwareFingerprint}_{timestamp}";
                
                // 使用SHA256生成唯一标识
                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedString));
                    // The 32 hash bytes give 44 Base64 characters ending in one =. Replacing +
                    // with -, replacing / with _ and dropping = leaves 43 characters, and the
                    // first 32 are kept.
                    var deviceId = Convert.ToBase64String(hash).Replace("+", "-").Replace("/", "_").Replace("=", "").Substring(0, 32);
                    
                    // 保存到文件
                    SaveDeviceIdToFile(deviceId);
                    
                    Console.WriteLine($"[DeviceIdentificationService] 生成新设备ID: {deviceId}");
                    return deviceId;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceIdentificationService] 生成设备ID失败: {ex.Message}");
                
                // 回退方案：使用GUID
                var fallbackId = Guid.NewGuid().ToString("N").Substring(0, 32);
                SaveDeviceIdToFile(fallbackId);
                return fallbackId;
            }
        }

        /// <summary>
        /// 重置设备ID
        /// </summary>
        public void ResetDeviceId()
        {
            lock (_lock)
            {
                _cachedDeviceId = null;
                
                try
                {
                    if (File.Exists(DeviceIdPath))
                    {
                        File.Delete(DeviceIdPath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DeviceIdentificationService] 删除设备ID文件失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 获取硬件指纹信息
        /// </summary>
        private string GetHardwareFingerprint()
        {
            // Values are appended with no separator. A WMI value that cannot be read adds an empty
            // string, so the fingerprint is still built from the remaining values.
            var fingerprint = new StringBuilder();
            
            try
            {
                // 获取主板序列号
                fingerprint.Append(GetWmiProperty("Win32_BaseBoard", "SerialNumber"));
                
                // 获取CPU ID
                fingerprint.Append(GetWmiProperty("Win32_Processor", "ProcessorId"));
                
                // 获取BIOS序列号
                fingerprint.Append(GetWmiProperty("Win32_BIOS", "SerialNumber"));
                
                // 获取机器名
                fingerprint.Append(Environment.MachineName);
                
                // 获取用户名
                fingerprint.Append(Environment.UserName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceIdentificationService] 获取硬件指纹失败: {ex.Message}");
                // 回退到简单的系统信息
                fingerprint.Append(Environment.MachineName);
                fingerprint.Append(Environment.UserName);
            }
            
            return fingerprint.ToString();
        }

        /// <summary>
        /// 获取WMI属性值
        /// </summary>
        private string GetWmiProperty(string className, string propertyName)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}"))
                {
                    // Returns the first instance with a non-empty value, for example the first
                    // processor's id on a machine with several processors.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var value = obj[propertyName]?.ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceIdentificationService] 获取WMI属性 {className}.{propertyName} 失败: {ex.Message}");
            }
            
            return string.Empty;
        }

        /// <summary>
        /// 将设备ID保存到文件
        /// </summary>
        private void SaveDeviceIdToFile(string deviceId)
        {
            try
            {
                var directory = Path.GetDirectoryName(DeviceIdPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                // Overwrites any earlier id. A write failure is only logged, so the id is still
                // returned but a later run will generate a different one.
                File.WriteAllText(DeviceIdPath, deviceId);
                Console.WriteLine($"[DeviceIdentificationService] 设备ID已保存到文件: {DeviceIdPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DeviceIdentificationService] 保存设备ID到文件失败: {ex.Message}");
            }
        }
    }
}
