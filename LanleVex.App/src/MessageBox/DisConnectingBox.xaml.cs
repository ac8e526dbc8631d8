/*
 * A progress box without buttons that is shown while disconnecting and centres itself on its owner
 * after Loaded. It closes only through Close_Box or by closing the window directly.
 */
using System.Windows;

namespace LanleVex.App.Views.MessageBox
{
    /// <summary>
    /// DisConnectingBox.xaml에 대한 상호 작용 논리
    /// </summary>
    
    public partial class DisConnectingBox : Window
    {
        public DisConnectingBox(Window owner = null)
        {
            InitializeComponent();

            this.ShowInTaskbar = false;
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

        /// <summary>
        /// Lets the code that opened the box dismiss it once disconnecting finishes.
        /// </summary>
        public void Close_Box()
        {
            Close();
        }
    }
}
