using System;
using System.Collections.Generic;

namespace NetSwitch
{
    /// <summary>
    /// Dati dimostrativi per --fake: una scheda per ogni gruppo del pannello, già nell'ordine di
    /// NetInfo.GetAdapters (connesse, attive, disattivate). Liste nuove a ogni chiamata.
    /// </summary>
    public static class DemoData
    {
        public static List<AdapterInfo> Adapters()
        {
            return new List<AdapterInfo>
            {
                new AdapterInfo
                {
                    Name = "Ethernet", Description = "Intel(R) Ethernet Connection I219-V",
                    Guid = "{6A1C0E1F-0D3B-4C55-9B2E-1F00A0000001}", DeviceId = "1", Mac = "3C-52-82-1A-7E-01",
                    Present = true, ConnectionStatus = 2, Speed = 1000000000L,
                    Addresses = new List<string> { "192.168.1.10/24", "192.168.1.11/24" },
                    Gateways = new List<string> { "192.168.1.1" },
                    Dns = new List<string> { "192.168.1.1", "1.1.1.1" },
                },
                new AdapterInfo
                {
                    Name = "Wi-Fi", Description = "Intel(R) Wi-Fi 6 AX201 160MHz",
                    Guid = "{6A1C0E1F-0D3B-4C55-9B2E-1F00A0000002}", DeviceId = "2", Mac = "A4-C3-F0-55-12-9B",
                    Present = true, Dhcp = true, ConnectionStatus = 2, Speed = 866700000L,
                    Addresses = new List<string> { "10.0.0.23/24" },
                    Gateways = new List<string> { "10.0.0.1" },
                    Dns = new List<string> { "10.0.0.1" },
                },
                new AdapterInfo
                {
                    Name = "Ethernet 2", Description = "USB 10/100/1000 LAN",
                    Guid = "{6A1C0E1F-0D3B-4C55-9B2E-1F00A0000003}", DeviceId = "3", Mac = "00-E0-4C-68-01-22",
                    Present = true, Dhcp = true, ConnectionStatus = 7,
                },
                new AdapterInfo
                {
                    Name = "VPN", Description = "TAP-Windows Adapter V9",
                    Guid = "{6A1C0E1F-0D3B-4C55-9B2E-1F00A0000004}", DeviceId = "4", Mac = "00-FF-2B-7A-11-04",
                    AdminEnabled = false, ConnectionStatus = ConnectionStatus.Disconnected,
                    Addresses = new List<string> { "172.16.5.2/16" },
                },
            };
        }

        public static List<SavedConfig> Configs()
        {
            return new List<SavedConfig>
            {
                new SavedConfig { Name = "Casa", Dhcp = true },
                new SavedConfig
                {
                    Name = "Ufficio", Address = "192.168.10.50/24, 192.168.10.51/24",
                    Gateway = "192.168.10.1", Dns1 = "192.168.10.1", Dns2 = "9.9.9.9",
                },
            };
        }
    }
}
