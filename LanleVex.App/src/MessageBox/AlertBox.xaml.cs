using System.Windows;

namespace LanleVex.App.Views.MessageBox
{
    /// <summary>
    /// AlertBox.xaml에 대한 상호 작용 논리
    /// </summary>

    public partial class AlertBox : Window
    {
        /// <summary>
        /// Sets Owner like the other boxes, so the box is centred on it. The title and message
        /// are left empty.
        /// </summary>
        public AlertBox(Window owner = null)
        {
            InitializeComponent();

            this.ShowInTaskbar = false;
            if (owner != null) this.Owner = owner;
            this.Loaded += (_, __) =>
            {
                UpdatePosition();
            };
        }
        /// <summary>
        /// contents must have at least two entries: title first, then message.
        /// </summary>
        public AlertBox(string[] contents, Window owner = null)
        {
            InitializeComponent();

            this.ShowInTaskbar = false;
            if (owner != null) this.Owner = owner;
            this.Loaded += (_, __) =>
            {
                UpdatePosition();
            };

            titleBlock.Text = contents[0];
            messageBlock.Text = contents[1];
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
        /// DialogResult can only be set when the box was opened with ShowDialog; setting it after a
        /// plain Show throws InvalidOperationException.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
