/*
 * Fetches one notice by id, converts its HTML body into a FlowDocument, and puts it in the
 * RichTextBox the view assigned.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using Telsavex.Core.API;
using Telsavex.Core.Utils;

namespace LanleVex.App.ViewModels
{
    /// <summary>
    ///     공지사항 상세: HTML 내용을 FlowDocument 로 바꿔 RichTextBox 에 채움
    /// </summary>
    public class NoticeDetailViewModel : ViewModelBase
    {
        private readonly int _noticeId;
        private readonly NoticeClient _noticeClient = new NoticeClient();

        public NoticeDetailViewModel(int noticeId)
        {
            _noticeId = noticeId;
        }

        public RichTextBox? RichTextBox { get; set; }

        public async Task LoadNotice()
        {
            var detail = await _noticeClient.FetchNoticeDetail(_noticeId);
            // Nothing changes if the fetch has no data or RichTextBox is still unset, so the view
            // must set it before calling LoadNotice.
            if (detail?.Data == null || RichTextBox == null)
                return;

            // The box's own FontFamily is passed so the converted text matches the control; null
            // content is passed as an empty string.
            RichTextBox.Document = HtmlToFlowDocument.ParseHtml(detail.Data.Content ?? string.Empty, RichTextBox.FontFamily);
        }
    }
}
