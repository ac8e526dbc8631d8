/*
 * A confirm box like ConfirmBoxType1 without the id argument. It fills its title and message from
 * the first two entries of contents and centres on the owner after Loaded. Result records which
 * button closed it: true for Confirm and false for Cancel.
 */
using System.Windows;

namespace LanleVex.App.Views.MessageBox
{
    /// <summary>
    /// ConfirmBoxType2.xaml에 대한 상호 작용 논리
    /// </summary>

    public partial class ConfirmBoxType2 : Window
    {
        /// <summary>
        /// Stays false unless Confirm is clicked, including when the box is closed from its title
        /// bar.
        /// </summary>
        public bool Result { get; private set; }

        public ConfirmBoxType2(string[] contents, Window owner = null)
        {
            InitializeComponent();

            this.ShowInTaskbar = false;
            if (owner != null) this.Owner = owner;
            this.Loaded += (_, __) =>
            {
                UpdatePosition();
            };

            // A null or one-element contents array throws before the box can be shown.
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
            // Example: an owner at Top 50 with height 600 and a box 200 high gives 50 + (600 -
            // 200) / 2 = 250.
            this.Top = Owner.Top + (Owner.ActualHeight - this.ActualHeight) / 2;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }
    }
}
