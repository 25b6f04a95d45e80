/*
 * Pairs a package type with body bytes; length comes from body, which must not be null.
 */
namespace Pomelo.DotNetClient
{
    public struct Package
    {
        public PackageType type;
        public int length;
        public byte[] body;

        public Package(PackageType type, byte[] body)
        {
            this.type = type;
            this.length = body.Length;
            this.body = body;
        }
    }
}
