/*
 * Turns a stream of byte chunks into ASCII text lines ended by CR LF, keeping any unfinished tail
 * buffered between Push calls. Each Push appends the chunk, takes out every complete line, then
 * applies the size cap to what remains. LastError describes an overflow from the most recent Push
 * only.
 */
using System.Collections.Generic;
using System.Text;

namespace API.AccessoryService.DialIndicators
{
    public sealed class DialIndicatorLineDecoder
    {
        public const int DefaultMaxBufferSize = 4096;

        private const byte CR = 0x0D;
        private const byte LF = 0x0A;

        private readonly List<byte> _buffer = new List<byte>();
        private readonly int _maxBufferSize;

        public int BufferedBytes => _buffer.Count;
        public AccessoryFailure LastError { get; private set; }

        public DialIndicatorLineDecoder(int maxBufferSize = DefaultMaxBufferSize)
        {
            // A zero or negative limit falls back to 4096.
            _maxBufferSize = maxBufferSize > 0 ? maxBufferSize : DefaultMaxBufferSize;
        }

        public IReadOnlyList<string> Push(byte[] bytes)
        {
            LastError = null;
            if (bytes == null || bytes.Length == 0)
            {
                return System.Array.Empty<string>();
            }

            _buffer.AddRange(bytes);
            var lines = ExtractLines();
            // The cap is checked after extraction, so only an unterminated tail over the limit is
            // dropped, and lines found in the same chunk are still returned. Example: with limit
            // 4096, 5000 bytes with no CR LF are all dropped and LastError is set.
            if (_buffer.Count <= _maxBufferSize)
            {
                return lines;
            }

            var droppedBytes = _buffer.Count;
            _buffer.Clear();
            LastError = new AccessoryFailure(
                "Dial indicator input buffer overflow. Dropped " + droppedBytes + " buffered bytes.",
                Libraries.FailureType.Warning,
                "DialIndicatorLineDecoderOverflow");
            return lines;
        }

        public void Clear()
        {
            _buffer.Clear();
            LastError = null;
        }

        private IReadOnlyList<string> ExtractLines()
        {
            List<string> lines = null;
            var lineStart = 0;
            var consumed = 0;

            // Stops one byte short of the end, since a pair needs two bytes; a trailing lone CR
            // stays buffered. Example: "12.5\r" and then "\n" yield "12.5" on the second Push.
            for (var i = 0; i < _buffer.Count - 1; i++)
            {
                if (_buffer[i] != CR || _buffer[i + 1] != LF)
                {
                    continue;
                }

                lines ??= new List<string>();
                // Back-to-back CR LF pairs produce empty strings.
                lines.Add(Encoding.ASCII.GetString(_buffer.GetRange(lineStart, i - lineStart).ToArray()));
                lineStart = i + 2;
                consumed = lineStart;
                // Skips the LF so it isn't tested as the start of another pair.
                i++;
            }

            if (consumed > 0)
            {
                _buffer.RemoveRange(0, consumed);
            }

            return lines ?? new List<string>();
        }
    }
}
