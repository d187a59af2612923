/*
 * Renders a comparison of several locations as one self-contained HTML page, written to a
 * temporary ".partial" file and then moved onto the target path. WriteHead emits the styles, one
 * summary card per location and a table of counts. WriteTable emits a single table of rows in tree
 * order: folders first, then the files of each folder. Each row carries data-* attributes that the
 * embedded page script reads. The script drives filtering, folding and cell choices, and it fills
 * the copy-script template held in a text/plain script element.
 */
using DiskToolkit.Models;
using System.Net;
using System.Text;
using System.Text.Json;

namespace DiskToolkit.Services;

/// <summary>
/// Writes the HTML page "Version comparison": a card per location, a folder tree with one cell per location
/// (newest version / version relative to the reference / missing / moved / nothing there), a second view
/// per location, a filter and a generator of a PowerShell script that copies every chosen file and folder
/// into the folder the script is saved in.
/// The page loads nothing from the web and is self-contained.
/// </summary>
public static class VersionHtmlWriter
{
    /// <summary>The most folders the folder tree shows.</summary>
    public const int MaxFolders = 20000;

    /// <summary>
    /// Encodes any text or attribute value taken from the input; null becomes an empty string, so
    /// callers need no null checks.
    /// </summary>
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// Carries everything the page shows. The order of Locations fixes the column order and the
    /// location index used in the cells, the source masks, the LOCS array and the script's choices.
    /// </summary>
    public class Input
    {
        /// <summary>One location each, in column order.</summary>
        public IReadOnlyList<VersionLocation> Locations { get; set; } = Array.Empty<VersionLocation>();
        /// <summary>
        /// Feeds the header line ("distinct files") and the summary under the per-location table;
        /// Files is also the denominator of each card's up-to-date percentage.
        /// </summary>
        public VersionTotals Totals { get; set; } = new VersionTotals();
        /// <summary>
        /// Joined with ", " into a tooltip in the header and into the summary text.
        /// </summary>
        public List<string> Criteria { get; set; } = new List<string>();

        /// <summary>null = the newest copy on any location, otherwise the location to compare against.</summary>
        public string? Reference { get; set; }

        /// <summary>
        /// A non-empty list switches the page to tree mode. The entry with an empty Path is the
        /// root that WriteTable starts from; its lowercased Path is the key that rows and sub
        /// folders are matched against.
        /// </summary>
        public List<VersionFolder> Folders { get; set; } = new List<VersionFolder>();
        /// <summary>
        /// Rows whose grouping key equals no emitted folder's lowercased path are not written in
        /// tree mode.
        /// </summary>
        public List<VersionRow> Rows { get; set; } = new List<VersionRow>();

        /// <summary>True when the files that are identical on all locations were left out (counted, not listed).</summary>
        public bool IdenticalOmitted { get; set; }

        /// <summary>The report path handed to the copy script template.</summary>
        public string ReportPath { get; set; } = string.Empty;

        /// <summary>The matching mode of the comparison.</summary>
        public VersionMatchMode MatchMode { get; set; }

        /// <summary>The number of files with differences (Rows may hold only the first of them).</summary>
        public long TotalRows { get; set; }
    }

    /// <summary>
    /// Builds the whole page in one pass, so head and table must be written in this order inside
    /// the writer.
    /// </summary>
    public static void Write(string file, Input input)
    {
        // UTF-8 without a byte-order mark, to match the meta charset in the head; the 64 KB buffer
        // cuts down on writes for pages with many rows.
        using (var w = new StreamWriter(file + ".partial", false, new UTF8Encoding(false), 64 * 1024))
        {
            WriteHead(w, input);
            WriteTable(w, input);
            w.Write("</body></html>\n");
        }
        // Runs after the using block has closed the writer, so the target path is replaced only by
        // a complete page and any earlier report at that path is overwritten.
        File.Move(file + ".partial", file, true);
    }

    // ---------------- head: styles, cards, overall numbers ---------------------------------

    private static string Css()
    {
        // Fixed styles plus one generated ".k-" colour class per VersionStyle entry. These classes
        // are shared by the legends, the cells and the script.
        var c = new StringBuilder();
        // The rule ".v-l .pl,.v-p .lv,.v-p .cf{display:none}" is what switches views. Every cell
        // holds both an "lv" and a "pl" span, and setView only changes the table's class between
        // v-l and v-p. "#t tbody tr{display:none}" hides every row until the script adds class
        // "v".
        c.Append(
"body{font-family:Segoe UI,Arial,sans-serif;font-size:13px;margin:20px;color:#2C2C2A;background:#fff}\n"
+ "h1{font-size:20px;font-weight:600;margin:0 0 4px} h2{font-size:15px;font-weight:600;margin:20px 0 8px}\n"
+ ".muted,.dim{color:#888780} .warn{color:#854F0B} .err{color:#A32D2D;font-weight:600}\n"
+ "details>summary{cursor:pointer;color:#5F5E5A;margin:6px 0}\n"
+ "table.num{border-collapse:collapse;margin:4px 0 8px} table.num th,table.num td{border-bottom:1px solid #E8E6E0;padding:3px 10px 3px 0;text-align:right} table.num th:first-child,table.num td:first-child{text-align:left}\n"
+ ".cards{display:flex;flex-wrap:wrap;gap:10px;margin:12px 0 4px}\n"
+ ".card{border:1px solid #E1DFD8;border-radius:8px;padding:9px 12px;min-width:200px;max-width:320px;background:#FAFAF8}\n"
+ ".card.lead{border:2px solid #185FA5;background:#fff} .card b{font-size:14px} .card .ln{font-size:12px;color:#5F5E5A;margin-top:2px}\n"
+ ".card .root{font-size:11px;color:#888780;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}\n"
+ ".tabs{margin:18px 0 0;border-bottom:1px solid #D3D1C7;display:flex;gap:2px}\n"
+ ".tabs button{border:1px solid #D3D1C7;border-bottom:none;background:#F4F3EF;padding:6px 14px;border-radius:6px 6px 0 0;cursor:pointer;font:inherit;color:#5F5E5A}\n"
+ ".tabs button.on{background:#fff;color:#2C2C2A;font-weight:600;position:relative;top:1px}\n"
+ ".bar{margin:8px 0;display:flex;flex-wrap:wrap;gap:6px;align-items:center} .bar input[type=text]{width:260px}\n"
+ ".bar button{font:inherit;padding:3px 10px;border:1px solid #C9C7BE;border-radius:5px;background:#fff;cursor:pointer}\n"
+ ".bar button.pri{background:#185FA5;border-color:#185FA5;color:#fff} .bar .sep{width:12px}\n"
+ "#selinfo{color:#5F5E5A} .hint{font-size:12px;color:#888780;margin:2px 0 8px}\n"
+ ".legend span{display:inline-block;padding:1px 7px;margin:2px 3px 2px 0;border-radius:4px;font-size:12px}\n"
+ "table#t{border-collapse:collapse;table-layout:fixed} #t th{background:#F4F3EF;position:sticky;top:0;z-index:1;text-align:left;font-weight:600;padding:5px 6px;border-bottom:1px solid #D3D1C7}\n"
+ "#t td{padding:1px 3px;border-bottom:1px solid #EFEEE9;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;vertical-align:middle}\n"
+ "#t tbody tr{display:none} #t tbody tr.v{display:table-row}\n"
+ "#t td.nm{padding-left:6px} .tg{display:inline-block;width:14px;color:#888780}\n"
+ "tr.fo td{border-top:1px solid #D9D7CF} tr.fo td.nm{cursor:pointer;font-weight:600}\n"
+ "tr.fo.same td.nm{font-weight:400;color:#888780} tr.fo.same .na{color:#B4B2A9}\n"
+ ".ic{display:inline-block;width:16px;height:13px;margin-right:5px;vertical-align:-2px;background-repeat:no-repeat;background-size:16px 13px}\n"
+ ".ic.d{background-image:url(\"data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 16 13'%3E%3Cpath d='M1 2.5C1 1.7 1.7 1 2.5 1H6l1.5 1.5h6c.8 0 1.5.7 1.5 1.5v6.5c0 .8-.7 1.5-1.5 1.5h-11C1.7 12 1 11.3 1 10.5z' fill='%23E9C46A' stroke='%23B8892B'/%3E%3C/svg%3E\")}\n"
+ "tr.same .ic.d{background-image:url(\"data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 16 13'%3E%3Cpath d='M1 2.5C1 1.7 1.7 1 2.5 1H6l1.5 1.5h6c.8 0 1.5.7 1.5 1.5v6.5c0 .8-.7 1.5-1.5 1.5h-11C1.7 12 1 11.3 1 10.5z' fill='%23EEEDE8' stroke='%23B4B2A9'/%3E%3C/svg%3E\")}\n"
+ ".ic.f{background-image:url(\"data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 16 13'%3E%3Cpath d='M4 .5h5l3 3v9H4z' fill='%23fff' stroke='%23888780'/%3E%3C/svg%3E\")}\n"
+ ".c{display:block;padding:2px 6px;border-radius:4px;line-height:1.35} .c small{display:block;font-size:11px;opacity:.85}\n"
+ "td.lc{cursor:default} .v-l td.lc.ok{cursor:pointer} .v-l td.lc.ok:hover .c{box-shadow:inset 0 0 0 1px #85B7EB}\n"
+ ".v-l td.lc.sel .c{box-shadow:inset 0 0 0 2px #185FA5;font-weight:600} .v-l td.lc.inh .c{box-shadow:inset 0 0 0 1px #D6E6F7}\n"
+ ".v-l .pl,.v-p .lv,.v-p .cf{display:none}\n"
+ ".na{color:#0C447C} .na.pill{background:#E6F1FB;border-radius:4px;padding:1px 6px} .na.split{color:#5F5E5A;background:#F1EFE8;border-radius:4px;padding:1px 6px}\n"
+ ".na.every{color:#888780} .na.conf{color:#A32D2D;font-weight:600} .hot{color:#185FA5;margin-left:4px}\n"
+ "td.cf{color:#5F5E5A} td.cf b{color:#0C447C} td.cf .x{float:right;color:#B4B2A9;cursor:pointer;padding:0 4px} td.cf .x:hover{color:#A32D2D}\n"
+ "td.cf .sk{color:#A32D2D} td.cf .wn{color:#854F0B;font-size:11px}\n");
        // Gives each style its class ".k-<Name>", which EmitCells refers to through
        // VersionStyle.For(...).Name.
        foreach (var k in VersionStyle.All)
            c.Append(".k-").Append(k.Name).Append("{background:").Append(k.Background).Append(";color:").Append(k.Foreground).Append("}\n");
        // Status colours for the "st-<Status>" spans in file rows and the folder summaries.
        c.Append(".st-Conflict{color:#A32D2D;font-weight:600}.st-Differs{color:#854F0B;font-weight:600}"
               + ".st-Identical{color:#888780}.st-Missing,.st-OnlyOne{color:#5F5E5A}\n");
        return c.ToString();
    }

    /// <summary>
    /// Writes the document head, the header line, one card per location and a collapsible table of
    /// every location's counts.
    /// </summary>
    private static void WriteHead(TextWriter w, Input input)
    {
        var locs = input.Locations;
        var totals = input.Totals;
        w.Write("<!DOCTYPE html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><title>Version comparison</title>\n<style>\n");
        w.Write(Css());
        w.Write("</style></head><body>\n");
        w.Write($"<h1>Version comparison - {locs.Count} locations</h1>\n");
        // Generated uses the local clock. The header describes the reference location when
        // Reference is set, otherwise the copy with the latest date.
        w.Write(
            $"<div class=\"muted\">Generated {DateTime.Now:yyyy-MM-dd HH:mm} &middot; newest version = <b>{H(input.Reference == null ? "the copy with the latest date" : "the version on " + input.Reference)}</b>" +
            $" &middot; {totals.Files:N0} distinct files" + (input.Folders.Count > 0 ? $" in {Math.Max(0, input.Folders.Count - 1):N0} folders" : string.Empty) +
            $" &middot; <span title=\"{H(string.Join(", ", input.Criteria))}\">criteria</span></div>\n");

        // The highest count of files for which a location holds the newest version. With counts
        // 120, 120 and 30, both locations with 120 get the "lead" card; when every count is 0 no
        // card is marked.
        long newest = locs.Count == 0 ? 0 : locs.Max(l => l.Stats.Newest);
        w.Write("<div class=\"cards\">");
        foreach (var l in locs)
        {
            var s = l.Stats;
            // A tie gives the lead border to every tied location.
            bool lead = newest > 0 && s.Newest == newest;
            // Files for which this location needs a copy: older here, missing here, or present
            // only at another path.
            long behind = s.Older + s.Missing + s.Elsewhere;
            // A location holding the newest version of at least one file is shown as newest.
            // Otherwise it is up to date only when nothing is behind and there are no conflicts,
            // else "behind".
            string status = s.Newest > 0
                ? $"<span style=\"color:#0C447C\">★ newest version of {s.Newest:N0} file(s)</span>"
                : (behind == 0 && s.Different == 0 ? "= up to date" : "<span class=\"warn\">▼ behind</span>");
            var parts = new List<string>();
            if (s.Older > 0) parts.Add($"{s.Older:N0} older");
            if (s.Missing > 0) parts.Add($"{s.Missing:N0} missing");
            if (s.Elsewhere > 0) parts.Add($"{s.Elsewhere:N0} moved");
            if (s.Newer > 0) parts.Add($"{s.Newer:N0} newer");
            if (s.Different > 0) parts.Add($"<span class=\"err\">{s.Different:N0} conflict</span>");
            // With no counts to list, the card shows the up-to-date share instead; 45 of 60 files
            // gives "75% of all files up to date".
            string detail = parts.Count > 0
                ? string.Join(" · ", parts) + (s.BytesBehind > 0 ? " · " + H(CompareService.FormatBytes(s.BytesBehind)) + " behind" : string.Empty)
                : Percent(s.UpToDate, totals.Files) + " of all files up to date";
            w.Write($"<div class=\"card{(lead ? " lead" : string.Empty)}\" title=\"{H(l.Info)}\"><b>{H(l.Label)}</b>" +
                    $"<div class=\"ln\">{status}</div><div class=\"ln\">{detail}</div>" +
                    $"<div class=\"ln\">latest change {H(LatestVersion.ShortDate(s.LatestTicks, true))}</div>" +
                    $"<div class=\"root\" title=\"{H(l.RootPath)}\">{H(l.RootPath)}</div></div>");
        }
        w.Write("</div>\n");

        // The fourth column is labelled "Reference" when a reference location was given, but it
        // always shows Stats.Newest.
        w.Write("<details><summary>All numbers per location</summary><table class=\"num\">" +
                "<tr><th>Location</th><th>Files</th><th>Identical</th><th>" + (input.Reference != null ? "Reference" : "Newest") + "</th><th>Newer</th><th>Older</th><th>Conflict</th><th>Missing</th><th>Moved</th><th>Only here</th><th>To copy to be up to date</th></tr>\n");
        foreach (var l in locs)
        {
            var s = l.Stats;
            w.Write($"<tr><td><b>{H(l.Label)}</b> <span class=\"muted\">{H(l.Info)}</span></td><td>{s.Present:N0}</td><td>{s.Identical:N0}</td><td>{s.Newest:N0}</td><td>{s.Newer:N0}</td>" +
                    $"<td>{s.Older:N0}</td><td>{s.Different:N0}</td><td>{s.Missing:N0}</td><td>{s.Elsewhere:N0}</td><td>{s.OnlyHere:N0}</td><td>{H(CompareService.FormatBytes(s.BytesBehind))}</td></tr>\n");
        }
        // Overall counts from Totals; the criteria list is HTML-encoded because it comes from
        // input.
        w.Write($"</table><div class=\"muted\">{totals.Identical:N0} identical everywhere, {totals.Differs:N0} with different versions, {totals.Conflict:N0} conflicts (different content, same date), {totals.Missing:N0} missing on some locations, {totals.OnlyOne:N0} on one location only. Criteria: {H(string.Join(", ", input.Criteria))}</div></details>\n");
    }

    /// <summary>
    /// Uses the invariant culture and at most one decimal, so 1 of 3 gives "33.3%" whatever the
    /// machine locale. A total of zero or below yields "0%" instead of dividing by zero.
    /// </summary>
    private static string Percent(long part, long total) => total <= 0 ? "0%" : (part * 100.0 / total).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    // ---------------- the table: tree + optional folders, one cell per location ------------

    private static void WriteTable(TextWriter w, Input input)
    {
        // Writes the tab bar, the filter and choice bars, the legends and notes, the table rows
        // and finally the data and the script the page works with.
        var locs = input.Locations;
        // In file-name matching there are no folders, so the rows are written flat, each with
        // parent -1.
        bool tree = input.Folders.Count > 0;
        // Files are grouped under the key returned by ParentKey; EmitFolder looks them up by the
        // folder's lowercased path.
        var rowsByFolder = tree
            ? input.Rows.GroupBy(r => LatestVersion.ParentKey(r.File)).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal)
            : new Dictionary<string, List<VersionRow>>();

        // The deepest parts of a big report are mostly identical folders that carry no decision: they are left
        // out (a folder choice copies every file below it on every location, so nothing is lost).
        var byPath = input.Folders.ToDictionary(f => f.Path.ToLowerInvariant(), StringComparer.Ordinal);
        // A folder is kept when it is at depth 2 or less, is not identical everywhere, or directly
        // holds listed files. The for loop then adds the folder and walks up through ParentKey
        // until a key is already present or the empty root key has been added. The Add sits before
        // the length test, so the root itself is always added.
        var include = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in input.Folders)
        {
            string p = f.Path.ToLowerInvariant();
            if (f.Depth <= 2 || !f.AllIdentical || rowsByFolder.ContainsKey(p))
                for (string cur = p; include.Add(cur) && cur.Length > 0; cur = LatestVersion.ParentKey(cur)) { }
        }
        // Set only when the tree had to be cut to MaxFolders.
        bool capped = false;
        if (include.Count > MaxFolders)
        {
            capped = true;
            // Keeps the first MaxFolders included paths in the order of input.Folders, not the
            // order in which they were added.
            include = input.Folders.Select(f => f.Path.ToLowerInvariant()).Where(include.Contains).Take(MaxFolders)
                      .ToHashSet(StringComparer.Ordinal);
        }
        // Child lists only hold included folders. The root, whose Path is empty, is left out
        // because it is nobody's child.
        var children = input.Folders
            .Where(f => include.Contains(f.Path.ToLowerInvariant()) && f.Path.Length > 0)
            .GroupBy(f => LatestVersion.ParentKey(f.Path)).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // Also counts folders dropped by the cap, which is why the "not shown separately" note is
        // written only when the tree was not capped.
        int skipped = input.Folders.Count - include.Count;

        // The "★ Latest version" tab starts active, matching the table's initial class v-l and the
        // script's view='l'.
        w.Write("<div class=\"tabs\"><button id=\"bl\" class=\"on\" onclick=\"setView('l')\">★ Latest version</button><button id=\"bp\" onclick=\"setView('p')\">Per location</button></div>\n");
        w.Write("<div class=\"bar\">");
        // Expand all asks for confirmation in the script when there are more than 8000 rows.
        // Collapse all still keeps the first row, the root, open.
        if (tree)
            w.Write("<button onclick=\"expandAll(1)\">Expand all</button><button onclick=\"expandAll(0)\">Collapse all</button>" +
                    "<label><input type=\"checkbox\" id=\"od\" onchange=\"upd()\"> only folders with differences</label><span class=\"sep\"></span>");
        // The option values must equal the Status text written into each file row's data-s,
        // because the filter compares the two strings exactly.
        w.Write("Files: <select id=\"st\" onchange=\"upd()\"><option value=\"\">all</option><option value=\"Conflict\">≠ Conflict</option><option value=\"Differs\">▼ Different versions</option>" +
                "<option value=\"Missing\">◐ Missing somewhere</option><option value=\"OnlyOne\">◇ Only on one location</option><option value=\"Identical\">= Identical</option></select>" +
                "<input type=\"text\" id=\"q\" oninput=\"upd()\" placeholder=\"Search folder or file name\"> <span id=\"cnt\" class=\"muted\"></span></div>\n");
        // The div.lv bars and legends are the ones setView hides in the per-location view.
        w.Write("<div class=\"bar lv\" id=\"selbar\"><button onclick=\"autoSel()\">★ Select newest</button><button onclick=\"clearSel()\">Clear choices</button><button class=\"pri\" onclick=\"gen()\">Generate copy script</button> <span id=\"selinfo\"></span></div>\n");
        // The hint text depends on the mode, since folder cells can be chosen only in tree mode.
        w.Write("<div class=\"hint lv\" id=\"selhint\">Click a cell to copy that " + (tree ? "folder (with everything below it) or file" : "file") + " from that location; click it again to undo. Sub folders and files without a choice of their own follow their folder (thin outline). ✕ in the last column = do not copy. The script copies into the folder it is saved in.</div>\n");

        // legend
        w.Write("<div class=\"legend lv\" id=\"lgl\"><span class=\"k-lead\">★ newest</span><span class=\"k-equal\">= up to date</span>" +
                "<span class=\"k-partial\">★ n · ▼ m: partly newest</span><span class=\"k-behind\">▼ behind (how much / how long)</span>" +
                "<span class=\"k-newer\">▲ newer than the reference</span><span class=\"k-conflict\">≠ conflict: different content, same date</span>" +
                "<span class=\"k-moved\">↪ moved</span><span class=\"k-absent\">— not there</span></div>\n");
        // Hidden at first, because the page opens on the latest-version view.
        w.Write("<div class=\"legend pl\" id=\"lgp\" style=\"display:none\"><span class=\"k-equal\">= identical</span><span class=\"k-lead\">★ newest / reference</span>" +
                "<span class=\"k-newer\">▲ newer</span><span class=\"k-behind\">▼ older</span><span class=\"k-incomplete\">◐ folder incomplete</span>" +
                "<span class=\"k-conflict\">≠ conflict</span><span class=\"k-moved\">↪ elsewhere</span><span class=\"k-absent\">— missing</span>" +
                " <span class=\"muted\">(folders: n/m = files present / files in the folder and below)</span></div>\n");

        // The notes are joined into a single muted line and written only when at least one
        // applies.
        var notes = new List<string>();
        if (input.IdenticalOmitted) notes.Add("Files that are identical on all locations are counted but not listed (a folder choice copies them too).");
        if (skipped > 0 && !capped) notes.Add($"{skipped:N0} deeper folder(s) that are identical everywhere are not shown separately.");
        if (!tree) notes.Add("Matching on file name: there is no folder structure, so only the listed files can be chosen.");
        if (notes.Count > 0) w.Write("<div class=\"muted\">" + string.Join(" ", notes) + "</div>\n");
        // Warns when the tree was cut at MaxFolders.
        if (capped) w.Write($"<div class=\"err\">The folder structure is too large for this page: the first {MaxFolders:N0} folders are shown. Use the results window in DiskToolkit for all folders.</div>\n");
        // Warns when Rows holds fewer files than TotalRows, since AUTO and the copy script can
        // only cover listed rows.
        if (input.TotalRows > input.Rows.Count)
            w.Write($"<div class=\"err\">This page lists the first {input.Rows.Count:N0} of {input.TotalRows:N0} files with differences, so 'Select newest' and the copy script may miss files. Use the results window in DiskToolkit for all files.</div>\n");

        // The layout is fixed (table-layout: fixed): the columns are sized here so the header always
        // matches the rows and a wide name cannot stretch the table past the viewport.
        int w0 = 340, w1 = 210, wl = 160, wc = 120;
        // Table width is the sum of the fixed column widths; with 3 locations, 340 + 210 + 3 × 160
        // + 120 = 1150 px.
        w.Write($"<table id=\"t\" class=\"v-l\" style=\"width:{w0 + w1 + locs.Count * wl + wc}px\"><thead><tr>" +
                $"<th style=\"width:{w0}px\">{(tree ? "Folder / file" : "File")}</th>" +
                $"<th style=\"width:{w1}px\"><span class=\"lv\">Newest version on</span><span class=\"pl\">Files / status</span></th>");
        foreach (var l in locs)
            w.Write($"<th style=\"width:{wl}px\" title=\"{H(l.RootPath)}\">{H(l.Label)}</th>");
        w.Write($"<th class=\"cf\" style=\"width:{wc}px\">Copy from</th></tr></thead><tbody>\n");

        int id = 0;                                  // tbody row index (= sectionRowIndex in the script)
        // One buffer is shared by EmitFolder, EmitFile and EmitCells. Each row is cleared, built
        // and written before any child row is started, so the recursion never overwrites a row
        // still being built.
        var sb = new StringBuilder(1024);

        // Writes the location cells and the empty "Copy from" cell.
        void EmitCells(Func<int, LatestCell> latest, Func<int, (string sw, string text, string last, string tip)> perLoc)
        {
            // Each location cell sits at cell index 2 + i and holds two spans: the latest-view
            // span, coloured by the LatestCell kind, and the per-location span, coloured by its
            // own style name. The class "ok" marks a possible copy source; the script's paint
            // later rewrites the class, adding "sel" or "inh".
            for (int i = 0; i < locs.Count; i++)
            {
                var lc = latest(i);
                var pl = perLoc(i);
                sb.Append("<td class=\"lc").Append(lc.CanBeSource ? " ok" : string.Empty).Append("\">")
                  .Append("<span class=\"c lv k-").Append(VersionStyle.For(lc.Kind).Name).Append("\" title=\"").Append(H(lc.Tip)).Append("\">").Append(H(lc.Text)).Append("</span>")
                  .Append("<span class=\"c pl k-").Append(pl.sw).Append("\" title=\"").Append(H(pl.tip)).Append("\">").Append(H(pl.text));
                if (pl.last.Length > 0) sb.Append("<small>").Append(H(pl.last)).Append("</small>");
                sb.Append("</span></td>");
            }
            // The script fills this "Copy from" cell (index 2 + number of locations). A row's own
            // choice is -1 for none, -2 for do not copy, or a location index. Without its own
            // choice, a row shows the nearest ancestor's choice in grey.
            sb.Append("<td class=\"cf\"></td>");
        }

        // One character per location: '1' when that location can be the source of a copy, otherwise '0'.
        string SourceMask(Func<int, bool> canBeSource)
        {
            // With three locations where only the middle one cannot be a source, the mask is
            // "101". The script refuses clicks on a '0' cell and flags an inherited choice that
            // points at a '0' location as "not there".
            var chars = new char[locs.Count];
            for (int i = 0; i < locs.Count; i++)
                chars[i] = canBeSource(i) ? '1' : '0';
            return new string(chars);
        }

        void EmitFolder(VersionFolder f, int parent, int parentLeader)
        {
            // Row numbers are taken in emit order, so every row's number equals its tbody
            // sectionRowIndex and a parent is always numbered before its children. The script
            // relies on this: it computes inherited choices and visibility in one forward pass and
            // spreads filter matches to parents in one backward pass.
            int my = id++;
            string key = f.Path.ToLowerInvariant();
            var at = LatestVersion.FolderNewestAt(f, locs);
            bool hasLeader;

            // Only these three kinds name a location that holds the newest versions.
            switch (at.Kind)
            {
                case NewestAtKind.One:
                case NewestAtKind.Several:
                case NewestAtKind.Split:
                    hasLeader = true;
                    break;
                default:
                    hasLeader = false;
                    break;
            }

            var latestCells = Enumerable.Range(0, locs.Count).Select(i => LatestVersion.FolderCell(f, i, locs)).ToArray();
            // Only One, Several and Split give a leader. Everywhere, Conflict and any other kind
            // give -1, which means no leader.
            int leader = hasLeader ? at.Leader : -1;
            // The "●" marker appears only when this folder has a single newest location that
            // differs from the leader passed down from above. For example, a root leader of 0 and
            // a child whose only newest location is 2 gives the marker.
            bool inherit = parent >= 0 && leader >= 0 && parentLeader >= 0 && leader != parentLeader && at.Kind == NewestAtKind.One;

            sb.Clear();
            // data-p is the parent row number (-1 for the root) and data-d is the depth; the
            // script opens depth-0 rows at load. data-diff drives "only folders with differences".
            // data-f is the lowercased key used for search, AUTO lookup and the prefix test in
            // gen. data-o keeps the original casing for the script lines. data-c is the source
            // mask.
            sb.Append("<tr class=\"fo").Append(f.AllIdentical ? " same" : string.Empty).Append("\" data-p=\"").Append(parent)
              .Append("\" data-d=\"").Append(f.Depth).Append("\" data-diff=\"").Append(f.AllIdentical ? '0' : '1')
              .Append("\" data-f=\"").Append(H(key)).Append("\" data-o=\"").Append(H(f.Path))
              .Append("\" data-c=\"").Append(SourceMask(i => latestCells[i].CanBeSource)).Append("\">");
            // Indentation grows by 18 px per level, so depth 2 gives 42 px. The arrow span is
            // rewritten by the script and left empty for rows that have no children.
            sb.Append("<td class=\"nm\" style=\"padding-left:").Append(6 + f.Depth * 18).Append("px\" title=\"").Append(H(f.Path.Length == 0 ? "(root of every location)" : f.Path))
              .Append("\"><span class=\"tg\">&#9656;</span><span class=\"ic d\"></span>").Append(H(f.Name)).Append("</td>");

            string navCls;
            switch (at.Kind)
            {
                case NewestAtKind.One:
                    navCls = "na pill";
                    break;
                case NewestAtKind.Several:
                    navCls = "na";
                    break;
                case NewestAtKind.Split:
                    navCls = "na split";
                    break;
                case NewestAtKind.Conflict:
                    navCls = "na conf";
                    break;
                default:
                    navCls = "na every";
                    break;
            }
            // "✓" prefixes a folder whose newest versions are everywhere; the date is added below
            // only for One and Several.
            string navText = at.Kind == NewestAtKind.Everywhere ? "✓ " + at.Text : at.Text;
            switch (at.Kind)
            {
                case NewestAtKind.One:
                case NewestAtKind.Several:
                {
                    // Skips the date when no location has a positive latest-change value.
                    long latest = f.Locations.Max(x => x.LatestTicks);
                    if (latest > 0)
                        navText = navText + "  " + LatestVersion.ShortDate(latest, false);
                    break;
                }
            }
            // The per-location view's summary column; the identical tag appears only for folders
            // that contain files.
            var parts = new List<string> { $"{f.Files:N0} file(s)" };
            if (f.Totals.Differs > 0) parts.Add($"<span class=\"st-Differs\">{f.Totals.Differs:N0} differ</span>");
            if (f.Totals.Conflict > 0) parts.Add($"<span class=\"st-Conflict\">{f.Totals.Conflict:N0} conflict</span>");
            if (f.Totals.Missing + f.Totals.OnlyOne > 0) parts.Add($"{f.Totals.Missing + f.Totals.OnlyOne:N0} not everywhere");
            if (f.AllIdentical && f.Files > 0) parts.Add("<span class=\"st-Identical\">= identical</span>");

            sb.Append("<td><span class=\"lv\"><span class=\"").Append(navCls).Append("\" title=\"").Append(H(at.Tip)).Append("\">").Append(H(navText)).Append("</span>");
            if (inherit) sb.Append("<span class=\"hot\" title=\"The newest versions here are on another location than for the folder above.\">●</span>");
            sb.Append("</span><span class=\"pl\">").Append(string.Join(" · ", parts)).Append("</span></td>");

            EmitCells(i => latestCells[i], i =>
            {
                // Per-location folder state from this location's counts against f.Files; the
                // tooltip combines label, text and last change.
                var (state, text, lastText) = VersionCompareService.FolderCell(f.Locations[i], f.Files);
                var s = VersionStyle.For(state);
                return (s.Name, s.Glyph + " " + text, lastText, $"{locs[i].Label}: {text} - {lastText}");
            });
            sb.Append("</tr>\n");
            w.Write(sb.ToString());

            // Sub folders are written before the folder's files, and each child gets this row's
            // number as parent. The leader passed down is this folder's own leader when it has
            // one, otherwise the inherited one.
            if (children.TryGetValue(key, out var subs))
                foreach (var s in subs) EmitFolder(s, my, leader >= 0 ? leader : parentLeader);
            if (rowsByFolder.TryGetValue(key, out var rowsHere))
                foreach (var r in rowsHere) EmitFile(r, my, f.Depth + 1);
        }

        void EmitFile(VersionRow r, int parent, int depth)
        {
            int my = id++;
            sb.Clear();
            // In tree mode only the last path segment is shown, because the indentation already
            // shows the folder.
            string name = tree ? VersionCompareService.LastSegment(r.File) : r.File;
            var at = LatestVersion.FileNewestAt(r, locs);
            var latestCells = Enumerable.Range(0, locs.Count).Select(i => LatestVersion.FileCell(r, i, locs)).ToArray();

            // In file-name mode each location's own relative path, separated by '|'; otherwise the shared relative path
            string other = input.MatchMode == VersionMatchMode.FileName
                ? string.Join("|", r.Copies.Select(c => c.Exists && c.Path != null
                    ? VersionCompareService.RelativeTo(c.Path, c.Location < locs.Count ? locs[c.Location].RootPath : null).Replace('/', '\\') : string.Empty))
                : r.File;
            // data-s holds the Status name, matched by the status filter. File rows get class
            // "fi", which is how the script tells them apart from folder rows ("fo").
            sb.Append("<tr class=\"fi\" data-p=\"").Append(parent).Append("\" data-s=\"").Append(r.Status).Append("\" data-f=\"").Append(H(r.File.ToLowerInvariant())).Append("\" data-o=\"").Append(H(other)).Append("\" data-c=\"")
              .Append(SourceMask(i => latestCells[i].CanBeSource)).Append("\">");
            // Files start 24 px in to line up past the folder arrow; depth is the parent folder's
            // depth + 1, so a file in a depth-1 folder gets 24 + 2 × 18 = 60 px. Flat rows get 6
            // px.
            sb.Append("<td class=\"nm\" style=\"padding-left:").Append(tree ? 24 + depth * 18 : 6).Append("px\" title=\"").Append(H(r.File)).Append("\"><span class=\"ic f\"></span>")
              .Append(H(name)).Append("</td>");

            string fnavCls;
            switch (at.Kind)
            {
                case NewestAtKind.Everywhere:
                    fnavCls = "na every";
                    break;
                case NewestAtKind.Conflict:
                    fnavCls = "na conf";
                    break;
                default:
                    fnavCls = "na";
                    break;
            }
            // The latest-view text gets an "=" prefix when the newest version is everywhere. The
            // per-location text shows the status glyph and status text.
            sb.Append("<td><span class=\"lv ").Append(fnavCls).Append("\" title=\"").Append(H(at.Tip)).Append("\">").Append(H(at.Kind == NewestAtKind.Everywhere ? "= " + at.Text : at.Text)).Append("</span>")
              .Append("<span class=\"pl st-").Append(r.Status).Append("\">").Append(VersionStyle.StatusGlyph(r.Status)).Append(' ').Append(H(VersionCompareService.StatusText(r.Status))).Append("</span></td>");

            EmitCells(i => latestCells[i], i =>
            {
                // Copies is indexed by location, matching column i. The small line lists date,
                // size and "+N more" copies for existing copies only.
                var c = r.Copies[i];
                var s = VersionStyle.For(c.State);
                string last = string.Empty;
                if (c.Exists)
                {
                    last = VersionCompareService.FormatDate(c.LastModified, false);
                    if (c.Size.HasValue) last += " · " + CompareService.FormatBytes(c.Size.Value);
                    if (c.OtherCopies > 0) last += $" · +{c.OtherCopies} more";
                }
                // The tooltip is the copy's path or, failing that, a reason it has none at this
                // path.
                return (s.Name, s.Glyph + " " + VersionCompareService.StateText(c.State), last, c.Path ?? (c.State == CopyState.Elsewhere ? "Same content at another path on this location" : "Not on this location"));
            });
            sb.Append("</tr>\n");
            w.Write(sb.ToString());
        }

        // The tree starts at the root folder (empty key) with no parent. Without a root entry no
        // rows are written.
        if (tree) { if (byPath.TryGetValue(string.Empty, out var root)) EmitFolder(root, -1, -1); }
        else foreach (var r in input.Rows) EmitFile(r, -1, 0);

        w.Write("</tbody></table>\n");

        // ---- selection logic + copy-script generator (embedded JSON: the locations and the automatic choices)
        var auto = LatestVersion.AutoSelect(tree ? input.Folders : Array.Empty<VersionFolder>(), input.Rows);

        // Compact JSON keeps the embedded data small.
        var jsonOpt = new JsonSerializerOptions { WriteIndented = false };
        // Column labels in location order; the script uses them for the Copy from text and the
        // summary lines.
        w.Write("<script>\nvar LOCS=" + JsonSerializer.Serialize(locs.Select(l => l.Label).ToList(), jsonOpt) + ";\n");
        // The script reads d and f as key → location index, finds each key among the rows' data-f
        // values and sets that row's choice. Keys that are not on the page are counted and
        // reported. c is the number of conflicts resolved by taking the first location.
        w.Write("var AUTO={d:" + JsonSerializer.Serialize(auto.Folders, jsonOpt) + ",f:" + JsonSerializer.Serialize(auto.Files, jsonOpt) + ",c:" + auto.Conflicts + "};\n");
        // With BYNAME, gen writes each location's own relative path for file lines instead of the
        // shared path.
        w.Write("var TREE=" + (tree ? "true" : "false") + ",BYNAME=" + (input.MatchMode == VersionMatchMode.FileName ? "true" : "false") + ";\n</script>\n");

        // PS1 template (tokens #__SUMMARY__ / #__ITEMS__) as a non-executing script element
        w.Write("<script type=\"text/plain\" id=\"ps\">");
        // The template is stored inert, with "</" changed to "<\/" so that no text inside it can
        // end the script element early; gen reverses the change before use. gen replaces
        // #__SUMMARY__ with per-location counts and "#__ITEMS__" plus its newline with
        // tab-separated lines. Each folder line has the form "D, location, path, keys of nested
        // choices joined by '|'", and each file line has the form "F, location, path". Folder
        // lines come first, and the output gets CRLF line endings and a BOM.
        w.Write(LatestCopyScriptWriter.Template(locs, input.ReportPath).Replace("</", "<\\/"));
        w.Write("</script>\n");

        // selection state and everything that reacts to it
        w.Write(Script);
    }

    // Selection state, filter, folding and the copy-script generator; reads the rows' data-* attributes.
    private const string Script =
@"<script>
var T=document.getElementById('t'),R=T.tBodies[0].rows,N=R.length,L=LOCS.length,view='l';
var P=new Int32Array(N),F=new Uint8Array(N),X=new Uint8Array(N),C=new Uint8Array(N),CH=new Int16Array(N),EF=new Int16Array(N),CF=new Array(N);
var DK={},FK={};
for(var i=0;i<N;i++){var r=R[i];P[i]=+r.getAttribute('data-p');CH[i]=-1;if(P[i]>=0)C[P[i]]=1;
 if(r.className.indexOf('fo')==0){F[i]=1;DK[r.getAttribute('data-f')]=i;if(+r.getAttribute('data-d')<1)X[i]=1;}else FK[r.getAttribute('data-f')]=i;}
function esc(s){return s.replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/""/g,'&quot;');}
function tog(i){X[i]=X[i]?0:1;upd();}
function expandAll(v){if(v&&N>8000&&!confirm('This opens '+N.toLocaleString()+' folders and files at once; the browser may need a few seconds. Continue?'))return;for(var i=0;i<N;i++)if(F[i])X[i]=v;if(N)X[0]=1;upd();}
function setView(v){view=v;T.className='v-'+v;document.getElementById('bl').className=v=='l'?'on':'';document.getElementById('bp').className=v=='p'?'on':'';
 var a=document.querySelectorAll('div.lv'),b=document.querySelectorAll('div.pl');for(var k=0;k<a.length;k++)a[k].style.display=v=='l'?'':'none';for(k=0;k<b.length;k++)b[k].style.display=v=='p'?'':'none';upd();}
function paint(i){var r=R[i],c=r.cells,e=EF[i],ch=CH[i],m=r.getAttribute('data-c');
 for(var l=0;l<L;l++){var td=c[2+l],cl='lc'+(m.charAt(l)=='1'?' ok':'')+(ch==l?' sel':(ch==-1&&e==l?' inh':''));if(td.className!=cl)td.className=cl;}
 var h='';if(ch>=0)h='<b>'+esc(LOCS[ch])+'</b>';else if(ch==-2)h='<span class=sk>✕ do not copy</span>';else if(e==-2)h='<span class=dim>not copied</span>';else if(e>=0)h='<span class=dim>'+esc(LOCS[e])+'</span>';
 if(e>=0&&m.charAt(e)=='0')h+=' <span class=wn title=""Not on this location: it will not be copied. Choose another location."">not there</span>';
 h='<a class=x title=""Do not copy (click again to undo)"">✕</a>'+h;if(CF[i]!==h){c[2+L].innerHTML=h;CF[i]=h;}}
function upd(){
 var s=document.getElementById('st').value,q=document.getElementById('q').value.toLowerCase(),odE=document.getElementById('od'),od=odE&&odE.checked;
 var V=new Uint8Array(N),filt=s||q,n=0,i;
 for(i=0;i<N;i++){EF[i]=CH[i]!=-1?CH[i]:(P[i]>=0?EF[P[i]]:-1);}
 if(!filt){for(i=0;i<N;i++){var p=P[i],v=p<0?1:(V[p]&&X[p]);if(v&&od&&F[i]&&R[i].getAttribute('data-diff')!='1'&&P[i]>=0)v=0;V[i]=v;}}
 else{for(i=N-1;i>=0;i--){var r=R[i];
   if(!F[i]){if((!s||r.getAttribute('data-s')==s)&&(!q||r.getAttribute('data-f').indexOf(q)>=0))V[i]=1;}
   else if(q&&!s&&r.getAttribute('data-f').indexOf(q)>=0)V[i]=1;
   if(V[i]&&P[i]>=0)V[P[i]]=1;}}
 for(i=0;i<N;i++){var c=R[i].className,h=c.indexOf(' v')>=0;if(V[i]!=h)R[i].className=V[i]?c+' v':c.replace(' v','');
   if(V[i]){if(!F[i])n++;if(view=='l')paint(i);}
   if(F[i])R[i].cells[0].firstChild.innerHTML=!C[i]?'':(filt||X[i])?'&#9662;':'&#9656;';}
 document.getElementById('cnt').textContent=n.toLocaleString()+' file(s) shown';
 var k=0;for(i=0;i<N;i++)if(CH[i]!=-1)k++;if(!document.getElementById('selinfo').getAttribute('data-keep'))document.getElementById('selinfo').textContent=k?k.toLocaleString()+' choice(s)':'';
 document.getElementById('selinfo').removeAttribute('data-keep');
}
T.tBodies[0].addEventListener('click',function(ev){var td=ev.target.closest('td');if(!td)return;var r=td.parentNode,i=r.sectionRowIndex,ci=td.cellIndex;
 if(ev.target.closest('.x')){CH[i]=CH[i]==-2?-1:-2;upd();return;}
 if(view=='l'&&ci>=2&&ci<2+L){var l=ci-2;if(r.getAttribute('data-c').charAt(l)!='1')return;CH[i]=CH[i]==l?-1:l;upd();return;}
 if(F[i]&&ci<2+L)tog(i);});
function info(t){var e=document.getElementById('selinfo');e.textContent=t;e.setAttribute('data-keep','1');}
function clearSel(){for(var i=0;i<N;i++)CH[i]=-1;upd();}
function autoSel(){for(var i=0;i<N;i++)CH[i]=-1;var nd=0,nf=0,miss=0,k;
 for(k in AUTO.d){if(DK[k]!==undefined){CH[DK[k]]=AUTO.d[k];nd++;}else miss++;}
 for(k in AUTO.f){if(FK[k]!==undefined){CH[FK[k]]=AUTO.f[k];nf++;}else miss++;}
 for(i=0;i<N;i++)if(CH[i]!=-1)for(var p=P[i];p>=0;p=P[p])X[p]=1;
 info('Selected the newest version: '+nd.toLocaleString()+' folder choice(s), '+nf.toLocaleString()+' file choice(s).'+(AUTO.c?' '+AUTO.c+' conflict(s): the version of the first location was taken - check them (filter Files: Conflict).':'')+(miss?' '+miss+' choice(s) are not on this page.':''));upd();}
function gen(){var keys=[],i,k,lines=[],flines=[],cnt=[];for(k=0;k<L;k++)cnt.push([0,0]);
 for(i=0;i<N;i++)if(CH[i]!=-1)keys.push(R[i].getAttribute('data-f'));keys.sort();
 for(i=0;i<N;i++){var ch=CH[i];if(ch<0)continue;var r=R[i],key=r.getAttribute('data-f'),o=r.getAttribute('data-o'),ex=[];
  if(F[i]){var pre=key.length?key+'\\':'',lo=0,hi=keys.length;while(lo<hi){var mid=(lo+hi)>>1;if(keys[mid]<pre)lo=mid+1;else hi=mid;}
   for(k=lo;k<keys.length&&keys[k].substring(0,pre.length)==pre;k++)if(keys[k].length>pre.length)ex.push(keys[k]);
   lines.push('D\t'+ch+'\t'+o+'\t'+ex.join('|'));cnt[ch][0]++;}
  else{var rel=BYNAME?o.split('|')[ch]:o;if(!rel)continue;flines.push('F\t'+ch+'\t'+rel+'\t');cnt[ch][1]++;}}
 lines=lines.concat(flines);
 if(!lines.length){info('Nothing chosen yet: click the cells to copy from, or use Select newest.');return;}
 var sum=[];for(k=0;k<L;k++)sum.push('    From '+LOCS[k]+': '+cnt[k][0]+' folder(s), '+cnt[k][1]+' file(s)');
 var tpl=document.getElementById('ps').textContent.replace(/<\\\//g,'</').replace(/\r\n/g,'\n');
 var txt=tpl.replace('#__SUMMARY__',sum.join('\n')).replace('#__ITEMS__\n',lines.join('\n')+'\n').replace(/\n/g,'\r\n');
 var d=new Date(),pad=function(x){return(x<10?'0':'')+x;},name='Copy_latest_version_'+d.getFullYear()+pad(d.getMonth()+1)+pad(d.getDate())+'_'+pad(d.getHours())+pad(d.getMinutes())+'.ps1';
 var a=document.createElement('a');a.href=URL.createObjectURL(new Blob(['\uFEFF'+txt],{type:'text/plain'}));a.download=name;document.body.appendChild(a);a.click();
 setTimeout(function(){URL.revokeObjectURL(a.href);a.remove();},2000);
 info('Script '+name+' downloaded ('+lines.length+' line(s)). Save it in a NEW folder, then run: powershell -ExecutionPolicy Bypass -File .\\'+name+' -WhatIf');}
upd();
</script>
";
}
