/*
 * Tests the auth, service, notice, update and connect clients and SettingManager over HTTP. xUnit
 * builds a new instance for each test, so the constructor touches TestBackend.Server and logs in
 * as demo before every test. Several tests also write files into the base directory and change the
 * saved settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telsavex.Core.API;
using Telsavex.Core.Security;
using Telsavex.Core.Utils;
using Xunit;

namespace Telsavex.Core.Tests
{
    /// <summary>
    /// The clients the pages and the start call, against the stand-in backend after a login.
    /// </summary>
    public class ApiClientTests
    {
        public ApiClientTests()
        {
            // A bare property read is not a valid C# statement, so the discard is needed for it to
            // compile. The read is wanted only for what the getter does.
            _ = TestBackend.Server;
            // Constructors cannot await, so the async login is blocked on here.
            new AuthClient().Login("demo", "demo1234").GetAwaiter().GetResult();
        }

        [Fact]
        public async Task Service_Detail_Of_An_Ended_Subscription()
        {
            var detail = await new ServiceClient().GetServiceDetail("SUB0004");
            Assert.True(detail.Status);
            Assert.Equal("Y", detail.Data!.ServiceEndedYn);
        }

        [Fact]
        public async Task Requests_Without_A_Login_Are_Refused()
        {
            // After Logout, the client is expected to report Status false with an empty, non-null
            // Data list instead of throwing.
            new AuthClient().Logout();
            var list = await new ServiceClient().FetchServices();
            Assert.False(list.Status);
            Assert.Empty(list.Data);
        }

        [Fact]
        public async Task Notice_Details_Including_One_That_Says_Error()
        {
            var client = new NoticeClient();
            var detail = await client.FetchNoticeDetail(23);
            Assert.Equal("guide.pdf", detail!.Data!.FileInfos.Single().FileName);
            Assert.Equal("Error 코드 안내", detail.Data.NextNoticeData!.Title);

            // Notice 24 has "Error" in its body; this checks that such content still comes back as
            // ordinary data.
            var errorNotice = await client.FetchNoticeDetail(24);
            Assert.Contains("Error 691", errorNotice!.Data!.Content);

            // An unknown notice number is expected to give null, not a response object with Status
            // false.
            Assert.Null(await client.FetchNoticeDetail(999));
        }

        [Fact]
        public async Task Version_Check_Before_A_Login_And_Updater_Hand_Off()
        {
            new AuthClient().Logout();
            var version = await new UpdateClient().GetVersion();
            Assert.Equal("1.0.0.0", version!.Version);

            // After the set number of update tries the new updater replaces the old one
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The new updater is placed as the name plus ".exe_new", and UpdateCount is set to 1
            // so the check takes the hand-off path. Afterwards the count is expected back at 0.
            File.WriteAllText(Path.Combine(baseDir, "TestUpdater.exe_new"), "new");
            SecureSettings.Update(s => s.UpdateCount = 1);

            await new SettingManager("LanleVex").CheckForUpdatesAsync("TestUpdater");

            Assert.Equal("new", File.ReadAllText(Path.Combine(baseDir, "TestUpdater.exe")));
            Assert.Equal(0, SecureSettings.Load().UpdateCount);
        }

        [Fact]
        public void Old_File_Clean_Up()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var oldDir = Path.Combine(baseDir, "OldVersion", "Sub");
            Directory.CreateDirectory(oldDir);
            File.WriteAllText(Path.Combine(oldDir, "old.dll"), "old");
            // A read-only file inside a subfolder checks that the folder is still removed when it
            // holds such a file.
            File.SetAttributes(Path.Combine(oldDir, "old.dll"), FileAttributes.ReadOnly);
            File.WriteAllText(Path.Combine(baseDir, "old.txt"), "old");
            File.WriteAllText(Path.Combine(baseDir, "old.log"), "old");

            var manager = new SettingManager("LanleVex");
            manager.DeleteCurrentDirectoryFilesSafe("OldVersion");
            manager.DeleteCurrentDirectoryFilesSafe("old.log", isDirectory: false);
            // The list mixes an empty name, a missing file and a real file. DeleteFiles is
            // expected to skip the first two without throwing and remove old.txt.
            manager.DeleteFiles(new[] { "", "missing.txt", "old.txt" });

            Assert.False(Directory.Exists(Path.Combine(baseDir, "OldVersion")));
            Assert.False(File.Exists(Path.Combine(baseDir, "old.txt")));
            Assert.False(File.Exists(Path.Combine(baseDir, "old.log")));
        }

        [Fact]
        public async Task OpenVpn_Config_Is_Written_Once_Per_Line()
        {
            var (accessInfo, certPath) = await new ConnectClient().RequestVpnAccess(Constants.VPNProtocol.OpenVPN, "SUB0013");

            Assert.Contains("\r\n", accessInfo!.Cert);
            var written = File.ReadAllText(certPath);
            // Cert already uses CRLF, so "\r\r" in the written file would show that each CRLF was
            // turned into CR CR LF.
            Assert.DoesNotContain("\r\r", written);
            Assert.Contains("remote 127.0.0.1 1194" + Environment.NewLine, written);
        }
    }
}
