using System;
using ScaleSimulator;
using Xunit;

namespace ZenreTix.Tests
{
    public class Cl5000jTests : IDisposable
    {
        private const string longName = "Колбаса докторская вареная, высший сорт";
        private const string goods =
            "<Goods><Record PLU=\"1\" Code=\"11\" Name=\"" + longName + "\" Price=\"399.90\" Description=\"Состав: свинина, говядина\"/></Goods>";

        /// <summary>
        /// Port 0 leaves the port choice to the server, and Connect reads the actual one back from
        /// server.Port.
        /// </summary>
        private readonly Cl5000jServer server = new Cl5000jServer(0, 50);
        private readonly PrintingScale scale = new PrintingScale();

        public Cl5000jTests()
        {
            server.Start();
        }

        public void Dispose()
        {
            scale.Disconnect();
            server.Stop();
        }

        /// <summary>
        /// Asserting code 0 here means a later failing assertion can't be caused by a failed
        /// connect.
        /// </summary>
        private void Connect(int scaleType)
        {
            scale.ConnectTCP("127.0.0.1", server.Port, scaleType);
            Assert.Equal(0, scale.LastErrorCode);
        }

        /// <summary>
        /// Type 0 ends up on protocol 3, the same as an explicit type 3, against this server.
        /// </summary>
        [Theory]
        [InlineData(3, 3)]
        [InlineData(4, 4)]
        [InlineData(0, 3)]
        public void ConnectTCP_FindsCl5000j(int scaleType, int protocol)
        {
            Connect(scaleType);

            Assert.Equal(protocol, scale.Protocol);
        }

        [Fact]
        public void Update_ReadsWeight()
        {
            Connect(3);

            Assert.Equal(0.05, scale.Update());
            Assert.Equal(0, scale.LastErrorCode);
            Assert.True(scale.CurrentStable());
        }

        [Fact]
        public void UploadGoods_DynamicMemory_SplitsNameAt28_SendsLongDirectMessageWhole()
        {
            Connect(3);
            scale.UseDirectMessage = true;
            // 8 + 600 = 608 characters, yet record.Message must hold the full text.
            string description = "Состав: " + new string('м', 600);

            scale.UploadGoods(goods.Replace("Состав: свинина, говядина", description), "");

            Assert.Equal(0, scale.LastErrorCode);
            var record = server.Record(1, 1);
            Assert.Equal(longName.Substring(0, 28), record.Name1);
            Assert.Equal(longName.Substring(28), record.Name2);
            // "399.90" is stored in hundredths: 399.90 × 100 = 39990.
            Assert.Equal(39990u, record.Price);
            Assert.Equal(description, record.Message);
        }

        [Fact]
        public void UploadGoodsExpanded_StaticMemory_SendsRawFields()
        {
            Connect(4);

            scale.UploadGoodsExpanded("<Goods>" + ExpandedGoods.Record + "</Goods>", "");

            Assert.Equal(0, scale.LastErrorCode);
            ExpandedGoods.AssertHeld(server);
        }

        [Fact]
        public void ClearGoods_WithoutDynamicMemory_RemovesEverything()
        {
            Connect(4);
            scale.UploadGoods(goods, "");
            // Checking for messages before clearing gives meaning to the empty-messages assertion
            // afterwards.
            Assert.NotEmpty(server.Messages);

            scale.ClearGoods();

            Assert.Equal(0, scale.LastErrorCode);
            Assert.Empty(server.Records);
            Assert.Empty(server.Messages);
        }

        [Fact]
        public void ClearGoods_WithDynamicMemory_IsRefusedWith103()
        {
            Connect(3);
            scale.UploadGoods(goods, "");

            scale.ClearGoods();

            Assert.Equal(103, scale.LastErrorCode);
            Assert.Equal("Unknown error code 103", scale.LastErrorMessageEng);
            // The refused clear leaves the uploaded record in place.
            Assert.Single(server.Records);
        }
    }
}
