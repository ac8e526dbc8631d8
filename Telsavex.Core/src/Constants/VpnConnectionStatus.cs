namespace Telsavex.Core.Constants
{
    /// <summary>
    /// VpnConnection 과 모니터가 알리는 연결 상태; Disconnected 가 시작 상태
    /// </summary>
    public enum VpnConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        ReConnecting,
        Disconnecting,
        Canceled,
        Failed,
        NetworkError,
        ForceDisconnected
    }
}
