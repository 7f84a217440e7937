/*
 * Talks to the update host over one shared HttpClient. CheckForUpdateAsync reads a JSON manifest
 * and decides whether a newer version exists. ReportStartupAsync sends a GET carrying the product
 * version, a LicenseStore value and a normalized code. Both methods catch every exception and only
 * log it, so CheckForUpdateAsync returns null both when there is no update and when anything
 * fails.
 */
namespace App
{
    using System;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Newtonsoft.Json.Linq;
    using StringTables;
    
    
    public static class UpdateChecker
    {
        
        /// <summary>
        /// One client is reused for all requests. RequestTimeoutSeconds is a constant, so declaring
        /// it later in the class does not affect this initializer.
        /// </summary>
        private static readonly System.Net.Http.HttpClient client = new System.Net.Http.HttpClient{Timeout = System.TimeSpan.FromSeconds(RequestTimeoutSeconds)};

        private static readonly System.Text.RegularExpressions.Regex codePattern = new System.Text.RegularExpressions.Regex(StringTable.ND());

        public static async System.Threading.Tasks.Task<UpdateChecker.UpdateInfo> CheckForUpdateAsync()
        {
            try
            {
                string json = await client.GetStringAsync(ManifestUrl).ConfigureAwait(false);
                // Update data must sit under the root's StringTable.SV() key; without it, or
                // without a StringTable.QJ() version inside, the result is null.
                JToken update = JObject.Parse(json)[StringTable.SV()];
                if ((update == null))
                {
                    return null;
                }

                string latest = (string)update[StringTable.QJ()];
                if ((string.IsNullOrWhiteSpace(latest) == true))
                {
                    return null;
                }

                System.Version latestVersion = UpdateChecker.ParseVersion(latest);
                // Both sides go through ParseVersion, so a short version string compares equal to
                // its padded form.
                System.Version currentVersion = UpdateChecker.ParseVersion(Application.ProductVersion);
                if (((latestVersion == null) || (currentVersion == null)))
                {
                    return null;
                }

                // An equal version counts as no update; only a strictly higher manifest version
                // produces UpdateInfo.
                if (((latestVersion <= currentVersion)))
                {
                    Logger.LogInfo((string.Format(StringTable.Sv(), currentVersion, latestVersion)));
                    return null;
                }

                Logger.LogInfo((string.Format(StringTable.SW(), latest, currentVersion)));
                UpdateChecker.UpdateInfo info = new UpdateChecker.UpdateInfo();
                info.LatestVersion = latest;
                info.DownloadUrl = (string)update[StringTable.Sw()];
                info.ReleaseNotes = (string)update[StringTable.SX()];
                // A missing StringTable.Sx() key means not mandatory, and DownloadUrl and
                // ReleaseNotes stay null when their keys are absent.
                info.IsMandatory = ((update[StringTable.Sx()] != null) && (bool)update[StringTable.Sx()]);
                return info;
            }
            catch (System.Exception ex)
            {
                Logger.LogMessage(StringTable.SY() + ex.Message);
                return null;
            }
        }

        public const string UpdateManifestUrl = "https://updates.example/surum.json";

        /// <summary>
        /// The manifest address from the application setting in Program.exe.config; without it,
        /// UpdateManifestUrl. The startup report goes to the same host.
        /// </summary>
        private static string ManifestUrl => Bridge.AppSettings.Default.UpdateManifestUrl;

        private const int RequestTimeoutSeconds = 8;

        public static async System.Threading.Tasks.Task ReportStartupAsync(string kulupKodu)
        {
            try
            {
                string kod = StringTable.R();
                try
                {
                    // Any error reading the stored code is ignored. If the result equals the
                    // StringTable.R() value, the kulupKodu argument is normalized and used
                    // instead.
                    kod = UpdateChecker.NormalizeCode(LicenseStore.B().KulupKodu);
                }
                catch
                {
                }

                if ((kod == StringTable.R()))
                {
                    kod = UpdateChecker.NormalizeCode(kulupKodu);
                }

                // StringTable.SS() is resolved relative to the manifest address, replacing its
                // last path segment. Each appended value is URI-escaped, and a null from
                // LicenseStore.a() becomes the StringTable.R() value.
                string adres = new Uri(new Uri(ManifestUrl), StringTable.SS()).ToString() + Uri.EscapeDataString(Application.ProductVersion) + StringTable.Ss() + Uri.EscapeDataString(LicenseStore.a() ?? StringTable.R()) + StringTable.ST() + Uri.EscapeDataString(kod);
                using (System.Net.Http.HttpResponseMessage cevap = await UpdateChecker.client.GetAsync(adres).ConfigureAwait(false))
                {
                    // Only the status code is logged; the response body is never read.
                    Logger.LogInfo(StringTable.St() + ((int)(cevap.StatusCode)).ToString() + StringTable.oz());
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogMessage(StringTable.SU() + ex.Message);
            }
        }

        public static string NormalizeCode(string kulupKodu)
        {
            // Null becomes the StringTable.R() value, and the text is trimmed and upper-cased with
            // invariant culture before matching StringTable.ND(). Anything that fails the pattern
            // becomes the StringTable.R() value.
            kulupKodu = (kulupKodu ?? StringTable.R()).Trim().ToUpperInvariant();
            if ((codePattern.IsMatch(kulupKodu) == false))
            {
                return StringTable.R();
            }

            return kulupKodu;
        }
        
        private static System.Version ParseVersion(string surum)
        {
            if ((string.IsNullOrWhiteSpace(surum) == true))
            {
                return null;
            }

            string metin = (surum.Trim());
            // Pads toward four dot-separated parts by appending StringTable.Nc() once per missing
            // part: for "2.1" the split gives 2, so the loop runs at 2 and 3. Without padding,
            // System.Version ranks unset parts below zero, so 2.1 would sort under 2.1.0.0. More
            // than four parts make TryParse fail and return null.
            for (int parca = (metin.Split(new char[] {
                    '.'}).Length); (parca < 4); parca++)
            {
                metin += StringTable.Nc();
            }

            System.Version sonuc;
            if ((System.Version.TryParse(metin, out sonuc) == false))
            {
                return null;
            }

            return sonuc;
        }

        /// <summary>
        /// Filled only by CheckForUpdateAsync; LatestVersion keeps the manifest string as written,
        /// not the padded form used for comparison.
        /// </summary>
        public class UpdateInfo
        {
            public string LatestVersion;

            public string DownloadUrl;

            public string ReleaseNotes;

            public bool IsMandatory;
        }
    }
}
