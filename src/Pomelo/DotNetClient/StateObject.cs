/*
 * Gives each instance its own fixed 1024-byte buffer.
 */
namespace Pomelo.DotNetClient
{
    internal class StateObject
    {
        public const int BufferSize = 1024;
        internal byte[] buffer = new byte[BufferSize];
    }
}
