using System.Windows.Controls;

namespace LanleVex.App.Views.MessageBox
{
    /// <summary>
    ///     목록 화면이 불러오는 동안 덮는 표시; 화면 view model 의 IsLoading 을 따름
    /// </summary>
    public partial class Loading : UserControl
    {
        public Loading()
        {
            InitializeComponent();
        }
    }
}
