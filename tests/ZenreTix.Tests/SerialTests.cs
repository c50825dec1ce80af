using System.Diagnostics;
using System.IO;
using System.Threading;
using ScaleSimulator;
using Xunit;

namespace ZenreTix.Tests
{
    /// <summary>
    /// socat links a pseudo-terminal named COM&lt;n&gt; in the working directory, where the serial
    /// port opens that name, to the scale stand-in: it stands in for the cable.
    /// </summary>
    public class SerialTests
    {
        [Fact]
        public void ConnectRS_ThroughLinkedPort_ReadsWeight()
        {
            var server = new Cl5000Server(0, 50);
            server.Start();
            File.Delete("COM47");
            var socat = Process.Start("socat", "pty,link=COM47,raw,echo=0,wait-slave tcp:127.0.0.1:" + server.Port);
            try
            {
                for (int i = 0; i < 100 && !File.Exists("COM47"); i++)
                    Thread.Sleep(50);
                var scale = new PrintingScale();

                scale.ConnectRS(47, 9600, 2);

                Assert.Equal(0, scale.LastErrorCode);
                Assert.Equal(2, scale.Protocol);
                Assert.Equal(0.05, scale.Update());
                scale.Disconnect();
            }
            finally
            {
                if (!socat.HasExited)
                    socat.Kill();
                server.Stop();
            }
        }

        [Fact]
        public void ConnectRS_NothingBehindPort_FailsWithMinus2()
        {
            var scale = new PrintingScale();

            scale.ConnectRS(48, 9600, 2);

            Assert.Equal(-2, scale.LastErrorCode);
        }
    }
}
