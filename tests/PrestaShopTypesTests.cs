/*
 * Tests the webservice value types through their common base. Load builds a value and fills it
 * from a <v> element. Write puts its serialization inside a <v> element so that whole strings can
 * be compared, and ComputeHash is compared across equal and differing values. Reserved stock is
 * summed per product or per attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using sydaZo.PrestaShop.Objects;
using sydaZo.PrestaShop.Types;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The webservice value types, through their base: load from a node, write, hash.
    /// </summary>
    public class PrestaShopTypesTests
    {
        private static XmlNode Node(string text)
        {
            var doc = new XmlDocument();
            // The text goes inside a <v> element, so entities such as &lt; are decoded when the
            // XML is parsed.
            doc.LoadXml("<v>" + text + "</v>");
            return doc.DocumentElement;
        }

        private static string Write(PrestaShopBaseType value)
        {
            var output = new StringWriter();
            // Fragment conformance lets the writer produce a lone element with no XML declaration.
            using (var writer = XmlWriter.Create(output, new XmlWriterSettings() { ConformanceLevel = ConformanceLevel.Fragment }))
            {
                writer.WriteStartElement("v");
                value.WriteTo(null, null, writer);
                writer.WriteEndElement();
            }
            return output.ToString();
        }

        private static T Load<T>(string text) where T : PrestaShopBaseType, new()
        {
            var value = new T();
            value.LoadFrom(null, null, Node(text));
            return value;
        }

        [Fact]
        public void ValuesLoadWriteAndHash()
        {
            // "yes" reads as true, while "0" and an empty value read as false.
            Assert.Equal(new[] { true, false, false }, new[] { "yes", "0", "" }.Select(t => Load<PrestaShopBool>(t).Value));
            // True is written as 1 whatever text it was read from.
            Assert.Equal("<v>1</v>", Write(Load<PrestaShopBool>("true")));

            var date = Load<PrestaShopDate>("2026-03-09 14:30:00");
            Assert.Equal(new DateTime(2026, 3, 9, 14, 30, 0), date.Value);
            // The time is kept on loading, but only the date is written, inside CDATA.
            Assert.Equal("<v><![CDATA[2026-03-09]]></v>", Write(date));
            Assert.True(new PrestaShopDate().IsEmpty);
            // A default date and an all-zero date both count as empty.
            Assert.True(Load<PrestaShopDate>("0000-00-00 00:00:00").IsEmpty);

            var text = Load<PrestaShopString>("a &lt; b");
            // The decoded "<" is written raw inside CDATA.
            Assert.Equal("<v><![CDATA[a < b]]></v>", Write(text));
            // The hash length is 5, the length of the decoded text "a < b".
            Assert.Equal(5, text.ComputeHash().Length);
            Assert.Equal(text.ComputeHash().Hash, new PrestaShopString("a < b").ComputeHash().Hash);
            Assert.NotEqual(text.ComputeHash().Hash, new PrestaShopString().ComputeHash().Hash);
            // Dates one minute apart hash differently, even though their written forms are the
            // same.
            Assert.NotEqual(date.ComputeHash().Hash, Load<PrestaShopDate>("2026-03-09 14:31:00").ComputeHash().Hash);
        }

        [Fact]
        public void ReservedStockAddsUpByProductOrAttribute()
        {
            var reserved = new PrestaShopReservedStock();
            reserved.Add("12", "0", 2);
            // A null attribute and "0" both count as the product itself: 2 + 3 = 5 for product 12.
            // Attribute "7" is not added to that total.
            reserved.Add("12", null, 3);
            reserved.Add("12", "7", 1);
            reserved.Add("13", "7", -4);
            Assert.Equal(5, reserved.GetReservedStocksFor("12"));
            // Asked with an attribute, the sum covers that attribute on every product: 1 + (-4) =
            // -3, even for a product with no entries.
            Assert.Equal(-3, reserved.GetReservedStocksFor("99", "7"));
            Assert.Equal(0, reserved.GetReservedStocksFor("99"));
        }
    }
}
