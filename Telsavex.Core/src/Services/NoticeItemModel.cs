namespace Telsavex.Core.Services
{
    /// <summary>
    /// Notice list entry; Content defaults to "-" so a notice without details still shows a
    /// placeholder.
    /// </summary>
    public sealed class NoticeItemModel
    {
        /// <summary>
        /// 번호
        /// </summary>
        public int? No { get; set; }

        /// <summary>
        /// 신규여부
        /// </summary>
        public bool IsNew { get; set; }

        /// <summary>
        /// 제목
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// 등록일
        /// </summary>
        public string? RegDate { get; set; }

        /// <summary>
        /// 상세내용
        /// </summary>
        public string? Content { get; set; } = "-";
    }
}
