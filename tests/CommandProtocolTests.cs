/*
 * Pins the byte layout of a unit command and how Command.ParseResponse sorts replies into a
 * response or an error. Framing is checked byte for byte. Parsing is checked through the TryPick
 * and TryError branches of the result it returns.
 */
using System.Collections.Generic;
using System.Linq;
using API.CommandProtocol;
using API.DeviceService;
using Libraries;
using Xunit;

namespace Tests
{
    /// <summary>Command framing and reply parsing, which every unit command goes through.</summary>
    public class CommandProtocolTests
    {
        [Fact]
        public void FrameIsIdLengthDataAndChecksumOverAllOfThem()
        {
            // The last byte is the sum of id, length and data: 0x10 + 0x02 + 0x01 + 0x02 = 0x15.
            // With no data, 0x2B + 0x00 = 0x2B.
            var frame = new Command(0x10, new List<byte> { 0x01, 0x02 }).AsBytes().ToArray();
            Assert.Equal(new byte[] { 0x10, 0x02, 0x01, 0x02, 0x15 }, frame);
            Assert.Equal(new byte[] { 0x2B, 0x00, 0x2B }, new Command(0x2B).AsBytes().ToArray());
        }

        [Fact]
        public void ReplyWithGoodChecksumGivesStatusAndData()
        {
            // Status 0x01 plus data 0x05 and 0x07 sums to 0x0D, the final byte. The second
            // argument is the expected reply length of 4.
            Assert.True(Command.ParseResponse(new byte[] { 0x01, 0x05, 0x07, 0x0D }, 4, 0x10).TryPick(out var response, out _));
            Assert.True(response.Status.IsDone);
            Assert.Equal(new byte[] { 0x05, 0x07 }, response.Data);
        }

        [Fact]
        public void BadRepliesAreFailuresOfTheirKind()
        {
            Assert.True(Command.ParseResponse(new byte[0], 3, 0x10).TryError(out var empty));
            Assert.IsType<DeviceServiceError>(empty);
            // 0x0E is one more than the sum, so only the checksum is wrong. The reply after it is
            // one byte short of the four expected.
            Assert.True(Command.ParseResponse(new byte[] { 0x01, 0x05, 0x07, 0x0E }, 4, 0x10).TryError(out var checksum));
            Assert.Contains("checksum", checksum.Message);
            Assert.True(Command.ParseResponse(new byte[] { 0x01, 0x05, 0x06 }, 4, 0x10).TryError(out var length));
            Assert.Contains("wrong response length", length.Message);
            // Status 0x02 is the error flag: a 2-byte reply with it is the unit refusing the request.
            Assert.True(Command.ParseResponse(new byte[] { 0x02, 0x02 }, 4, 0x10).TryError(out var unit));
            Assert.IsType<UnitError>(unit);
        }
    }
}
