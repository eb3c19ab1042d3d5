using Xunit;
using static albeBex.ClientDataTypes;

namespace albeBex.Tests
{
    /// <summary>The client library (IClientAPI) without a session; a session with the server is the headset test in RemoteServerTests.</summary>
    public class ClientTests
    {
        [Fact]
        public void BeforeAnOpenRequestsAreRefusedAndLocalAndVncOpensAreNotOnThisPlatform()
        {
            IClientAPI client = new ClientInterface();
            Assert.Equal(EErrorCode.ChannelNotOpen, client.StreamStart(0, 1.0, 1.0));
            // local mode is for Windows only and VNC is not in this version; both answer NotImplemented
            AppEventDelegate ignore = (error, type, data, callerId, requestId) => { };
            Assert.Equal(EErrorCode.NotImplemented, client.ClientOpen(new ClientStaticSettings(false, true, false), false, ignore, 0, "", 0, ""));
            Assert.Equal(EErrorCode.NotImplemented, client.ClientOpenVNC(new ClientStaticSettings(false, true, false), "127.0.0.1", "user", "secret", false, ignore, 0));
        }
    }
}
