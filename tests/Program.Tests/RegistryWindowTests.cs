using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App;
using Xunit;

namespace Program.Tests
{
    public class RegistryWindowTests
    {
        static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Passes no arguments, so it fits parameterless methods only.
        /// </summary>
        static void Call(object owner, string name) => owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, null);

        [Fact]
        public void PlayerSavedInEntryEditFormIsListedInMainForm()
        {
            var store = new TournamentStore(Path.Combine(Path.GetTempPath(), "reg2_" + Guid.NewGuid().ToString("N") + ".db"));
            // Id 0 opens the form for a new player.
            using (var edit = new EntryEditForm(store, 0))
            {
                Field<TextBox>(edit, "tbFirstName").Text = "ada";
                Field<TextBox>(edit, "tbLastName").Text = "lovelace";
                Field<TextBox>(edit, "tbClub").Text = "Chess Hall";
                // Save ends with a "Saved." message box; the timer closes it from inside its modal loop.
                using (var closer = new Timer { Interval = 200 })
                {
                    closer.Tick += (s, e) => { foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) open.Close(); };
                    closer.Start();
                    Call(edit, "Save");
                    // Stopped once Save has returned, so the timer does not close later message
                    // boxes.
                    closer.Stop();
                }
                // The first save gives the form its player id, which enables the code button.
                Assert.True(Field<Button>(edit, "btnAssign").Enabled);
            }
            using (var main = new MainForm(store, null))
            {
                Call(main, "Fill");
                DataGridView grid = Field<DataGridView>(main, "grid");
                DataGridViewRow row = Assert.Single(grid.Rows.Cast<DataGridViewRow>());
                // The name is shown with the first name capitalised and the last name in capitals.
                Assert.Equal("Ada LOVELACE", row.Cells["name"].Value);
                Assert.Equal("Chess Hall", row.Cells["room"].Value);
                // Active, not reserve and without a code: the player is shown as waiting for one.
                Assert.Equal(Localizer.S("prl_pending"), row.Cells["state"].Value);
                Assert.All(grid.Columns.Cast<DataGridViewColumn>(), c => Assert.False(string.IsNullOrEmpty(c.HeaderText)));
            }
        }

        [Fact]
        public void LocalizerGivesEnglishTextAndUnknownKeyItself()
        {
            Assert.Equal("Player registry", Localizer.S("prl_title"));
            // An unknown key comes back as the key itself rather than failing.
            Assert.Equal("no_such_key", Localizer.S("no_such_key"));
            DateTime written = new DateTime(2024, 3, 9, 18, 45, 0);
            // The time has zero seconds, so the round trip holds as long as the format keeps the
            // date, hours and minutes.
            Assert.Equal(written, DateTime.ParseExact(written.ToString(Localizer.S("prl_date_format")), Localizer.S("prl_date_format"), null));
        }
    }
}
