/*
 * Chooses the OLE DB provider name by enumerating the providers registered on the machine, and
 * reports on that choice. The first read of ProviderName or DiagnosticProviderName runs
 * DetectProvider and caches the result in detectedProvider. DiagnosticsEnabled only changes the
 * suffix on the name, the report text and whether ShowDiagnosticMessage shows anything.
 */
namespace App
{
    using System;
    using System.Data;
    using System.Data.OleDb;
    using System.Windows.Forms;
    using StringTables;
    
    
    public static class OleDbProvider
    {
        
        public const string AceProviderName = "Microsoft.ACE.OLEDB.12.0";
        
        public const string JetProviderName = "Microsoft.Jet.OLEDB.4.0";
        
        /// <summary>
        /// Never reset once set, so a provider installed while the program runs is not picked up
        /// until the next start.
        /// </summary>
        private static string detectedProvider;
        
        private static bool diagnosticsEnabled;

        public static bool DiagnosticsEnabled
        {
            get
            {
                return diagnosticsEnabled;
            }
            set
            {
                diagnosticsEnabled = value;
            }
        }
        
        public static string DiagnosticProviderName
        {
            get
            {
                if ((detectedProvider == null))
                {
                    detectedProvider = DetectProvider();
                }

                if ((DiagnosticsEnabled == false))
                {
                    return detectedProvider;
                }

                // With diagnostics on, StringTable.mt() is appended to the returned text; the
                // cached name itself is unchanged.
                return detectedProvider + StringTable.mt();
            }
        }
        
        // Aktif provider - ACE varsa onu, yoksa Jet 4.0
        public static string ProviderName
        {
            get
            {
                if ((detectedProvider == null))
                {
                    detectedProvider = DetectProvider();
                }

                return detectedProvider;
            }
        }

        public static bool ShowDiagnosticMessage(string neden)
        {
            // With diagnostics off, the method returns false without logging. Otherwise it logs
            // the reason, shows a modal box that blocks until dismissed, and returns true.
            if ((DiagnosticsEnabled == false))
            {
                return false;
            }

            Logger.LogMessage(StringTable.mU() + neden + StringTable.hp());
            System.Windows.Forms.MessageBox.Show(StringTable.mu() + System.Environment.NewLine + System.Environment.NewLine + StringTable.mV() + neden + StringTable.mv() + System.Environment.NewLine + System.Environment.NewLine + StringTable.mW(), StringTable.mw(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            return true;
        }

        public static string BuildDiagnosticsReport()
        {
            // Both providers are enumerated afresh on each call, separately from the cached
            // choice, so the report reflects current registration.
            bool aceVar = IsProviderRegistered(StringTable.mX());
            bool jetVar = IsProviderRegistered(StringTable.mx());
            return StringTable.mY() + ProviderName + (DiagnosticsEnabled ? StringTable.my() : StringTable.R()) + StringTable.mZ() + (aceVar ? StringTable.bl() : StringTable.bK()) + StringTable.mz() + (jetVar ? StringTable.bl() : StringTable.bK()) + StringTable.bM();
        }
        
        private static string DetectProvider()
        {
            // Preference order is StringTable.mX(), then StringTable.mx(). When neither is
            // registered, StringTable.mX() is still returned and only a message is logged.
            if ((IsProviderRegistered(StringTable.mX()) == true))
            {
                Logger.LogInfo(StringTable.NA());
                return StringTable.mX();
            }

            if ((IsProviderRegistered(StringTable.mx()) == true))
            {
                Logger.LogMessage(StringTable.Na());
                return StringTable.mx();
            }

            Logger.LogMessage(StringTable.NB());
            return StringTable.mX();
        }
        
        private static bool IsProviderRegistered(string provider)
        {
            try
            {
                // The enumerator lists the registered providers, and each row's StringTable.Nb()
                // column is compared case-insensitively. An enumeration error is logged and
                // treated as not registered.
                using (System.Data.DataTable saglayicilar = new System.Data.OleDb.OleDbEnumerator().GetElements())
                {
                    foreach (DataRow satir in saglayicilar.Rows)
                    {
                        object ad = satir[StringTable.Nb()];
                        if (((ad != null) && string.Equals(ad.ToString(), provider, System.StringComparison.OrdinalIgnoreCase)))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogException(StringTable.NC() + provider, ex);
            }

            return false;
        }
    }
}
