using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using App;
using StringTables;
using Xunit;

namespace Program.Tests
{
    public class RegistryTests
    {
        private static string TempPath(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "reg-" + Guid.NewGuid().ToString("N") + extension);
        }

        [Fact]
        public void MatchingRawNamesAndCodesGivesTheDocumentedKinds()
        {
            var store = new TournamentStore(TempPath(".db"));
            long ahmet = store.AddPlayer("Ahmet", "Yılmaz", "00123");
            long mehmet = store.AddPlayer("Mehmet", "Demir");

            // Code and name agree, whatever the zero padding, order and Turkish letters.
            var exact = store.MatchPlayer("YILMAZ Ahmet", "123");
            Assert.Equal(TournamentStore.MatchKind.Matched, exact.Kind);
            Assert.Equal(ahmet, exact.PlayerId);
            // A known code under another name is a conflict and changes nothing.
            Assert.Equal(TournamentStore.MatchKind.Conflict, store.MatchPlayer("Ali Veli", "123").Kind);
            // An unknown code goes to the one code-less player with that exact name.
            var fuzzy = store.MatchPlayer("Mehmet Demir", "456");
            Assert.Equal(TournamentStore.MatchKind.Fuzzy, fuzzy.Kind);
            // The code stored by the fuzzy match is found again under "0456", so lookups ignore
            // leading zeros.
            Assert.Equal(mehmet, store.FindPlayer("0456").Id);
            Assert.Equal(TournamentStore.MatchKind.Unique, store.MatchPlayer("ahmet yilmaz", null).Kind);
            // An initial instead of a first name matches more than one way and is reported as
            // ambiguous rather than guessed.
            Assert.Equal(TournamentStore.MatchKind.Ambiguous, store.MatchPlayer("A. Yilmaz", null).Kind);
            // A name variant kept by a code match is removed again.
            store.MatchPlayer("A. Yilmaz", "123");
            Assert.Single(store.SearchPlayers("A. Yilmaz"));
            store.RemoveAlias(ahmet, "A. Yilmaz");
            Assert.Empty(store.SearchPlayers("A. Yilmaz"));
            Assert.Equal(TournamentStore.MatchKind.NotFound, store.MatchPlayer("Zeki Kaya", "789").Kind);
            // A code is unique in its normalized form.
            Assert.Throws<InvalidOperationException>(() => store.AddPlayer("Can", "Ak", "123"));
        }

        [Fact]
        public void ImportingPlayersCsvTwiceAddsThenUpdates()
        {
            var store = new TournamentStore(TempPath(".db"));
            string csv = TempPath(".csv");
            // The file is written in code page 1254, not UTF-8, and the FullName check below needs
            // the importer to read the letters back unchanged.
            Encoding encoding = Encoding.GetEncoding(1254);
            // The lines are semicolon separated, with the code first, then first name and last
            // name, and the club in the ninth column.
            File.WriteAllText(csv, "code;first;last;a;b;c;d;e;club\n123;Ahmet;Yılmaz;;;;;;Lions\n456;Ayşe;Kaya;;;;;;Lions\n", encoding);
            var first = store.ImportCsv(csv);
            Assert.Equal(2, first.Added);
            File.WriteAllText(csv, "code;first;last;a;b;c;d;e;club\n123;Ahmet;Yılmaz;;;;;;Tigers\n456;Ayşe;Kaya;;;;;;Tigers\n", encoding);
            // The second import matches both rows by code and updates the club instead of adding
            // players.
            var second = store.ImportCsv(csv);
            Assert.Equal(0, second.Added);
            Assert.Equal(2, second.Matched);
            Assert.Equal(2, store.CountPlayers());
            Assert.Equal("Tigers", store.FindPlayer("123").Club);
            // The first name is kept as given and the last name is stored in capitals.
            Assert.Equal("Ayşe KAYA", store.FindPlayer("456").FullName);
        }

        [Fact]
        public void ImportingASessionDatabaseRecordsOneBatchAndReplacesIt()
        {
            string session = TempPath(".bws");
            string error;
            Assert.True(StorageManager.TryCreateDatabase(session, "Match", "Alpha Team", "Beta Team", 4, out error), error);
            var store = new TournamentStore(TempPath(".db"));

            ImportSummary first = ReportImporter.ImportFile(store, session, ReportBuilder.BuildReport(session, null, null));
            Assert.False(first.Replaced);
            Assert.Equal(0, first.ExactCount);
            int recorded = store.ListParticipations(first.BatchId).Count;
            Assert.True(first.ImportedCount > 0);
            // Failed rows are recorded as participations too.
            Assert.Equal(first.ImportedCount + first.FailedCount, recorded);
            Assert.Contains(store.GetAllPlayers(), p => p.FullName == "Alpha TEAM");
            // The batch is keyed by the session file path, which is how a second import finds it.
            Assert.Equal(first.BatchId, store.FindIdByCode(session));

            // Importing the same file again replaces its batch under the same id without adding
            // participations, and now every row matches exactly.
            ImportSummary second = ReportImporter.ImportFile(store, session, ReportBuilder.BuildReport(session, null, null));
            Assert.True(second.Replaced);
            Assert.Equal(first.BatchId, second.BatchId);
            Assert.Equal(recorded, store.ListParticipations(null).Count);
            Assert.Equal(second.ImportedCount, second.ExactCount);

            // The participations window links the row chosen in the grid sorted by name, and says so.
            using (var form = new SearchForm(store))
            {
                form.Show();
                Application.DoEvents();
                DataGridView grid = Reflect.Field<DataGridView>(form, "grid");
                // The sort comes before reading row 0, so the name checked is the one the link
                // uses.
                grid.Sort(grid.Columns[3], ListSortDirection.Descending);
                grid.CurrentCell = grid.Rows[0].Cells[0];
                string name = (string)grid.CurrentRow.Cells[3].Value;
                Reflect.Call(form, "LinkSelected");
                Assert.StartsWith(StringTable.mD() + name, Reflect.Field<Label>(form, "messageLabel").Text);
            }

            // Deleting a player takes its participations with it.
            long alpha = store.GetAllPlayers().First(p => p.FullName == "Alpha TEAM").Id;
            int linked = store.GetParticipations(alpha).Count;
            Assert.True(linked > 0);
            // DeletePlayer returns the number of participations it removed with the player.
            Assert.Equal(linked, store.DeletePlayer(alpha));
            Assert.Equal(recorded - linked, store.ListParticipations(null).Count);
        }
    }
}
