/*
 * Paged notice list on PagedListViewModel: FetchNotices supplies pages of 20, and each notice
 * becomes a NoticeItemModel with a new flag and a yyyy.MM.dd date. LoadNotices restarts from page
 * 1, and LoadNoticesMore appends the next page.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Telsavex.Core.API;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;

namespace LanleVex.App.ViewModels
{
    /// <summary>
    ///     공지사항 목록; 최근 글은 new 표시
    /// </summary>
    public class NoticeViewModel : PagedListViewModel<ApiModels.Notice, NoticeItemModel>
    {
        private readonly NoticeClient _noticeClient = new NoticeClient();

        /// <summary>
        /// Exposes the base Items collection under a name views bind to.
        /// </summary>
        public ObservableCollection<NoticeItemModel> Notices => Items;

        public Task LoadNotices() => LoadPage(1, 20);

        public Task LoadNoticesMore() => LoadMore();

        protected override Task<ApiModels.ListResponse<ApiModels.Notice>> Fetch(int page, int size) => _noticeClient.FetchNotices(page, size);

        protected override NoticeItemModel Convert(ApiModels.Notice source)
        {
            return new NoticeItemModel
            {
                No = source.No,
                IsNew = DateUtils.IsNewContent(source.RegDate),
                Title = source.Title,
                RegDate = DateUtils.ToFormat(source.RegDate, "yyyy.MM.dd")
            };
        }
    }
}
