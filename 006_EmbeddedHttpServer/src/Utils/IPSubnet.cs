using System;
using System.Net;

namespace EmbeddedHttpServer.Utils
{
    /// <summary>
    /// Une instruction d'IP ou sous-réseau IP
    /// </summary>
    public class IPSubnet
    {
        public readonly IPAddress Address;
        /// <summary>
        /// Null for the keyword forms. _PrefixLen then selects the behaviour: -2 means any, -1
        /// means none, 0 means loopback.
        /// </summary>
        private readonly byte[] _Addr;
        private readonly int _PrefixLen;

        /// <summary>
        /// Construit un sous-réseau à partir d'un objet [mask] obtenu avec un NetworkInterfaceInfo
        /// </summary>
        /// <param name="address">L'adresse d'un membre du sous-réseau</param>
        /// <param name="mask">Le masque avec lequel isoler le sous-réseau</param>
        public IPSubnet(IPAddress address, IPAddress mask)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }
            if (mask == null)
            {
                throw new ArgumentNullException("mask");
            }
            this.Address = address;
            _Addr = address.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();
            foreach (byte maskbyte in maskBytes)
            {
                byte current = maskbyte;
                while (current != 0)
                {
                    _PrefixLen += (current & 1);
                    current >>= 1;
                }
            }
        }

        /// <summary>
        /// Construit un sous-réseau à partir d'un objet qui précise le nombre exact de digit non propres au sous-réseau
        /// </summary>
        /// <param name="address">L'adresse d'un membre du sous-réseau</param>
        /// <param name="prefixLength">Le nombre de bits significatifs</param>
        public IPSubnet(IPAddress address, int prefixLength)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }
            this.Address = address;
            _Addr = address.GetAddressBytes();
            // The prefix length is not checked against the address size.
            _PrefixLen = prefixLength;
        }

        /// <summary>
        /// Construit un sous-réseau à partir de sa description CIDR
        /// </summary>
        public IPSubnet(string cidrNotationString)
        {
            if (cidrNotationString == null)
            {
                throw new ArgumentNullException("cidrNotationString");
            }
            // Both zero forms keep an all-zero address with prefix 0, so each matches every
            // address of its own family.
            if (cidrNotationString == "::0")
            {
                this.Address = IPAddress.IPv6Any;
                _Addr = this.Address.GetAddressBytes();
                _PrefixLen = 0;
                return;
            }
            if (cidrNotationString == "0.0.0.0")
            {
                this.Address = IPAddress.Any;
                _Addr = this.Address.GetAddressBytes();
                _PrefixLen = 0;
                return;
            }
            if (cidrNotationString == "none")
            {
                this.Address = null;
                _Addr = null;
                _PrefixLen = -1;
                return;
            }
            if (cidrNotationString == "all" || cidrNotationString == "any")
            {
                // Matches every address, null included.
                this.Address = IPAddress.IPv6Any;
                _Addr = null;
                _PrefixLen = -2;
                return;
            }
            if (cidrNotationString == "localhost")
            {
                // Matches any loopback address of either family through IPAddress.IsLoopback.
                this.Address = IPAddress.Loopback;
                _Addr = null;
                _PrefixLen = 0;
                return;
            }
            // Without "/n" the subnet is the single address itself: 32 bits for IPv4, 128 for
            // IPv6.
            string[] cidrnetinfo = cidrNotationString.Split(new char[] { '/' });
            if (cidrnetinfo.Length > 2)
            {
                throw new ArgumentException("l'adresse fournie n'est pas au format CIDR", "cidrNotationString");
            }
            if (!IPAddress.TryParse(cidrnetinfo[0].Trim(), out this.Address))
            {
                throw new ArgumentException("l'adresse fournie n'est pas valide", "cidrNotationString");
            }
            _Addr = this.Address.GetAddressBytes();
            if (cidrnetinfo.Length > 1)
            {
                var temp = cidrnetinfo[1].Trim();
                if (!int.TryParse(temp, out _PrefixLen))
                {
                    throw new ArgumentException("la longueur de préfixe n'est pas un entier", "cidrNotationString");
                }
            }
            else
            {
                _PrefixLen = _Addr.Length * 8;
            }
        }

        /// <summary>
        /// Dis si l'adresse donnée est une adresse de ce sous-réseau
        /// </summary>
        /// <param name="address">L'adresse à tester</param>
        /// <returns>Vrai si c'est une IP du sous-réseau</returns>
        public bool IsOnSubnet(string address)
        {
            // IPAddress.Parse throws on text that is not an address.
            return IsOnSubnet(IPAddress.Parse(address));
        }

        /// <summary>
        /// Dis si l'adresse donnée est une adresse de ce sous-réseau
        /// </summary>
        /// <param name="address">L'adresse à tester</param>
        /// <returns>Vrai si c'est une IP du sous-réseau</returns>
        public bool IsOnSubnet(IPAddress address)
        {
            // Keyword forms are decided before the null test.
            if (_Addr == null)
            {
                switch (_PrefixLen)
                {
                    case -2: return true;
                    case -1: return false;
                    case 0: return IPAddress.IsLoopback(address);
                    default: return false;
                }
            }
            if (address == null)
            {
                return false;
            }
            byte[] ba = address.GetAddressBytes();

            // Families never mix: an IPv4 address never matches an IPv6 subnet, even in its
            // IPv4-mapped form.
            if (ba.Length != _Addr.Length)
                return false;

            int i = 0;
            int prefixLength = _PrefixLen;
            // Whole bytes are compared first, then the leftover bits.
            for (; prefixLength >= 8; prefixLength -= 8)
            {
                if (ba[i] != _Addr[i])
                {
                    return false;
                }
                ++i;
            }
            if (prefixLength > 0)
            {
                // Example for /20: two whole bytes match, 4 bits remain, 255 >> 4 = 15 and ~15 as
                // a byte = 240, so the top four bits of byte three are compared.
                int mask = ((byte)~(255 >> prefixLength));
                if ((ba[i] & mask) != (_Addr[i] & mask))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
