/*
 * Holds a per-adapter network snapshot in public fields and derives display text from them.
 * IsConnected needs both AdminEnabled and status 2, and StatusText checks the disabled flag before
 * the status code. The list-based text properties show "-" for an empty list, and SpeedText shows
 * nothing unless the adapter is connected.
 */
using System;
using System.Collections.Generic;

namespace NetSwitch
{
    /// <summary>
    /// Snapshot dello stato di una scheda di rete (interfaccia), ricavato da WMI + .NET.
    /// </summary>
    public class AdapterInfo
    {
        public string  Name                  = "";   // NetConnectionID (es. "Ethernet")
        public string  Description           = "";   // descrizione hardware
        public string  Guid                  = "";   // GUID dell'interfaccia
        public string  DeviceId              = "";   // DeviceID WMI (per abilitare/disabilitare)
        public string  Mac                   = "";   // MAC address (formato con trattini)
        public bool    AdminEnabled          = true; // scheda attiva (non disabilitata)
        public bool    Present               = false;// presente nell'enumerazione .NET
        public bool    Dhcp                  = false;// indirizzo ottenuto via DHCP
        /// <summary>
        /// -1 is the default when no status was read; StatusText shows it, and any code above 12,
        /// as "Sconosciuto".
        /// </summary>
        public int     ConnectionStatus      = -1;   // NetConnectionStatus WMI
        public long    Speed                 = 0;    // velocità bit/s (se disponibile)
        /// <summary>
        /// ModeText checks this count to tell an unconfigured adapter from a static one.
        /// </summary>
        public List<string> Addresses        = new List<string>(); // "x.x.x.x/prefix"
        public List<string> Gateways         = new List<string>();
        public List<string> Dns              = new List<string>();

        /// <summary>Connessa (operativa).</summary>
        public bool IsConnected { get { return AdminEnabled && ConnectionStatus == 2; } }

        /// <summary>Testo dello stato, non solo "connessa/ disconnessa".</summary>
        public string StatusText
        {
            get
            {
                // A disabled adapter shows "Disattivata" whatever its status code, so a stale code
                // is never displayed for it.
                if (!AdminEnabled) return "Disattivata";
                switch (ConnectionStatus)
                {
                    case 0:  return "Disconnessa";
                    case 1:  return "Connessione...";
                    case 2:  return "Connessa";
                    case 3:  return "Disconnessione...";
                    case 4:  return "Hardware assente";
                    case 5:  return "Hardware disattivato";
                    case 6:  return "Malfunzionamento";
                    case 7:  return "Cavo scollegato";
                    case 8:  return "Autenticazione...";
                    case 9:  return "Autenticata";
                    case 10: return "Autenticazione fallita";
                    case 11: return "Indirizzo non valido";
                    case 12: return "Credenziali richieste";
                    default: return "Sconosciuto";
                }
            }
        }

        public string ModeText
        {
            get
            {
                // "-" appears only when all three are missing; for example, a present adapter
                // without DHCP or addresses still shows "Statico".
                if (!Present && Addresses.Count == 0 && !Dhcp) return "-";
                return Dhcp ? "DHCP" : "Statico";
            }
        }

        public string AddressText { get { return Join(Addresses); } }
        public string GatewayText { get { return Join(Gateways); } }
        public string DnsText     { get { return Join(Dns); } }

        public string SpeedText
        {
            get
            {
                // A disconnected adapter shows an empty speed even if Speed holds a value.
                if (!IsConnected || Speed <= 0) return "";
                // Example: 2500000000 becomes "2.5 Gbps" and 100000000 becomes "100 Mbps". The
                // "0.#" format keeps at most one decimal and uses the current culture's separator.
                if (Speed >= 1000000000L)
                {
                    double g = Speed / 1e9;
                    return g.ToString("0.#") + " Gbps";
                }
                double m = Speed / 1e6;
                return m.ToString("0.#") + " Mbps";
            }
        }

        private static string Join(List<string> l)
        {
            return l.Count == 0 ? "-" : string.Join(", ", l.ToArray());
        }
    }

    /// <summary>Codici NetConnectionStatus di WMI usati dal programma.</summary>
    public static class ConnectionStatus
    {
        public const int Disconnected = 0;
    }
}
