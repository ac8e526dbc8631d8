/*
 * Builds the settings page, binds a view model that has a dialog service, and shows the executing
 * assembly's version.
 */
using System.Reflection;
using LanleVex.App.Services;
using LanleVex.App.ViewModels;

namespace LanleVex.App.Views
{
    /// <summary>
    ///     SettingView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SettingView
    {
        private readonly SettingViewModel _vm;


        public SettingView()
        {
            InitializeComponent();
            _vm = new SettingViewModel(new DialogService());
            DataContext = _vm;
            ApplicationVersion.Text = "ver. " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
