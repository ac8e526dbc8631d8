/*
 * A progress box for a VPN connection attempt that centres itself on its owner once loaded. Cancel
 * asks the VpnConnection singleton to disconnect but leaves the box open. The code that opened the
 * box closes it through Close_Box.
 */
using Telsavex.Core.Services;
using System.Threading.Tasks;
using System.Windows;

namespace LanleVex.App.Views.MessageBox
{
    /// <summary>
    /// ConnectingBox.xaml에 대한 상호 작용 논리
    /// </summary>

    public partial class ConnectingBox : Window
    {
        public ConnectingBox(Window owner = null)
        {
            InitializeComponent();

            this.ShowInTaskbar = false;
            // Assigned even when null; UpdatePosition then returns early and the window keeps its
            // default placement.
            this.Owner = owner;
            this.Loaded += (_, __) =>
            {
                UpdatePosition();
            };
        }

        private void UpdatePosition()
        {
            if (Owner == null)
                return;

            // Owner 기준 중앙 배치
            this.UpdateLayout(); // 강제 레이아웃 계산
            this.Left = Owner.Left + (Owner.ActualWidth - this.ActualWidth) / 2;
            this.Top = Owner.Top + (Owner.ActualHeight - this.ActualHeight) / 2;
        }

        private async void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Runs the disconnect on the thread pool and awaits it, so the UI thread stays
            // responsive while the box remains shown.
            await Task.Run(() => VpnConnection.Instance.DisconnectAsync());
        }

        public void Close_Box()
        {
            Close();
        }
    }
}
