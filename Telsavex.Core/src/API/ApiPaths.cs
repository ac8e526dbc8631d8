/*
 * Holds the relative endpoint paths that the API clients append to Domain to build request URLs.
 * ServiceDetail and NoticeDetail each contain a braced segment for an id.
 */
namespace Telsavex.Core.API
{
    internal class ApiPaths
    {
        public const string Login = "/api/login";
        public const string Member = "/api/v1/member";
        public const string Service = "/api/v2/app/service";
        public const string ServiceDetail = "/api/v2/app/service/{subId}";
        public const string Notice = "/api/v1/noti";
        public const string NoticeDetail = "/api/v1/noti/{noticeNo}";
        public const string Terminate = "/api/v2/app/terminate";
        public const string Connect = "/api/v2/app/connect";
        public const string Terminated = "/api/v1/app/terminated";
        public const string RestartStatus = "/api/v1/app/restart/status";
        public const string SendErrorReport = "/api/v1/app/error";
        public const string VersionCheck = "/api/v1/config/version";
    }
}
