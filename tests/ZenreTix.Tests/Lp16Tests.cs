using System;
using ScaleSimulator;
using Xunit;

namespace ZenreTix.Tests
{
    public class Lp16Tests : IDisposable
    {
        private const string longName = "Печенье овсяное с изюмом, весовое, в коробке";
        private const string goods =
            "<Goods><Record PLU=\"2\" Code=\"123456\" Name=\"" + longName + "\" Price=\"150,25\" ShelfLife=\"30\" Description=\"Мука, овсяные хлопья\"/></Goods>";

        private readonly Lp16Server server = new Lp16Server(0, 50);
        private readonly PrintingScale scale = new PrintingScale();

        public Lp16Tests()
        {
            server.Start();
            scale.ConnectTCP("127.0.0.1", server.Port, 1);
        }

        public void Dispose()
        {
            scale.Disconnect();
            server.Stop();
        }

        [Fact]
        public void ConnectTCP_Type1_ReadsWeight()
        {
            // Connection results come from the constructor's ConnectTCP.
            Assert.Equal(0, scale.LastErrorCode);
            Assert.Equal(1, scale.Protocol);

            Assert.Equal(0.05, scale.Update());
            Assert.True(scale.CurrentStable());
        }

        [Fact]
        public void UploadGoods_StoresRecordAndMessage()
        {
            scale.UploadGoods(goods, "");

            Assert.Equal(0, scale.LastErrorCode);
            // With no department given, the PLU 2 record is stored in department 1.
            var record = server.Record(1, 2);
            // The 44-character name splits mid-word at 40: Name1 ends in "в кор" and Name2 is
            // "обке".
            Assert.Equal(longName.Substring(0, 40), record.Name1);
            Assert.Equal(longName.Substring(40), record.Name2);
            Assert.Equal(15025u, record.Price);
            Assert.Equal(123456u, record.ItemCode);
            Assert.Equal(30u, record.ShelfLife);
            // The message number comes out as 2, the same as the PLU, and the description is
            // stored under that slot.
            Assert.Equal(2u, record.MessageNumber);
            Assert.Equal("Мука, овсяные хлопья", server.Messages[2]);
        }

        [Fact]
        public void ClearGoods_RemovesEverything()
        {
            scale.UploadGoods(goods, "");

            scale.ClearGoods();

            Assert.Equal(0, scale.LastErrorCode);
            Assert.Empty(server.Records);
            Assert.Empty(server.Messages);
        }
    }
}
