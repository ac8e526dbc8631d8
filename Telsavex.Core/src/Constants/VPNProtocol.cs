namespace Telsavex.Core.Constants
{
    /// <summary>
    /// 연결 프로토콜; EMPTY 는 프로토콜이 정해지지 않은 상태
    /// </summary>
    public enum VPNProtocol
    {
        EMPTY,
        OpenVPN,
        IKEV2,
        L2TP,
        PPTP
    }
}
