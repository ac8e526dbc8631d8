/*
 * Shows modal alert and confirm boxes and modeless connecting/disconnecting boxes over whatever
 * Application.Current.MainWindow is at call time, and dims that window while a box is open. The
 * two progress boxes live in static fields. Every DialogService instance therefore shares them,
 * and a second Show call is ignored until the matching Close.
 */
using System.Windows;
using LanleVex.App.Services.Interface;
using LanleVex.App.Views;
using LanleVex.App.Views.MessageBox;

namespace LanleVex.App.Services
{
    /// <summary>
    ///     현재 메인 창을 소유자로 상자를 띄우고, 열려 있는 동안 창을 어둡게 함
    /// </summary>
    public class DialogService : IDialogService
    {
        private static ConnectingBox? _connectingBox;
        private static DisConnectingBox? _disConnectingBox;

        /// <summary>
        /// Read on each call, so after a logout or a reopen the boxes attach to the current window.
        /// </summary>
        private static Window Owner => Application.Current.MainWindow;

        /// <summary>
        /// A window that is neither MainWindow nor LoginWindow is not dimmed, but the box still
        /// opens.
        /// </summary>
        private static void ShowDim(bool show)
        {
            if (Owner is MainWindow main)
                main.ShowDim(show);
            else if (Owner is LoginWindow login)
                login.ShowDim(show);
        }

        public void ShowAlert(string title, string message)
        {
            ShowDim(true);
            new AlertBox(new[] { title, message }, Owner).ShowDialog();
            ShowDim(false);
        }

        public bool ShowConfirm(string title, string message)
        {
            // Result holds the user's choice once ShowDialog has returned.
            var box = new ConfirmBoxType2(new[] { title, message }, Owner);
            ShowDim(true);
            box.ShowDialog();
            ShowDim(false);
            return box.Result;
        }

        public void ShowConnecting()
        {
            // Repeated Connecting and ReConnecting notices reuse the open box instead of stacking
            // new ones.
            if (_connectingBox != null) return;
            _connectingBox = new ConnectingBox(Owner);
            ShowDim(true);
            _connectingBox.Show();
        }

        public void CloseConnecting()
        {
            if (_connectingBox == null) return;
            _connectingBox.Close_Box();
            // Cleared after closing, so the next ShowConnecting creates a fresh box.
            _connectingBox = null;
            ShowDim(false);
        }

        public void ShowDisconnecting()
        {
            if (_disConnectingBox != null) return;
            _disConnectingBox = new DisConnectingBox(Owner);
            ShowDim(true);
            _disConnectingBox.Show();
        }

        public void CloseDisconnecting()
        {
            if (_disConnectingBox == null) return;
            _disConnectingBox.Close_Box();
            _disConnectingBox = null;
            ShowDim(false);
        }
    }
}
