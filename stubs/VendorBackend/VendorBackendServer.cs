// Stand-in for the vendor backend: a small HTTP server on 127.0.0.1 answering the paths the
// Telsavex clients call, with users, subscriptions and notices from backend-data.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VendorBackend
{
    /// <summary>
    /// Serves the JSON data file over HttpListener: Start accepts requests in a background loop and
    /// hands each to its own task, while Handle does all routing under one lock, so the token
    /// tables, owner and terminated sets and notice view counts change one request at a time. The
    /// 204 probe, login and GET version need no token; other paths need a Bearer access token or a
    /// Refresh-Token, which is spent and replaced by a fresh pair. Terminate records the last
    /// device per subId and answers "201" only when another device held it without a terminated
    /// report; unmatched paths give 404 and thrown errors 500.
    /// </summary>
    public class VendorBackendServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _accessTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
        // subId -> device that last took the subscription with terminate
        private readonly Dictionary<string, string> _owners = new Dictionary<string, string>();
        private readonly HashSet<string> _terminated = new HashSet<string>();

        public List<JObject> ErrorReports { get; } = new List<JObject>();
        public string BaseUrl { get; }

        public VendorBackendServer(int port, string dataPath)
        {
            _data = JObject.Parse(File.ReadAllText(dataPath));
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var dataPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend-data.json");
            var server = new VendorBackendServer(port, dataPath);
            server.Start();
            Console.WriteLine("Vendor backend stand-in on " + server.BaseUrl + " (Ctrl+C to stop)");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { break; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.TrimEnd('/');
                if (path == "/generate_204")
                {
                    response.StatusCode = 204;
                    return;
                }

                var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var json = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                var query = request.QueryString;

                lock (_lock)
                {
                    if (path == "/api/login")
                    {
                        Login(response, (string)json["mberId"], (string)json["mberPw"]);
                        return;
                    }

                    // The version is asked for at start, before anyone logs in
                    if (request.HttpMethod == "GET" && path == "/api/v1/config/version")
                    {
                        Write(response, 200, Ok((JObject)_data["version"]));
                        return;
                    }

                    var user = Authenticate(request, response);
                    if (user == null)
                    {
                        Write(response, 401, new JObject { ["code"] = 401, ["message"] = "Unauthorized" });
                        return;
                    }

                    var result = Route(request.HttpMethod, path, json, query, user);
                    if (result == null)
                        Write(response, 404, new JObject { ["code"] = 404, ["message"] = "Not Found" });
                    else
                        Write(response, 200, result);
                }
            }
            catch (Exception ex)
            {
                Write(response, 500, new JObject { ["code"] = 500, ["message"] = ex.Message });
            }
            finally
            {
                response.Close();
            }
        }

        private JObject Route(string method, string path, JObject json, System.Collections.Specialized.NameValueCollection query, string user)
        {
            var parts = path.Split('/');
            var subscriptions = ((JArray)_data["subscriptions"]).Cast<JObject>().Where(s => (string)s["owner"] == user).ToList();
            var notices = ((JArray)_data["notices"]).Cast<JObject>().OrderByDescending(n => (int)n["no"]).ToList();

            switch (method + " " + path)
            {
                case "GET /api/v2/app/service":
                    return Page(subscriptions.Select(ToService).ToList(), query);
                case "GET /api/v1/noti":
                    return Page(notices.Select(n => new JObject
                    {
                        ["no"] = n["no"], ["title"] = n["title"], ["regAdmId"] = n["regAdmId"],
                        ["views"] = n["views"], ["regDate"] = DaysAgo((int)n["regDaysAgo"])
                    }).ToList(), query);
                case "POST /api/v2/app/terminate":
                    return Terminate(subscriptions, (string)json["subId"], (string)json["deviceId"]);
                case "POST /api/v2/app/connect":
                    return Connect(subscriptions, (string)json["subId"], (string)json["type"]);
                case "POST /api/v1/app/terminated":
                    _terminated.Add((string)json["subId"]);
                    return Ok(new JObject { ["code"] = "200", ["message"] = "terminated" });
                case "GET /api/v1/app/restart/status":
                    // A restart is allowed while no other device has taken the subscription over
                    var subId = query["subId"];
                    var allowed = _owners.TryGetValue(subId ?? "", out var owner) && owner == query["deviceId"];
                    return new JObject { ["status"] = allowed, ["data"] = null };
                case "POST /api/v1/app/error":
                    ErrorReports.Add(json);
                    return Ok(new JObject { ["code"] = "200", ["message"] = "received" });
            }

            if (method == "GET" && parts.Length == 6 && path.StartsWith("/api/v2/app/service/"))
            {
                var service = subscriptions.FirstOrDefault(s => (string)s["subId"] == parts[5]);
                return service == null ? new JObject { ["status"] = false, ["data"] = null } : Ok(ToService(service));
            }

            if (method == "GET" && path.StartsWith("/api/v1/app/noti/") && int.TryParse(parts.Last(), out var no))
                return NoticeDetail(notices, no);

            return null;
        }

        private void Login(HttpListenerResponse response, string id, string password)
        {
            var user = ((JArray)_data["users"]).FirstOrDefault(u => (string)u["id"] == id && (string)u["password"] == password);
            if (user == null)
            {
                Write(response, 401, new JObject { ["code"] = 401, ["message"] = "아이디/비밀번호가 일치하지 않습니다." });
                return;
            }

            IssueTokens(response, id);
            Write(response, 200, Ok(new JObject { ["mberId"] = id }));
        }

        /// <summary>
        /// Bearer access token, or a known Refresh-Token, which rotates both tokens
        /// </summary>
        private string Authenticate(HttpListenerRequest request, HttpListenerResponse response)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Bearer ") && _accessTokens.TryGetValue(authorization.Substring(7), out var user))
                return user;

            var refresh = request.Headers["Refresh-Token"];
            if (refresh != null && _refreshTokens.TryGetValue(refresh, out user))
            {
                _refreshTokens.Remove(refresh);
                IssueTokens(response, user);
                return user;
            }

            return null;
        }

        private void IssueTokens(HttpListenerResponse response, string user)
        {
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            _accessTokens[access] = user;
            _refreshTokens[refresh] = user;
            response.Headers["Access-Token"] = access;
            response.Headers["Refresh-Token"] = refresh;
        }

        private JObject Terminate(List<JObject> subscriptions, string subId, string deviceId)
        {
            if (subscriptions.All(s => (string)s["subId"] != subId))
                return new JObject { ["status"] = false, ["data"] = new JObject { ["code"] = "404", ["message"] = "no subscription" } };

            // 201 when another device held the subscription and is now cut off
            var tookOver = _owners.TryGetValue(subId, out var owner) && owner != deviceId && !_terminated.Contains(subId);
            _owners[subId] = deviceId;
            _terminated.Remove(subId);
            return Ok(new JObject { ["code"] = tookOver ? "201" : "200", ["message"] = "terminate" });
        }

        private JObject Connect(List<JObject> subscriptions, string subId, string type)
        {
            var service = subscriptions.FirstOrDefault(s => (string)s["subId"] == subId);
            if (service == null || (string)service["serviceEndedYn"] == "Y" || (int)service["endInDays"] < 0)
                return new JObject { ["status"] = false, ["data"] = null };

            var server = (string)_data["vpnServer"];
            var aid = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var access = new JObject
            {
                ["sip"] = server,
                ["pip"] = service["pubIp"],
                ["aid"] = aid,
                ["apw"] = Guid.NewGuid().ToString("N").Substring(0, 16)
            };
            var certificate = (string)_data["caCertificate"];
            if (type == "ovpn")
                access["cert"] = $"client\r\ndev tun\r\nproto udp\r\nremote {server} 1194\r\nauth-user-pass\r\nsetenv UV_ID {aid}\r\n<ca>\r\n{certificate.Replace("\n", "\r\n")}</ca>\r\n";
            else if (type == "ikev2")
                access["cert"] = certificate;
            else if (type == "l2tp")
                access["cert"] = Guid.NewGuid().ToString("N").Substring(0, 12); // pre-shared key
            return Ok(access);
        }

        private JObject NoticeDetail(List<JObject> notices, int no)
        {
            var index = notices.FindIndex(n => (int)n["no"] == no);
            if (index < 0)
                return new JObject { ["status"] = false, ["data"] = null };

            var notice = notices[index];
            notice["views"] = (int)notice["views"] + 1;
            JObject Navigation(int i) => i < 0 || i >= notices.Count ? null : new JObject
            {
                ["title"] = notices[i]["title"], ["regDate"] = DaysAgo((int)notices[i]["regDaysAgo"]), ["views"] = notices[i]["views"]
            };
            return Ok(new JObject
            {
                ["no"] = notice["no"], ["title"] = notice["title"], ["regAdmId"] = notice["regAdmId"],
                ["regDate"] = DaysAgo((int)notice["regDaysAgo"]), ["content"] = notice["content"], ["views"] = notice["views"],
                ["fileInfos"] = notice["fileInfos"] ?? new JArray(),
                ["preNotiData"] = Navigation(index + 1), ["nextNotiData"] = Navigation(index - 1)
            });
        }

        private JObject ToService(JObject s)
        {
            return new JObject
            {
                ["no"] = s["no"], ["subId"] = s["subId"], ["srvType"] = s["srvType"], ["pubIp"] = s["pubIp"],
                ["endDate"] = DateTime.Now.AddDays((int)s["endInDays"]).ToString("yyyy-MM-dd HH:mm:ss"),
                ["payType"] = s["payType"], ["connectType"] = s["connectType"], ["serviceEndedYn"] = s["serviceEndedYn"],
                ["regDate"] = DaysAgo((int)s["regDaysAgo"]), ["hasUnpaidOrder"] = s["hasUnpaidOrder"]
            };
        }

        private static JObject Page(List<JObject> rows, System.Collections.Specialized.NameValueCollection query)
        {
            var page = Math.Max(1, int.TryParse(query["page"], out var p) ? p : 1);
            var size = Math.Max(1, int.TryParse(query["size"], out var s) ? s : 20);
            return new JObject
            {
                ["status"] = true,
                ["data"] = new JArray(rows.Skip((page - 1) * size).Take(size)),
                ["pagination"] = new JObject { ["totalElements"] = rows.Count, ["totalPages"] = (rows.Count + size - 1) / size }
            };
        }

        private static string DaysAgo(int days) => DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss");

        private static JObject Ok(JToken data) => new JObject { ["status"] = true, ["data"] = data };

        private static void Write(HttpListenerResponse response, int status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
