/*
 * Reads account details that the 3.9 client leaves in "{WeChat Files}/{wxid}/config/AccInfo.dat".
 * The file is binary; the avatar address is the first http(s) address in it. The nickname has no
 * fixed place the program knows, so it is reported only when the file names one after a
 * "nickname" key; an account without a value is left out of the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MulWeChat.Infrastructure.Utils
{
    /// <summary>
    /// 微信账号信息提取器
    /// </summary>
    public interface IWeChatInfoExtractor
    {
        Dictionary<string, string> GetNicknameFromFile(string appName, List<string> wxIds, string weChatFilesPath);
        Dictionary<string, string> GetAvatarUrlFromFile(string appName, List<string> wxIds, string weChatFilesPath);
    }

    /// <summary>
    /// 提取器工厂
    /// </summary>
    public static class WeChatInfoExtractorFactory
    {
        public static IWeChatInfoExtractor CreateExtractor() => new AccInfoFileExtractor();
    }

    /// <summary>
    /// 从 AccInfo.dat 提取信息
    /// </summary>
    public class AccInfoFileExtractor : IWeChatInfoExtractor
    {
        private static readonly Regex AvatarUrlPattern = new Regex(@"https?://[\x21-\x7E]+");
        private static readonly Regex NicknamePattern = new Regex(@"nickname[\x00-\x20:=""]+([^\x00-\x1F""]{1,64})", RegexOptions.IgnoreCase);

        public Dictionary<string, string> GetNicknameFromFile(string appName, List<string> wxIds, string weChatFilesPath) =>
            Extract(wxIds, weChatFilesPath, NicknamePattern, 1);

        public Dictionary<string, string> GetAvatarUrlFromFile(string appName, List<string> wxIds, string weChatFilesPath) =>
            Extract(wxIds, weChatFilesPath, AvatarUrlPattern, 0);

        private static Dictionary<string, string> Extract(List<string> wxIds, string weChatFilesPath, Regex pattern, int group)
        {
            var result = new Dictionary<string, string>();
            foreach (var wxId in wxIds)
            {
                try
                {
                    var file = Path.Combine(weChatFilesPath, wxId, "config", "AccInfo.dat");
                    if (!File.Exists(file)) continue;
                    var match = pattern.Match(Encoding.UTF8.GetString(File.ReadAllBytes(file)));
                    if (match.Success) result[wxId] = match.Groups[group].Value.Trim();
                }
                catch (Exception ex)
                {
                    MessageMonitorLogger.LogDiagWarning($"读取 AccInfo.dat 失败，WxId: {wxId}，{ex.Message}");
                }
            }
            return result;
        }
    }
}
