using LanleVex.App.ViewModels;

namespace LanleVex.App.Views
{
    /// <summary>
    ///     NoticeDetailView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class NoticeDetailView
    {
        private NoticeDetailViewModel _vm;

        /// <summary>
        ///     코드에서 생성자 호출
        /// </summary>
        /// <param name="noticeId"></param>
        public NoticeDetailView(int noticeId)
        {
            InitializeComponent();

            _vm = new NoticeDetailViewModel(noticeId);
            DataContext = _vm;

            // The RichTextBox is handed to the view model only once the view has loaded, right
            // before the notice content is loaded into it.
            Loaded += async (_, _) =>
            {
                _vm.RichTextBox = RichText;
                await _vm.LoadNotice();
            };
        }
    }
}
