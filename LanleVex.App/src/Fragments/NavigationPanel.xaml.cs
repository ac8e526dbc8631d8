/*
 * Highlights the navigation button for the app-wide current page and turns button clicks into
 * navigation on the main window. ApplyCurrentPage tags at most one of SERVICE, NOTICE and SETTING
 * with "Selected", based on the type of App.State.CurrentPage. It runs at construction, on every
 * Loaded, and on each CurrentPage change while the panel is loaded. Each click builds a fresh page
 * and passes it to MainWindow.NavigateToPage with isback false, and does nothing when the main
 * window is not a MainWindow.
 */
using LanleVex.App.Navigation;
using Telsavex.Core.Security;
using LanleVex.App.Services;
using LanleVex.App.Services.Interface;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace LanleVex.App.Views.Fragments
{
    /// <summary>
    /// NavigationPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class NavigationPanel : UserControl
    {
        private readonly IDialogService _dialogService;

        public NavigationPanel()
        {
            InitializeComponent();

            _dialogService = new DialogService();

            // 최초 표시
            ApplyCurrentPage();

            // The handler follows the app-wide state only while the panel is loaded, so a panel
            // of a closed window is released.
            PropertyChangedEventHandler onStateChanged = (_, e) =>
            {
                if (e.PropertyName == nameof(App.State.CurrentPage))
                    ApplyCurrentPage();
            };
            // Reapplies on Loaded because page changes made while the panel was unloaded raised no
            // handler here.
            Loaded += (_, __) => { App.State.PropertyChanged += onStateChanged; ApplyCurrentPage(); };
            Unloaded += (_, __) => App.State.PropertyChanged -= onStateChanged;
        }

        private void ApplyCurrentPage()
        {
            var page = App.State.CurrentPage;

            // A null page counts as the service page, so before any navigation the Service button
            // shows as selected.
            SERVICE.Tag = page == null || page is ServiceView || page is ServiceDetailView
                                ? "Selected"
                                : null;

            NOTICE.Tag = page is NoticeView || page is NoticeDetailView
                                ? "Selected"
                                : null;

            SETTING.Tag = page is SettingView
                                ? "Selected"
                                : null;
        }

        private async void ServiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow main)
            {
                // The service entry page comes from PageFactory, while the other buttons construct
                // their views directly.
                await main.NavigateToPage(PageFactory.CreateServiceEntry(), isback:false);
            }
        }
        
        private async void NoticeButton_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow main)
            {
                await main.NavigateToPage(new NoticeView(), isback:false);
            }
        }

        private async void SettingButton_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow main)
            {
                await main.NavigateToPage(new SettingView(), isback: false);
            }
        }

        private void HomePageLink_Click(object sender, RoutedEventArgs e)
        {
            // Without a HomeURL setting there is nothing to open.
            if (string.IsNullOrWhiteSpace(SecureSettings.Options.HomeURL))
                return;
            Process.Start(SecureSettings.Options.HomeURL);
        }
    }
}
