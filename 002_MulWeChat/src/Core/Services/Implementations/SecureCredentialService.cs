/*
 * Stores the signed-in user, the access and refresh tokens and the token expiry time as four
 * separate generic entries in the Windows credential store, each under a fixed target name. The
 * public methods turn their values into strings and pass them to WriteCredential, ReadCredential
 * or DeleteCredential. Those three wrap the Advapi32 CredWrite, CredRead and CredDelete calls and
 * store each value as UTF-8 bytes. Every public method catches exceptions and reports failure as
 * false or as an all-null tuple instead of throwing.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using MulWeChat.Core.Models;
using MulWeChat.Infrastructure.WinAPI;
using Advapi32 = MulWeChat.Infrastructure.WinAPI.Advapi32;

namespace MulWeChat.Core.Services.Implementations
{
    /// <summary>
    /// 基于Windows凭据管理器的安全凭据服务
    /// </summary>
    public class SecureCredentialService
    {
        /// <summary>
        /// All four target names share this prefix, so every entry this class creates sits under
        /// the same leading text in the user's credential store.
        /// </summary>
        private const string TARGET_PREFIX = "MulWeChat_";
        private const string ACCESS_TOKEN_TARGET = TARGET_PREFIX + "AccessToken";
        private const string REFRESH_TOKEN_TARGET = TARGET_PREFIX + "RefreshToken";
        private const string USER_INFO_TARGET = TARGET_PREFIX + "UserInfo";
        private const string TOKEN_EXPIRES_TARGET = TARGET_PREFIX + "TokenExpires";
        /// <summary>
        /// Generic credential type, passed on every write, read and delete; an entry is found only
        /// when the type given matches the type it was written with.
        /// </summary>
        private const uint CRED_TYPE_GENERIC = 1u;
        /// <summary>
        /// Persistence mode given to every CredWrite call in WriteCredential.
        /// </summary>
        private const uint CRED_PERSIST_LOCAL_MACHINE = 2u;

        /// <summary>
        /// 保存用户认证信息到Windows凭据管理器
        /// </summary>
        /// <param name="user">用户信息</param>
        /// <param name="accessToken">访问令牌</param>
        /// <param name="refreshToken">刷新令牌</param>
        /// <param name="expiresAt">过期时间</param>
        /// <returns>是否保存成功</returns>
        public bool SaveAuthenticationData(WeChatUser user, string accessToken, string refreshToken, DateTime? expiresAt)
        {
            // Each part is written only when present, so a null user, an empty token or a missing
            // expiry leaves the entry already stored in place rather than deleting it. The first
            // failed write returns false at once, and parts written before it stay stored, so a
            // false result can leave a mix of new and old entries.
            try
            {
                // 保存用户信息
                if (user != null)
                {
                    // Enums are written as names rather than numbers; LoadAuthenticationData
                    // deserializes with the same converter so the stored JSON reads back.
                    var userJson = JsonSerializer.Serialize(user, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
                    });

                    if (!WriteCredential(USER_INFO_TARGET, userJson))
                        return false;
                }

                // 保存访问令牌
                if (!string.IsNullOrEmpty(accessToken))
                {
                    if (!WriteCredential(ACCESS_TOKEN_TARGET, accessToken))
                        return false;
                }

                // 保存刷新令牌
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    if (!WriteCredential(REFRESH_TOKEN_TARGET, refreshToken))
                        return false;
                }

                // 保存过期时间
                if (expiresAt.HasValue)
                {
                    // The "O" round-trip format keeps fractional seconds and the Kind marker,
                    // which LoadAuthenticationData restores through DateTimeStyles.RoundtripKind.
                    var expiresStr = expiresAt.Value.ToString("O");
                    if (!WriteCredential(TOKEN_EXPIRES_TARGET, expiresStr))
                        return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 从Windows凭据管理器加载用户认证信息
        /// </summary>
        /// <returns>用户信息、访问令牌、刷新令牌、过期时间</returns>
        public (WeChatUser? user, string? accessToken, string? refreshToken, DateTime? expiresAt) LoadAuthenticationData()
        {
            // Each entry is read independently and a missing one comes back as null, so the tuple
            // can hold a user without tokens or tokens without a user. A JSON error in the user
            // entry lands in the catch and discards all four values, even tokens that were
            // readable.
            try
            {
                WeChatUser? user = null;
                string? accessToken = null;
                string? refreshToken = null;
                DateTime? expiresAt = null;

                // 加载用户信息
                var userJson = ReadCredential(USER_INFO_TARGET);
                if (!string.IsNullOrEmpty(userJson))
                {
                    var jsonOptions = new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
                    };
                    user = JsonSerializer.Deserialize<WeChatUser>(userJson, jsonOptions);
                }

                // 加载访问令牌
                accessToken = ReadCredential(ACCESS_TOKEN_TARGET);

                // 加载刷新令牌
                refreshToken = ReadCredential(REFRESH_TOKEN_TARGET);

                // 加载过期时间
                var expiresStr = ReadCredential(TOKEN_EXPIRES_TARGET);
                // A value that fails to parse is ignored and expiresAt stays null; RoundtripKind
                // brings back the UTC kind written by the "O" format.
                if (!string.IsNullOrEmpty(expiresStr) && DateTime.TryParse(expiresStr, null, DateTimeStyles.RoundtripKind, out var expiresTime))
                {
                    expiresAt = expiresTime;
                }

                return (user, accessToken, refreshToken, expiresAt);
            }
            catch (Exception)
            {
                return (null, null, null, null);
            }
        }

        /// <summary>
        /// 清除所有认证信息
        /// </summary>
        /// <returns>是否清除成功</returns>
        public bool ClearAuthenticationData()
        {
            // All four deletes run even after one fails, because &= on bool does not
            // short-circuit; the result is true only if every delete succeeded or found nothing to
            // delete.
            var success = true;

            try
            {
                // 删除所有相关凭据
                success &= DeleteCredential(USER_INFO_TARGET);
                success &= DeleteCredential(ACCESS_TOKEN_TARGET);
                success &= DeleteCredential(REFRESH_TOKEN_TARGET);
                success &= DeleteCredential(TOKEN_EXPIRES_TARGET);

                return success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 更新访问令牌
        /// </summary>
        /// <param name="accessToken">新的访问令牌</param>
        /// <param name="expiresAt">新的过期时间</param>
        /// <returns>是否更新成功</returns>
        public bool UpdateAccessToken(string accessToken, DateTime? expiresAt)
        {
            // Unlike SaveAuthenticationData, a failed token write does not stop the expiry write;
            // both are attempted and their results combined. The user and refresh-token entries
            // are not touched.
            try
            {
                var success = true;

                if (!string.IsNullOrEmpty(accessToken))
                {
                    success &= WriteCredential(ACCESS_TOKEN_TARGET, accessToken);
                }

                if (expiresAt.HasValue)
                {
                    var expiresStr = expiresAt.Value.ToString("O");
                    success &= WriteCredential(TOKEN_EXPIRES_TARGET, expiresStr);
                }

                return success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 写入凭据到Windows凭据管理器
        /// </summary>
        private bool WriteCredential(string targetName, string value)
        {
            try
            {
                // The blob holds the raw UTF-8 bytes with no terminator; ReadCredential decodes
                // exactly CredentialBlobSize bytes with the same encoding.
                var valueBytes = Encoding.UTF8.GetBytes(value);

                // UserName and Comment are stored with the entry, but ReadCredential reads back
                // only the blob.
                var credential = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = targetName,
                    CredentialBlob = Marshal.AllocHGlobal(valueBytes.Length),
                    CredentialBlobSize = (uint)valueBytes.Length,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    UserName = Environment.UserName,
                    Comment = "MulWeChat JWT Token"
                };

                // The native structure carries the blob as a pointer, so the bytes must sit in
                // unmanaged memory for the call.
                Marshal.Copy(valueBytes, 0, credential.CredentialBlob, valueBytes.Length);

                bool result = Advapi32.CredWrite(ref credential, 0);
                // The unmanaged buffer is needed only for the duration of CredWrite and is
                // released right after it returns.
                Marshal.FreeHGlobal(credential.CredentialBlob);

                if (!result)
                {
                    // The error code is read but not used; the caller only sees false.
                    _ = Marshal.GetLastWin32Error();
                }

                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 从Windows凭据管理器读取凭据
        /// </summary>
        private string? ReadCredential(string targetName)
        {
            try
            {
                // On success the native call allocates the CREDENTIAL that the returned pointer
                // refers to; the struct and then its blob are copied into managed memory.
                if (Advapi32.CredRead(targetName, CRED_TYPE_GENERIC, 0, out var credential))
                {
                    var credentialData = Marshal.PtrToStructure<CREDENTIAL>(credential);

                    var credentialBlob = new byte[credentialData.CredentialBlobSize];
                    Marshal.Copy(credentialData.CredentialBlob, credentialBlob, 0, (int)credentialData.CredentialBlobSize);

                    // CredFree has to come after both copies, because CredentialBlob points into
                    // the memory it releases.
                    Advapi32.CredFree(credential);

                    return Encoding.UTF8.GetString(credentialBlob);
                }
                else
                {
                    // Any failure, including a target that does not exist, returns null, which the
                    // public methods treat as an absent value.
                    _ = Marshal.GetLastWin32Error();
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 从Windows凭据管理器删除凭据
        /// </summary>
        private bool DeleteCredential(string targetName)
        {
            try
            {
                bool result = Advapi32.CredDelete(targetName, CRED_TYPE_GENERIC, 0);
                if (!result)
                {
                    var error = Marshal.GetLastWin32Error();
                    // ERROR_NOT_FOUND = 1168 表示凭据不存在，这也算是成功的
                    return error == 1168;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
