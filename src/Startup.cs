using System;
using Microsoft.Win32;

namespace NetSwitch
{
    /// <summary>
    /// Avvio con Windows: un valore sotto HKCU\...\Run con il percorso dell'eseguibile.
    /// </summary>
    public static class Startup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "NetSwitch";

        public static bool IsEnabled()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k != null && k.GetValue(ValueName) != null;
        }

        public static OpResult Enable()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    k.SetValue(ValueName, "\"" + typeof(Program).Assembly.Location + "\"");
                return new OpResult(true, "Avvio con Windows attivato");
            }
            catch (Exception ex) { return new OpResult(false, ex.Message); }
        }

        public static OpResult Disable()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (k != null) k.DeleteValue(ValueName, false);
                return new OpResult(true, "Avvio con Windows disattivato");
            }
            catch (Exception ex) { return new OpResult(false, ex.Message); }
        }
    }
}
