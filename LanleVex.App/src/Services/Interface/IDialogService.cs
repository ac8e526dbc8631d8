namespace LanleVex.App.Services.Interface
{
    /// <summary>
    ///     메인 창 위에 띄우는 알림 / 확인 / 연결 중 / 해제 중 상자
    /// </summary>
    public interface IDialogService
    {
        void ShowAlert(string title, string message);

        /// <summary>
        ///     확인을 누르면 true
        /// </summary>
        bool ShowConfirm(string title, string message);

        void ShowConnecting();
        void CloseConnecting();
        void ShowDisconnecting();
        void CloseDisconnecting();
    }
}
