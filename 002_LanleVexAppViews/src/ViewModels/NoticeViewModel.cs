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
    public class NoticeViewModel : ViewModelBase
    {
        private const int PageSize = 20;
        private readonly NoticeClient _noticeClient = new NoticeClient();
        private bool _isLoading;
        private int _page;
        private int _totalPages;

        public ObservableCollection<NoticeItemModel> Notices { get; } = new ObservableCollection<NoticeItemModel>();

        public bool IsLoading
        {
            get => _isLoading;
            private set => Set(ref _isLoading, value);
        }

        public bool IsMoreLoading { get; private set; }

        public async Task LoadNotices()
        {
            Notices.Clear();
            await LoadPage(1);
        }

        public async Task LoadNoticesMore()
        {
            if (IsMoreLoading || _page >= _totalPages)
                return;

            IsMoreLoading = true;
            await LoadPage(_page + 1);
            IsMoreLoading = false;
        }

        private async Task LoadPage(int page)
        {
            IsLoading = true;
            var response = await _noticeClient.FetchNotices(page, PageSize);

            foreach (var notice in response.Data ?? new())
                Notices.Add(ToItem(notice));

            _page = page;
            _totalPages = response.Pagination?.TotalPages ?? 0;
            IsLoading = false;
        }

        public static NoticeItemModel ToItem(ApiModels.Notice notice)
        {
            return new NoticeItemModel
            {
                No = notice.No,
                IsNew = DateUtils.IsNewContent(notice.RegDate),
                Title = notice.Title,
                RegDate = DateUtils.ToFormat(notice.RegDate, "yyyy.MM.dd")
            };
        }
    }
}
