using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace NetSwitch
{
    /// <summary>
    /// Esito di un'operazione: messaggio (errore reale in caso di fallimento) + esito.
    /// </summary>
    public class OpResult
    {
        public bool   Ok;
        public string Message;

        public OpResult(bool ok, string message)
        {
            Ok = ok; Message = message;
        }
    }

    /// <summary>
    /// Operazioni di rete effettive su una singola scheda: DHCP o IP statico.
    /// Si appoggia a netsh (produce errori leggibili se l'operazione
    /// fallisce, a differenza delle cmdlet).
    /// </summary>
    public static class NetOps
    {
        // ------------------------------------------------------------------
        // Validazione e conversioni
        // ------------------------------------------------------------------

        public static bool IsValidIPv4(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            string[] parts = s.Trim().Split('.');
            if (parts.Length != 4) return false;
            int v;
            foreach (string p in parts)
            {
                // Each octet must be 1 to 3 digits only; this rejects signs, spaces and "+1",
                // which int.TryParse alone would accept.
                if (p.Length == 0 || p.Length > 3) return false;
                if (!p.All(Char.IsDigit)) return false;
                if (!int.TryParse(p, out v) || v > 255) return false;
            }
            return true;
        }

        public static uint ToUInt(string ip)
        {
            byte[] b = IPAddress.Parse(ip.Trim()).GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        public static string FromUInt(uint v)
        {
            return string.Format("{0}.{1}.{2}.{3}",
                v >> 24, (v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
        }

        // Maschera come valore numerico per un prefisso CIDR (1..32).
        public static uint MaskBits(int prefix)
        {
            // A prefix of 0 or less gives 0, which avoids a shift by 32; in C# a shift count of 32
            // on a uint is taken modulo 32 and would leave every bit set. For example, 24 gives
            // 0xFFFFFF00.
            return prefix <= 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
        }

        public static string MaskFromPrefix(int prefix)
        {
            return FromUInt(MaskBits(prefix));
        }

        /// <summary>Converte una maschera decimale in prefisso CIDR (-1 se non coerente).</summary>
        public static int PrefixFromMask(string mask)
        {
            if (!IsValidIPv4(mask)) return -1;
            uint m = ToUInt(mask);
            int prefix = 0;
            while (prefix < 32 && (m & (0x80000000u >> prefix)) != 0) prefix++;
            if (MaskBits(prefix) != m) return -1; // 255.255.255.243 ecc.
            return prefix;
        }

        /// <summary>
        /// Interpreta il contenuto del campo «Indirizzo IP» come indirizzo/subnet.
        /// </summary>
        /// <remarks>
        /// L'utente scrive il
        /// prefisso CIDR (192.168.1.10/24) oppure la maschera (192.168.1.10/255.255.255.0),
        /// entrambe accettate. Restituisce false con un messaggio per l'utente.
        /// </remarks>
        public static bool TryParseCidr(string text, out string ip, out int prefix, out string error)
        {
            ip = null; prefix = 0; error = null;
            string t = (text ?? "").Trim();
            if (t.Length == 0)
            {
                error = "Inserire l'indirizzo IP nel formato IP/subnet (es. 192.168.1.10/24).";
                return false;
            }

            int slash = t.IndexOf('/');
            if (slash < 0)
            {
                error = "Manca la subnet: usare il formato IP/subnet (es. 192.168.1.10/24 o " +
                        "192.168.1.10/255.255.255.0).";
                return false;
            }

            string addrPart = t.Substring(0, slash).Trim();
            string maskPart = t.Substring(slash + 1).Trim();

            if (!IsValidIPv4(addrPart))
            {
                error = "Indirizzo IP non valido: '" + addrPart + "'.";
                return false;
            }

            int parsed;
            if (maskPart.Contains("."))
            {
                parsed = PrefixFromMask(maskPart);
                if (parsed < 0)
                {
                    error = "Subnet mask non valida: '" + maskPart + "'.";
                    return false;
                }
            }
            else if (!int.TryParse(maskPart, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ||
                     parsed < 1 || parsed > 32)
            {
                error = "Prefisso subnet non valido: '" + maskPart + "' (deve essere tra 1 e 32).";
                return false;
            }

            if (parsed < 1)
            {
                error = "Subnet mask non valida.";
                return false;
            }

            // Coerenza col tipo di indirizzo.
            uint a = ToUInt(addrPart);
            if (a == 0 || (a >> 24) == 127 || (a >> 28) >= 14)
            {
                error = "Indirizzo IP non utilizzabile su un'interfaccia: '" + addrPart + "'.";
                return false;
            }
            // Su una /31 o /32 non esistono indirizzo di rete né di broadcast da escludere
            // (RFC 3021 per /31): rifiutarli sarebbe un errore, non un controllo di
            // coerenza.
            if (parsed <= 30)
            {
                // Host bits of the subnet: for /24 this is 0x000000FF. All-zero host bits mean the
                // network address, all-one host bits mean the broadcast address.
                uint hostAll = ~MaskBits(parsed);
                if ((a & hostAll) == 0)
                {
                    error = addrPart + " è l'indirizzo di rete della subnet /" + parsed + ".";
                    return false;
                }
                if ((a & hostAll) == hostAll)
                {
                    error = addrPart + " è l'indirizzo di broadcast della subnet /" + parsed + ".";
                    return false;
                }
            }

            // The address is re-emitted from its numeric value so that the text is in canonical
            // form.
            ip = FromUInt(a);
            prefix = parsed;
            return true;
        }

        /// <summary>
        /// Interpreta una lista di indirizzi (IP alias),
        /// ognuno nel formato CIDR/mask.
        /// </summary>
        /// <remarks>
        /// la barra accetta spazi intorno a sé: «192.168.1.10 / 24»,
        /// «192.168.1.10 / 255.255.255.0». Separano la lista virgola, punto e
        /// virgola, spazi e tabulazioni.
        /// </remarks>
        public static bool TryParseCidrList(string text, out List<KeyValuePair<string, int>> list,
            out string error)
        {
            list = new List<KeyValuePair<string, int>>();
            error = null;
            string normalized = Regex.Replace(text ?? "", @"\s*/\s*", "/");
            string[] parts = normalized.Split(new[] { ',', ';', ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                error = "Inserire l'indirizzo IP nel formato IP/subnet (es. 192.168.1.10/24).";
                return false;
            }
            int prefix;
            foreach (string raw in parts)
            {
                string addr;
                // error is set by TryParseCidr and returned unchanged, so the user sees the
                // message for the specific entry that failed.
                if (!TryParseCidr(raw, out addr, out prefix, out error)) return false;
                // A repeated address is an error even if its prefix differs, because netsh would
                // fail to add it twice.
                if (list.Any(x => x.Key == addr))
                {
                    error = "Indirizzo ripetuto: " + addr + ".";
                    return false;
                }
                list.Add(new KeyValuePair<string, int>(addr, prefix));
            }
            return true;
        }

        /// <summary>Indirizzi della lista come testo CIDR (192.168.1.10/24, …).</summary>
        public static string FormatCidrList(List<KeyValuePair<string, int>> list)
        {
            return string.Join(", ", list.Select(x => x.Key + "/" + x.Value));
        }

        /// <summary>True se a e b sono nella stessa subnet con il prefisso indicato.</summary>
        public static bool SameSubnet(string a, string b, int prefix)
        {
            // The prefix must be 0..32; MaskBits(0) makes any two addresses match.
            uint m = MaskBits(prefix);
            return (ToUInt(a) & m) == (ToUInt(b) & m);
        }

        // ------------------------------------------------------------------
        // Esecuzione di comandi esterni (netsh)
        // ------------------------------------------------------------------

        /// <summary>
        /// Esegue un programma senza finestra e ne raccoglie output ed errori.
        /// </summary>
        public static OpResult RunProcess(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute        = false;
            psi.CreateNoWindow         = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError  = true;
            // I programmi da console scrivono nella code page OEM.
            Encoding enc;
            try { enc = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { enc = Encoding.Default; }
            psi.StandardOutputEncoding = enc;
            psi.StandardErrorEncoding  = enc;

            using (Process p = Process.Start(psi))
            {
                // Both streams are read asynchronously, so that a full pipe buffer cannot deadlock the
                // child process and a child that stalls with its output open still meets the timed wait.
                Task<string> errTask = p.StandardError.ReadToEndAsync();
                Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                // A 60-second limit: on timeout the process is killed and the output gathered so
                // far is discarded.
                if (!p.WaitForExit(60000))
                {
                    try { p.Kill(); } catch { }
                    return new OpResult(false, "Timeout eseguendo: " + Path.GetFileName(file) + " " + args);
                }
                string output = outTask.Result;
                string errors = errTask.Result;
                // Success depends only on the exit code; output and errors are joined so that the
                // caller gets netsh's own text.
                return new OpResult(p.ExitCode == 0, (output + "\n" + errors).Trim());
            }
        }

        // netsh di sistema, in «System32».
        private static string NetshPath
        {
            get
            {
                // An absolute System32 path is used, so netsh is not looked up through PATH or the
                // working directory.
                return Path.Combine(Environment.SystemDirectory, "netsh.exe");
            }
        }

        private static OpResult Netsh(string args)
        {
            return RunProcess(NetshPath, args);
        }

        private static string Q(string name)
        {
            // Fuori dal nome della scheda non ci sono virgolette consentite nei
            // nostri dati; rimuoverle evita costruzioni errate del comando.
            return "\"" + name.Replace("\"", "") + "\"";
        }

        // ------------------------------------------------------------------
        // Applicazione di una configurazione salvata su una scheda
        // ------------------------------------------------------------------

        /// <summary>
        /// Applica su una scheda una configurazione.
        /// </summary>
        /// <param name="ifName">
        /// Nome della connessione su cui applicare la configurazione.
        /// </param>
        public static OpResult Apply(string ifName, SavedConfig c)
        {
            if (c.Dhcp) return ApplyDhcp(ifName);
            string err;
            List<KeyValuePair<string, int>> addrs;
            // Static mode needs at least one valid address: TryParseCidrList fails on empty input,
            // so addrs[0] in ApplyStatic always exists.
            if (!TryParseCidrList(c.Address, out addrs, out err)) return new OpResult(false, err);
            List<string> dns = new List<string>();
            if (!string.IsNullOrWhiteSpace(c.Dns1)) dns.Add(c.Dns1.Trim());
            if (!string.IsNullOrWhiteSpace(c.Dns2)) dns.Add(c.Dns2.Trim());
            return ApplyStatic(ifName, addrs, (c.Gateway ?? "").Trim(), dns);
        }

        /// <summary>
        /// Indirizzo IP statico (+ eventuali IP alias), gateway e DNS su una
        /// scheda. dns vuoto ⇒ nessun DNS.
        /// </summary>
        public static OpResult ApplyStatic(string ifName, List<KeyValuePair<string, int>> addrs,
            string gateway, IList<string> dns)
        {
            // An empty gateway is allowed and becomes gateway=none, which removes any existing
            // gateway.
            if (!String.IsNullOrEmpty(gateway) && !IsValidIPv4(gateway))
                return new OpResult(false, "Gateway non valido: '" + gateway + "'.");
            foreach (string server in dns)
                if (!IsValidIPv4(server))
                    return new OpResult(false, "DNS non valido: '" + server + "'.");

            string gwPart = String.IsNullOrEmpty(gateway)
                ? "gateway=none"
                : "gateway=" + gateway + " gwmetric=1";

            // "set address" replaces every existing address. The aliases are therefore added only
            // after it; adding them first would lose them.
            OpResult r = Netsh("interface ipv4 set address name=" + Q(ifName) +
                " source=static address=" + addrs[0].Key + " mask=" +
                MaskFromPrefix(addrs[0].Value) + " " + gwPart);
            if (!r.Ok) return new OpResult(false, "Impossibile impostare l'indirizzo IP su '" +
                ifName + "'.\n\n" + r.Message);

            // Indirizzi alias (IP multipli sulla stessa scheda).
            StringBuilder errs = new StringBuilder();
            // Alias failures are collected instead of stopping, because the main address is
            // already applied at this point.
            for (int i = 1; i < addrs.Count; i++)
            {
                OpResult a = Netsh("interface ipv4 add address name=" + Q(ifName) +
                    " address=" + addrs[i].Key + " mask=" + MaskFromPrefix(addrs[i].Value));
                if (!a.Ok) errs.AppendLine("Indirizzo " + addrs[i].Key + "/" + addrs[i].Value +
                    ": " + a.Message);
            }

            OpResult d;
            if (dns.Count == 0)
            {
                // Without DNS servers the static list is cleared explicitly, so servers left from
                // before do not remain.
                d = Netsh("interface ipv4 set dnsservers name=" + Q(ifName) +
                    " source=static address=none register=primary validate=no");
                if (!d.Ok) errs.AppendLine("Rimozione DNS: " + d.Message);
            }
            else
            {
                d = Netsh("interface ipv4 set dnsservers name=" + Q(ifName) +
                    " source=static address=" + dns[0] + " register=primary validate=no");
                if (!d.Ok) errs.AppendLine("DNS primario: " + d.Message);
                for (int i = 1; i < dns.Count; i++)
                {
                    d = Netsh("interface ipv4 add dnsservers name=" + Q(ifName) +
                        " address=" + dns[i] + " index=" + (i + 1) + " validate=no");
                    if (!d.Ok) errs.AppendLine("DNS " + (i + 1) + ": " + d.Message);
                }
            }

            StringBuilder summary = new StringBuilder();
            summary.Append(ifName + ": " + FormatCidrList(addrs));
            if (!String.IsNullOrEmpty(gateway)) summary.Append("  gw " + gateway);
            if (dns.Count > 0) summary.Append("  dns " + String.Join(", ", dns));
            if (errs.Length > 0)
                return new OpResult(false, "Indirizzo IP principale impostato, ma con alcuni errori:" +
                    "\n\n" + errs);
            return new OpResult(true, summary.ToString());
        }

        /// <summary>Ottiene indirizzo IP e DNS automaticamente (DHCP) sulla scheda.</summary>
        public static OpResult ApplyDhcp(string ifName)
        {
            OpResult r = Netsh("interface ipv4 set address name=" + Q(ifName) + " source=dhcp");
            // netsh può restituire "elemento già esistente" in scenari al limite di
            // readiness: in quel caso conta lo stato effettivo, non il codice.
            if (!r.Ok && !IsDhcpEnabled(ifName))
                return new OpResult(false, "Impossibile attivare il DHCP su '" + ifName + "'.\n\n" +
                    r.Message);

            OpResult d = Netsh("interface ipv4 set dnsservers name=" + Q(ifName) +
                " source=dhcp");
            string dnsNote = d.Ok ? "" : " (DNS: " + d.Message + ")";
            // A DNS failure does not make the operation fail; it is only added to the message.
            return new OpResult(true, ifName + ": indirizzo e DNS automatici (DHCP)" + dnsNote);
        }

        private static bool IsDhcpEnabled(string ifName)
        {
            try
            {
                NetworkInterface ni = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
                    x => string.Equals(x.Name, ifName, StringComparison.OrdinalIgnoreCase));
                // Matches on the connection name, not the GUID. Any exception, such as a missing
                // IPv4 stack, counts as not DHCP.
                return ni != null && ni.GetIPProperties().GetIPv4Properties().IsDhcpEnabled;
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Attivazione / disattivazione
        // ------------------------------------------------------------------

        public static OpResult SetEnabled(AdapterInfo a, bool enable)
        {
            // Metodo primario: netsh interface set interface.
            OpResult r = Netsh("interface set interface name=" + Q(a.Name) + " admin=" +
                (enable ? "enabled" : "disabled"));
            if (r.Ok) return new OpResult(true, a.Name + (enable ? " attivata" : " disattivata"));

            // Fallback: metodo Enable/Disable via WMI.
            try
            {
                // Used only when netsh fails. Both error texts are kept, so the user sees why each
                // method failed.
                using (var mo = new System.Management.ManagementObject(
                    "Win32_NetworkAdapter.DeviceID=\"" + a.DeviceId + "\""))
                {
                    object res = mo.InvokeMethod(enable ? "Enable" : "Disable", null);
                    // A return value of 0 from the WMI Enable or Disable method means success; any
                    // other code is reported as is.
                    uint code = Convert.ToUInt32(res);
                    if (code == 0)
                        return new OpResult(true, a.Name + (enable ? " attivata" : " disattivata"));
                    return new OpResult(false, "Operazione non riuscita su '" + a.Name + "'.\n\n" +
                        "netsh: " + r.Message + "\nWMI: codice " + code);
                }
            }
            catch (Exception ex)
            {
                return new OpResult(false, "Operazione non riuscita su '" + a.Name + "'.\n\n" +
                    "netsh: " + r.Message + "\nWMI: " + ex.Message);
            }
        }

    }
}
