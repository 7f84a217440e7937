using System.Collections.Generic;

namespace App
{
    /// <summary>
    /// English texts of the player registry windows, looked up by key. A message start and its
    /// "_end" piece are joined around a value, so together they read as one sentence.
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// Keys are matched case-sensitively. A key written twice makes this initializer throw, and
        /// then every call to S fails, not only the one for that key. Spaces and line breaks at the
        /// ends of the texts are part of the sentence they help build. For example, "prl_tmp_btn"
        /// and "prl_tmp_btn_end" around 5 read "Participations (5)". A start and its "_end" piece
        /// must be changed together. "prl_date_format" is a date format pattern, not display text,
        /// so changing it changes how dates are written.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "btn_delete", "Delete" },
            { "btn_save", "Save" },
            { "cancel", "Cancel" },
            { "saved", "Saved." },
            { "op_failed", "The operation failed: " },
            { "par_chk", "manual" },
            { "prl_title", "Player registry" },
            { "prl_search", "Search (name or code):" },
            { "prl_new", "New player" },
            { "prl_import", "Import players CSV" },
            { "prl_select", "Import session results..." },
            { "prl_update", "Update" },
            { "prl_update_title", "Update" },
            { "prl_participations", "Participations" },
            { "prl_tmp_btn", "Participations (" },
            { "prl_tmp_btn_end", ")" },
            { "prl_summary", "Summary" },
            { "prl_log", "Log" },
            { "prl_log_title", "Registry change log" },
            { "prl_col_name", "Name" },
            { "prl_col_match", "Codes" },
            { "prl_col_room", "Club" },
            { "prl_col_uses", "Played" },
            { "prl_col_status", "Status" },
            { "prl_or", " / " },
            { "prl_pas", "Inactive" },
            { "prl_lokal_kapali", "Reserve" },
            { "prl_pending", "No code yet" },
            { "prl_total", " shown of " },
            { "prl_total_end", " players" },
            { "prl_fill_log", "Filling the player list failed" },
            { "prl_fill_error", "The players could not be loaded: " },
            { "prl_delete", "Delete " },
            { "prl_delete_end", "?" },
            { "prl_delete_linked", "\r\n\r\nThis also deletes " },
            { "prl_delete_linked_end", " participation(s) of the player." },
            { "prl_delete_title", "Delete player" },
            { "prl_delete_log", "Deleting the player failed (id " },
            { "prl_import_title", "Import players" },
            { "prl_import_none", "No players CSV file was found in " },
            { "prl_import_q", "Import the players from\r\n" },
            { "prl_import_q_date", "\r\nwritten " },
            { "prl_import_q_end", "?" },
            { "prl_date_format", "yyyy-MM-dd HH:mm" },
            { "prl_import_messages", "\r\n\r\nMessages:\r\n" },
            { "prl_import_sep", "\r\n" },
            { "prl_import_more", "\r\n... and " },
            { "prl_import_more_end", " more." },
            { "prl_import_log", "Importing the players CSV failed" },
            { "prl_import_failed", "The import failed: " },
            { "prl_tmp_title", "Player summaries" },
            { "prl_tmp_empty", "No players yet." },
            { "prl_score_end", " session(s)" },
            { "prl_new_entry", "New player" },
            { "prl_edit_title", "Edit player" },
            { "prl_entry_title", "Player" },
            { "prl_first_name", "First name" },
            { "prl_last_name", "Last name" },
            { "prl_notes", "Notes" },
            { "prl_match_in", "Active" },
            { "prl_match_conf", "Reserve" },
            { "prl_matches", "Codes" },
            { "prl_match_add", "Add code" },
            { "prl_extra", "Other name" },
            { "prl_alias_remove", "Remove name" },
            { "prl_alias_removed", "The name is no longer a variant of this player." },
            { "prl_alias_title", "Name variants" },
            { "prl_guests", "Participations" },
            { "prl_pair", "  (pair " },
            { "prl_side", ", " },
            { "prl_raw_name", "  entered as: " },
            { "prl_after_save", "(save the player first)" },
            { "prl_no_match", "(no code)" },
            { "prl_no_guest", "(no participations)" },
            { "prl_need", "Enter a first name or a last name." },
            { "prl_delete_btn", "Delete player" },
            { "prl_merge", "Merge with..." },
            { "prl_merge_title", "Merge players" },
            { "prl_merge_prompt", "Name or code of the player to merge with:" },
            { "prl_merge_none", "No other player matches." },
            { "prl_merge_choose", "Several players match. Enter the number of the one to keep:\r\n" },
            { "prl_merge_item_sep", ") " },
            { "prl_merge_default", "1" },
            { "prl_merge_q1", " and merge it into " },
            { "prl_merge_q2", "?\r\n\r\nThe participations, codes and names move to " },
            { "prl_merge_q3", ", and " },
            { "prl_merge_q4", " is removed." },
            { "prl_merge_done", "The players were merged." },
        };

        /// <summary>The English text of the key; an unknown key is returned as it is.</summary>
        public static string S(string key)
        {
            string text;
            // A null key returns null instead of reaching TryGetValue, which would throw on it. An
            // unknown key comes back unchanged, so a missing text shows on screen as its key
            // instead of failing.
            return key != null && Texts.TryGetValue(key, out text) ? text : key;
        }
    }
}
