using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanleVex.App.ViewModels;

namespace LanleVex.App.Views
{
    /// <summary>
    /// ServiceView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ServiceView : UserControl
    {
        /// <summary>
        /// The view creates its own view model and sets it as DataContext, so the Services binding
        /// in the XAML resolves against this instance.
        /// </summary>
        private readonly ServiceViewModel _serviceViewModel;
        private ServiceDetailView serviceDetailView;

        public ServiceView()
        {
            InitializeComponent();

            _serviceViewModel = new ServiceViewModel();

            DataContext = _serviceViewModel;

            this.Loaded += async (_, __) =>
            {
                // 최초 진입 시 목록 로딩
                await _serviceViewModel.LoadServices(1, 20);
            };
        }

        private async void OnServiceClick(object sender, MouseButtonEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow main &&
                sender is FrameworkElement fe &&
                fe.DataContext is Telsavex.Core.Services.ServiceItemModel item)
            {
                // Items with IsUsed false ignore the click and do not open a details page.
                if(item.IsUsed == false)
                    return;

                // A new detail view for every click, so the clicked item's SubId opens.
                serviceDetailView = new ServiceDetailView(item.SubId);

                await main.NavigateToPage(serviceDetailView, isback: false);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Loads the next page when the list is scrolled to the bottom, or while it still fits the
        /// window. IsMoreLoading stops a second request while one is still running.
        /// </summary>
        private async void ScrollService_Change(object sender, ScrollChangedEventArgs e)
        {
            if (!(sender is ScrollViewer sv))
                return;

            // Content that fits has no bottom to scroll to: load on until it fills the window or
            // the last page is in (LoadServicesMore stops there)
            if (sv.ScrollableHeight == 0)
            {
                await _serviceViewModel.LoadServicesMore();
                return;
            }

            // 내용 크기 변화로 발생한 이벤트는 무시
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                return;

            // 맨 아래 도달 시 추가 로딩
            if (sv.VerticalOffset / sv.ScrollableHeight >= 1 && !_serviceViewModel.IsMoreLoading)
                await _serviceViewModel.LoadServicesMore();
        }
    }
}
