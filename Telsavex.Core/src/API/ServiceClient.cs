/*
 * Fetches the subscription list and a single subscription's detail through the inherited
 * SendRequestAsync, and caches the latest results in public properties. FetchServices sends paging
 * values and a connection type, then stores the list and its pagination. GetServiceDetail puts the
 * subId into the path template and stores one record. Both methods replace a null response with
 * the Empty() value and turn exceptions into a logged Empty() result, so callers get a value back
 * instead of an exception.
 */
using Telsavex.Core.Utils;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
namespace Telsavex.Core.API
{
    /// <summary>
    /// Handles VPN service list (subscription list) fetch.
    /// </summary>
    public class ServiceClient : ApiClient
    {
        public List<ApiModels.Service>? Services { get; private set; }
        public ApiModels.Service? Service { get; private set; }
        public ApiModels.Pagination? Pagination { get; private set; }

        /// <summary>
        /// 서비스 목록 조회
        /// </summary>
        public async Task<ApiModels.ListResponse<ApiModels.Service>> FetchServices(int page = 1, int size = 20, string connectType = "")
        {
            try
            {
                // The connectType key is sent on every call, even when it is left at its default
                // empty string.
                var response = await SendRequestAsync<ApiModels.ListResponse<ApiModels.Service>>(
                    Domain + ApiPaths.Service,
                    HttpMethod.Get,
                    new Dictionary<string, object>
                    {
                        ["page"] = page,
                        ["size"] = size,
                        ["connectType"] = connectType,
                    }
                );

                response ??= ApiModels.ListResponse<ApiModels.Service>.Empty();

                if (response != null)
                {
                    // These are replaced on every call that returns. A call that throws leaves the
                    // previous page cached, while a null response caches the empty result's data.
                    Services = response.Data;
                    Pagination = response.Pagination;
                    return response;
                }

                return ApiModels.ListResponse<ApiModels.Service>.Empty();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("FetchServices error: " + ex.Message);
                return ApiModels.ListResponse<ApiModels.Service>.Empty();
            }
        }

        public async Task<ApiModels.ObjectResponse<ApiModels.Service>> GetServiceDetail(string subId)
        {
            try
            {
                var response = await SendRequestAsync<ApiModels.ObjectResponse<ApiModels.Service>>(
                    Domain + ApiPaths.ServiceDetail.Replace("{subId}", subId),
                    HttpMethod.Get
                );

                // Never null after this line; Service becomes null on an empty result.
                response ??= ApiModels.ObjectResponse<ApiModels.Service>.Empty();
                if (response != null)
                {

                    // Only the try path writes Service, so an exception keeps the last fetched
                    // subscription in place.
                    Service = response.Data;

                    return response;
                }

                return ApiModels.ObjectResponse<ApiModels.Service>.Empty();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("GetServiceDetail error: " + ex.Message);
                return ApiModels.ObjectResponse<ApiModels.Service>.Empty();
            }
        }
    }
}
