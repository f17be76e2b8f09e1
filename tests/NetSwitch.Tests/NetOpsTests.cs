/*
 * Tests NetOps by running the netsh found in a stubs folder placed first on the PATH. The
 * constructor finds that folder by walking up from the test binary directory and points NETSH_LOG
 * at a new temp file, from which Calls reads the recorded netsh argument lines. The tests set
 * NETSH_FAIL to a fragment of a command to make the matching calls fail. They then compare the
 * exact command lines and result messages. Parallel runs are disabled for the assembly because
 * PATH and these variables are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetSwitch.Tests
{
    /// <summary>NetOps come lo chiama il Controller, con il netsh di stubs/ in testa al PATH.</summary>
    public class NetOpsTests : IDisposable
    {
        private readonly string log = Path.GetTempFileName();

        public NetOpsTests()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            string stubs = Path.Combine(dir, "stubs");
            string path = Environment.GetEnvironmentVariable("PATH");
            // xUnit builds a new instance for every test, so this check keeps the folder from
            // being prepended again each time.
            if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("NETSH_LOG", log);
            // Clears any failure fragment left by a previous test before this one starts.
            Environment.SetEnvironmentVariable("NETSH_FAIL", null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NETSH_FAIL", null);
            // Each instance has its own temp log, so deleting it here keeps the next test's calls
            // separate.
            File.Delete(log);
        }

        private string[] Calls() { return File.ReadAllLines(log); }

        private static SavedConfig Office()
        {
            return new SavedConfig
            {
                Name = "Ufficio", Address = "192.168.10.50/24, 192.168.10.51/255.255.255.0",
                Gateway = "192.168.10.1", Dns1 = "192.168.10.1", Dns2 = "9.9.9.9",
            };
        }

        [Fact]
        public void ApplyStaticIssuesAddressAliasAndDnsInOrder()
        {
            OpResult r = NetOps.Apply("Ethernet 2", Office());

            Assert.True(r.Ok, r.Message);
            // Expected order: main address with gateway, then the alias, then the primary DNS,
            // then the second DNS at index 2; a name with a space is quoted whole as
            // "name=Ethernet 2".
            Assert.Equal(new[]
            {
                "interface ipv4 set address \"name=Ethernet 2\" source=static address=192.168.10.50 mask=255.255.255.0 gateway=192.168.10.1 gwmetric=1",
                "interface ipv4 add address \"name=Ethernet 2\" address=192.168.10.51 mask=255.255.255.0",
                "interface ipv4 set dnsservers \"name=Ethernet 2\" source=static address=192.168.10.1 register=primary validate=no",
                "interface ipv4 add dnsservers \"name=Ethernet 2\" address=9.9.9.9 index=2 validate=no",
            }, Calls());
            Assert.Equal("Ethernet 2: 192.168.10.50/24, 192.168.10.51/24  gw 192.168.10.1  dns 192.168.10.1, 9.9.9.9", r.Message);
        }

        [Fact]
        public void ApplyStaticWithoutGatewayAndDnsClearsThem()
        {
            OpResult r = NetOps.Apply("Ethernet", new SavedConfig { Address = "10.1.2.3/8" });

            Assert.True(r.Ok, r.Message);
            // With no gateway, gateway=none is sent; with no DNS, address=none clears the servers;
            // no add calls appear.
            Assert.Equal(new[]
            {
                "interface ipv4 set address name=Ethernet source=static address=10.1.2.3 mask=255.0.0.0 gateway=none",
                "interface ipv4 set dnsservers name=Ethernet source=static address=none register=primary validate=no",
            }, Calls());
        }

        [Fact]
        public void FailingAliasKeepsMainAddressAndNamesTheAlias()
        {
            // Only the alias command matches, so the other three calls still succeed.
            Environment.SetEnvironmentVariable("NETSH_FAIL", "add address");

            OpResult r = NetOps.Apply("Ethernet", Office());

            Assert.False(r.Ok);
            Assert.StartsWith("Indirizzo IP principale impostato", r.Message);
            Assert.Contains("Indirizzo 192.168.10.51/24: Errore", r.Message);
            // All four calls ran: a failing alias stops neither the DNS commands nor the report of
            // the main address.
            Assert.Equal(4, Calls().Length);
        }

        [Fact]
        public void FailingMainAddressStopsBeforeAliasesAndDns()
        {
            Environment.SetEnvironmentVariable("NETSH_FAIL", "set address");

            OpResult r = NetOps.Apply("Ethernet", Office());

            Assert.False(r.Ok);
            Assert.Contains("Impossibile impostare l'indirizzo IP su 'Ethernet'", r.Message);
            // A failed main address ends the run after its single call.
            Assert.Single(Calls());
        }

        [Fact]
        public void InvalidInputIsRefusedBeforeAnyNetshCall()
        {
            var bad = Office();
            // .0 in a /24 is the network address, so the main address is refused.
            bad.Address = "192.168.10.0/24";
            Assert.False(NetOps.Apply("Ethernet", bad).Ok);
            bad = Office();
            bad.Dns2 = "9.9.9";
            Assert.Equal("DNS non valido: '9.9.9'.", NetOps.Apply("Ethernet", bad).Message);
            bad = Office();
            bad.Gateway = "192.168.10.256";
            Assert.Equal("Gateway non valido: '192.168.10.256'.", NetOps.Apply("Ethernet", bad).Message);
            // Validation covers address, gateway and DNS before netsh runs: none of the three bad
            // configs produced a call.
            Assert.Empty(Calls());
        }

        [Fact]
        public void DhcpConfigurationSwitchesAddressAndDns()
        {
            // With Dhcp set, the stored address is ignored and only the two source=dhcp commands
            // run.
            OpResult r = NetOps.Apply("Wi-Fi", new SavedConfig { Name = "Casa", Dhcp = true, Address = "10.0.0.2/24" });

            Assert.True(r.Ok, r.Message);
            Assert.Equal(new[]
            {
                "interface ipv4 set address name=Wi-Fi source=dhcp",
                "interface ipv4 set dnsservers name=Wi-Fi source=dhcp",
            }, Calls());
        }

        [Fact]
        public void DhcpDnsFailureIsOnlyANote()
        {
            Environment.SetEnvironmentVariable("NETSH_FAIL", "dnsservers");

            OpResult r = NetOps.ApplyDhcp("Wi-Fi");

            // The address switch succeeded, so the result stays Ok and the DNS failure only
            // appears in the message.
            Assert.True(r.Ok);
            Assert.Contains("(DNS: Errore", r.Message);
        }

        [Fact]
        public void SetEnabledUsesNetshAndReportsBothErrors()
        {
            var a = new AdapterInfo { Name = "Ethernet", DeviceId = "7" };

            Assert.True(NetOps.SetEnabled(a, false).Ok);
            Assert.True(NetOps.SetEnabled(a, true).Ok);
            Assert.Equal(new[]
            {
                "interface set interface name=Ethernet admin=disabled",
                "interface set interface name=Ethernet admin=enabled",
            }, Calls());

            // The fragment matches the enable and disable commands alike.
            Environment.SetEnvironmentVariable("NETSH_FAIL", "admin=");
            OpResult r = NetOps.SetEnabled(a, false);
            Assert.False(r.Ok);
            Assert.Contains("netsh: Errore", r.Message);
            // On a failed netsh call the message carries both the netsh error and a second line
            // from a WMI attempt.
            Assert.Contains("\nWMI: ", r.Message);
        }
    }
}
