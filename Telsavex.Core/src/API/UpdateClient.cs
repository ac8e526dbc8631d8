/*
 * Asks the server for the latest client version and returns it only when it targets the Windows
 * platform. Any failure, or any other platform, gives null.
 */
using Telsavex.Core.Utils;
using System;
using System.Net.Http;
using System.Threading.Tasks;
namespace Telsavex.Core.API
{
    /// <summary>
    /// 클라이언트 업데이트 버전 정보 조회
    /// </summary>
    public class UpdateClient : ApiClient
    {
        public ApiModels.VersionData? Version { get; private set; }

        public async Task<ApiModels.VersionData?> GetVersion()
        {
            try
            {
                var response = await SendRequestAsync<ApiModels.ResponseData>(
                    Domain + ApiPaths.VersionCheck,
                    HttpMethod.Get
                );

                if (response != null)
                {
                    Version = response?.Data;

                    // Version is cached even when the platform differs. The comparison is ordinal
                    // and case-sensitive, so only "window" exactly is accepted.
                    if (Version?.Platform != null && Version.Platform.Equals("window"))
                        return Version;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("GetVersion error: " + ex.Message);
            }

            return null;
        }
    }
}
