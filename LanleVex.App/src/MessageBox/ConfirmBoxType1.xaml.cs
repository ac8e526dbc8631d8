/*
 * A yes/no box that takes its title from contents[0] and its message from contents[1], and centres
 * itself on its owner once loaded. Confirm sets Result to true and Cancel sets it to false before
 * closing, so the caller reads Result after the box closes.
 */
using System.Windows;

namespace LanleVex.App.Views.MessageBox
{
    /// <summary>
    /// ConfirmBoxType1.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ConfirmBoxType1 : Window
    {
        /// <summary>
        /// Defaults to false, so closing the box any other way reads the same as Cancel.
        /// </summary>
        public bool Result { get; private set; }

        public ConfirmBoxType1(string id, string[] contents, Window owner = null)
        {
            InitializeComponent();

            this.ShowInTaskbar = false;
            if (owner != null) this.Owner = owner;
            this.Loaded += (_, __) =>
            {
                UpdatePosition();
            };

            // contents needs at least two entries; a shorter array throws IndexOutOfRangeException
            // here.
            titleBlock.Text = contents[0];
            messageBlock.Text = contents[1];
        }

        private void UpdatePosition()
        {
            if (Owner == null)
                return;

            // Owner 기준 중앙 배치
            this.UpdateLayout(); // 강제 레이아웃 계산
            // Example: an owner at Left 100 with width 800 and a box 400 wide gives 100 + (800 -
            // 400) / 2 = 300.
            this.Left = Owner.Left + (Owner.ActualWidth - this.ActualWidth) / 2;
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
