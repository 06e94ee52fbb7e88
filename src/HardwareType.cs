/*
 * Link-layer hardware type codes, each fitting in one byte; Ethernet is 1 and the rest follow in
 * sequence up to 9.
 */
namespace WinDHCP.Library
{
    //source: http://www.faqs.org/rfcs/rfc1700.html aug 10, 2009
    public enum HardwareType : byte
    {
        Ethernet = 1,
        ExperimentalEthernet = 2,
        AmateurRadio = 3,
        ProteonTokenRing = 4,
        Chaos = 5,
        IEEE802Networks = 6,
        ArcNet = 7,
        Hyperchnnel = 8,
        Lanstar = 9
    }
}
