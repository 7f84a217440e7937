/*
 * Stores players with their codes and name keys, tournaments, participations and an audit log in a
 * SQLite file. It also matches raw names and codes against the stored players. Each instance
 * method that touches the database opens its own connection through Conn. Methods such as
 * AddPlayer, MergePlayers and ImportCsv run their writes in one transaction and commit it at the
 * end. The private helpers take that connection as a parameter, so their inserts and audit rows
 * commit or roll back with the caller. Names are compared through Tokenize and SortedTokenKey and
 * codes through NormalizeCode, while the stored names keep their formatted spelling. EslesmeBul is
 * the matching core shared by MatchPlayer, ResolveOrCreate and ImportCsv, and it may write a code
 * or a name key while it decides.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using StringTables;

namespace App
{
    /// <summary>
    /// Turnuva modülü SQLite veritabanı. Oyuncu listeleri soyada göre sıralanır.
    /// </summary>
    public class TournamentStore
    {
        /// <summary>
        /// Appended to the last statement EnsureSchema runs when it builds the tables.
        /// </summary>
        private const int SchemaVersion = 1;
        /// <summary>
        /// Used unchanged in every connection string, so each call reaches the same file.
        /// </summary>
        private readonly string dbPath;
        /// <summary>
        /// The column order here is the order OyuncuSatiri reads by index; changing one means
        /// changing the other.
        /// </summary>
        private const string SelectOyuncu = "SELECT id, ad, soyad, tam_ad, kulup, aktif, yedek, notlar FROM oyuncu";

        public string DatabasePath { get { return dbPath; } }

        /// <summary>
        /// Creates the parent folder when the path has one, then makes sure the tables exist before
        /// any other method can query them.
        /// </summary>
        public TournamentStore(string dbPath)
        {
            this.dbPath = dbPath;
            string dir = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var conn = Conn()) EnsureSchema(conn);
        }

        /// <summary>
        /// Returns an already opened connection; every caller owns it and disposes it with a using
        /// block.
        /// </summary>
        private SQLiteConnection Conn()
        {
            var conn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Returns the affected row count that ExecuteNonQuery reports.
        /// </summary>
        private static int Exec(SQLiteConnection conn, string sql, params object[] p)
        {
            using (var cmd = Cmd(conn, sql, p)) return cmd.ExecuteNonQuery();
        }

        private static SQLiteCommand Cmd(SQLiteConnection conn, string sql, params object[] p)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < p.Length; i++) cmd.Parameters.AddWithValue("@p" + i, p[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// Turns a DBNull result into null; ExecuteScalar already returns null when the query
        /// yields no row, so callers test only for null.
        /// </summary>
        private static object Scalar(SQLiteConnection conn, string sql, params object[] p)
        {
            using (var cmd = Cmd(conn, sql, p))
            {
                object v = cmd.ExecuteScalar();
                return v == DBNull.Value ? null : v;
            }
        }

        /// <summary>
        /// last_insert_rowid is kept per connection, so this must run on the same connection right
        /// after the insert whose id is wanted, before any other insert.
        /// </summary>
        private static long SonId(SQLiteConnection conn)
            => Convert.ToInt64(Scalar(conn, "SELECT last_insert_rowid()"));

        /// <summary>
        /// Local time in a fixed invariant format, so stored timestamps sort correctly as text.
        /// </summary>
        private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// The first query's result goes through Convert.ToInt64, which turns a null into 0. A
        /// value of 1 or more skips setup entirely. Otherwise every statement runs inside one
        /// transaction, so a failure leaves no half-built schema.
        /// </summary>
        private void EnsureSchema(SQLiteConnection conn)
        {
            if (Convert.ToInt64(Scalar(conn, StringTable.Text988())) >= 1) return;
            using (var tx = conn.BeginTransaction())
            {
                Exec(conn, StringTable.Text989());
                Exec(conn, StringTable.Text990());
                Exec(conn, StringTable.Text991());
                Exec(conn, StringTable.Text992());
                Exec(conn, StringTable.Text993());
                Exec(conn, StringTable.Text994());
                Exec(conn, StringTable.Text995());
                Exec(conn, StringTable.Text996());
                Exec(conn, StringTable.Text997());
                Exec(conn, StringTable.Text998());
                Exec(conn, StringTable.Text999());
                // Only this last statement gets the SchemaVersion number appended.
                Exec(conn, StringTable.Text1000() + SchemaVersion.ToString());
                tx.Commit();
            }
        }

        // ==================================================================
        // Ad anahtarı ve duyarsız eşleşme
        // ==================================================================

        /// <summary>Eşleşme için: normalize edip sıralayarak boşlukla birleştir — yalnız karşılaştırmada.
        /// Gerçek ad/soyad satırları DÖNÜŞTÜRÜLMEDEN saklanır.</summary>
        public static string SortedTokenKey(string ad) => string.Join(" ", Tokenize(ad).OrderBy(x => x, StringComparer.Ordinal));

        /// <summary>TR büyük/küçük harf ve sık aksan farkı olmadan tam ad parçalarına ayır.</summary>
        public static List<string> Tokenize(string ad)
        {
            // Each character becomes either lowercase letters without marks or a space, and the
            // result is then split on spaces. For example, "Şükrü ÖZ-Can" gives sukru, oz and can.
            var sb = new System.Text.StringBuilder();
            // FormC first, so a letter typed as a base letter plus a combining mark reaches the
            // Turkish cases below as a single character.
            string normalized = (ad ?? string.Empty).Normalize(System.Text.NormalizationForm.FormC);
            for (int i = 0; i < normalized.Length; i++)
            {
                char ch = normalized[i];
                switch (ch)
                {
                    case 'I': case 'İ': case 'ı': ch = 'i'; break;
                    case 'Ç': case 'ç': ch = 'c'; break;
                    case 'Ğ': case 'ğ': ch = 'g'; break;
                    case 'Ö': case 'ö': ch = 'o'; break;
                    case 'Ş': case 'ş': ch = 's'; break;
                    case 'Ü': case 'ü': ch = 'u'; break;
                }
                // Punctuation, spaces and any other non-alphanumeric characters become separators,
                // so "A.Yılmaz" splits into a and yilmaz.
                if (char.IsLetterOrDigit(ch))
                {
                    // FormD splits letters such as é into a base letter and a mark; the mark is
                    // dropped below, leaving e.
                    string decomposed = ch.ToString().Normalize(System.Text.NormalizationForm.FormD);
                    for (int j = 0; j < decomposed.Length; j++)
                    {
                        char part = decomposed[j];
                        if (char.GetUnicodeCategory(part) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
                        sb.Append(char.ToLowerInvariant(part));
                    }
                }
                else sb.Append(' ');
            }
            // Runs of separators collapse, so null, empty or punctuation-only input gives an empty
            // list.
            return sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Keeps only letters and digits, strips leading zeros and uppercases the result. " 00-12a
        /// " gives "12A". Blank input, or input that has only zeros and symbols, gives null, and
        /// callers treat null as "no code".
        /// </summary>
        public static string NormalizeCode(string kod)
        {
            if (string.IsNullOrWhiteSpace(kod)) return null;
            string digits = new string(kod.Trim().Where(char.IsLetterOrDigit).ToArray()).TrimStart('0');
            return digits.Length > 0 ? digits.ToUpperInvariant() : null;
        }

        /// <summary>Ham adın adayla aynı kişiyi gösterip göstermediğini doğrular: tam ad anahtarı ya da kayıtlı
        /// bir ad anahtarı aynıysa eşleşir; değilse soyad ham adda geçmeli ve diğer parçaların her biri adayda
        /// aynen ya da tek harfli baş harf olarak bulunmalıdır.</summary>
        private static bool HamEslesir(Player aday, IList<string> adAnahtarlari, string ham)
        {
            // An empty raw name, for example no name given beside a code, counts as a match.
            string hamAnahtar = SortedTokenKey(ham);
            if (hamAnahtar.Length == 0) return true;
            // An exact match on the sorted key of the full name, or on any stored name key,
            // accepts right away, whatever the word order.
            if (SortedTokenKey(aday.FullName) == hamAnahtar || adAnahtarlari.Contains(hamAnahtar)) return true;
            List<string> hamParca = Tokenize(ham), adayParca = Tokenize(aday.FullName);
            if (adayParca.Count == 0 || hamParca.Count == 0) return false;
            // The surname token is the last token of LastName; if LastName has no tokens, the last
            // token of the full name is used instead.
            string soyad = Tokenize(aday.LastName).LastOrDefault() ?? adayParca.Last();
            if (!hamParca.Contains(soyad)) return false;
            // Every copy of the surname token is removed from both sides before the remaining
            // tokens are compared.
            var hamOnlar = hamParca.Where(parca => parca != soyad).ToList();
            var adayOnlar = adayParca.Where(parca => parca != soyad).ToList();
            // Each remaining raw token must equal a candidate token, or be a single letter that
            // starts one. For candidate "Ahmet Kemal YILMAZ", raw "A. Yılmaz" passes because a
            // starts ahmet. A raw name made of only the surname also passes, since All over an
            // empty list is true.
            return hamOnlar.All(deger => adayOnlar.Any(parca => parca == deger || deger.Length == 1 && parca.StartsWith(deger)));
        }

        private static Player OyuncuSatiri(SQLiteConnection conn, SQLiteDataReader r)
        {
            // Club and notes may be NULL and stay null here; the flag columns are read as
            // integers, and any non-zero value means true.
            return new Player { Id = r.GetInt64(0), FirstName = r.GetString(1), LastName = r.GetString(2), FullName = r.GetString(3), Club = r.IsDBNull(4) ? null : r.GetString(4), IsActive = r.GetInt32(5) != 0, IsReserve = r.GetInt32(6) != 0, Notes = r.IsDBNull(7) ? null : r.GetString(7) };
        }

        private static List<Player> Oyuncular(SQLiteConnection conn, string ek, params object[] p)
        {
            var liste = new List<Player>();
            using (var cmd = Cmd(conn, SelectOyuncu + (ek == null ? "" : " " + ek) + " ORDER BY soyad COLLATE NOCASE, ad COLLATE NOCASE", p))
            using (var r = cmd.ExecuteReader()) while (r.Read()) liste.Add(OyuncuSatiri(conn, r));
            // Aliases are loaded only after the reader is disposed, with one extra query for each
            // player returned.
            foreach (var o in liste) OyuncuDiger(conn, o);
            return liste;
        }

        private static void OyuncuDiger(SQLiteConnection conn, Player o)
        {
            // Cleared first, so calling this again on the same object does not duplicate entries.
            o.Aliases.Clear();
            using (var cmd = Cmd(conn, StringTable.Text1003(), o.Id))
            using (var r = cmd.ExecuteReader()) while (r.Read()) o.Aliases.Add(r.GetString(0));
        }

        /// <summary>
        /// These stored keys are what HamEslesir compares against the sorted key of a raw name.
        /// </summary>
        private static List<string> AdAnahtarlari(SQLiteConnection conn, long oyuncuId)
        {
            var liste = new List<string>();
            using (var cmd = Cmd(conn, StringTable.Text1004(), oyuncuId))
            using (var r = cmd.ExecuteReader()) while (r.Read()) liste.Add(r.GetString(0));
            return liste;
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public Player GetPlayer(long oyuncuId)
        {
            using (var conn = Conn()) return Oyuncular(conn, "WHERE id=@p0", oyuncuId).FirstOrDefault();
        }

        /// <summary>
        /// The raw code is normalized first, so "0012a" and "12A" find the same player; a blank or
        /// zero-only code returns null without opening a connection.
        /// </summary>
        public Player FindPlayer(string hamKod)
        {
            string anahtar = NormalizeCode(hamKod);
            if (anahtar == null) return null;
            using (var conn = Conn()) return OyuncuHam(conn, anahtar);
        }

        /// <summary>
        /// The query result is read as the owning player's id; when there is no row, the code has
        /// no owner.
        /// </summary>
        private static Player OyuncuHam(SQLiteConnection conn, string anahtar)
        {
            object sonuc = Scalar(conn, StringTable.Text1006(), anahtar);
            if (sonuc == null) return null;
            return Oyuncular(conn, "WHERE id=@p0", Convert.ToInt64(sonuc)).FirstOrDefault();
        }

        public List<Player> SearchPlayers(string adSorgu)
        {
            using (var conn = Conn()) return AnahtarlaBul(conn, adSorgu);
        }

        /// <summary>
        /// An empty key, from a blank or punctuation-only query, returns an empty list without
        /// running a query. Otherwise players are found by the sorted key, so the word order of the
        /// query does not matter.
        /// </summary>
        private static List<Player> AnahtarlaBul(SQLiteConnection conn, string adSorgu)
        {
            string sq = SortedTokenKey(adSorgu);
            if (sq.Length == 0) return new List<Player>();
            return Oyuncular(conn, StringTable.Text1007(), sq);
        }

        /// <summary>
        /// Loads every player with aliases and filters in memory, keeping the surname order from
        /// Oyuncular. A player passes if any alias, once normalized, starts with the normalized
        /// query. A player also passes if every query token starts some token of the full name, as
        /// with "ah yil" against "Ahmet YILMAZ". The limit is applied after filtering.
        /// </summary>
        public List<Player> FindPlayers(string adSorgu, int kayitSinir = 200)
        {
            using (var conn = Conn())
            {
                string kodAnahtari = NormalizeCode(adSorgu);
                var kisiler = Oyuncular(conn, null);
                List<string> parcalar = Tokenize(adSorgu);
                return kisiler.Where(kisi =>
                        (kodAnahtari != null && kisi.Aliases.Any(takma => NormalizeCode(takma) != null && NormalizeCode(takma).StartsWith(kodAnahtari)))
                        || (parcalar.Count > 0 && parcalar.All(parca => Tokenize(kisi.FullName).Any(p => p.StartsWith(parca)))))
                    .Take(kayitSinir).ToList();
            }
        }

        // yalnız 'oyuncu' satırları — operasyonel katılan/denemeli DEĞİL.
        public List<Player> GetAllPlayers() { using (var conn = Conn()) return Oyuncular(conn, null); }

        /// <summary>
        /// Converts the scalar result to int.
        /// </summary>
        public int CountPlayers()
        {
            using (var conn = Conn()) return Convert.ToInt32(Scalar(conn, StringTable.Text1008()));
        }

        /// <summary>
        /// Runs OyuncuYarat in its own transaction; if it throws, the transaction is disposed
        /// without a commit and nothing is written.
        /// </summary>
        public long AddPlayer(string ad, string soyad, string kod = null, string kaynak = "elle", string kulup = null, bool yedek = false)
        {
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                long no = OyuncuYarat(conn, ad, soyad, kod, kaynak, kulup, yedek);
                tx.Commit();
                return no;
            }
        }

        /// <summary>
        /// The caller must supply a connection with an open transaction. The first name goes
        /// through NameFormatter title case and the surname through its upper case before joining.
        /// A code is rejected with an exception when its normalized form already has a row.
        /// </summary>
        private static long OyuncuYarat(SQLiteConnection conn, string ad, string soyad, string kod, string kaynak, string kulup, bool yedek)
        {
            string adi = NameFormatter.ToTitleCase(ad);
            string soyadi = NameFormatter.ToUpperCase(soyad);
            string adTr = (adi + " " + soyadi).Trim();
            if (adTr.Length == 0) throw new ArgumentException("İsim veya soyisim gerekli.");
            string anahtar = NormalizeCode(kod);
            if (anahtar != null && Scalar(conn, StringTable.Text1010(), anahtar) != null) throw new InvalidOperationException(StringTable.Text1011() + kod + StringTable.Text1012());
            string now = Now();
            Exec(conn, StringTable.Text1013(), adi, soyadi, adTr, kulup, yedek ? 1 : 0, now);
            // Read right after the player insert and before the key and code inserts, which would
            // change last_insert_rowid.
            long no = SonId(conn);
            // Every new player gets a stored name key built from the formatted full name.
            Exec(conn, StringTable.Text1014(), no, adTr, SortedTokenKey(adTr));
            // kod cannot be null here because anahtar is non-null. The trimmed raw code and its
            // normalized form are stored side by side.
            if (anahtar != null) Exec(conn, StringTable.Text1015(), no, kod.Trim(), anahtar, kaynak, now);
            OyuncuAudit(conn, StringTable.Text1016(), adTr + (anahtar != null ? StringTable.Text1018() + kod.Trim() + StringTable.Text165() : StringTable.Text1017()) + StringTable.Text331() + kaynak + StringTable.Text232());
            return no;
        }

        /// <summary>
        /// Commits even when it returns false; the failure paths of KodAta write nothing.
        /// </summary>
        public bool TryAssignCode(long oyuncuId, string kod, string kaynak, out string hata)
        {
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                bool sonuc = KodAta(conn, oyuncuId, kod, kaynak, out hata);
                tx.Commit();
                return sonuc;
            }
        }

        /// <summary>
        /// Returns true with no writes when the code already belongs to this player, so repeat
        /// calls are harmless. Returns false with a message in hata when the code is blank or owned
        /// by someone else.
        /// </summary>
        private static bool KodAta(SQLiteConnection conn, long oyuncuId, string kod, string kaynak, out string hata)
        {
            hata = null;
            string anahtar = NormalizeCode(kod);
            if (anahtar == null)
            {
                hata = StringTable.Text1019();
                return false;
            }
            object sonuc = Scalar(conn, StringTable.Text1006(), anahtar);
            if (sonuc != null)
            {
                if (Convert.ToInt64(sonuc) == oyuncuId) return true;
                Player mevcut = Oyuncular(conn, "WHERE id=@p0", Convert.ToInt64(sonuc)).FirstOrDefault();
                // Falls back to fixed text when the owning row cannot be loaded.
                hata = StringTable.Text1011() + kod + StringTable.Text1020() + (mevcut != null ? mevcut.FullName : StringTable.Text1021()) + StringTable.Text1022();
                return false;
            }
            Exec(conn, StringTable.Text1015(), oyuncuId, kod.Trim(), anahtar, kaynak, Now());
            // Runs with the current time and the player id; MergePlayers runs the same statement
            // for the player it keeps.
            Exec(conn, StringTable.Text1023(), Now(), oyuncuId);
            Player sahip = Oyuncular(conn, "WHERE id=@p0", oyuncuId).FirstOrDefault();
            // The audit text names the player when the row loads; otherwise it uses the id.
            OyuncuAudit(conn, StringTable.Text1024(), (sahip != null ? sahip.FullName : StringTable.Text1025() + oyuncuId.ToString()) + StringTable.Text1026() + kod.Trim() + StringTable.Text1027() + kaynak + StringTable.Text232());
            return true;
        }

        /// <summary>
        /// Deletes by sorted key, so "YILMAZ Ahmet" removes a key stored from "Ahmet Yılmaz".
        /// </summary>
        public void RemoveAlias(long oyuncuId, string ad)
        {
            using (var conn = Conn()) Exec(conn, StringTable.NameVariantDelete(), oyuncuId, SortedTokenKey(ad));
        }

        /// <summary>
        /// Names with no tokens are skipped; otherwise the trimmed raw spelling is stored together
        /// with its sorted key.
        /// </summary>
        private static void AdAnahtariEkle(SQLiteConnection conn, long oyuncuId, string ad)
        {
            string anahtar = SortedTokenKey(ad);
            if (anahtar.Length == 0) return;
            Exec(conn, StringTable.Text1028(), oyuncuId, (ad ?? "").Trim(), anahtar);
        }

        /// <summary>
        /// Writes the link in both directions. The two statements run without a transaction, so a
        /// failure on the second leaves only the first.
        /// </summary>
        public void LinkPlayers(long birinci, long ikinci)
        {
            using (var conn = Conn())
            {
                Exec(conn, StringTable.Text1029(), birinci, ikinci);
                Exec(conn, StringTable.Text1029(), ikinci, birinci);
            }
        }

        /// <summary>
        /// Runs on the caller's connection, so the audit row joins any open transaction and is
        /// rolled back with it.
        /// </summary>
        private static void OyuncuAudit(SQLiteConnection conn, string islem, string detay)
        {
            Exec(conn, StringTable.Text1030(), Now(), islem, detay);
        }

        /// <summary>
        /// Each entry joins the three columns of a row with the same separator text.
        /// </summary>
        public List<string> GetRecentLogs(int sayi = 50)
        {
            var liste = new List<string>();
            using (var conn = Conn())
            using (var cmd = Cmd(conn, StringTable.Text1031(), sayi))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) liste.Add(r.GetString(0) + StringTable.Text982() + r.GetString(1) + StringTable.Text982() + r.GetString(2));
            return liste;
        }

        /// <summary>
        /// Runs in a transaction because EslesmeBul can store a code or a name key while matching.
        /// </summary>
        public MatchResult MatchPlayer(string ad, string kod, bool kodAta = true)
        {
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                MatchResult sonuc = EslesmeBul(conn, ad, kod, kodAta);
                tx.Commit();
                return sonuc;
            }
        }

        /// <summary>
        /// With a code, the code owner decides first; a name match is tried only when the code is
        /// unknown. Without a code, an exact key match is tried first, then a looser scan of all
        /// players.
        /// </summary>
        private static MatchResult EslesmeBul(SQLiteConnection conn, string ad, string kod, bool kodAta)
        {
            var sonuc = new MatchResult();
            string anahtar = NormalizeCode(kod);
            ad = (ad ?? "").Trim();
            if (anahtar != null)
            {
                Player kodlu = OyuncuHam(conn, anahtar);
                if (kodlu != null)
                {
                    sonuc.PlayerId = kodlu.Id;
                    sonuc.Candidates.Add(kodlu);
                    // An empty name passes here, so a known code with no name gives Matched.
                    if (HamEslesir(kodlu, AdAnahtarlari(conn, kodlu.Id), ad))
                    {
                        sonuc.Kind = MatchKind.Matched;
                        // A spelling that passed the checks but differs from the stored full name
                        // is saved as a name key, so later lookups match it directly.
                        if (ad.Length > 0 && SortedTokenKey(ad) != SortedTokenKey(kodlu.FullName)) AdAnahtariEkle(conn, kodlu.Id, ad);
                    }
                    else
                    {
                        sonuc.Kind = MatchKind.Conflict;
                        sonuc.Message = StringTable.Text1011() + kod.Trim() + StringTable.Text1032() + kodlu.FullName + StringTable.Text1033() + ad + StringTable.Text1034();
                    }
                    return sonuc;
                }
                List<Player> ayniAd = AnahtarlaBul(conn, ad);
                // Players with aliases are set apart; only a player with none can receive the new
                // code automatically.
                List<Player> takmaAdsiz = ayniAd.Where(kisi => kisi.Aliases.Count == 0).ToList();
                // Both counts must be 1: the single exact name match must also have no aliases. A
                // single match that has aliases falls to Ambiguous below.
                if (takmaAdsiz.Count == 1 && ayniAd.Count == 1)
                {
                    sonuc.PlayerId = takmaAdsiz[0].Id;
                    sonuc.Candidates.Add(takmaAdsiz[0]);
                    string hata;
                    // Gives Fuzzy only when kodAta is true and the assignment succeeds; otherwise
                    // the player is kept as the sole candidate and reported as Ambiguous.
                    if (kodAta && KodAta(conn, takmaAdsiz[0].Id, kod, StringTable.Text1035(), out hata))
                    {
                        sonuc.Kind = MatchKind.Fuzzy;
                        sonuc.Message = takmaAdsiz[0].FullName + StringTable.Text1026() + kod.Trim() + StringTable.Text1036();
                        return sonuc;
                    }
                    sonuc.Kind = MatchKind.Ambiguous;
                    sonuc.Message = StringTable.Text1037() + takmaAdsiz[0].FullName + StringTable.Text1038() + kod.Trim() + StringTable.Text1039();
                    return sonuc;
                }
                // A blank name also lands here, because AnahtarlaBul returns an empty list for an
                // empty key.
                if (ayniAd.Count == 0)
                {
                    sonuc.Kind = MatchKind.NotFound;
                    return sonuc;
                }
                // Candidates is replaced by the whole name match list.
                sonuc.Candidates = ayniAd;
                sonuc.Kind = MatchKind.Ambiguous;
                sonuc.Message = StringTable.Text121() + ad + StringTable.Text1040() + ayniAd.Count.ToString() + StringTable.Text1041() + kod.Trim() + StringTable.Text1042();
                return sonuc;
            }
            List<Player> tam = AnahtarlaBul(conn, ad);
            // Exactly one exact key match gives Unique, which is a success but writes nothing.
            if (tam.Count == 1)
            {
                sonuc.Kind = MatchKind.Unique;
                sonuc.PlayerId = tam[0].Id;
                sonuc.Candidates = tam;
                return sonuc;
            }
            if (tam.Count > 1)
            {
                sonuc.Kind = MatchKind.Ambiguous;
                sonuc.Candidates = tam;
                sonuc.Message = StringTable.Text121() + ad + StringTable.Text1043() + tam.Count.ToString() + StringTable.Text1044();
                return sonuc;
            }
            // The last try scans every player with HamEslesir, which runs one name key query per
            // player. The rule of at least two tokens stops an empty or one-word name from
            // matching everyone, since HamEslesir accepts an empty raw name.
            List<Player> benzer = Oyuncular(conn, null).Where(kisi => HamEslesir(kisi, AdAnahtarlari(conn, kisi.Id), ad) && Tokenize(ad).Count >= 2).ToList();
            if (benzer.Count > 0)
            {
                sonuc.Kind = MatchKind.Ambiguous;
                sonuc.Candidates = benzer;
                sonuc.Message = StringTable.Text121() + ad + StringTable.Text1045() + benzer.Count.ToString() + StringTable.Text1046();
                return sonuc;
            }
            sonuc.Kind = MatchKind.NotFound;
            return sonuc;
        }

        /// <summary>
        /// Returns the matched or new player id, or 0 when the result is Conflict or Ambiguous, or
        /// when the name has no tokens. The MatchResult explains which case applied.
        /// </summary>
        public long ResolveOrCreate(string ad, string kod, string kaynak, out MatchResult sonuc)
        {
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                sonuc = EslesmeBul(conn, ad, kod, true);
                long no = 0;
                if (sonuc.IsSuccess) no = sonuc.PlayerId;
                else if (sonuc.Kind == MatchKind.NotFound)
                {
                    // Checked before AdBol because a name such as "--" splits into pieces but has
                    // no tokens.
                    if (Tokenize(ad).Count == 0)
                    {
                        tx.Commit();
                        return 0;
                    }
                    string adi, soyadi;
                    // The last space-separated word becomes the surname and the rest the first
                    // name; the result is stored as a fresh player with the given code.
                    AdBol(ad, out adi, out soyadi);
                    no = OyuncuYarat(conn, adi, soyadi, kod, kaynak, null, false);
                    sonuc.PlayerId = no;
                    sonuc.Message = StringTable.Text1047();
                }
                tx.Commit();
                return no;
            }
        }

        /// <summary>
        /// Throws when the player does not exist. The count is read before the delete statements
        /// run and is returned so the caller can report it.
        /// </summary>
        public int DeletePlayer(long no)
        {
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                Player mevcut = Oyuncular(conn, "WHERE id=@p0", no).FirstOrDefault();
                if (mevcut == null) throw new InvalidOperationException("Oyuncu bulunamadı.");
                int katilimSayisi = Convert.ToInt32(Scalar(conn, StringTable.Text1049(), no));
                Exec(conn, StringTable.Text1050(), no);
                Exec(conn, StringTable.Text1051(), no);
                OyuncuAudit(conn, StringTable.Text1052(), mevcut.FullName + (mevcut.LastAlias != null ? StringTable.Text1018() + mevcut.LastAlias + StringTable.Text165() : "") + StringTable.Text1053() + katilimSayisi.ToString() + StringTable.Text1054());
                tx.Commit();
                return katilimSayisi;
            }
        }

        /// <summary>
        /// Merging a player into itself does nothing. Every statement that takes both ids runs
        /// before the removed player's row is deleted with the same statement DeletePlayer uses,
        /// all in one transaction.
        /// </summary>
        public void MergePlayers(long kalanId, long silinenId)
        {
            if (kalanId == silinenId) return;
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                Player kalan = Oyuncular(conn, "WHERE id=@p0", kalanId).FirstOrDefault();
                Player silinen = Oyuncular(conn, "WHERE id=@p0", silinenId).FirstOrDefault();
                if (kalan == null || silinen == null) throw new InvalidOperationException("Oyuncu bulunamadı.");
                Exec(conn, StringTable.Text1055(), kalanId, silinenId);
                Exec(conn, StringTable.Text1056(), kalanId, silinenId);
                Exec(conn, StringTable.Text1057(), kalanId, silinenId);
                Exec(conn, StringTable.Text1058(), kalanId, silinenId);
                Exec(conn, StringTable.Text1059(), kalanId, silinenId);
                // This statement takes no parameters and runs after the five that take both ids.
                Exec(conn, StringTable.Text1060());
                Exec(conn, StringTable.Text1051(), silinenId);
                Exec(conn, StringTable.Text1023(), Now(), kalanId);
                OyuncuAudit(conn, StringTable.Text1061(), silinen.FullName + StringTable.Text1062() + kalan.FullName + StringTable.Text1063());
                tx.Commit();
            }
        }

        /// <summary>
        /// Inserts on one connection without a transaction and returns the new id through SonId on
        /// that same connection. A null owner is replaced by fixed text, and a null count is bound
        /// as DBNull.
        /// </summary>
        public long AddTournament(DateTime tarih, string ad, string sahip, int? sayi, string notlar)
        {
            using (var conn = Conn())
            {
                Exec(conn, StringTable.Text1064(), tarih.ToString(StringTable.Text759(), CultureInfo.InvariantCulture), ad, sahip ?? StringTable.Text1065(), sayi, notlar, Now());
                return SonId(conn);
            }
        }

        public void SetParticipation(long turnuvaId, long oyuncuId, int ciftNo, string yon, string hamAd, string hamKod, string eslesmeDurumu)
        {
            // An id of 0 or less is bound as null. The object cast lets both branches of the
            // conditional share one type.
            using (var conn = Conn()) Exec(conn, StringTable.Text1066(), turnuvaId, oyuncuId > 0 ? (object)oyuncuId : null, ciftNo, yon, hamAd, hamKod, eslesmeDurumu);
        }

        public int CountParticipants(long id)
        {
            using (var conn = Conn()) return Convert.ToInt32(Scalar(conn, StringTable.Text1067(), id));
        }

        /// <summary>
        /// The first column is the key and the second the count; if a key appears twice, the later
        /// row overwrites the earlier one.
        /// </summary>
        public Dictionary<long, int> GetPlayCounts()
        {
            var sozluk = new Dictionary<long, int>();
            using (var conn = Conn())
            using (var cmd = Cmd(conn, StringTable.Text1068()))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) sozluk[r.GetInt64(0)] = r.GetInt32(1);
            return sozluk;
        }

        /// <summary>
        /// Unlike FindPlayer, the code is bound as given, without NormalizeCode. The method returns
        /// 0 when no row matches.
        /// </summary>
        public long FindIdByCode(string kod)
        {
            using (var conn = Conn())
            {
                object sonuc = Scalar(conn, StringTable.Text1069(), kod);
                return sonuc == null ? 0 : Convert.ToInt64(sonuc);
            }
        }

        /// <summary>
        /// The update and the statement that follows it commit together.
        /// </summary>
        public void UpdateTournament(long id, DateTime tarih, string ad, int? sayi)
        {
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                Exec(conn, StringTable.Text1070(), tarih.ToString(StringTable.Text759(), CultureInfo.InvariantCulture), ad, sayi, id);
                Exec(conn, StringTable.Text1071(), id);
                tx.Commit();
            }
        }

        /// <summary>
        /// A NULL club becomes an empty string here, while Player keeps it as null.
        /// </summary>
        public List<PlayerSummary> GetPlayerSummaries()
        {
            var liste = new List<PlayerSummary>();
            using (var conn = Conn())
            using (var cmd = Cmd(conn, StringTable.Text1072()))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    liste.Add(new PlayerSummary { Id = r.GetInt64(0), FirstName = r.GetString(1), LastName = r.GetString(2), FullName = r.GetString(3), Club = r.IsDBNull(4) ? "" : r.GetString(4), Score = r.GetInt32(5) });
            return liste;
        }

        /// <summary>
        /// Reads eleven columns by position and disposes the reader; the caller still owns and
        /// disposes the command.
        /// </summary>
        private static List<Participation> KatilimOku(SQLiteCommand cmd)
        {
            var liste = new List<Participation>();
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    liste.Add(new Participation
                    {
                        Id = r.GetInt64(0),
                        TournamentId = r.GetInt64(1),
                        PlayerId = r.GetInt64(2),
                        PairNumber = r.GetInt32(3),
                        Side = r.GetString(4),
                        RawName = r.GetString(5),
                        RawCode = r.GetString(6),
                        MatchStatus = r.GetString(7),
                        TournamentName = r.GetString(8),
                        TournamentDate = r.GetString(9),
                        PlayerName = r.GetString(10)
                    });
            return liste;
        }

        public List<Participation> GetParticipations(long oyuncuId)
        {
            using (var conn = Conn())
            using (var cmd = Cmd(conn, StringTable.Text1073(), oyuncuId)) return KatilimOku(cmd);
        }

        public List<Participation> ListParticipations(long? turnuvaId = null)
        {
            // The filter text is inserted between the two fixed parts only when an id is given,
            // and the id is then bound as @p0; otherwise no parameters are bound.
            using (var conn = Conn())
            using (var cmd = Cmd(conn, StringTable.Text1074() + (turnuvaId.HasValue ? StringTable.Text1075() : "") + StringTable.Text1076(), turnuvaId.HasValue ? new object[] { turnuvaId.Value } : new object[0]))
                return KatilimOku(cmd);
        }

        /// <summary>
        /// Convert.ToString turns a missing value into an empty string. A non-blank old raw name is
        /// saved as a name key for the new player, so later entries with that spelling match
        /// directly.
        /// </summary>
        public void UpdateParticipantName(long katilimId, long oyuncuId, string ad)
        {
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                string eskiAd = Convert.ToString(Scalar(conn, StringTable.Text1077(), katilimId));
                Exec(conn, StringTable.Text1078(), oyuncuId, ad, katilimId);
                if (!string.IsNullOrWhiteSpace(eskiAd)) AdAnahtariEkle(conn, oyuncuId, eskiAd);
                Player sahip = Oyuncular(conn, "WHERE id=@p0", oyuncuId).FirstOrDefault();
                OyuncuAudit(conn, StringTable.Text1079(), StringTable.Text121() + eskiAd + StringTable.Text1080() + (sahip != null ? sahip.FullName : StringTable.Text1025() + oyuncuId.ToString()));
                tx.Commit();
            }
        }

        /// <summary>
        /// The code is passed on only when it normalizes and has no row yet; otherwise the player
        /// is created without a code instead of throwing.
        /// </summary>
        public long RegisterParticipant(string adSoyad, string kod, string kaynak)
        {
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                string adi, soyadi;
                AdBol(adSoyad, out adi, out soyadi);
                string anahtar = NormalizeCode(kod);
                bool kodBos = anahtar != null && Scalar(conn, StringTable.Text1010(), anahtar) == null;
                long no = OyuncuYarat(conn, adi, soyadi, kodBos ? kod : null, kaynak, null, false);
                tx.Commit();
                return no;
            }
        }

        /// <summary>
        /// Splits on single spaces only. "Ali Rıza Kaya" gives "Ali Rıza" and "Kaya"; a single word
        /// becomes the surname with an empty first name; an empty input throws.
        /// </summary>
        private static void AdBol(string adSoyad, out string ad, out string soyad)
        {
            string[] parcalar = (adSoyad ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parcalar.Length == 0) throw new ArgumentException("İsim veya soyisim gerekli.");
            soyad = parcalar.Length > 1 ? parcalar[parcalar.Length - 1] : parcalar[0];
            ad = parcalar.Length > 1 ? string.Join(" ", parcalar.Take(parcalar.Length - 1)) : "";
        }

        /// <summary>
        /// Formats the name as OyuncuYarat does. Blank club or notes are stored as null, and other
        /// values are trimmed.
        /// </summary>
        public void UpdatePlayer(long no, string ad, string soyad, string kulup, bool aktif, bool yedek, string notlar)
        {
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                Player mevcut = Oyuncular(conn, "WHERE id=@p0", no).FirstOrDefault();
                if (mevcut == null) throw new InvalidOperationException("Oyuncu bulunamadı.");
                string adi = NameFormatter.ToTitleCase(ad);
                string soyadi = NameFormatter.ToUpperCase(soyad);
                string adTr = (adi + " " + soyadi).Trim();
                if (adTr.Length == 0) throw new ArgumentException("İsim veya soyisim gerekli.");
                Exec(conn, StringTable.Text1081(), adi, soyadi, adTr, string.IsNullOrWhiteSpace(kulup) ? null : kulup.Trim(), aktif ? 1 : 0, yedek ? 1 : 0, string.IsNullOrWhiteSpace(notlar) ? null : notlar.Trim(), Now(), no);
                // Compared by sorted key, so a change of case or diacritics alone, such as "Sukru"
                // to "Şükrü", updates the row but skips the key rewrite and the audit.
                if (SortedTokenKey(adTr) != SortedTokenKey(mevcut.FullName))
                {
                    Exec(conn, StringTable.Text1082(), no);
                    // Same insert that AdAnahtariEkle uses, here with the new full name and its
                    // key.
                    Exec(conn, StringTable.Text1028(), no, adTr, SortedTokenKey(adTr));
                    Exec(conn, StringTable.Text1083(), adTr, no, SortedTokenKey(adTr));
                    OyuncuAudit(conn, StringTable.Text1084(), mevcut.FullName + StringTable.Text1085() + adTr);
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Reads the file with code page 1254, skips the first line and splits each line on
        /// semicolons. Field 0 is the code, 1 the first name, 2 the surname and 8 the club when
        /// present. The whole file is one transaction, so an exception on any row undoes all
        /// earlier rows.
        /// </summary>
        public ImportReport ImportCsv(string dosya)
        {
            var rapor = new ImportReport();
            System.Text.Encoding kodlama = System.Text.Encoding.GetEncoding(1254);
            using (var conn = Conn())
            using (var tx = conn.BeginTransaction())
            {
                foreach (string satir in File.ReadLines(dosya, kodlama).Skip(1))
                {
                    if (string.IsNullOrWhiteSpace(satir)) continue;
                    string[] alanlar = satir.Split(';');
                    if (alanlar.Length < 3) continue;
                    string kod = alanlar[0].Trim().Trim('"');
                    string ad = alanlar[1].Trim().Trim('"');
                    string soyad = alanlar[2].Trim().Trim('"');
                    string kulup = alanlar.Length >= 9 ? alanlar[8].Trim().Trim('"') : null;
                    // Rows without a usable code, or with both names empty, are not counted in
                    // Total.
                    if (NormalizeCode(kod) == null) continue;
                    if (ad.Length == 0 && soyad.Length == 0) continue;
                    rapor.Total++;
                    string adTr = NameFormatter.JoinNames(ad, soyad);
                    // Every counted row has a code, so EslesmeBul never returns Unique here; that
                    // case only shares the Ambiguous branch.
                    MatchResult sonuc = EslesmeBul(conn, adTr, kod, true);
                    switch (sonuc.Kind)
                    {
                        case MatchKind.Matched:
                            rapor.Matched++;
                            if (!string.IsNullOrEmpty(kulup)) Exec(conn, StringTable.Text1086(), kulup, sonuc.PlayerId);
                            continue;
                        case MatchKind.Fuzzy:
                            rapor.Updated++;
                            if (!string.IsNullOrEmpty(kulup)) Exec(conn, StringTable.Text1087(), kulup, sonuc.PlayerId);
                            continue;
                        case MatchKind.Conflict:
                            rapor.Conflicts++;
                            rapor.Messages.Add(StringTable.Text1088() + kod + StringTable.Text1089() + sonuc.Candidates[0].FullName + StringTable.Text1090() + adTr + StringTable.Text121());
                            continue;
                        case MatchKind.Unique:
                        case MatchKind.Ambiguous:
                            rapor.Ambiguous++;
                            rapor.Messages.Add(StringTable.Text1091() + adTr + StringTable.Text1092() + kod + StringTable.Text1093() + sonuc.Message);
                            continue;
                    }
                    // Only NotFound reaches this line; the player is created from the raw name
                    // fields with the CSV club.
                    OyuncuYarat(conn, ad, soyad, kod, StringTable.Text756(), kulup, false);
                    rapor.Added++;
                }
                // The summary is logged inside the same transaction as the rows.
                OyuncuAudit(conn, StringTable.Text1094(), Path.GetFileName(dosya) + StringTable.Text43() + rapor.ToString());
                tx.Commit();
            }
            return rapor;
        }

        public class Player
        {
            public long Id;
            public string FirstName;
            public string LastName;
            public string FullName;
            public string Club;
            public string Notes;
            public bool IsActive;
            public bool IsReserve;
            public List<string> Aliases = new List<string>();

            /// <summary>
            /// The last entry in load order, or null when there are none.
            /// </summary>
            public string LastAlias
            {
                get { return Aliases.Count != 0 ? Aliases[Aliases.Count - 1] : null; }
            }

            public override string ToString()
            {
                return FullName + (LastAlias != null ? StringTable.Text1018() + LastAlias + StringTable.Text165() : "");
            }
        }

        /// <summary>
        /// PlayerId stays 0 and Candidates stays empty unless a matching path sets them; some paths
        /// replace the whole list.
        /// </summary>
        public class MatchResult
        {
            public MatchKind Kind;
            public long PlayerId;
            public List<Player> Candidates = new List<Player>();
            public string Message = "";

            /// <summary>
            /// Unique and Fuzzy count as success along with Matched; Conflict, Ambiguous and
            /// NotFound do not.
            /// </summary>
            public bool IsSuccess
            {
                get { return Kind == MatchKind.Matched || Kind == MatchKind.Unique || Kind == MatchKind.Fuzzy; }
            }
        }

        public class PlayerSummary
        {
            public long Id;
            public string FirstName;
            public string LastName;
            public string FullName;
            public string Club;
            public int Score;
        }

        public class Participation
        {
            public long Id;
            public long TournamentId;
            public long PlayerId;
            public int PairNumber;
            public string Side;
            public string RawName;
            public string RawCode;
            public string MatchStatus;
            public string TournamentName;
            public string TournamentDate;
            public string PlayerName;
        }

        /// <summary>
        /// Every counted row falls into exactly one of Added, Matched, Updated, Ambiguous or
        /// Conflicts, so the five add up to Total.
        /// </summary>
        public class ImportReport
        {
            public int Total;
            public int Added;
            public int Matched;
            public int Updated;
            public int Ambiguous;
            public int Conflicts;
            public List<string> Messages = new List<string>();

            public override string ToString()
            {
                return Total.ToString() + StringTable.Text1951() + Added.ToString() + StringTable.Text1952() + Updated.ToString() + StringTable.Text1953() + Matched.ToString() + StringTable.Text1954() + Ambiguous.ToString() + StringTable.Text1955() + Conflicts.ToString() + StringTable.Text1956();
            }
        }

        /// <summary>
        /// Explicit numeric values keep each kind's number fixed if members are reordered.
        /// </summary>
        public enum MatchKind
        {
            Matched = 0,
            Unique = 1,
            Fuzzy = 2,
            Conflict = 3,
            Ambiguous = 4,
            NotFound = 5,
        }
    }
}
