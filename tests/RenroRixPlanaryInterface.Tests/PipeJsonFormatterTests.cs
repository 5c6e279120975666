/*
 * Pins the wire format of pipe messages: camelCase names, enums written as their numbers, UTF-16
 * text, and case-insensitive reading.
 */
using System.Text;
using RenroRix.PlanaryInterface.Model;
using RenroRix.PlanaryInterface.Model.Common;
using RenroRix.PlanaryInterface.Pipes;
using Xunit;

namespace RenroRix.PlanaryInterface.Tests
{
    public class PipeJsonFormatterTests
    {
        private readonly PipeJsonFormatter formatter = new PipeJsonFormatter();

        [Fact]
        public void WritesCamelCaseUtf16()
        {
            byte[] bytes = formatter.Serialize(new ExternalMessage(ExternalMessageType.RevitOnMarkerSet, new PlanaryPoint(1, 2)));

            Assert.Equal("{\"messageType\":8,\"payload\":{\"x\":1,\"y\":2}}", Encoding.Unicode.GetString(bytes));
            // Equal byte counts show that no byte-order mark precedes the text.
            Assert.Equal(Encoding.Unicode.GetByteCount("{\"messageType\":8,\"payload\":{\"x\":1,\"y\":2}}"), bytes.Length);
        }

        [Fact]
        public void ReadsNamesInAnyCase()
        {
            // "X" binds to the X property even though written names are camelCase.
            var point = formatter.Deserialize<PlanaryPoint>(Encoding.Unicode.GetBytes("{\"X\":3,\"y\":4}"));

            Assert.Equal(new PlanaryPoint(3, 4), point);
        }
    }
}
