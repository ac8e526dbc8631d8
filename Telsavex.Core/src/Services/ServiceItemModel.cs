namespace Telsavex.Core.Services
{
    /// <summary>
    /// 서비스 구독 정보
    /// </summary>
    public sealed class ServiceItemModel
    {
        /// <summary>
        /// 구독 서비스 사용 여부
        /// </summary>
        public bool IsUsed { get; set; }

        /// <summary>
        /// 구독 서비스 자신이 연결 중인지 여부
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// 구독 서비스 ID
        /// </summary>
        public string? SubId { get; set; }

        /// <summary>
        /// 서비스 유형 [0: 일반, 1: 무제한, 2: 일 제한, 3: 월 제한]
        /// </summary>
        public string? SrvType { get; set; }

        /// <summary>
        /// 결제 구분
        /// </summary>
        public string? PayType { get; set; }

        /// <summary>
        /// 만료일
        /// </summary>
        public string? EndDate { get; set; }

        /// <summary>
        /// 서비스 유효기간 잔여일
        /// </summary>
        public string? RemainTimes { get; set; }

        /// <summary>
        /// 공인 IP
        /// </summary>
        public string? PubIp { get; set; } = "-";

        /// <summary>
        /// 현재 연결된 서비스 여부
        /// </summary>
        public bool IsCurrentConnected { get; set; }

        /// <summary>
        /// 사용 가능기간 매우 임박 여부
        /// </summary>
        public bool IsExpiring { get; set; }

        /// <summary>
        /// 실제 서버에 접속한 경우의 시간 경과 표시
        /// </summary>
        public string? RealTimes { get; set; } = "00:00:00";
    }
}
