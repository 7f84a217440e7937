/*
 * Resolves the folders and files the application reads and writes, choosing between the
 * executable's folder, the per-user local application data folder and the user's Documents folder.
 * DataRoot and LocalDataFolder test for write access once and cache the answer in static fields.
 * The Documents-based properties rebuild their paths on every read and create nothing.
 * ImportLegacyData seeds the archive and import folders from an older install, and FindLatestFile
 * and FindLatestImportedFile return the newest candidate by last write time. EnsureDirectory and
 * IsWritable are shared helpers that log or swallow file system errors instead of throwing.
 */
namespace App
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using StringTables;
    
    
    public static class AppPaths
    {
        
        public const string ProductName = "TorleTro";
        
        /// <summary>
        /// Cached result of DataRoot, null until the first read; after that the write test is not
        /// repeated for the life of the process.
        /// </summary>
        private static string dataRoot;
        
        /// <summary>
        /// Cached result of LocalDataFolder, filled the same way and kept even if the fallback
        /// folder could not be created.
        /// </summary>
        private static string localDataFolder;
        
        public static string DataRoot
        {
            get
            {
                if ((dataRoot != null))
                {
                    return dataRoot;
                }

                string exeKlasoru = System.Windows.Forms.Application.StartupPath;
                // Write access is tested by creating and deleting a real file. A read-only install
                // folder therefore falls back to the StringTable.dY() subfolder of local
                // application data, which is created if missing.
                if (IsWritable(exeKlasoru))
                {
                    dataRoot = exeKlasoru;
                }
                else
                {
                    string local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                    string yedek = System.IO.Path.Combine(local, StringTable.dY());
                    dataRoot = EnsureDirectory(yedek);
                }

                return dataRoot;
            }
        }
        
        public static string SettingsFolder
        {
            get
            {
                // Only combines the path; unlike TempFolder, the settings folder is not created
                // here.
                return System.IO.Path.Combine(DataRoot, StringTable.me());
            }
        }
        
        public static string TempFolder
        {
            get
            {
                // EnsureDirectory runs on every read, so the folder comes back if it is deleted
                // while running. A creation failure is logged, and the path is still returned.
                return EnsureDirectory(System.IO.Path.Combine(DataRoot, StringTable.mF()));
            }
        }

        public static string LocalDataFolder
        {
            get
            {
                if ((localDataFolder != null))
                {
                    return localDataFolder;
                }

                // Prefers a StringTable.mf() subfolder next to the executable. CreateDirectory
                // runs before the write test because IsWritable needs the folder to exist. Any
                // exception, such as access denied on creation, falls through to the
                // DataRoot-based path below.
                try
                {
                    string adaylar = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, StringTable.mf());
                    System.IO.Directory.CreateDirectory(adaylar);
                    if (IsWritable(adaylar))
                    {
                        localDataFolder = adaylar;
                        return localDataFolder;
                    }
                }
                catch
                {
                }

                localDataFolder = EnsureDirectory(System.IO.Path.Combine(DataRoot, StringTable.mf()));
                return localDataFolder;
            }
        }
        
        public static string DocumentsFolder
        {
            get
            {
                // Personal is the My Documents folder, and StringTable.dY() is the same segment
                // DataRoot uses under local application data; nothing here creates the folder.
                return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), StringTable.dY());
            }
        }
        
        public static string UserDataFolder
        {
            get
            {
                return System.IO.Path.Combine(DocumentsFolder, StringTable.mG());
            }
        }
        
        public static string DocumentsLogFolder
        {
            get
            {
                return System.IO.Path.Combine(DocumentsFolder, StringTable.mg());
            }
        }
        
        public static string DocumentsArchiveFolder
        {
            get
            {
                return System.IO.Path.Combine(DocumentsFolder, StringTable.mH());
            }
        }
        
        public static string ArchiveSubfolder
        {
            get
            {
                return System.IO.Path.Combine(DocumentsArchiveFolder, StringTable.mh());
            }
        }
        
        public static string DocumentsImportFolder
        {
            get
            {
                return System.IO.Path.Combine(DocumentsFolder, StringTable.mI());
            }
        }

        public static void ImportLegacyData(string legacyFolder)
        {
            try
            {
                // Both target folders are created first, even when there is nothing to import, so
                // the GetFiles checks below do not fail on a missing folder.
                EnsureDirectory(DocumentsArchiveFolder);
                EnsureDirectory(DocumentsImportFolder);

                if (!string.IsNullOrEmpty(legacyFolder) && System.IO.Directory.Exists(legacyFolder))
                {
                    // The copy happens only while the archive holds no StringTable.mi() match, so
                    // once one import succeeds, later calls leave the archive alone. Among the
                    // legacy files, the latest LastWriteTime wins: with one file written Monday
                    // and another Wednesday, the Wednesday one is copied.
                    if (!System.Linq.Enumerable.Any(System.IO.Directory.GetFiles(DocumentsArchiveFolder, StringTable.mi())))
                    {
                        System.IO.FileInfo sonDosya = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(legacyFolder, StringTable.mi()), (string dosya) => new FileInfo(dosya)), (System.IO.FileInfo bilgi) => bilgi.LastWriteTime));
                        if ((sonDosya != null))
                        {
                            // Overwrite is false, so a same-named file already present throws. The
                            // catch below logs it, and the backup-folder step that follows is
                            // skipped.
                            System.IO.File.Copy(sonDosya.FullName, System.IO.Path.Combine(DocumentsArchiveFolder, sonDosya.Name), false);
                            Logger.LogInfo(StringTable.mJ() + sonDosya.Name);
                        }
                    }

                    string uygulamaYedek = System.IO.Path.Combine(legacyFolder, StringTable.mj());
                    // The same one-time rule applies to the legacy StringTable.mj() subfolder,
                    // judged by whether the import folder already holds a StringTable.mK() file.
                    if ((System.IO.Directory.Exists(uygulamaYedek) && !System.Linq.Enumerable.Any(System.IO.Directory.GetFiles(DocumentsImportFolder, StringTable.mK()))))
                    {
                        System.IO.FileInfo sonYedek = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(uygulamaYedek, StringTable.mK()), (string dosya) => new FileInfo(dosya)), (System.IO.FileInfo bilgi) => bilgi.LastWriteTime));
                        if ((sonYedek != null))
                        {
                            System.IO.File.Copy(sonYedek.FullName, System.IO.Path.Combine(DocumentsImportFolder, sonYedek.Name), false);
                            Logger.LogInfo(StringTable.mk() + sonYedek.Name);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every failure ends the whole import and is only logged, so callers get no
                // signal.
                Logger.LogException(StringTable.mL(), ex);
            }
        }

        public static System.IO.FileInfo FindLatestFile(params string[] eskiKlasorler)
        {
            // The search list starts with DocumentsArchiveFolder, followed by the non-empty extra
            // folders. Distinct with OrdinalIgnoreCase scans the same folder written in different
            // casing only once.
            System.Collections.Generic.List<System.IO.FileInfo> adaylar = new System.Collections.Generic.List<System.IO.FileInfo>();

            System.Collections.Generic.List<string> arama = new System.Collections.Generic.List<string>();
            arama.Add(DocumentsArchiveFolder);
            if ((eskiKlasorler != null))
            {
                arama.AddRange(System.Linq.Enumerable.Where(eskiKlasorler, (string yol) => !string.IsNullOrEmpty(yol)));
            }

            foreach (string klasor in System.Linq.Enumerable.Distinct(arama, System.StringComparer.OrdinalIgnoreCase))
            {
                // Each folder is scanned in its own try, so an unreadable or vanished folder is
                // skipped without losing candidates already collected.
                try
                {
                    if (System.IO.Directory.Exists(klasor))
                    {
                        adaylar.AddRange(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(klasor, StringTable.mi()), (string dosya) => new FileInfo(dosya)));
                    }
                }
                catch
                {
                }
            }

            // OrderByDescending is a stable sort, so on equal LastWriteTime the first-collected
            // file wins, which favours the archive folder. The result is null when no folder held
            // a match.
            return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(adaylar, (System.IO.FileInfo bilgi) => bilgi.LastWriteTime));
        }

        public static System.IO.FileInfo FindLatestImportedFile(string kurAnaYolu)
        {
            // Candidates come from three independent sources, each in its own try so one failure
            // does not hide the others: StringTable.mK() files in the import folder, the single
            // StringTable.ml() file in the StringTable.BL() folder under the application base
            // directory, and StringTable.mK() files in the StringTable.mj() subfolder of
            // kurAnaYolu when that argument is not null or empty.
            System.Collections.Generic.List<System.IO.FileInfo> adaylar = new System.Collections.Generic.List<System.IO.FileInfo>();

            try
            {
                if (System.IO.Directory.Exists(DocumentsImportFolder))
                {
                    adaylar.AddRange(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(DocumentsImportFolder, StringTable.mK()), (string dosya) => new FileInfo(dosya)));
                }
            }
            catch
            {
            }

            try
            {
                System.IO.FileInfo exeYaniDosya = new System.IO.FileInfo(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, StringTable.BL(), StringTable.ml()));
                if (exeYaniDosya.Exists)
                {
                    adaylar.Add(exeYaniDosya);
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrEmpty(kurAnaYolu))
                {
                    string yedekKlasor = System.IO.Path.Combine(kurAnaYolu, StringTable.mj());
                    if (System.IO.Directory.Exists(yedekKlasor))
                    {
                        adaylar.AddRange(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(yedekKlasor, StringTable.mK()), (string dosya) => new FileInfo(dosya)));
                    }
                }
            }
            catch
            {
            }

            return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(adaylar, (System.IO.FileInfo bilgi) => bilgi.LastWriteTime));
        }
        
        public static bool PersonalAppFolderExists
        {
            get
            {
                // Only the existence of the StringTable.mM() folder is checked, not whether it is
                // writable. This choice drives both PreferredDataFolder and PreferredLogFolder.
                return System.IO.Directory.Exists(PersonalAppFolder);
            }
        }
        
        private static string MyDocuments
        {
            get
            {
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
        }
        
        public static string PersonalAppFolder
        {
            get
            {
                return System.IO.Path.Combine(MyDocuments, StringTable.mM());
            }
        }
        
        public static string PersonalLogFolder
        {
            get
            {
                // The personal log folder sits directly under My Documents, beside
                // PersonalAppFolder rather than inside it.
                return System.IO.Path.Combine(MyDocuments, StringTable.mm());
            }
        }
        
        public static string PersonalSettingsFile
        {
            get
            {
                // This path uses the StringTable.mN() segment, not the mM() segment of
                // PersonalAppFolder. When the file is missing, the StringTable.R() value is
                // returned instead of null, so callers must compare against that value.
                string ayarDosyasi = System.IO.Path.Combine(MyDocuments, StringTable.mN(), StringTable.mn());
                if ((System.IO.File.Exists(ayarDosyasi) == false))
                {
                    return StringTable.R();
                }

                return ayarDosyasi;
            }
        }
        
        public static string PreferredDataFolder
        {
            get
            {
                // Existence is checked on every read, so creating the personal folder while the
                // program runs switches the result of later reads.
                if ((PersonalAppFolderExists == false))
                {
                    return UserDataFolder;
                }

                return PersonalAppFolder;
            }
        }
        
        public static string PreferredLogFolder
        {
            get
            {
                if ((PersonalAppFolderExists == false))
                {
                    return DocumentsLogFolder;
                }

                return PersonalLogFolder;
            }
        }
        
        // ── Yardımcılar ──
        public static string EnsureDirectory(string yol)
        {
            // Creation errors are logged with the path and swallowed, so the returned path may not
            // exist; callers that need the folder must check it themselves.
            try
            {
                if ((System.IO.Directory.Exists(yol) == false))
                {
                    System.IO.Directory.CreateDirectory(yol);
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogException(StringTable.mO() + yol, ex);
            }

            return yol;
        }
        
        private static bool IsWritable(string klasor)
        {
            // The test file name joins StringTable.gm(), a GUID formatted with StringTable.cE(),
            // and StringTable.mo(), so concurrent tests never share a file. Any exception yields
            // false, including a failed delete after a successful write.
            try
            {
                string testDosyasi = System.IO.Path.Combine(klasor, StringTable.gm() + System.Guid.NewGuid().ToString(StringTable.cE()) + StringTable.mo());
                System.IO.File.WriteAllText(testDosyasi, StringTable.KK());
                System.IO.File.Delete(testDosyasi);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
