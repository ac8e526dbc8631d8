using System.Windows;
using System.Windows.Controls;
using LanleVex.App.Views;

namespace LanleVex.App.Navigation
{
    /// <summary>
    ///     메인 창과 첫 페이지 생성
    /// </summary>
    public static class PageFactory
    {
        /// <summary>
        ///     MainWindow 를 프로그램의 메인 창으로 열고 로그인 창을 닫음
        /// </summary>
        public static void CreateMainWindow()
        {
            var loginWindow = Application.Current.MainWindow;
            var mainWindow = new MainWindow();

            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            loginWindow?.Close();
        }

        /// <summary>
        ///     첫 페이지: 서비스 목록
        /// </summary>
        public static UserControl CreateServiceEntry()
        {
            return new ServiceView();
        }
    }
}
