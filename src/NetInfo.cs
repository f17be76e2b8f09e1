using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace NetSwitch
{
    // Stato "reale" della rete.
    //
    // WMI resta la fonte principale: enumera TUTTE le interfacce (anche quelle
    // disattivate o senza cavo, che invece .NET non restituisce più) e dà lo
    // stato operativo. .NET e il registro arricchiscono con indirizzi e modalità.
    // Tutti gli stati sono APERTI (lista nota): un codice sconosciuto non crasha
    // il glifo dell'UI ma viene mostrato come "sconosciuto".
    public static class NetInfo
    {
        // Snapshot di tutte le schede di rete note al sistema.
        public static List<AdapterInfo> GetAdapters()
        {
            // In demo mode the system is never queried at all.
            if (Program.Fake) return DemoData.Adapters();
            // Indirizzi e velocità dalle interfacce .NET, se esistono.
            var native = new Dictionary<string, NetworkInterface>(
                StringComparer.OrdinalIgnoreCase);
            try
            {
                // The dictionary is keyed by interface Id, compared without regard to case, so
                // that it can be matched against the WMI GUID below.
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    native[ni.Id] = ni;
            }
            catch { /* enumerazione .NET fallita: WMI/registro bastano */ }

            var list = new List<AdapterInfo>();

            // 1) WMI: una voce per ogni scheda che ha un nome di connessione.
            using (var s = new System.Management.ManagementObjectSearcher(
                "SELECT DeviceID, NetConnectionID, Name, GUID, MACAddress, " +
                "NetEnabled, NetConnectionStatus, ConfigManagerErrorCode " +
                "FROM Win32_NetworkAdapter WHERE NetConnectionID IS NOT NULL"))
            {
                using (var col = s.Get())
                {
                    foreach (System.Management.ManagementObject mo in col)
                    {
                        using (mo)
                        {
                            var a = new AdapterInfo();
                            a.Name         = Str(mo["NetConnectionID"]);
                            a.Description  = Str(mo["Name"]);
                            a.Guid         = Str(mo["GUID"]);
                            a.DeviceId     = Str(mo["DeviceID"]);
                            // MAC addresses are stored with dashes, so WMI's colon form is
                            // converted here.
                            a.Mac          = Str(mo["MACAddress"]).Replace(':', '-');

                            object ne = mo["NetEnabled"];
                            object ec = mo["ConfigManagerErrorCode"];
                            // When NetEnabled is missing, the adapter counts as disabled only when
                            // ConfigManagerErrorCode is 22; any other code, or none, leaves it
                            // enabled.
                            if (ne != null) a.AdminEnabled = (bool)ne;
                            else            a.AdminEnabled = !(ec != null && Convert.ToInt32(ec) == 22);

                            object st = mo["NetConnectionStatus"];
                            // A missing status becomes -1, which StatusText shows as unknown.
                            a.ConnectionStatus = st == null ? -1 : Convert.ToInt32(st);

                            NetworkInterface ni;
                            // .NET data is merged only for enabled adapters with a GUID. A
                            // disabled adapter therefore keeps Present false and is filled from
                            // the registry.
                            if (a.AdminEnabled && a.Guid.Length > 0 && native.TryGetValue(a.Guid, out ni))
                                FillFromInterface(a, ni);
                            // Qualunque interfaccia che WMI vede ma .NET no possiede
                            // comunque la configurazione nel registro (indirizzi, DHCP,
                            // DNS): lasciare vuoti questi campi rende l'elenco
                            // incompleto proprio per le schede più interessanti, cioè
                            // quelle disattivate. Carichiamoli qui, senza toccare ciò
                            // che .NET ha letto, anche se non è "connessa".
                            // Il registro viene letto anche per una scheda presente
                            // in modalità statica senza indirizzi letti da .NET; si
                            // completano solo i campi ancora vuoti.
                            if (a.Guid.Length > 0 &&
                                (!a.Present || !a.Dhcp && a.Addresses.Count == 0))
                                FillFromRegistry(a);
                            // Each adapter is added even when neither .NET nor the registry gave
                            // any data, so that it still appears in the list.
                            list.Add(a);
                        }
                    }
                }
            }

            // Demo della mappa degli stati: forza due stati fake per la verifica
            // visiva completa (connesso, disattivato). Mai attivo in esecuzione
            // normale.
            if (Program.DebugOn &&
                Environment.GetEnvironmentVariable("NETSWITCH_DEMO") == "states")
            {
                // Takes at most two disabled adapters and overrides them in place; with none, the
                // demo changes nothing.
                var over = list.Where(x => !x.AdminEnabled).Take(2).ToList();
                if (over.Count > 0) { over[0].AdminEnabled = true; over[0].ConnectionStatus = 7;
                    if (over[0].Addresses.Count == 0) over[0].Addresses.Add("192.168.50.10/24"); }
                if (over.Count > 1) { over[1].AdminEnabled = true; over[1].ConnectionStatus = ConnectionStatus.Disconnected;
                    over[1].Dhcp = true; }
            }

            // Ordine: connesse prima, poi attive, poi disattivate; per nome.
            return list
                .OrderBy(x => x.IsConnected ? 0 : (x.AdminEnabled ? 1 : 2))
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        // Integra un record WMI con i dati dell'interfaccia .NET.
        private static void FillFromInterface(AdapterInfo a, NetworkInterface ni)
        {
            // Present is set before any property read that might fail, so FillFromRegistry will
            // not overwrite the DHCP flag that .NET provided.
            a.Present = true;
            try { if (ni.Speed > 0) a.Speed = ni.Speed; } catch { }
            IPInterfaceProperties ip;
            // If the IP properties cannot be read, the adapter keeps only Present and Speed.
            try { ip = ni.GetIPProperties(); } catch { return; }

            IPv4InterfaceProperties v4 = null;
            try
            {
                v4 = ip.GetIPv4Properties();
                if (v4 != null) a.Dhcp = v4.IsDhcpEnabled;
            }
            catch { }

            foreach (UnicastIPAddressInformation u in ip.UnicastAddresses)
                if (u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    a.Addresses.Add(u.Address + "/" + PrefixOf(u));

            foreach (GatewayIPAddressInformation g in ip.GatewayAddresses)
                if (g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    string gs = g.Address.ToString();
                    if (gs != "0.0.0.0" && !a.Gateways.Contains(gs)) a.Gateways.Add(gs);
                }

            foreach (IPAddress d in ip.DnsAddresses)
                if (d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    string ds = d.ToString();
                    if (!a.Dns.Contains(ds)) a.Dns.Add(ds);
                }
        }

        private static int PrefixOf(UnicastIPAddressInformation u)
        {
            // If neither the prefix nor the mask can be read, the result is 0, giving "x.x.x.x/0".
            try { return u.PrefixLength; }
            catch
            {
                // Prefisso non esposto dal framework: ricava dalla maschera.
                try { return NetOps.PrefixFromMask(u.IPv4Mask.ToString()); }
                catch { return 0; }
            }
        }

        // Indirizzo fisso + dati di configurazione dal registro, per le schede che
        // .NET non vede ancora (non collegate/disattivate).
        private static void FillFromRegistry(AdapterInfo a)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + a.Guid))
                {
                    if (k == null) return;
                    object dhcpVal = k.GetValue("EnableDHCP");
                    bool dhcp = dhcpVal != null && Convert.ToInt32(dhcpVal) == 1;
                    // The registry DHCP flag is used only when .NET did not provide one.
                    if (!a.Present) a.Dhcp = dhcp;

                    // For DHCP adapters the static registry values are stale, so nothing more is
                    // read.
                    if (dhcp) return;

                    string[] ips   = k.GetValue("IPAddress")   as string[];
                    string[] masks = k.GetValue("SubnetMask")  as string[];
                    if (ips != null && a.Addresses.Count == 0)
                        for (int i = 0; i < ips.Length; i++)
                        {
                            if (string.IsNullOrEmpty(ips[i]) || ips[i] == "0.0.0.0") continue;
                            // IPAddress and SubnetMask are parallel arrays. A missing or invalid
                            // mask leaves the address without a "/prefix" suffix.
                            int prefix = (masks != null && i < masks.Length)
                                ? NetOps.PrefixFromMask(masks[i]) : -1;
                            a.Addresses.Add(ips[i] + (prefix >= 0 ? "/" + prefix : ""));
                        }

                    string[] gw = k.GetValue("DefaultGateway") as string[];
                    if (gw != null && a.Gateways.Count == 0)
                        foreach (string g in gw)
                            if (!string.IsNullOrEmpty(g) && g != "0.0.0.0")
                                a.Gateways.Add(g);

                    // NameServer is a single string whose servers are separated by commas or
                    // spaces.
                    string ns = k.GetValue("NameServer") as string;
                    if (!string.IsNullOrEmpty(ns) && a.Dns.Count == 0)
                        foreach (string d in ns.Split(new[] { ',', ' ' },
                                 StringSplitOptions.RemoveEmptyEntries))
                            a.Dns.Add(d);
                }
            }
            catch { /* registro non leggibile: restano i dati WMI */ }
        }

        private static string Str(object o)
        {
            // Null WMI properties become "", so GUID checks can use Length safely.
            return o == null ? "" : o.ToString();
        }
    }
}
