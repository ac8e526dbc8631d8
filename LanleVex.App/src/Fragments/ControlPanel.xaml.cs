using System.Windows;
using System.Windows.Controls;

namespace LanleVex.App.Views.Fragments
{
    /// <summary>
    ///     제목 표시줄의 최소화 / 닫기 버튼; 창이 처리기를 걸면 그것을, 아니면 자기 창을 최소화 / 숨김
    /// </summary>
    public partial class ControlPanel : UserControl
    {
        public event RoutedEventHandler? MinimizeClick;
        public event RoutedEventHandler? CloseClick;

        public ControlPanel()
        {
            InitializeComponent();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (MinimizeClick != null)
                MinimizeClick(sender, e);
            else if (Window.GetWindow(this) is Window window)
                window.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // 닫기는 숨기기만 함: 트레이 아이콘으로 다시 열 수 있음
            if (CloseClick != null)
                CloseClick(sender, e);
            else
                Window.GetWindow(this)?.Hide();
        }
    }
}
