/*
 * Code-behind for the main shell window. The constructor puts the service entry page into
 * ContentArea, and the view model is created only on Loaded. After the window handle exists, an
 * application-wide input hook sends Alt key presses to the view model while this window is active.
 * NavigateToPage records the target page in app state and then plays the slide transition, and
 * ShowDim keeps the same counted dim as the login window.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanleVex.App.Navigation;
using LanleVex.App.ViewModels;
using Telsavex.Core.Animations;

namespace LanleVex.App.Views
{
    /// <summary>
    ///     MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow
    {
        private MainViewModel? _viewModel;

        private int _dimCount;

        public MainWindow()
        {
            InitializeComponent();

            ContentArea.Content = PageFactory.CreateServiceEntry();
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Until Loaded, DataContext is not a MainViewModel, so hotkeys are ignored at the type
            // check in OnPreProcessInput.
            _viewModel = new MainViewModel(new Services.DialogService());
            DataContext = _viewModel;
        }


        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // PreProcessInput sees all input in the application, not just this window's, which is
            // why the handler checks IsActive.
            InputManager.Current.PreProcessInput += OnPreProcessInput;
        }

        private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            if (e.StagingItem.Input is not KeyEventArgs ke)
                return;

            if (ke.RoutedEvent != Keyboard.PreviewKeyDownEvent)
                return;

            if ((Keyboard.Modifiers & ModifierKeys.Alt) != ModifierKeys.Alt)
                return;

            if (!IsActive)
                return;

            if (DataContext is not MainViewModel vm)
                return;

            // While Alt is held, the key arrives as Key.System with the real key in SystemKey; for
            // example, Alt+S is read as S.
            var key = ke.Key == Key.System ? ke.SystemKey : ke.Key;

            // Marked handled only when the view model accepts the key; any other key continues
            // normal processing.
            if (vm.TryHandleHotKey(key))
                ke.Handled = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        public async Task NavigateToPage(UserControl page, bool isback = false)
        {
            // The state is updated before the animation, so CurrentPage already names the target
            // while the slide runs.
            App.State.CurrentPage = page;
            await PageTransitionHelper.SlideTransitionAsync(ContentArea, page, isback);
        }


        public void ShowDim(bool show)
        {
            if (show)
                _dimCount++;
            else
                _dimCount = Math.Max(0, _dimCount - 1);

            DimLayer.Visibility = _dimCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FocusOut(object sender, MouseButtonEventArgs e)
        {
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            Keyboard.ClearFocus();
        }
    }
}
