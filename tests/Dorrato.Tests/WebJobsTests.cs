using System;
using System.Collections;
using Dorrato.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorrato.Tests
{
    // Pushes, relay and introducer calls, run among the stand-ins (stubs/run): the web stand-in
    // is the push relay, the TCP relay, the introducer and the Windows Phone push service.
    public class WebJobsTests
    {
        [Fact]
        public void AndroidPushIsAcceptedByTheRelay()
        {
            Assert.True(new AndroidPnSender().AddPushNotification("android-device-1", "Motion detected"));
        }

        [Fact]
        public void ApplePushIsAcceptedOnTheOldEndpointAndWithAnAppId()
        {
            ApnsSender sender = new ApnsSender();
            Assert.True(sender.AddPushNotification("apple-device-1", "Motion detected", 3));
            Assert.True(sender.AddPushNotification("apple-device-1", "Motion detected", 3, PNAppID.AppID.PrivateEyesID));
        }

        [Fact]
        public void RelayFailureGivesFalse()
        {
            Assert.False(new AndroidPnSender().AddPushNotification("", "Motion detected"));
        }

        [Fact]
        public void ThreeToastsInARowToOneHostAreDelivered()
        {
            Wp7PnSender sender = new Wp7PnSender();
            for (int i = 0; i < 3; i++)
            {
                Assert.True(sender.AddPushNotification("http://wp-push.example/channel/1", "PocketCam", "Toast " + i));
            }
            Assert.True(sender.AddPushNotification("http://wp-push.example/channel/1", "PocketCam", "Door & window <1>"));
        }

        [Fact]
        public void TcpRelayRegistersTheService()
        {
            Assert.True(TcpNatBuster.Register("user@example.com", "secret", "cam", "192.0.2.10", "1782"));
        }

        [Fact]
        public void IntroducerRegistersOneHostIpAndAList()
        {
            NatBuster buster = new NatBuster();
            string access = Guid.NewGuid().ToString();
            // The second call passes two host IPs as a list, and both calls must be accepted.
            Assert.True(buster.regToIntroducer(access, "cam", true, "192.0.2.10", "5000", "198.51.100.1", "5000", 2));
            Assert.True(buster.regToIntroducer(access, "cam", true, new ArrayList { "192.0.2.10", "192.0.2.11" },
                                               "5000", "198.51.100.1", "5000", 2));
        }

        [Fact]
        public void ServerAndClientFindEachOtherAtTheIntroducer()
        {
            NatBuster buster = new NatBuster();
            string access = Guid.NewGuid().ToString();
            Assert.True(buster.regToIntroducer(access, "cam", true, "192.0.2.10", "5000", "198.51.100.1", "6000", 2));
            Assert.True(buster.regToIntroducer(access, "cam", false, "192.0.2.20", "5001", "203.0.113.7", "7000", 2));

            ArrayList peers = new ArrayList();
            Assert.True(buster.matchIntroducer(access, "cam", true, ref peers));
            MapAddr client = Assert.IsType<MapAddr>(Assert.Single(peers));
            Assert.Equal("203.0.113.7", client.mappedAddr);
            Assert.Equal(7000, client.mappedPort);

            Assert.True(buster.matchIntroducer(access, "cam", false, ref peers));
            MapAddr server = Assert.IsType<MapAddr>(Assert.Single(peers));
            Assert.Equal("198.51.100.1", server.mappedAddr);
            Assert.Equal(6000, server.mappedPort);
        }

        [Fact]
        public void IntroducerFailuresGiveFalse()
        {
            NatBuster buster = new NatBuster();
            ArrayList peers = new ArrayList();
            Assert.False(buster.matchIntroducer("", "cam", true, ref peers));
            Assert.False(buster.regToIntroducer("", "cam", true, new ArrayList { "192.0.2.10", "192.0.2.11" },
                                                "5000", "198.51.100.1", "5000", 2));
        }
    }
}
