using System;
using Telsavex.Core.API;
using Telsavex.Core.Constants;

namespace Telsavex.Core.Models
{
    /// <summary>
    /// 한 VPN 연결 세션의 정보; Dispose 는 값을 비워 세션을 끝냄
    /// </summary>
    public class VpnSessionContext : IDisposable
    {
        public VPNProtocol Protocol { get; set; }
        public string? SubId { get; set; }
        public SrvTypeCode? SrvType { get; set; }
        public ApiModels.AccessInfo? AccessInfo { get; set; }

        public void Dispose()
        {
            Protocol = VPNProtocol.EMPTY;
            SubId = null;
            SrvType = null;
            AccessInfo = null;
        }
    }
}
