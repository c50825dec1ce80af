/*
 * Tests PrintingScale error reporting that needs no working scale: a refused TCP connect, rejected
 * goods data, and the demo limit on a fresh instance.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZenreTix.Tests
{
    public class PrintingScaleTests
    {
        [Fact]
        public void ConnectTCP_ToClosedPort_FailsWithMinus2()
        {
            // Binding port 0 and stopping the listener at once yields a local port with nothing
            // listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var scale = new PrintingScale();
            scale.ConnectTCP("127.0.0.1", port, 2);

            Assert.Equal(-2, scale.LastErrorCode);
            Assert.Equal("Connection failed", scale.LastErrorMessageEng);
        }

        [Fact]
        public void UploadGoods_BadData_ReportsItsCode()
        {
            // No connect happens here; each upload's code is read straight after the call.
            var scale = new PrintingScale();

            scale.UploadGoods("not xml", "");
            Assert.Equal(401, scale.LastErrorCode);

            scale.UploadGoods("<Goods><Record Name=\"A\" PLU=\"3\" Price=\"abc\"/></Goods>", "");
            // An unparsable price shows up as -1 in the message, which names PLU 3.
            Assert.Equal(503, scale.LastErrorCode);
            Assert.Equal("Plu price(-1) is bad value. Plu number - 3.", scale.LastErrorMessageEng);

            scale.UploadGoods("<Goods><Record Name=\"A\" PLU=\"10000000\" Price=\"1\"/></Goods>", "");
            // PLU 10000000 is rejected as out of range with 502, separate from price errors.
            Assert.Equal(502, scale.LastErrorCode);
        }

        [Fact]
        public void DemoMode_RefusesPluOver5()
        {
            // A fresh instance starts in demo mode, where PLU 6 gets -88.
            var scale = new PrintingScale();
            Assert.True(scale.IsDemo);

            scale.UploadGoods("<Goods><Record Name=\"A\" PLU=\"6\" Price=\"1.5\"/></Goods>", "");
            Assert.Equal(-88, scale.LastErrorCode);
        }
    }
}
