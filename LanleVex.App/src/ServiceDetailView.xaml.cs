/*
 * Hosts a service detail page for one subscription id: it creates the view model with a dialog
 * service, subscribes its events and loads on Loaded, unsubscribes on Unloaded, and logs
 * construction errors.
 */
using System;
using LanleVex.App.Services;
using LanleVex.App.ViewModels;
using Telsavex.Core.Utils;

namespace LanleVex.App.Views
{
    /// <summary>
    ///     ServiceDetailView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ServiceDetailView
    {
        private ServiceDetailViewModel _vm;

        public ServiceDetailView(string subId) // 코드에서 생성자 호출
        {
            try
            {
                InitializeComponent();

                _vm = new ServiceDetailViewModel(subId, new DialogService());
                DataContext = _vm;

                // The Subscribe/Unsubscribe pair follows every load and unload, so the view can be
                // removed and shown again.
                Loaded += async (_, _) =>
                {
                    _vm.SubscribeEvents();
                    await _vm.LoadService();
                };
                Unloaded += (_, _) => { _vm.UnSubscribeEvents(); };
            }
            catch (Exception e)
            {
                // Construction failures are only logged, so the view may appear without a
                // DataContext.
                LogManager.Instance.Log("Exception:::: " + e.Message);
            }
        }
    }
}
