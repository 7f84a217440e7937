using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using StringTables;

namespace App
{
    /// <summary>
    /// The club's licence: a text file of name=value lines closed by a signature line, kept in the
    /// License folder beside the exe, where AppPaths.FindLatestImportedFile finds it. The
    /// signature covers the lines above it and is checked against the public key below; the
    /// matching private key is not part of the program. Without a valid licence the program runs as before; the status only says why.
    /// </summary>
    public static class LicenseStore
    {
        /// <summary>
        /// The licence status. An invalid licence carries the reason in Sebep.
        /// </summary>
        public class Durum
        {
            public bool GecerliMi { get; set; }
            public string KulupAdi { get; set; }
            public string KulupKodu { get; set; }
            public int MasaLimit { get; set; }
            public string GecerlilikBitis { get; set; }
            public string Sebep { get; set; }
        }

        private const string PublicKey = "<RSAKeyValue><Modulus>vWfLX0q6U/qCARHqhsfjK7u9pcE5PI3dRrLpeg74yK70hBvsCvHeMcKmR14DWepf63k1fXN3N7VtCCTZA0roxqXJAtuxr8JIhAarpis2Dv4glb4y981yensOkZh7UxxOHiMuN80knBKHXRXj451ms5obvxvspOJm1RkuE7DwZSyGpnRC7h9lUQszBJ18KbsT02GL3316d9BmURcsiMzG2/j2J6464ZGMr2u3komjPw19XnZ+/9/VNNyPRH/prlKz2lnyD+Z5YMPmbKvOHLweupxxyMyLK8trcp9RtF77eeKSs5aj5Mt3tEQG+LW8oN82OIwRch+1KzS4X70Kx4T/Kw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static Durum durum;

        private static string numara;

        /// <summary>
        /// The licence file's place; a chosen licence file is copied here.
        /// </summary>
        public static string A()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.BL(), StringTable.ml());
        }

        /// <summary>
        /// Reads the licence file again and caches its status. The expiry is checked before the
        /// signature, so an expired licence says so whatever its signature.
        /// </summary>
        public static void b()
        {
            numara = null;
            if (!File.Exists(A()))
            {
                durum = new Durum { Sebep = StringTable.LicenseNoFile() };
                return;
            }
            try
            {
                string[] lines = File.ReadAllLines(A(), Encoding.UTF8);
                Dictionary<string, string> fields = lines.Where(l => l.IndexOf('=') > 0)
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
                int signatureLine = Array.FindIndex(lines, l => l.StartsWith(StringTable.LicenseSignatureField() + "=", StringComparison.OrdinalIgnoreCase));
                numara = fields[StringTable.LicenseNumberField()];
                Durum okunan = new Durum
                {
                    KulupAdi = fields[StringTable.LicenseClubField()],
                    KulupKodu = fields[StringTable.LicenseClubCodeField()],
                    MasaLimit = int.Parse(fields[StringTable.LicenseTablesField()], CultureInfo.InvariantCulture),
                    GecerlilikBitis = fields[StringTable.LicenseExpiresField()]
                };
                DateTime bitis = DateTime.MaxValue;
                if (signatureLine < 0 || (okunan.GecerlilikBitis.Length > 0 && !DateTime.TryParse(okunan.GecerlilikBitis, CultureInfo.InvariantCulture, DateTimeStyles.None, out bitis)))
                    okunan.Sebep = StringTable.LicenseUnreadable();
                else if (bitis.Date < DateTime.Today)
                    okunan.Sebep = StringTable.LicenseExpired() + okunan.GecerlilikBitis;
                else if (!Verify(string.Join("\n", lines.Take(signatureLine)), fields[StringTable.LicenseSignatureField()]))
                    okunan.Sebep = StringTable.LicenseBadSignature();
                okunan.GecerliMi = okunan.Sebep == null;
                durum = okunan;
            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.LicenseUnreadable(), ex);
                durum = new Durum { Sebep = StringTable.LicenseUnreadable() };
            }
        }

        private static bool Verify(string text, string signature)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(text), CryptoConfig.MapNameToOID(StringTable.LicenseHashName()), Convert.FromBase64String(signature));
            }
        }

        /// <summary>
        /// The licence status, read from the file on first use.
        /// </summary>
        public static Durum B()
        {
            if (durum == null) b();
            return durum;
        }

        public static Durum GetStatus()
        {
            return B();
        }

        /// <summary>
        /// The licence number of a readable licence file, otherwise null.
        /// </summary>
        public static string a()
        {
            B();
            return numara;
        }

        /// <summary>
        /// One line for the log and the settings dialog: the club and its limits, or why the
        /// licence is not valid.
        /// </summary>
        public static string GetDescription()
        {
            Durum d = B();
            if (!d.GecerliMi) return StringTable.LicenseInvalidPrefix() + d.Sebep;
            return string.Format(StringTable.LicenseDescriptionFormat(), d.KulupAdi, d.KulupKodu, d.MasaLimit)
                + (string.IsNullOrEmpty(d.GecerlilikBitis) ? StringTable.R() : StringTable.cj() + d.GecerlilikBitis);
        }
    }
}
