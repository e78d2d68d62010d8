using System.Threading;
using Xunit;

namespace hs_client_quad_upnp.Tests
{
    [Collection("device")]
    public class ServerTests
    {
        private DeviceFixture myDevice;

        public ServerTests(DeviceFixture _device)
        {
            myDevice = _device;
        }

        [Fact]
        public void ServerOverviewFindsTheServerBrowsedAndListsItWithTheBlankRoomLabel()
        {
            UPnPControlPoint cp = new UPnPControlPoint();
            ManualResetEvent done = new ManualResetEvent(false);
            cp.myOnSearchServerComplete = () => done.Set();
            cp.FindServerAsync();
            Assert.True(done.WaitOne(10000));

            UPnPMediaServer server = cp.GetServerByUDN(myDevice.Host.ServerUDN);
            Assert.NotNull(server);
            Assert.Equal(new[] { "Alpha Band", "Beta Trio" }, server.mediaList.ConvertAll(m => m.Title));

            CUPnPDeviceList devices = new CUPnPDeviceList();
            devices.Append(server, DEVICE_TYPE.dtServer);
            Assert.Equal("UPnPDevice media server", devices.DisplayName(server));
            Assert.Equal("#upnp_server", devices.RoomName(server));
        }
    }
}
