/*
 * Holds the bytes read from a stream's current position to its end. ToArray returns that same
 * array, not a copy, so changes to it also change the buffer.
 */
using System.IO;

namespace Base
{
    public class ByteBuffer
    {
        byte[] _bytes;

        /// <summary>
        /// Reads the stream to its end.
        /// </summary>
        public static ByteBuffer FromStream(Stream s)
        {
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return new ByteBuffer { _bytes = ms.ToArray() };
            }
        }

        public byte[] ToArray()
        {
            return _bytes;
        }
    }
}
