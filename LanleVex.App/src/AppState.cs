/*
 * Holds the app-wide current page, login flag and user id, and raises PropertyChanged on each
 * assignment so bound views and subscribers refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace LanleVex.App
{
    /// <summary>
    ///     현재 페이지와 로그인 상태; NavigationPanel 이 PropertyChanged 를 구독
    /// </summary>
    public sealed class AppState : INotifyPropertyChanged
    {
        private UserControl? _currentPage;
        private bool _isLogin;
        private string? _currentUserId;

        public event PropertyChangedEventHandler? PropertyChanged;

        public UserControl? CurrentPage
        {
            get => _currentPage;
            set => Set(ref _currentPage, value);
        }

        public bool IsLogin
        {
            get => _isLogin;
            set => Set(ref _isLogin, value);
        }

        public string? CurrentUserId
        {
            get => _currentUserId;
            set => Set(ref _currentUserId, value);
        }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged; CallerMemberName
        /// supplies the property name.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
