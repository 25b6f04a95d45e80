/*
 * Frames packages as a 4-byte header followed by the body. The header is one type byte, then the
 * body length as three big-endian bytes. encode builds such a frame, and decode turns one back
 * into a Package.
 */
using System;

namespace Pomelo.DotNetClient
{
    public class PackageProtocol
    {
        /// <summary>
        /// Package协议的包头长度
        /// </summary>
        public const int HEADER_LENGTH = 4;

        public PackageProtocol() { }

        /// <summary>
        /// 编码Package
        /// </summary>
        /// <param name="type">包类型</param>
        /// <returns>编码后的byte数组</returns>
        public static byte[] encode(PackageType type)
        {
            // A header-only frame: the type byte followed by a zero length.
            return new byte[] { Convert.ToByte(type), 0, 0, 0 };
        }

        /// <summary>
        /// 编码Package
        /// </summary>
        /// <param name="type">包类型</param>
        /// <param name="body">包内容字节数组</param>
        /// <returns>编码后的byte数组</returns>
        public static byte[] encode(PackageType type, byte[] body)
        {
            // A null body gives a header-only frame with length zero, the same bytes as the
            // one-argument overload.
            int length = HEADER_LENGTH;

            if (body != null)
            {
                length += body.Length;
            }
            int bodyLength = length - HEADER_LENGTH;
            byte[] buffer = new byte[length];
            int index = 0;
            buffer[index++] = Convert.ToByte(type);

            // Only 24 bits of length are written, e.g. a 300-byte body gives bytes 0, 1, 44;
            // lengths of 16777216 or more lose their high bits.
            buffer[index++] = Convert.ToByte((bodyLength >> 16) & 0xFF);
            buffer[index++] = Convert.ToByte((bodyLength >> 8) & 0xFF);
            buffer[index++] = Convert.ToByte(bodyLength & 0xFF);
            if (body != null)
            {
                // index is 4 here, so this copies the whole body from offset 0 into the buffer
                // right after the header.
                Array.Copy(body, index - HEADER_LENGTH, buffer, index, length - index);
            }
            return buffer;
        }

        /// <summary>
        /// 解码出Package
        /// </summary>
        /// <param name="buf">byte数组</param>
        /// <returns>Package实例</returns>
        public static Package decode(byte[] buf)
        {
            // The length bytes are not read; everything after the header is taken as the body, and
            // a buffer shorter than 4 bytes makes the array size negative and throws.
            PackageType type = (PackageType)buf[0];
            byte[] body = new byte[buf.Length - HEADER_LENGTH];
            Array.Copy(buf, HEADER_LENGTH, body, 0, body.Length);
            return new Package(type, body);
        }
    }
}
