/*
 * Code-behind for the login window. The constructor creates the view model, sets it as the
 * DataContext, subscribes to its Ui signal and wires the input, link and key handlers. On Loaded,
 * saved settings fill in the user id and auto-login checkbox; if auto-login is stored with an id,
 * the window goes straight to the main window and skips the view model. Manual login sends the
 * trimmed field values to the view model, and the outcome comes back through UiHandler, which
 * marks the fields and shows a message. Editing either field clears that error state again.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using LanleVex.App.Navigation;
using LanleVex.App.ViewModels;
using Telsavex.Core.UiActions;
using Telsavex.Core.Utils;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using FocusManager = System.Windows.Input.FocusManager;

namespace LanleVex.App.Views
{
    /// <summary>
    ///     LoginWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoginWindow
    {
        /// <summary>
        /// The view model's Ui event is the only way login outcomes reach this window, so
        /// everything after a login attempt happens in UiHandler.
        /// </summary>
        private readonly LoginViewModel _loginViewModel;

        /// <summary>
        /// Counts ShowDim(true) calls that have not yet been matched by a ShowDim(false).
        /// </summary>
        private int _dimCount;

        /// <summary>
        ///     로그인 화면 로드.
        /// </summary>
        public LoginWindow()
        {
            InitializeComponent();

            _loginViewModel = new LoginViewModel();
            DataContext = _loginViewModel;
            _loginViewModel.Ui += UiHandler;


            // Both fields share one handler, so typing in either one clears the error marks left
            // by the previous attempt.
            UserIdBox.TextChanged += Input_TextChanged;
            PasswordBox.PasswordChanged += Input_TextChanged;

            LoginButton.Click += LoginButton_Click;

            SignupLink.Click += SignupLink_Click;
            FindAccountLink.Click += FindAccountLink_Click;


            UserIdBox.KeyDown += LoginView_KeyDown;
            PasswordBox.KeyDown += LoginView_KeyDown;


            Loaded += LoginWindow_Loaded;
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // ApplicationIdle runs LoadSettings only after higher-priority dispatcher work such as
            // layout and rendering has finished, so the window is already shown when the fields
            // are filled.
            Dispatcher.BeginInvoke(new Action(LoadSettings), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void LoadSettings()
        {
            var data = Telsavex.Core.Security.SecureSettings.Load();
            UserIdBox.Text = data.UserId;
            AutoLoginCheck.IsChecked = data.IsAutoLogin;
            ApplicationVersion.Content = "ver. " + Assembly.GetExecutingAssembly().GetName().Version;

            try
            {
                // Auto-login needs both the flag and a non-blank stored id. A blank or whitespace
                // id falls through to a manual login with the checkbox still ticked. The shared
                // app state is set directly here, so the view model's Login is never called.
                if (data.IsAutoLogin && !string.IsNullOrWhiteSpace(data.AutoLoginId))
                {
                    AutoLoginCheck.IsChecked = data.IsAutoLogin;

                    App.State.IsLogin = true;
                    App.State.CurrentUserId = data.AutoLoginId;
                    PageFactory.CreateMainWindow();
                }

                // Runs after auto-login as well. Any exception in this block is only logged, which
                // leaves the login window usable.
                Focus();
            }
            catch (Exception e)
            {
                LogManager.Instance.Log("AutoLogin Failed " + e.Message);
            }
        }


        private void UiHandler(object? sender, UiSignal<LoginEvents, object> s)
        {
            // Signals may be raised off the UI thread. Invoke blocks the raising thread until the
            // controls have been updated.
            Dispatcher.Invoke(() =>
            {
                switch (s.Event)
                {
                    case LoginEvents.LoginSucced:
                        // The main window opens only while a LoginWindow is the application's main
                        // window; otherwise the signal is ignored.
                        if (Application.Current.MainWindow is LoginWindow)
                            PageFactory.CreateMainWindow();
                        break;

                    case LoginEvents.IdEmpty:
                    case LoginEvents.PasswordEmpty:

                        // Both checks run. Because the user id is checked last, when both fields
                        // are empty both borders are marked and focus ends on the user id box.
                        if (PasswordBox.Password.Length == 0)
                        {
                            PasswordBorder.Tag = "Error";
                            PasswordBox.Focus();
                        }

                        if (UserIdBox.Text.Length == 0)
                        {
                            UserIdBorder.Tag = "Error";
                            UserIdBox.Focus();
                        }

                        // The empty-field cases show the same message text as Unauthorized.
                        ErrorMessageBlock.Text = "아이디/비밀번호가 일치하지 않습니다.";
                        ErrorMessageBlock.Visibility = Visibility.Visible;
                        break;

                    case LoginEvents.Unauthorized:
                        // Only the password is cleared, so the user id stays for the next try.
                        PasswordBox.Password = string.Empty;
                        PasswordBox.Focus();

                        ErrorMessageBlock.Text = "아이디/비밀번호가 일치하지 않습니다.";
                        ErrorMessageBlock.Visibility = Visibility.Visible;
                        break;

                    case LoginEvents.Exception:
                        ErrorMessageBlock.Text = "네트워크 통신이 원활하지않습니다.\r\n확인 후 다시 로그인해주세요.";
                        ErrorMessageBlock.Visibility = Visibility.Visible;
                        break;
                }
            });
        }


        private void Input_TextChanged(object sender, RoutedEventArgs e)
        {
            // ClearValue removes the local "Error" tag so the border falls back to its styled or
            // default Tag, instead of being set locally to something else.
            if (Equals(UserIdBorder.Tag, "Error"))
                UserIdBorder.ClearValue(TagProperty);
            if (Equals(PasswordBorder.Tag, "Error"))
                PasswordBorder.ClearValue(TagProperty);
            if (!string.IsNullOrWhiteSpace(ErrorMessageBlock.Text))
            {
                ErrorMessageBlock.Text = string.Empty;
                ErrorMessageBlock.Visibility = Visibility.Collapsed;
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var id = UserIdBox.Text.Trim();
            // Leading and trailing spaces are removed from the password as well as the id before
            // they are sent.
            var pw = PasswordBox.Password.Trim();
            // IsChecked is nullable; an indeterminate checkbox counts as unchecked.
            var auto = AutoLoginCheck.IsChecked ?? false;

            await _loginViewModel?.Login(id, pw, false, auto);
        }

        /// <summary>
        ///     엔터키 입력시 로그인 시도
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        private void LoginView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Raising Click sends Enter through the same LoginButton_Click path as a mouse
                // click. Marking it handled stops the key from being processed further.
                LoginButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                e.Handled = true;
            }
        }

        // Signup 텍스트를 마우스로 클릭할 경우 동작이벤트
        private void SignupLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.vendor-portal.example/signup");
        }

        // 가입한 이메일 확인 텍스트를 마우스로 클릭할 경우 동작이벤트
        private void FindAccountLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.vendor-portal.example/user/find-id-pw");
        }


        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // This acts on the application's main window, which is not necessarily this window.
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The window is hidden, not closed.
            Application.Current.MainWindow?.Hide();
        }


        /// <summary>
        /// The dim is reference-counted. Two show calls followed by one hide leave it visible, and
        /// extra hides are clamped at zero.
        /// </summary>
        public void ShowDim(bool show)
        {
            if (show)
                _dimCount++;
            else
                _dimCount = Math.Max(0, _dimCount - 1);

            DimLayer.Visibility = _dimCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DragPoint(object sender, MouseButtonEventArgs e) // 마우스의 끈을 잡은 상태로
        {
            // DragMove is valid only while the left button is held, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void FocusOut(object sender, MouseButtonEventArgs e)
        {
            // Clears both logical focus in this window's focus scope and keyboard focus.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            Keyboard.ClearFocus();
        }
    }
}
