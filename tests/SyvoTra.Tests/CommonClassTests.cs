using System;
using CommonClass;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyvoTra.Tests
{
    public class CommonClassTests
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void ConnectionTableEntryGivesTheDeviceOnlyWithTheAccountPassword()
        {
            JObject item = JObject.Parse(@"{""owner"":""amy@example.com"",""user"":""owner"",""devname"":""Den"",
                ""fwver"":""0.02.0001.11"",""online"":""online"",""lanip"":""127.0.0.7"",""mirror_id"":""m1"",""total_size"":1000}");
            item["euid"] = AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt("UID0001", "pw"));

            FCInfo info = FCInfo.getInfoFromObject(item, "pw");
            Assert.Equal("UID0001", info.uuid);
            Assert.Equal(("amy@example.com", "owner", "pw", "Den"), (info.ownerId, info.username, info.password, info.deviceAlias));
            Assert.Equal((1, 1000L, -1L), (info.modelID, info.totalSize, info.useSize)); // model_id and used_size missing
            Assert.Equal(("owner", "pw"), (info.tutk.username, info.tutk.password));
            Assert.True(info.isOwner() && info.isMirror() && info.release >= FCInfo.FW_VER_TSEVENT_API);
            Assert.Equal("/home_owner", info.getRootFolder());
            Assert.True(info.tutk.ipcamRemotePort.Count >= 2);

            FCInfo copy = info.shallowCopy();
            copy.hostname = "127.0.0.7";
            Assert.True(copy.isLanMode() && !info.isLanMode());

            FCInfo wrong = FCInfo.getInfoFromObject(item, "other");
            Assert.Equal("", wrong.uuid);
            Assert.Equal("online", wrong.online);
        }

        [Fact]
        public void TimeStampsAreUnixSecondsOrMillisecondsInUtc()
        {
            Assert.Equal(Epoch.AddDays(1), TimeStamp.UnixTimeStampUTC_DataTime("86400", false));
            Assert.Equal(Epoch.AddDays(1), TimeStamp.UnixTimeStampUTC_DataTime("86400").ToUniversalTime());
            Assert.Equal(Epoch.AddMilliseconds(1500), TimeStamp.UnixTimeStampUTCMS_DataTime("1500").ToUniversalTime());

            DateTime local = Epoch.AddSeconds(1700000000.25).ToLocalTime();
            Assert.Equal("1700000000", TimeStamp.DateTime_UnixTimeStampUTC(local));
            Assert.Equal("1700000000250", TimeStamp.DateTime_UnixTimeStampUTCMS(local));
            Assert.Equal(1700000000250L, TimeStamp.DateTime_UnixTimeStampUTCMS_FC(local));
            // An expiry of "0" (never) stays 0 through the round trip.
            Assert.Equal(0L, TimeStamp.DateTimeToUnixTimeStamp(TimeStamp.UnixTimeStampUTC_DataTime("0", true)));
        }

        [Fact]
        public void GetValueFallsBackToTheDefault()
        {
            JObject obj = JObject.Parse(@"{""rtn"":""0"",""code"":""abc"",""size"":5,""none"":null,""list"":[{""euid"":""x""}]}");
            Assert.Equal(0, obj.GetValue("rtn", -1));
            Assert.Equal("5", obj.GetValue<string>("size", ""));
            Assert.Equal(-1, obj.GetValue("code", -1));
            Assert.Equal(-1, obj.GetValue("missing", -1));
            Assert.Equal("d", obj.GetValue("none", "d"));
            Assert.Equal("x", obj["list"][0].GetValue("euid", ""));
            Assert.False(((JObject)null).GetValue<bool>("FC-Fault", false));
        }

        [Fact]
        public void PathsSplitOnEitherSeparator()
        {
            Assert.Equal("b<1>.txt", PathHelper.GetFileName("/home_u/a/b<1>.txt"));
            Assert.Equal(@"\home\x", PathHelper.GetDirectoryName(@"\home\x\new"));
            Assert.Equal("", PathHelper.GetDirectoryName("name"));

            string name = "", ext = "";
            PathHelper.GetFileNameWithoutExtension("a.b.txt", ref name, ref ext);
            Assert.Equal(("a.b", ".txt"), (name, ext));
            PathHelper.GetFileNameWithoutExtension("a.b", ref name, ref ext, true);
            Assert.Equal(("a.b", ""), (name, ext));
            PathHelper.GetFileNameWithoutExtension(".hidden", ref name, ref ext);
            Assert.Equal((".hidden", ""), (name, ext));
        }
    }
}
