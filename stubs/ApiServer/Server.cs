// Stand-in for the programs' backend (version mode, launch and install reports, guest membership, sign-in
// session, payment and pricing), answered from ApiState on an HttpListener. Payment is a billing stand-in:
// orders stay unpaid. Sign-in is a plain stand-in: sessions stay pending until cancelled, and no token is
// ever issued, so /me/ and token refresh answer 401.
using System.Net;
using System.Text;
using System.Text.Json;

namespace ApiServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _prefix;
        private Task? _loop;

        public Server(string prefix, ApiState state)
        {
            _prefix = prefix.EndsWith('/') ? prefix : prefix + "/";
            State = state;
            _listener.Prefixes.Add(_prefix);
        }

        public ApiState State { get; }

        /// <summary>Root address without the trailing slash, as MULWECHAT_API_BASE_URL takes it.</summary>
        public string BaseUrl => _prefix.TrimEnd('/');

        public void Start()
        {
            _listener.Start();
            _loop = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        break;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath;
            var segments = path.Trim('/').Split('/');
            try
            {
                var (status, body, contentType) = Route(request.HttpMethod, path, segments, request);
                Write(context.Response, status, body, contentType);
            }
            catch (Exception ex)
            {
                Write(context.Response, 400, JsonSerializer.Serialize(new { success = false, error = ex.Message }), "application/json");
            }
        }

        private (int, string, string) Route(string method, string path, string[] segments, HttpListenerRequest request)
        {
            switch (method, path)
            {
                case ("GET", "/api/version/mode/"):
                    return Ok(new { success = true, data = new { mode = State.ModeFor(request.QueryString["version"] ?? "") } });
                case ("POST", "/api/version/launch/"):
                    State.Launches.Enqueue(ReadBody(request));
                    return Ok(new { success = true });
                case ("POST", "/api/membership/ocpc/baidu/"):
                    State.InstallReports.Enqueue(ReadBody(request));
                    return Ok(new { success = true });
                case ("GET", "/api/membership/guest-status/"):
                    return Ok(new { success = true, data = GuestStatus(request.QueryString["device_id"] ?? "") });
                case ("POST", "/api/auth/wechat/login/request/"):
                    return Ok(CreateSession());
                case ("GET", "/api/auth/me/"):
                case ("POST", "/api/auth/token/refresh/"):
                    return Error(401, "未登录");
                case ("GET", "/api/payment/pricing/"):
                    return Ok(new { success = true, data = Pricing() });
                case ("POST", "/api/payment/orders/"):
                    return CreateOrder(ReadBody(request));
                case ("POST", "/api/payment/orders/status/"):
                    return Ok(new { success = true, data = OrderStatuses(ReadBody(request)) });
            }

            // /api/auth/wechat/login/{status|cancel}/{id}/ and /pay/{type}/{id}/
            if (segments.Length == 6 && segments[0] == "api" && segments[1] == "auth" && segments[2] == "wechat" && segments[3] == "login")
            {
                if (!State.Sessions.TryGetValue(segments[5], out var session)) return Error(404, "会话不存在");
                if (method == "GET" && segments[4] == "status") return Ok(new { status = session.Status });
                if (method == "POST" && segments[4] == "cancel")
                {
                    session.Status = "cancelled";
                    return Ok(new { success = true });
                }
            }
            if (method == "GET" && segments.Length == 3 && segments[0] == "pay" && State.Orders.TryGetValue(segments[2], out var order))
            {
                var html = $"<html><head><meta charset=\"utf-8\"></head><body style=\"font-family:sans-serif;text-align:center\">" +
                           $"<h3>支付页面（本地替代）</h3><p>订单 {order.OrderId}</p><p>套餐 {order.PlanType}</p><p>状态：{order.Status}</p></body></html>";
                return (200, html, "text/html; charset=utf-8");
            }
            return Error(404, "Not found");
        }

        private object GuestStatus(string deviceId)
        {
            var paid = State.Orders.Values
                .Where(o => o.DeviceId == deviceId && o.Status == "paid" && o.PaidAt.HasValue)
                .OrderByDescending(o => o.PaidAt)
                .FirstOrDefault();
            if (paid == null)
            {
                return new { is_vip = false, membership_plan = (string?)null, start_date = (string?)null, end_date = (string?)null, is_lifetime = false, is_expired = false };
            }
            DateTime start = paid.PaidAt!.Value;
            DateTime? end = paid.PlanType switch
            {
                "yearly" => start.AddYears(1),
                "monthly" or "uninstall_retention" => start.AddMonths(1),
                _ => null
            };
            return new
            {
                is_vip = true,
                membership_plan = paid.PlanType,
                start_date = start.ToString("yyyy-MM-ddTHH:mm:ss"),
                end_date = end?.ToString("yyyy-MM-ddTHH:mm:ss"),
                is_lifetime = end == null,
                is_expired = end < DateTime.Now
            };
        }

        private object CreateSession()
        {
            var session = new LoginSession { SessionId = Guid.NewGuid().ToString("N"), State = Guid.NewGuid().ToString("N") };
            State.Sessions[session.SessionId] = session;
            return new
            {
                session_id = session.SessionId,
                wechat_params = new
                {
                    appid = "local-stand-in",
                    redirect_uri = $"{BaseUrl}/api/auth/wechat/callback/",
                    response_type = "code",
                    scope = "snsapi_login",
                    state = session.State
                }
            };
        }

        private Dictionary<string, object> Pricing()
        {
            return State.Plans.ToDictionary(p => p.Key, p => (object)new
            {
                price = p.Value.Price,
                original_price = p.Value.OriginalPrice,
                savings = p.Value.OriginalPrice - p.Value.Price,
                daily_price = p.Value.DailyPrice
            });
        }

        private (int, string, string) CreateOrder(JsonElement body)
        {
            var planType = body.GetProperty("plan_type").GetString() ?? string.Empty;
            var paymentType = body.GetProperty("payment_type").GetString() ?? string.Empty;
            if (!State.Plans.ContainsKey(planType)) return Error(400, $"未知套餐: {planType}");
            if (paymentType != "wechat" && paymentType != "alipay") return Error(400, $"未知支付方式: {paymentType}");
            var order = new Order
            {
                OrderId = Guid.NewGuid().ToString("N"),
                PlanType = planType,
                PaymentType = paymentType,
                DeviceId = body.TryGetProperty("device_id", out var device) ? device.GetString() ?? string.Empty : string.Empty,
                CreatedAt = DateTime.Now
            };
            State.Orders[order.OrderId] = order;
            return Ok(new { success = true, data = new { order_id = order.OrderId, code_url = $"{BaseUrl}/pay/{paymentType}/{order.OrderId}/" } });
        }

        private List<object> OrderStatuses(JsonElement body)
        {
            var result = new List<object>();
            foreach (var id in body.GetProperty("order_ids").EnumerateArray().Select(e => e.GetString() ?? string.Empty))
            {
                if (State.Orders.TryGetValue(id, out var order))
                {
                    result.Add(new { order_id = order.OrderId, status = order.Status, plan_info = new { plan_type = order.PlanType } });
                }
            }
            return result;
        }

        private static JsonElement ReadBody(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var text = reader.ReadToEnd();
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement.Clone();
        }

        private static (int, string, string) Ok(object value) => (200, JsonSerializer.Serialize(value, ApiState.Json), "application/json");

        private static (int, string, string) Error(int status, string message) =>
            (status, JsonSerializer.Serialize(new { success = false, error = message }), "application/json");

        private static void Write(HttpListenerResponse response, int status, string body, string contentType)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
        }
    }
}
