/*
 * Paged subscription list fed by FetchServices. ToItem turns a server record into the display
 * model and decides whether the subscription can be used; the detail page and the connect path use
 * it too.
 */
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
    public class ServiceViewModel : PagedListViewModel<ApiModels.Service, ServiceItemModel>
    {
        private readonly ServiceClient _serviceClient = new ServiceClient();

        public ObservableCollection<ServiceItemModel> Services => Items;

        public Task LoadServices(int page, int size) => LoadPage(page, size);

        public Task LoadServicesMore() => LoadMore();

        protected override Task<ApiModels.ListResponse<ApiModels.Service>> Fetch(int page, int size) => _serviceClient.FetchServices(page, size);

        protected override ServiceItemModel Convert(ApiModels.Service source) => ToItem(source);

        /// <summary>
        ///     종료되었거나 만료된 구독은 쓸 수 없음; 만료 3일 전부터 임박 표시
        /// </summary>
        public static ServiceItemModel ToItem(ApiModels.Service service)
        {
            // Usable means not ended ("Y") and not past EndDate; for example, ServiceEndedYn "N"
            // with a future EndDate is usable.
            var isUsed = service.ServiceEndedYn != "Y" && !DateUtils.IsExpired(service.EndDate);
            // Marked current only when connected and the session's SubId matches; the value is
            // computed once here and does not update on its own.
            var isCurrent = VpnConnection.Instance?.IsConnected == true && VpnConnection.Instance.Session?.SubId == service.SubId;

            // IsExpiring requires isUsed, so an expired subscription is never also shown as
            // expiring; a null PubIp is shown as "-".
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
                IsCurrentConnected = isCurrent
            };
        }
    }
}
