/*
 * Checks the CIDR rules of NetOps and the display texts of AdapterInfo; none of these tests runs
 * netsh. The refusal cases check only the start of the error, so text can follow it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace NetSwitch.Tests
{
    /// <summary>Le regole del campo «Indirizzo IP» e i testi delle schede.</summary>
    public class RulesTests
    {
        [Theory]
        [InlineData("192.168.1.10/24", "192.168.1.10", 24)]
        [InlineData(" 192.168.1.10/255.255.255.0 ", "192.168.1.10", 24)]
        [InlineData("10.0.0.0/31", "10.0.0.0", 31)]
        [InlineData("10.0.0.255/32", "10.0.0.255", 32)]
        public void TryParseCidrAcceptsPrefixAndMask(string text, string ip, int prefix)
        {
            string addr, error;
            int p;
            Assert.True(NetOps.TryParseCidr(text, out addr, out p, out error), error);
            Assert.Equal(ip, addr);
            Assert.Equal(prefix, p);
        }

        [Theory]
        [InlineData("", "Inserire l'indirizzo IP")]
        [InlineData("192.168.1.10", "Manca la subnet")]
        [InlineData("192.168.1/24", "Indirizzo IP non valido: '192.168.1'.")]
        [InlineData("192.168.1.10/255.255.0.255", "Subnet mask non valida: '255.255.0.255'.")]
        [InlineData("192.168.1.10/33", "Prefisso subnet non valido: '33'")]
        [InlineData("192.168.1.10/0.0.0.0", "Subnet mask non valida.")]
        [InlineData("127.0.0.1/8", "Indirizzo IP non utilizzabile")]
        [InlineData("224.0.0.5/24", "Indirizzo IP non utilizzabile")]
        [InlineData("192.168.1.0/24", "192.168.1.0 è l'indirizzo di rete della subnet /24.")]
        [InlineData("192.168.1.255/24", "192.168.1.255 è l'indirizzo di broadcast della subnet /24.")]
        public void TryParseCidrRefusesWithAMessage(string text, string message)
        {
            string addr, error;
            int p;
            Assert.False(NetOps.TryParseCidr(text, out addr, out p, out error));
            Assert.StartsWith(message, error);
        }

        [Fact]
        public void TryParseCidrListSplitsAndRefusesRepeats()
        {
            List<KeyValuePair<string, int>> list;
            string error;
            Assert.True(NetOps.TryParseCidrList("192.168.1.10 / 24; 10.0.0.1 /255.0.0.0,\t172.16.0.1/ 16", out list, out error), error);
            Assert.Equal("192.168.1.10/24, 10.0.0.1/8, 172.16.0.1/16", NetOps.FormatCidrList(list));

            // The same address is refused a second time even with a different prefix.
            Assert.False(NetOps.TryParseCidrList("192.168.1.10/24, 192.168.1.10/16", out list, out error));
            Assert.Equal("Indirizzo ripetuto: 192.168.1.10.", error);
            Assert.False(NetOps.TryParseCidrList("192.168.1.10/24, 10.0.0.0/8", out list, out error));
            // Each item goes through the single-address rules, so one network address fails the
            // whole list.
            Assert.StartsWith("10.0.0.0 è l'indirizzo di rete", error);
            // A text holding only separators yields no address and is refused.
            Assert.False(NetOps.TryParseCidrList(" , ", out list, out error));
        }

        [Fact]
        public void AdapterStatusAndModeTexts()
        {
            var a = new AdapterInfo { ConnectionStatus = 2 };
            Assert.Equal("Connessa", a.StatusText);
            a.ConnectionStatus = -1;
            Assert.Equal("Sconosciuto", a.StatusText);
            // A disabled adapter reads as disabled and not connected, even with status 2.
            a.AdminEnabled = false;
            a.ConnectionStatus = 2;
            Assert.Equal("Disattivata", a.StatusText);
            Assert.False(a.IsConnected);

            // With no address and no DHCP the mode is "-"; DHCP wins over listed addresses.
            Assert.Equal("-", a.ModeText);
            a.Addresses.Add("10.0.0.2/8");
            Assert.Equal("Statico", a.ModeText);
            a.Dhcp = true;
            Assert.Equal("DHCP", a.ModeText);
        }

        [Fact]
        public void AdapterSpeedAndListTexts()
        {
            // Invariant culture fixes the decimal point, so 2,500,000,000 b/s prints as "2.5
            // Gbps".
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var a = new AdapterInfo { ConnectionStatus = 2, Speed = 2500000000L };
            Assert.Equal("2.5 Gbps", a.SpeedText);
            a.Speed = 100000000L;
            Assert.Equal("100 Mbps", a.SpeedText);
            // With status 7 the speed text is empty even though Speed keeps its value.
            a.ConnectionStatus = 7;
            Assert.Equal("", a.SpeedText);

            Assert.Equal("-", a.DnsText);
            a.Dns.Add("1.1.1.1");
            a.Dns.Add("9.9.9.9");
            Assert.Equal("1.1.1.1, 9.9.9.9", a.DnsText);
        }
    }
}
