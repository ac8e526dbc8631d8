/*
 * Starts the WPF application. OnStartup fills SecureSettings.Options from the app.config
 * appSettings and the assembly version, then initializes the VPN engine with the brand name,
 * starts the named-pipe command server, creates the tray icon, shows the login window, and only
 * then awaits the update check. Options must be set before anything else runs, because the VPN
 * engine, the tray text, the API clients and the settings page all read it. CLI commands from the
 * pipe are moved onto the dispatcher and dropped until State.IsLogin is true. The tray menu
 * reopens a window, logs out or shuts down.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using LanleVex.App.ViewModels;
using LanleVex.App.Views;
using Telsavex.Core.API;
using Telsavex.Core.Models;
using Telsavex.Core.Security;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace LanleVex.App
{
    /// <summary>
    ///     프로그램 시작: 설정, VPN 엔진, CLI 명령 수신, 업데이트 확인, 로그인 화면
    /// </summary>
    public partial class App
    {
        /// <summary>
        ///     화면 전체가 공유하는 상태
        /// </summary>
        public static AppState State { get; } = new AppState();

        /// <summary>
        /// Created together with the App instance, but it delivers nothing until OnStartup
        /// subscribes to it and starts it.
        /// </summary>
        private readonly CommandPipeServer _commandPipeServer = new CommandPipeServer();
        /// <summary>
        /// Null until CreateTrayIcon runs. OnExit disposes it so the icon leaves the notification
        /// area.
        /// </summary>
        private NotifyIcon? _notifyIcon;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // AppSettings returns null for a missing key, so these options can hold null values;
            // ApiClient.Domain, for example, then falls back to an empty string.
            var settings = ConfigurationManager.AppSettings;
            // DefaultConnectSelected "1" and DefaultDisConnectSelected "2" are the hotkey names
            // used when the user has saved none; both are entries of HotKeys.Choices.
            SecureSettings.Options = new SecureOptions
            {
                Entropy = Encoding.UTF8.GetBytes("LanleVex.App.SecureSettings"),
                BrandName = settings["BrandName"],
                HomeURL = settings["HomeURL"],
                AdmURL = settings["AdmURL"],
                PingTarget = settings["PingTarget"],
                InternetCheckURL = settings["InternetCheckURL"],
                DefaultConnectSelected = "1",
                DefaultDisConnectSelected = "2",
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString()
            };

            // Reads BrandName, so it must follow the Options assignment. It also runs before any
            // window is created, and those windows build view models that use
            // VpnConnection.Instance.
            VpnConnection.Initialize(SecureSettings.Options.BrandName);

            // TelsavexCli connect [protocol] / TelsavexCli <subId> connect <protocol> / TelsavexCli disconnect
            _commandPipeServer.ReceiveCommand += CommandPipeServer_ReceiveCommand;
            // The handler is attached before Start, so a command that arrives as soon as the pipe
            // opens still reaches CommandPipeServer_ReceiveCommand.
            _commandPipeServer.Start("TelsavexCliPipe", "TelsavexCli");
            _commandPipeServer.TxtCommandReceive();

            CreateTrayIcon();
            // WPF assigns the first window created to Application.MainWindow, which DialogService
            // and ShowMainWindow then rely on.
            new LoginWindow().Show();

            // Awaited only after the login window is shown, so a slow update check never delays
            // the UI.
            await new SettingManager(SecureSettings.Options.BrandName).CheckForUpdatesAsync("Updater");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposing the tray icon removes it from the notification area instead of leaving a
            // stale icon behind.
            _notifyIcon?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        ///     닫기 버튼은 창을 숨기기만 하므로 트레이 아이콘으로 다시 열거나 종료
        /// </summary>
        private void CreateTrayIcon()
        {
            // Shown right away, so the app stays reachable even while every window is hidden.
            _notifyIcon = new NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = SecureSettings.Options.BrandName,
                Visible = true
            };
            // Double-click and the open menu item both go through ShowMainWindow.
            _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();
            _notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            _notifyIcon.ContextMenuStrip.Items.Add("열기", null, (_, _) => ShowMainWindow());
            _notifyIcon.ContextMenuStrip.Items.Add("로그아웃", null, (_, _) => Logout());
            _notifyIcon.ContextMenuStrip.Items.Add("종료", null, (_, _) => Shutdown());
        }

        private void ShowMainWindow()
        {
            // 시스템 닫기(Alt+F4)로 닫힌 창은 다시 보일 수 없으므로 새 창: 로그인 중이면 메인, 아니면 로그인
            if (MainWindow == null || !Windows.OfType<Window>().Contains(MainWindow))
            {
                // Clears the page left over from the closed window before a replacement window is
                // built.
                State.CurrentPage = null;
                MainWindow = State.IsLogin ? new Views.MainWindow() : new LoginWindow();
            }

            var window = MainWindow;
            // Show brings back a hidden window, Normal restores a minimized one, and Activate
            // moves it to the front.
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
        }

        /// <summary>
        ///     토큰과 자동 로그인을 지우고 로그인 화면으로
        /// </summary>
        private void Logout()
        {
            // Choosing the tray logout item before login does nothing.
            if (!State.IsLogin) return;

            // The server is told first. The saved auto-login is then cleared, so the next start
            // shows the login form without an automatic attempt.
            new AuthClient().Logout();
            SecureSettings.Update(s =>
            {
                s.IsAutoLogin = false;
                s.AutoLoginId = null;
            });
            // With IsLogin false, CLI commands are ignored again, and ShowMainWindow rebuilds a
            // LoginWindow instead of the main window.
            State.IsLogin = false;
            State.CurrentUserId = null;
            State.CurrentPage = null;

            // The old window is kept in a local and closed only after the new one is shown, so at
            // least one window stays open the whole time.
            var mainWindow = MainWindow;
            MainWindow = new LoginWindow();
            MainWindow.Show();
            mainWindow?.Close();
        }

        /// <summary>
        ///     CLI 명령은 로그인 후에만 처리
        /// </summary>
        private void CommandPipeServer_ReceiveCommand(object? sender, CommandModel command)
        {
            // Pipe events may arrive on any thread. InvokeAsync runs the login check and the VPN
            // call on the dispatcher, where App.State and the windows may be touched.
            Dispatcher.InvokeAsync(async () =>
            {
                if (!State.IsLogin)
                {
                    LogManager.Instance.Log("CLI command ignored before login: " + command.Cmd);
                    return;
                }

                // Cmd is compared case-insensitively, and any command other than connect or
                // disconnect is dropped. For connect, a missing SubId or protocol is filled in by
                // ConnectSubscriptionAsync.
                if ("connect".Equals(command.Cmd, StringComparison.OrdinalIgnoreCase))
                    await MainViewModel.ConnectSubscriptionAsync(command.SubId, command.Protocol);
                else if ("disconnect".Equals(command.Cmd, StringComparison.OrdinalIgnoreCase))
                    await VpnConnection.Instance.DisconnectAsync();
            });
        }
    }
}
