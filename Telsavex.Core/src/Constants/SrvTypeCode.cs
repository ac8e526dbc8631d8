namespace Telsavex.Core.Constants
{
    /// <summary>
    /// 서버 유형: Dynamic 은 접속마다 접속 정보를 새로 받고, Static 은 처음 받은 정보를 다시 씀
    /// </summary>
    public enum SrvTypeCode
    {
        Dynamic,
        Static
    }
}
