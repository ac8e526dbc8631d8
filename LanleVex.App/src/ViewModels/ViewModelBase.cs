/*
 * Base for view models: Set stores a value and always raises PropertyChanged, while
 * OnPropertyChanged lets setters that do more work raise it themselves.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanleVex.App.ViewModels
{
    /// <summary>
    ///     PropertyChanged 를 알리는 view model 기반
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            field = value;
            OnPropertyChanged(name);
        }

        /// <summary>
        /// When no name is given, CallerMemberName supplies the calling member's name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
