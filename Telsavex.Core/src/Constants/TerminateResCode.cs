namespace Telsavex.Core.Constants
{
    /// <summary>
    /// 종료 API 응답 코드; 서버는 이 숫자를 문자열로 보냄 ("200", "201")
    /// </summary>
    public enum TerminateResCode
    {
        /// <summary>
        /// 종료할 연결이 없었음
        /// </summary>
        Success = 200,

        /// <summary>
        /// 다른 기기의 연결을 끊고 종료함
        /// </summary>
        SuccessDisConnect = 201
    }
}
