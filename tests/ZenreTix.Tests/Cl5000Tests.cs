/*
 * Runs PrintingScale against an in-process CL5000 simulator on a loopback port and checks protocol
 * detection, weight reading with its demo limit, goods upload in plain, direct-message and
 * expanded forms, clearing and reconnecting. xUnit builds a new instance for each test, so each
 * test gets its own server, started in the constructor, and its own scale. Dispose disconnects the
 * scale before it stops the listener. Tests connect through Connect, which asserts a zero error
 * code, so a failed connection stops a test before its own checks.
 */
using System;
using System.Threading;
using ScaleSimulator;
using Xunit;

namespace ZenreTix.Tests
{
    public class Cl5000Tests : IDisposable
    {
        /// <summary>
        /// The name is longer than 40 characters, so it is split: the first 40 characters go to
        /// Name1 and the rest to Name2.
        /// </summary>
        private const string longName = "Сыр российский полутвердый весовой, 50% жирности";
        /// <summary>
        /// One price uses a comma and one a point; the tests expect 12345 and 4550, so the price is
        /// stored in hundredths and both separators are accepted. IsWeightGoods false makes the
        /// second record type 2 in the piece-goods department.
        /// </summary>
        private const string goods =
            "<Goods>" +
            "<Record PLU=\"1\" Code=\"1001\" Name=\"" + longName + "\" Price=\"123,45\" Description=\"Состав: молоко\"/>" +
            "<Record PLU=\"2\" Code=\"5\" Name=\"Хлеб\" Price=\"45.5\" IsWeightGoods=\"false\"/>" +
            "</Goods>";

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back through server.Port. A
        /// weight of 50 grams reads as 0.05 at Update.
        /// </summary>
        private readonly Cl5000Server server = new Cl5000Server(0, 50);
        private readonly PrintingScale scale = new PrintingScale();

        public Cl5000Tests()
        {
            server.Start();
        }

        public void Dispose()
        {
            scale.Disconnect();
            server.Stop();
        }

        private void Connect()
        {
            scale.ConnectTCP("127.0.0.1", server.Port, 2);
            Assert.Equal(0, scale.LastErrorCode);
        }

        [Theory]
        [InlineData(2)]
        [InlineData(0)]
        public void ConnectTCP_FindsCl5000(int scaleType)
        {
            scale.ConnectTCP("127.0.0.1", server.Port, scaleType);

            Assert.Equal(0, scale.LastErrorCode);
            // Scale types 2 and 0 both end on protocol 2.
            Assert.Equal(2, scale.Protocol);
        }

        [Fact]
        public void Update_ReadsWeight_DemoWithholdsOver100Grams()
        {
            Connect();

            Assert.Equal(0.05, scale.Update());
            Assert.Equal(0, scale.LastErrorCode);
            Assert.True(scale.CurrentStable());
            Assert.True(scale.CurrentGross());
            Assert.Equal("KG", scale.CurrentUnitsOfMeasure());

            // At 1250 g, which is over 100 g, Update returns -1.0 with code -88, while
            // CurrentWeightKg still gives 1.25.
            server.WeightGrams = 1250;
            Assert.Equal(-1.0, scale.Update());
            Assert.Equal(-88, scale.LastErrorCode);
            Assert.Equal(1.25, scale.CurrentWeightKg());
        }

        [Fact]
        public void UploadGoods_StoresRecordsAndMessages()
        {
            Connect();
            // These properties choose the departments, so the two records are looked up as (3, 1)
            // and (4, 2).
            scale.DepartmentNumberForWeightGoods = 3;
            scale.DepartmentNumberForPieceGoods = 4;

            scale.UploadGoods(goods, "");

            Assert.Equal(0, scale.LastErrorCode);
            var weighed = server.Record(3, 1);
            Assert.Equal(longName.Substring(0, 40), weighed.Name1);
            Assert.Equal(longName.Substring(40), weighed.Name2);
            Assert.Equal(1u, weighed.Type);
            Assert.Equal(12345u, weighed.Price);
            Assert.Equal(1001u, weighed.ItemCode);
            // The description is stored as a separate message with the PLU's number, 1, and the
            // record's own text stays empty. The bread record has no description, so it keeps
            // message 0 and only one message exists.
            Assert.Equal(1u, weighed.MessageNumber);
            Assert.Equal("", weighed.Message);
            Assert.Equal("Состав: молоко", server.Messages[1]);
            var piece = server.Record(4, 2);
            Assert.Equal("Хлеб", piece.Name1);
            Assert.Equal(2u, piece.Type);
            Assert.Equal(4550u, piece.Price);
            Assert.Equal(0u, piece.MessageNumber);
            Assert.Single(server.Messages);

            // The message length goes in two hex digits, so a longer text is cut to 255.
            string description = new string('м', 300);
            scale.UploadGoods("<Goods><Record PLU=\"3\" Code=\"3\" Name=\"Сыр\" Price=\"1\" Description=\"" + description + "\"/></Goods>", "");

            Assert.Equal(0, scale.LastErrorCode);
            Assert.Equal(description.Substring(0, 255), server.Messages[3]);
        }

        [Fact]
        public void UploadGoods_DirectMessageAndCodeAsPlu()
        {
            Connect();
            // With a direct message the description stays inside the record and no message is
            // stored. Using the code as the PLU number puts the records at PLU 4 and 5 in
            // department 1.
            scale.UseDirectMessage = true;
            scale.UseCodeNumberInPlu = true;

            scale.UploadGoods(goods.Replace("Code=\"1001\"", "Code=\"4\""), "");

            Assert.Equal(0, scale.LastErrorCode);
            Assert.Equal("Состав: молоко", server.Record(1, 4).Message);
            Assert.Equal("Хлеб", server.Record(1, 5).Name1);
            Assert.Equal(2, server.Records.Count);
            Assert.Empty(server.Messages);
        }

        [Fact]
        public void UploadGoodsExpanded_SendsRawFields()
        {
            Connect();

            scale.UploadGoodsExpanded("<Goods>" + ExpandedGoods.Record + "<Record pluNumber=\"4\"/></Goods>", "");

            Assert.Equal(0, scale.LastErrorCode);
            ExpandedGoods.AssertHeld(server);
            // A record given only pluNumber is still stored, and message 0 is stored with empty
            // text.
            Assert.NotNull(server.Record(1, 4));
            Assert.Equal("", server.Messages[0]);
        }

        [Fact]
        public void ClearGoods_RemovesEverything()
        {
            Connect();
            scale.UploadGoods(goods, "");
            Assert.NotEmpty(server.Records);

            scale.ClearGoods();

            Assert.Equal(0, scale.LastErrorCode);
            Assert.Empty(server.Records);
            Assert.Empty(server.Messages);
        }

        [Fact]
        public void Disconnect_EndsConnection_ConnectWorksAgain()
        {
            Connect();
            Assert.True(server.Connected);

            scale.Disconnect();

            Assert.Equal(0, scale.LastErrorCode);
            // Polls up to 100 times at 20 ms, about two seconds, because the server notices the
            // closed connection on its own accept thread.
            for (int i = 0; i < 100 && server.Connected; i++)
                Thread.Sleep(20);
            Assert.False(server.Connected);
            Connect();
            Assert.Equal(0.05, scale.Update());
        }
    }
}
