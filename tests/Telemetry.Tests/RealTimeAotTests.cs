/*
 * Serializes a RealTimeAoTMsg with ToJson and parses it back to check that the message's quotes,
 * backslashes and CR LF survive the escaping, and that an unset Class comes out as an empty
 * string.
 */
using Newtonsoft.Json.Linq;
using Telemetry.Tracing;
using Xunit;

namespace Telemetry.Tests
{
    public class RealTimeAotTests
    {
        [Fact]
        public void EventJsonKeepsQuotesBackslashesAndLineBreaksOfTheMessage()
        {
            var message = "Store \"web\" failed at C:\\inetpub\r\nnext line";

            var json = JObject.Parse(new RealTimeAoTMsg { Message = message, Source = "StoreFront" }.ToJson());

            Assert.Equal(message, (string)json["Message"]);
            Assert.Equal("StoreFront", (string)json["Source"]);
            Assert.Equal("", (string)json["Class"]);
        }
    }
}
