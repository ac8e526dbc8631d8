/*
 * Fetches notice lists and single notices from the server. FetchNotices goes through the inherited
 * SendRequestAsync with page and size, and caches the list and pagination in properties.
 * FetchNoticeDetail instead opens its own authenticated HttpClient, calls a path under
 * /api/v1/app/noti and hands a successful response to ProcessTokenRefresh. It then deserializes
 * the body itself. Both methods log failures and return a fallback, either an empty list response
 * or null, instead of throwing.
 */
using Telsavex.Core.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
namespace Telsavex.Core.API
{
    /// <summary>
    /// Handles notice (announcement) fetch.
    /// </summary>
    public class NoticeClient : ApiClient
    {
        public List<ApiModels.Notice>? Notices { get; private set; }
        public ApiModels.NoticeDetail? NoticeDetail { get; private set; }
        public ApiModels.Pagination? Pagination { get; private set; }

        /// <summary>
        /// 공지사항 목록 조회
        /// </summary>
        public async Task<ApiModels.ListResponse<ApiModels.Notice>> FetchNotices(int page = 1, int size = 20)
        {
            try
            {
                var response = await SendRequestAsync<ApiModels.ListResponse<ApiModels.Notice>>(
                    Domain + ApiPaths.Notice,
                    HttpMethod.Get,
                    new Dictionary<string, object>
                    {
                        ["page"] = page,
                        ["size"] = size
                    }
                );

                // A null reply becomes an empty failed response, so Notices and Pagination are
                // reset to an empty list and zero totals rather than keeping their previous
                // values.
                response ??= ApiModels.ListResponse<ApiModels.Notice>.Empty();

                if (response != null)
                {
                    Notices = response.Data;
                    Pagination = response.Pagination;
                    return response;
                }

                return ApiModels.ListResponse<ApiModels.Notice>.Empty();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("공지사항 목록 조회 오류: " + ex.Message);
                // The exception path returns an empty response but leaves Notices and Pagination
                // as they were.
                return ApiModels.ListResponse<ApiModels.Notice>.Empty();
            }
        }

        public async Task<ApiModels.NoticeDetailRoot?> FetchNoticeDetail(int noticeId)
        {
            try
            {
                using var client = CreateAuthenticatedClient();

                // This URL is built inline rather than from ApiPaths.NoticeDetail, with noticeId
                // placed directly into the path.
                var response = await client.GetAsync($"{Domain}/api/v1/app/noti/{noticeId}");
                if (!response.IsSuccessStatusCode)
                {
                    LogManager.Instance.Log($"공지사항 상세 조회 실패 ({response.StatusCode})");
                    return null;
                }

                // Only reached for success status codes, and the response is passed on before its
                // body is read.
                ProcessTokenRefresh(response);

                var json = await response.Content.ReadAsStringAsync();
                // The response's own status decides failure, so a notice whose text has the word
                // "Error" still opens.
                var detail = JsonConvert.DeserializeObject<ApiModels.NoticeDetailRoot>(json);
                if (detail == null || !detail.Status)
                    return null;

                return detail;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("공지사항 상세 조회 오류: " + ex.Message);
                return null;
            }
        }
    }
}
