/*
 * Base for the HTTP API clients. It builds requests against AdmURL, attaches the stored tokens,
 * turns a 401 into UnauthorizedAccessException, saves any tokens returned in response headers, and
 * deserializes the JSON body into T. Tokens are read from SecureSettings on every request and
 * written back through Update, so all clients share one token store. Each request uses its own
 * HttpClient, which is disposed after the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telsavex.Core.Security;

namespace Telsavex.Core.API
{
    /// <summary>
    /// 모든 API 클라이언트의 기반; 토큰은 응답 헤더 Access-Token / Refresh-Token 으로 받아
    /// SecureSettings 에 보관하고, 요청마다 Authorization: Bearer 와 Refresh-Token 헤더로 보냄
    /// </summary>
    public abstract class ApiClient
    {
        private const string AccessTokenHeader = "Access-Token";
        private const string RefreshTokenHeader = "Refresh-Token";

        /// <summary>
        /// Trailing slashes are removed, so joining with a path that starts with "/" yields a
        /// single slash; a missing AdmURL gives an empty string.
        /// </summary>
        protected string Domain => SecureSettings.Options?.AdmURL?.TrimEnd('/') ?? string.Empty;

        protected string AccessToken
        {
            // Reads the settings store on each access; an unset token reads as an empty string.
            get => SecureSettings.Load().AccessToken ?? string.Empty;
            set => SecureSettings.Update(s => s.AccessToken = value);
        }

        protected string RefreshToken
        {
            get => SecureSettings.Load().RefreshToken ?? string.Empty;
            set => SecureSettings.Update(s => s.RefreshToken = value);
        }

        /// <summary>
        /// GET 은 쿼리 문자열, 그 외는 JSON 본문으로 보냄; 401 은 UnauthorizedAccessException,
        /// 그 밖의 실패 응답은 HttpRequestException
        /// </summary>
        protected async Task<T> SendRequestAsync<T>(string url, HttpMethod method, Dictionary<string, object> data = null)
        {
            using var client = CreateAuthenticatedClient();
            using var request = new HttpRequestMessage(method, url);

            if (method == HttpMethod.Get)
            {
                // Keys and values are escaped, and values are formatted with the invariant
                // culture: { page: 2, size: 20 } gives ?page=2&size=20 in enumeration order. Null
                // or empty data sends the bare URL.
                if (data != null && data.Count > 0)
                    request.RequestUri = new Uri(url + "?" + string.Join("&", data.Select(kv =>
                        Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? string.Empty))));
            }
            else
            {
                // Null data is still sent as an empty JSON object.
                request.Content = new StringContent(JsonConvert.SerializeObject(data ?? new Dictionary<string, object>()), Encoding.UTF8, "application/json");
            }

            using var response = await client.SendAsync(request);

            // Checked before EnsureSuccessStatusCode, so callers such as LoginViewModel can tell
            // rejected credentials apart from other failures, which throw HttpRequestException.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException($"Unauthorized: {url}");

            response.EnsureSuccessStatusCode();
            // Tokens are saved only from successful responses.
            ProcessTokenRefresh(response);

            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// 저장된 토큰을 헤더에 담은 HttpClient; 호출한 쪽에서 Dispose
        /// </summary>
        protected HttpClient CreateAuthenticatedClient()
        {
            // Requests longer than 15 seconds are cancelled and throw from SendAsync.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var data = SecureSettings.Load();

            // Each header is added only for a non-empty token, so requests made before login go
            // out without them.
            if (!string.IsNullOrEmpty(data.AccessToken))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", data.AccessToken);
            if (!string.IsNullOrEmpty(data.RefreshToken))
                client.DefaultRequestHeaders.Add(RefreshTokenHeader, data.RefreshToken);

            return client;
        }

        /// <summary>
        /// 응답 헤더로 새로 발급되거나 갱신된 토큰을 저장
        /// </summary>
        protected void ProcessTokenRefresh(HttpResponseMessage response)
        {
            var hasAccess = response.Headers.TryGetValues(AccessTokenHeader, out var access);
            var hasRefresh = response.Headers.TryGetValues(RefreshTokenHeader, out var refresh);
            // Most responses carry neither header, and then the settings are not touched.
            if (!hasAccess && !hasRefresh)
                return;

            // 두 토큰을 한 번에 저장해 설정 파일을 한 번만 씀
            SecureSettings.Update(s =>
            {
                // Only the headers that are present are written, and if a header repeats, its
                // first value is used.
                if (hasAccess) s.AccessToken = access.FirstOrDefault() ?? string.Empty;
                if (hasRefresh) s.RefreshToken = refresh.FirstOrDefault() ?? string.Empty;
            });
        }
    }
}
