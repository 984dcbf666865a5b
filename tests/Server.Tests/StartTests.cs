using Xunit;

namespace Server.Tests
{
    public class StartTests
    {
        [Fact]
        public void Ble_scan_then_connect_and_a_command_through_the_bridge()
        {
            using Stand_in bridge = new Stand_in("ble", "Mo1001,Mo??02,Mo1001,Mo1003");
            string output = bridge.Run_server("scan\nconnect Mo1003\nclose_all\ndisconnect\nclose_all\nterminate\nquit\n", "ble");

            // Not connected, the board answers nothing and the command times out.
            Assert.Equal("Mo1001,Mo1003\nsent\nacknowledged\nsent\nno acknowledge\nsent\n", output);
        }
    }
}
