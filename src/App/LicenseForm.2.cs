using System;
using System.Text;
using System.Windows.Forms;
using VelnoLin;
using StringTables;

namespace App
{
    public partial class LicenseForm
    {
        /// <summary>
        /// Rebuilds the address and license text; the label is assigned only when the text changed,
        /// which avoids a repaint on every 2-second tick.
        /// </summary>
        private void UpdateLicenseInfo()
        {
            var sb = new StringBuilder();
            var oturumlar = ScoreHttpServer.GetLocalAddresses();
            if (oturumlar.Count == 0)
            {
                sb.AppendLine(StringTable.Qw());
            }
            else
            {
                sb.AppendLine(StringTable.QX());
                foreach (var (key, ip) in oturumlar)
                {
                    sb.AppendLine(string.Format(StringTable.Qx(), ip, 5050, key));
                }
            }
            var lic = AppPaths.FindLatestImportedFile(frmMain.GetInstance()?.GetSettings()?.DataFolder);
            // Extra line uses the first local address and needs at least one address to exist,
            // otherwise index 0 would throw.
            if (lic != null && oturumlar.Count > 0)
            {
                var son = oturumlar[0];
                sb.AppendLine(string.Format(StringTable.QY(), son.Item2, 5050));
            }
            sb.AppendLine();
            sb.AppendLine(StringTable.fB() + LicenseStore.a());
            var yeni = sb.ToString().TrimEnd();
            if (lblInfo.Text != yeni) lblInfo.Text = yeni;
        }
    }
}
