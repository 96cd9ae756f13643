/*
 * Reads the backend's site root from the MULWECHAT_API_BASE_URL environment variable, falling back
 * to https://api.example; the account API is under /api/auth and the membership API under
 * /api/membership.
 */
using System;
using MulWeChat.Core.Services.Interfaces;

namespace MulWeChat.Core.Services.Implementations
{
    public class ApiConfigurationService : IApiConfigurationService
    {
        public const string BaseUrlVariable = "MULWECHAT_API_BASE_URL";
        private const string DefaultBaseUrl = "https://api.example";

        public ApiConfigurationService()
        {
            var configured = Environment.GetEnvironmentVariable(BaseUrlVariable);
            BaseUrl = (string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim()).TrimEnd('/');
        }

        public string BaseUrl { get; }

        public string AuthBaseUrl => BaseUrl + "/api/auth";

        public string MembershipBaseUrl => BaseUrl + "/api/membership";
    }
}
