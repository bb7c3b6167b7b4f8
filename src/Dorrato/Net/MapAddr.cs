namespace Dorrato.Net
{
    /// <summary>
    /// A NAT mapping: the public address and port a STUN server or the introducer reported.
    /// </summary>
    public class MapAddr
    {
        public string scrAddr;
        public string mappedAddr;
        public int mappedPort;
        public NatType nat_type;
    }
}
