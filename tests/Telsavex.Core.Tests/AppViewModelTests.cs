/*
 * Tests the login, service and notice view models and StringUtils.IsMatchKey without opening a
 * window. Each test starts after the same fresh login as ApiClientTests. The view models are
 * driven through their public async methods and judged by the events they raise or the collections
 * they fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LanleVex.App.ViewModels;
using Telsavex.Core.API;
using Telsavex.Core.Utils;
using Xunit;

namespace Telsavex.Core.Tests
{
    /// <summary>
    /// What of the program runs without WPF: the login and page view models over the stand-in
    /// backend, and the hot key match.
    /// </summary>
    public class AppViewModelTests
    {
        public AppViewModelTests()
        {
            _ = TestBackend.Server;
            new AuthClient().Login("demo", "demo1234").GetAwaiter().GetResult();
        }

        [Fact]
        public async Task Login_Raises_Its_Events_For_Empty_Fields_And_A_Wrong_Password()
        {
            var raised = new List<LoginEvents>();
            var viewModel = new LoginViewModel();
            // Only each signal's Event is recorded, in order, so the assert checks both which
            // events fire and their order.
            viewModel.Ui += (_, signal) => raised.Add(signal.Event);

            // Each call fails at a different check: an empty id, an empty password, then a
            // password the backend rejects.
            await viewModel.Login("", "pw", false, false);
            await viewModel.Login("demo", "", false, false);
            await viewModel.Login("demo", "wrong", false, false);

            Assert.Equal(new[] { LoginEvents.IdEmpty, LoginEvents.PasswordEmpty, LoginEvents.Unauthorized }, raised.ToArray());
        }

        [Fact]
        public void Hot_Key_Match()
        {
            Assert.True(StringUtils.IsMatchKey("1", Key.D1));
            Assert.True(StringUtils.IsMatchKey("1", Key.NumPad1));
            Assert.True(StringUtils.IsMatchKey("a", Key.A));
            Assert.True(StringUtils.IsMatchKey("F5", Key.F5));
            Assert.False(StringUtils.IsMatchKey("1", Key.D2));
            // A label that names no key matches none.
            Assert.False(StringUtils.IsMatchKey("사용 안함", Key.A));
        }

        [Fact]
        public void Service_Rows_From_Backend_Services()
        {
            // EndDate is built in the backend's text format, some days from now. 30.5 lands inside
            // day 30, so the remaining time still reads "30일" even though seconds pass during the
            // test.
            string At(double days) => DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");

            var usable = ServiceViewModel.ToItem(new ApiModels.Service { SubId = "A", EndDate = At(30.5), ServiceEndedYn = "N" });
            Assert.True(usable.IsUsed);
            Assert.False(usable.IsExpiring);
            Assert.Equal("30일", usable.RemainTimes);

            // An ended flag of "Y" or an end date in the past makes a row unusable. Two days left
            // counts as expiring, while 30.5 does not.
            Assert.False(ServiceViewModel.ToItem(new ApiModels.Service { EndDate = At(30), ServiceEndedYn = "Y" }).IsUsed);
            Assert.False(ServiceViewModel.ToItem(new ApiModels.Service { EndDate = At(-1), ServiceEndedYn = "N" }).IsUsed);
            Assert.True(ServiceViewModel.ToItem(new ApiModels.Service { EndDate = At(2), ServiceEndedYn = "N" }).IsExpiring);
        }

        [Fact]
        public async Task Service_List_Appends_The_Second_Page_Once()
        {
            var viewModel = new ServiceViewModel();
            // The first page holds 20 rows. The two LoadServicesMore calls together add only the 5
            // left, so the second call must not append them again.
            await viewModel.LoadServices(1, 20);
            Assert.Equal(20, viewModel.Services.Count);

            await viewModel.LoadServicesMore();
            await viewModel.LoadServicesMore();
            Assert.Equal(25, viewModel.Services.Count);
            Assert.False(viewModel.Services.Single(s => s.SubId == "SUB0004").IsUsed);
        }

        [Fact]
        public async Task Notice_List_Marks_New_Notices()
        {
            var viewModel = new NoticeViewModel();
            await viewModel.LoadNotices();

            Assert.Equal(20, viewModel.Notices.Count);
            Assert.Equal(new int?[] { 25 }, viewModel.Notices.Where(n => n.IsNew).Select(n => n.No).ToArray());
        }
    }
}
