// Stand-in for the backend's data: what the local server knows, kept in memory and seeded from data.json
// (version modes and plan prices). Orders are created unpaid and nothing the server offers marks them paid
// (billing stand-in); sign-in sessions stay pending until cancelled (sign-in stand-in).
using System.Collections.Concurrent;
using System.Text.Json;

namespace ApiServer
{
    public class PlanPrice
    {
        public decimal Price { get; set; }
        public decimal OriginalPrice { get; set; }
        public decimal DailyPrice { get; set; }
    }

    public class Order
    {
        public string OrderId { get; set; } = string.Empty;
        public string PlanType { get; set; } = string.Empty;
        public string PaymentType { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string Status { get; set; } = "pending";
        public DateTime CreatedAt { get; set; }
        public DateTime? PaidAt { get; set; }
    }

    public class LoginSession
    {
        public string SessionId { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string Status { get; set; } = "pending";
    }

    public class ApiState
    {
        public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

        public Dictionary<string, string> VersionModes { get; set; } = new();
        public Dictionary<string, PlanPrice> Plans { get; set; } = new();
        public ConcurrentDictionary<string, Order> Orders { get; } = new();
        public ConcurrentDictionary<string, LoginSession> Sessions { get; } = new();
        public ConcurrentQueue<JsonElement> Launches { get; } = new();
        public ConcurrentQueue<JsonElement> InstallReports { get; } = new();

        public static ApiState Load(string path)
        {
            var state = JsonSerializer.Deserialize<ApiState>(File.ReadAllText(path), Json) ?? new ApiState();
            return state;
        }

        /// <summary>The mode for a version: its own entry, else "default".</summary>
        public string ModeFor(string version) =>
            VersionModes.TryGetValue(version, out var mode) ? mode : VersionModes.GetValueOrDefault("default", "Paid");
    }
}
