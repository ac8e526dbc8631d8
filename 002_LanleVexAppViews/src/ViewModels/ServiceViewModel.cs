using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Telsavex.Core.API;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;

namespace LanleVex.App.ViewModels
{
    /// <summary>
    ///     서비스(구독) 목록; 스크롤이 끝에 닿으면 다음 페이지를 덧붙임
    /// </summary>
    public class ServiceViewModel : ViewModelBase
    {
        private readonly ServiceClient _serviceClient = new ServiceClient();
        private bool _isLoading;
        private int _page;
        private int _size = 20;
        private int _totalPages;

        public ObservableCollection<ServiceItemModel> Services { get; } = new ObservableCollection<ServiceItemModel>();

        public bool IsLoading
        {
            get => _isLoading;
            private set => Set(ref _isLoading, value);
        }

        public bool IsMoreLoading { get; private set; }

        /// <summary>
        ///     page 1 은 목록을 새로 채우고, 그 뒤 페이지는 덧붙임
        /// </summary>
        public async Task LoadServices(int page, int size)
        {
            IsLoading = true;
            var response = await _serviceClient.FetchServices(page, size);

            if (page == 1)
                Services.Clear();
            foreach (var service in response.Data ?? new())
                Services.Add(ToItem(service));

            _page = page;
            _size = size;
            _totalPages = response.Pagination?.TotalPages ?? 0;
            IsLoading = false;
        }

        /// <summary>
        ///     남은 페이지가 있으면 다음 페이지
        /// </summary>
        public async Task LoadServicesMore()
        {
            if (IsMoreLoading || _page >= _totalPages)
                return;

            IsMoreLoading = true;
            await LoadServices(_page + 1, _size);
            IsMoreLoading = false;
        }

        /// <summary>
        ///     종료되었거나 만료된 구독은 쓸 수 없음; 만료 3일 전부터 임박 표시
        /// </summary>
        public static ServiceItemModel ToItem(ApiModels.Service service)
        {
            var isUsed = service.ServiceEndedYn != "Y" && !DateUtils.IsExpired(service.EndDate);
            var isCurrent = VpnConnection.Instance?.IsConnected == true && VpnConnection.Instance.Session?.SubId == service.SubId;

            return new ServiceItemModel
            {
                SubId = service.SubId,
                SrvType = service.SrvType,
                PayType = service.PayType,
                EndDate = DateUtils.ToFormat(service.EndDate, "yyyy.MM.dd HH:mm"),
                RemainTimes = DateUtils.GetRemainTime(service.EndDate),
                PubIp = service.PubIp ?? "-",
                IsUsed = isUsed,
                IsExpiring = isUsed && DateUtils.IsReachedIncludingNDays(service.EndDate, 3),
                IsConnected = isCurrent,
                IsCurrnectConnected = isCurrent
            };
        }
    }
}
