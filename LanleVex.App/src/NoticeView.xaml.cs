using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanleVex.App.ViewModels;
using Telsavex.Core.Services;

namespace LanleVex.App.Views
{
    /// <summary>
    ///     NoticeView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class NoticeView
    {
        private readonly NoticeViewModel _noticeViewModel;

        private NoticeDetailView _noticeDetailView;

        public NoticeView()
        {
            InitializeComponent();

            _noticeViewModel = new NoticeViewModel();
            DataContext = _noticeViewModel;

            Loaded += async (_, _) => { await _noticeViewModel.LoadNotices(); };
        }


        /// <summary>
        ///     공지사항 선택시 상세페이지 로드
        /// </summary>
        /// <param name="sender">NoticeItem</param>
        /// <param name="e"></param>
        private async void OnNoticeClick(object sender, MouseButtonEventArgs e)
        {
            if (Application.Current.MainWindow is not MainWindow main)
                return;

            // Items without a notice number are ignored, since the detail page needs an ID.
            if (sender is not FrameworkElement { DataContext: NoticeItemModel { No: not null } item })
                return;

            _noticeDetailView = new NoticeDetailView(item.No.Value);
            await main.NavigateToPage(_noticeDetailView);
            e.Handled = true;
        }

        /// <summary>
        ///     마우스 휠 스크롤
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ScrollNotice_Change(object sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer scroll)
                return;

            // Content that fits has no bottom to scroll to: load on until it fills the window or
            // the last page is in (LoadNoticesMore stops there)
            if (scroll.ScrollableHeight == 0)
            {
                await _noticeViewModel.LoadNoticesMore();
                return;
            }

            // Other changes caused by content growth or resizing are ignored; only user scrolling
            // may trigger paging, so appending items does not chain further loads.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                return;

            // Loads more only at the very bottom and while no load is in progress, so rapid scroll
            // events do not start overlapping requests.
            if (scroll.VerticalOffset / scroll.ScrollableHeight >= 1.0 && !_noticeViewModel.IsMoreLoading)
                await _noticeViewModel.LoadNoticesMore();
        }
    }
}
