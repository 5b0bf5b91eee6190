using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.ViewModel.IPCamPage;
using Xunit;
using static SyvoTra.Tests.HttpApiTests;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The IP camera jobs below their WPF pages, against the stand-in box: the day brief's view
    /// model, the active camera and its playback links, else (the add steps reach WPF) the calls
    /// the pages make and the items they read. The history, the settings, the clips and the live
    /// tab reach their results only through WPF: they have no test here.
    /// </summary>
    public class IPCamTests : IClassFixture<HttpApiTests.StandIn>, IDisposable
    {
        readonly HttpApiTests.StandIn s;
        readonly FCInfo box;

        public IPCamTests(HttpApiTests.StandIn standIn)
        {
            s = standIn;
            box = s.Info.shallowCopy();
            box.uuid = "ipcam-tests-box";
            box.httpPort = s.Server.HttpPort;
        }

        public void Dispose()
        {
            IPCamManager.Instance.clearActiveCamDevice();
            serverInfoManager.instance.ActiveServer = null;
            serverInfoManager.instance.serverDic.Remove(box.uuid);
        }

        /// <summary>
        /// A camera added by address (IPCamManualAddCameraPage), with the box's recording of it and
        /// the made ones given as yyyyMMddHHmmss (UTC).
        /// </summary>
        string AddCamera(string ip, params string[] recordings)
        {
            JObject added = Call(cb => ZendafenAPI.manualAddIPCam(s.Info, "StandIn", "IPC-1", ip, "80", "admin", "pw", cb));
            Assert.Equal(0, added.GetValue("rtn", -1));
            string uid = added.GetValue("UID", "");
            foreach (string r in recordings)
            {
                File.WriteAllBytes(Path.Combine(s.Root, ".standin", "ipcam", uid, r + ".mp4"), new byte[] { 1, 2, 3 });
            }
            return uid;
        }

        IPCamDeviceItem Listed(string uid)
        {
            JObject list = Call(cb => ZendafenAPI.getAddedCamList(s.Info, cb));
            return list["cam_list"].Select(c => IPCamDeviceItem.factory((JObject)c, box.uuid, 0, list.GetValue<int>("time_offset", 0))).SingleOrDefault(c => c.UID == uid);
        }

        [Fact]
        public void AddsAFoundCameraWithItsAccount()
        {
            // IPCamAddCameraPageViewModel.getUnbindedDevices, then IPCamAuthPageViewModel.addCamera.
            JObject found = Call(cb => ZendafenAPI.getCamList(s.Info, cb));
            IPCamDeviceItem cam = IPCamDeviceItem.factoryByDiscover((JObject)found["Devices"].First(), box.uuid);
            Assert.NotEqual("", cam.XAddr);
            Assert.Equal(0, Call(cb => ZendafenAPI.addCam(s.Info, cam.UID, "admin", "pw", cam.XAddr, cb)).GetValue("rtn", -1));

            Assert.Equal("backup", Listed(cam.UID).Status);

            // Only the owner's login asks for the list (others get no request and no reply).
            FCInfo member = s.Info.shallowCopy();
            member.username = "member";
            Assert.Null(ZendafenAPI.getAddedCamList(member, (j, h, w) => { }));
        }

        [Fact]
        public void ActiveCameraIsChosenByPlaceOrUidAndLeadsItsPlaybackLinks()
        {
            serverInfoManager.instance.ActiveServer = box;
            var a = new IPCamDeviceItem { UID = "cam-a", ServerUid = box.uuid };
            var b = new IPCamDeviceItem { UID = "cam-b", ServerUid = box.uuid };
            IPCamManager.Instance.updateCamList(new ObservableCollection<IPCamDeviceItem> { a, b }, box.uuid);

            Assert.Equal("", ZendafenAPI.getURLOfRegularLinkID("cam-a/x.mp4"));
            IPCamManager.Instance.setActiveCamDevice(1);
            Assert.Same(b, IPCamManager.Instance.activeCam);
            Assert.Equal("http://127.0.0.1:" + s.Server.HttpPort + "/ipcam99/cam-b/x.mp4", ZendafenAPI.getURLOfRegularLinkID("cam-b/x.mp4"));
            Assert.Equal("", ZendafenAPI.getURLOfRegularLinkID(""));

            IPCamManager.Instance.setActiveCamDevice("cam-a");
            Assert.Same(a, IPCamManager.Instance.activeCam);
            IPCamManager.Instance.setActiveCamDevice("no-such-cam");
            Assert.Same(a, IPCamManager.Instance.activeCam);
            IPCamManager.Instance.setActiveCamDevice(2);
            Assert.Null(IPCamManager.Instance.activeCam);

            serverInfoManager.instance.ActiveServer = null;
            Assert.Null(IPCamManager.Instance.IPCamList);
            Assert.Equal(2, IPCamManager.Instance.getIPCamList(box.uuid).Count);
        }

        [Fact]
        public async System.Threading.Tasks.Task DayBriefPlaysADaysClipAndMapsItsFramesToRecordings()
        {
            string uid = AddCamera("127.0.0.31", "20240301080000", "20240302090000", "20240302091000");
            // The camera as the list gives it, on a box an hour ahead of UTC.
            JObject cams = Call(cb => ZendafenAPI.getAddedCamList(s.Info, cb));
            IPCamDeviceItem cam = IPCamDeviceItem.factory((JObject)cams["cam_list"].Single(c => c.GetValue("UID", "") == uid), box.uuid, 0, 3600);
            serverInfoManager.instance.ActiveServer = box;
            IPCamManager.Instance.updateCamList(new ObservableCollection<IPCamDeviceItem> { cam }, box.uuid);
            IPCamManager.Instance.setActiveCamDevice(uid);

            // The strip: one brief a day (the box's own recording of today comes last), each at its
            // first recording (IPCamDayStripViewModel.getDayList, which reaches WPF, reads them so).
            List<IPCamDayItem> days = Call(cb => ZendafenAPI.getQuickViewList(uid, s.Info, cb))["list"].Select(d => IPCamDayItem.factoryByQuickView(d, cam.timeOffset)).ToList();
            Assert.Equal(3, days.Count);
            Assert.Equal(new[] { Unix(2024, 3, 1, 8, 0), Unix(2024, 3, 2, 9, 0) }, days.Take(2).Select(d => long.Parse(d.Timesstamps)));

            // The page chooses the day: its mapping is loaded, then the brief plays; the player's
            // position names the recording shown and its time on the box's clock.
            var vm = new IPCamDayBriefPageViewModel { CurrentIPCamDevice = cam, CurrentDayItem = days[1] };
            var loaded = new System.Threading.Tasks.TaskCompletionSource<bool>();
            vm.daybriefItemsUpdatedHandler += () => loaded.TrySetResult(true);
            vm.UpdateCamDayBrief();
            Assert.True(loaded.Task.Wait(TimeSpan.FromSeconds(30)), "no mapping");
            Assert.Equal(new[] { uid + "/20240302090000.mp4", uid + "/20240302091000.mp4" }, days[1].QuickViewMappingList.Select(m => m.LinkItemId));
            vm.updateTimeLabel(500);
            Assert.Equal("10:00", vm.TimeLabel);
            vm.updateTimeLabel(1500);
            Assert.Equal("10:10", vm.TimeLabel);
            QuickViewMappingItem shown = null;
            vm.mappingToHistoryHandler += m => shown = m;
            vm.mappingToHistory(1500);
            Assert.Equal(uid + "/20240302091000.mp4", shown.LinkItemId);

            // The brief is played from the box's plain HTTP port.
            using (var http = new HttpClient())
            {
                Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync(ZendafenAPI.getURLOfRegularLinkID(days[1].Linkid)));
            }
        }

        static long Unix(int year, int month, int day, int hour, int minute)
        {
            return new DateTimeOffset(year, month, day, hour, minute, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        }
    }
}
