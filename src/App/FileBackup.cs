/*
 * Copies a file into a per-file backup folder under a timestamped name, then prunes that folder to
 * the KeptBackupCount newest copies. BackupFile runs the steps in order: validate, optionally skip
 * unchanged input, pick the folder, copy, record state, prune, log. The three static fields
 * remember only the most recent successful backup and feed IsUnchanged.
 */
namespace App
{
    using System;
    using System.IO;
    using System.Linq;
    using StringTables;
    
    
    public static class FileBackup
    {
        
        public const int KeptBackupCount = 20;
        
        private static string lastSourceFile;

        private static System.DateTime lastWriteTimeUtc;

        private static long lastLength;

        // Son 20 yedek tutulur.
        public static string BackupFile(string aktifDosya, string kurAnaYolu, string firma, bool dosyaGuncelMiKontrolYap = false)
        {
            try
            {
                // A blank or missing path returns null without logging, the same result as a
                // skipped or failed backup.
                if ((string.IsNullOrWhiteSpace(aktifDosya) || (File.Exists(aktifDosya) == false)))
                {
                    return null;
                }

                System.IO.FileInfo bilgi = new System.IO.FileInfo(aktifDosya);
                // The unchanged check is opt-in and compares only against the last file backed up
                // in this process. Backing up a different file in between makes the next call copy
                // again.
                if (dosyaGuncelMiKontrolYap && IsUnchanged(aktifDosya, bilgi))
                {
                    return null;
                }

                string yedekKlasoru = GetBackupFolder(aktifDosya, kurAnaYolu);
                if (yedekKlasoru == null)
                {
                    return null;
                }

                string dosyaAdi = System.IO.Path.GetFileNameWithoutExtension(aktifDosya);
                // The name joins the base name, StringTable.Dj(), the local time formatted with
                // StringTable.mP(), and StringTable.mp(). Two backups whose times format
                // identically get the same name.
                string hedef = System.IO.Path.Combine(yedekKlasoru, dosyaAdi + StringTable.Dj() + System.DateTime.Now.ToString(StringTable.mP()) + StringTable.mp());

                // The copy comes before the state update, so a failed copy keeps the previous
                // state and the next checked call still copies.
                CopyShared(aktifDosya, hedef);
                lastSourceFile = aktifDosya;
                lastWriteTimeUtc = bilgi.LastWriteTimeUtc;
                lastLength = bilgi.Length;
                DeleteOldBackups(yedekKlasoru, dosyaAdi);
                Logger.LogInfo(StringTable.mQ() + firma + StringTable.mq() + hedef);
                return hedef;
            }
            catch (System.Exception ex)
            {
                Logger.LogException(StringTable.mR() + aktifDosya, ex);
                return null;
            }
        }

        private static bool IsUnchanged(string dosya, System.IO.FileInfo bilgi)
        {
            return string.Equals(lastSourceFile, dosya, System.StringComparison.OrdinalIgnoreCase) && lastWriteTimeUtc == bilgi.LastWriteTimeUtc && lastLength == bilgi.Length;
        }

        private static string GetBackupFolder(string aktifDosya, string kurAnaYolu)
        {
            // Prefers a StringTable.KF() folder under kurAnaYolu, with a subfolder named after the
            // file's base name. If that argument is blank or creation fails, the same layout is
            // built beside the source file. Null means both attempts failed.
            string dosyaAdi = System.IO.Path.GetFileNameWithoutExtension(aktifDosya);
            if ((string.IsNullOrWhiteSpace(kurAnaYolu) == false))
            {
                try
                {
                    string klasor = System.IO.Path.Combine(kurAnaYolu, StringTable.KF(), dosyaAdi);
                    System.IO.Directory.CreateDirectory(klasor);
                    return klasor;
                }
                catch (System.Exception ex)
                {
                    Logger.LogMessage(StringTable.mr() + ex.Message);
                }
            }

            try
            {
                // GetDirectoryName returns null for a root path, and the StringTable.R() value is
                // combined in its place.
                string klasor = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(aktifDosya) ?? StringTable.R(), StringTable.KF(), dosyaAdi);
                System.IO.Directory.CreateDirectory(klasor);
                return klasor;
            }
            catch (System.Exception ex)
            {
                Logger.LogException(StringTable.mS(), ex);
                return null;
            }
        }

        private static void CopyShared(string kaynak, string hedef)
        {
            // Sharing ReadWrite and Delete lets the copy run while another process holds the
            // source open for writing. CreateNew throws if the target name exists, and BackupFile
            // turns that into null.
            using (System.IO.FileStream kaynakAkis = new System.IO.FileStream(kaynak, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
            using (System.IO.FileStream hedefAkis = new System.IO.FileStream(hedef, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                kaynakAkis.CopyTo(hedefAkis);
            }
        }

        private static void DeleteOldBackups(string yedekKlasoru, string dosyaAdi)
        {
            try
            {
                // Files matching the base name plus StringTable.ms() are sorted newest first by
                // CreationTimeUtc, and everything past the first KeptBackupCount is deleted; with
                // 23 matches, the 3 oldest go. Errors are only logged, so the backup itself still
                // counts as done.
                System.Collections.Generic.List<System.IO.FileInfo> silinecekler = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(System.Linq.Enumerable.OrderByDescending(new System.IO.DirectoryInfo(yedekKlasoru).GetFiles(dosyaAdi + StringTable.ms()), (System.IO.FileInfo bilgi) => bilgi.CreationTimeUtc), KeptBackupCount));
                foreach (System.IO.FileInfo eski in silinecekler)
                {
                    eski.Delete();
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogMessage(StringTable.mT() + ex.Message);
            }
        }
    }
}
