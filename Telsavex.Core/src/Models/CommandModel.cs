using Telsavex.Core.Constants;

namespace Telsavex.Core.Models
{
    /// <summary>
    /// CLI 로 받은 명령 (connect / disconnect)
    /// </summary>
    public class CommandModel
    {
        public string? Cmd { get; set; }
        public string? SubId { get; set; }
        public VPNProtocol Protocol { get; set; }
    }
}
