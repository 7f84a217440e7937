/*
 * Builds the text of the top info label: one line for each local address from ScoreHttpServer with
 * frmMain.DefaultPort, an extra line when an imported file is found, then a line from
 * LicenseStore. RefreshSessions calls it on every timer tick.
 */
using System;
using System.Text;
using System.Windows.Forms;
using VelnoLin;
using StringTables;

namespace App
{
    public partial class LicenseForm
    {
        private void UpdateLicenseInfo()
        {
            var sb = new StringBuilder();
            var addresses = ScoreHttpServer.GetLocalAddresses();
            if (addresses.Count == 0)
            {
                sb.AppendLine(StringTable.Qw());
            }
            else
            {
                sb.AppendLine(StringTable.QX());
                foreach (var (interfaceName, ip) in addresses)
                {
                    sb.AppendLine(string.Format(StringTable.Qx(), ip, frmMain.DefaultPort, interfaceName));
                }
            }
            var importedFile = AppPaths.FindLatestImportedFile(frmMain.GetInstance()?.GetSettings()?.DataFolder);
            // The extra line needs both a found file and at least one address, because it reads
            // addresses[0].
            if (importedFile != null && addresses.Count > 0)
            {
                var first = addresses[0];
                sb.AppendLine(string.Format(StringTable.QY(), first.Item2, frmMain.DefaultPort));
            }
            sb.AppendLine();
            sb.AppendLine(StringTable.fB() + LicenseStore.a());
            var yeni = sb.ToString().TrimEnd();
            // TrimEnd drops the newline left by the last AppendLine, and the comparison leaves the
            // label alone when its text has not changed between ticks.
            if (lblInfo.Text != yeni) lblInfo.Text = yeni;
        }
    }
}
