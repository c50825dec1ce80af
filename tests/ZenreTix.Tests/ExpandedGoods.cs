/*
 * Shared fixture pairing one raw-field goods record with the checks that a server ends up holding
 * each field.
 */
using ScaleSimulator;
using Xunit;

namespace ZenreTix.Tests
{
    /// <summary>
    /// A record in the raw field names UploadGoodsExpanded reads, and what a scale must hold of it.
    /// </summary>
    static class ExpandedGoods
    {
        /// <summary>
        /// Every field has a distinct value, so any field that lands in the wrong slot fails its
        /// own assertion.
        /// </summary>
        public const string Record =
            "<Record pluDept=\"7\" pluNumber=\"5\" pluType=\"2\" pluName1=\"Говядина\" pluName2=\"охлажденная\" pluItemCode=\"77\" pluPrice=\"12345\"" +
            " pluGroupCode=\"3\" pluWeightTare=\"15\" pluDateLife=\"9\" pluNumberMsg=\"8\" pluTextMessage=\"Хранить в холоде\"/>";

        /// <summary>
        /// Record(7, 5) looks up by pluDept then pluNumber. The text is expected in message slot 8
        /// (pluNumberMsg), while the record's own Message stays empty.
        /// </summary>
        public static void AssertHeld(ScaleServer server)
        {
            var record = server.Record(7, 5);
            Assert.Equal(2u, record.Type);
            Assert.Equal("Говядина", record.Name1);
            Assert.Equal("охлажденная", record.Name2);
            Assert.Equal(77u, record.ItemCode);
            Assert.Equal(12345u, record.Price);
            Assert.Equal(3u, record.GroupCode);
            Assert.Equal(15u, record.Tare);
            Assert.Equal(9u, record.ShelfLife);
            Assert.Equal(8u, record.MessageNumber);
            Assert.Equal("", record.Message);
            Assert.Equal("Хранить в холоде", server.Messages[8]);
        }
    }
}
