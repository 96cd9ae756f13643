/*
 * Stores the offer settings as indented JSON in a per-user file. Loading never throws: a missing,
 * unreadable or malformed file gives a new default config. Saving first reloads the stored file,
 * so a countdown that is already running survives a save made from an older copy. It then creates
 * the folder and overwrites the file, and errors in either step only go to the console.
 */
using System.IO;
using System.Text.Json;
using UninstallRetention.Models;

namespace UninstallRetention.Services;

/// <summary>
/// 优惠配置文件读写。文件放在用户目录（%LOCALAPPDATA%\MulWeChat\UninstallRetention），
/// 不放安装目录，卸载后自删除安装目录时不受影响。
/// </summary>
public static class ConfigManager
{
    public static string ConfigFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MulWeChat", "UninstallRetention", "countdown_config.json");

    /// <summary>
    /// 读取配置；文件不存在或损坏时返回默认配置，从不返回 null
    /// </summary>
    public static CountdownConfig LoadConfig()
    {
        try
        {
            if (File.Exists(ConfigFilePath))
            {
                // A file holding just the JSON literal null deserializes to null, hence the
                // fallback to defaults.
                return JsonSerializer.Deserialize<CountdownConfig>(File.ReadAllText(ConfigFilePath)) ?? new CountdownConfig();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ConfigManager] 读取配置失败: {ex.Message}");
        }
        return new CountdownConfig();
    }

    /// <summary>
    /// 保存配置；调用方在倒计时开始前读取的副本不会清掉已保存的倒计时
    /// </summary>
    public static void SaveConfig(CountdownConfig config)
    {
        try
        {
            var saved = LoadConfig();
            if (!config.IsActive && saved.IsActive)
            {
                // This writes into the caller's object, so after the call the caller also sees the
                // stored deadline.
                config.EndTime = saved.EndTime;
                config.IsActive = true;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ConfigManager] 保存配置失败: {ex.Message}");
        }
    }
}
