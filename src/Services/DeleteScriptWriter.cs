/*
 * Turns a list of marked files into a self-contained PowerShell deletion script. Write groups the
 * files by disk name, drive root and volume id into a root table and emits one tab-separated row
 * per file that points into that table by index. It then places the header, the table, the rows
 * and the fixed script body in that order and saves the text in one atomic write. Ps and Comment
 * escape values before they go into single-quoted strings and the header comment block. Row
 * indices are positions in the roots list, so the rows and the emitted $Roots array must follow
 * the same order.
 */
using System.Globalization;
using System.Text;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Writes the PowerShell script that deletes the files the user marked in DiskToolkit.
///
/// The script never has the original paths hard-coded: a disk can be connected under another drive letter
/// on the next machine, so paths are re-mapped onto a disk root table whose entries the user can adjust at
/// the top of the script. Every file is verified (size, SHA256 checksum, disk identity) right before it is
/// deleted, and every deletion is logged.
///
/// The path/checksum table lives in its own single-quoted here-string (@'...'@), so brackets or quotes in
/// file names stay literal.
/// </summary>
public static class DeleteScriptWriter
{
    /// <summary>
    /// Returns counts only for the files that reached the script. A path with a tab, carriage
    /// return or line feed is logged and left out of the rows and of every count. An empty list
    /// still yields a runnable script with an empty $Roots array and an empty file table.
    /// </summary>
    public static DeleteScriptResult Write(string scriptPath, IReadOnlyList<ResultFile> files, string reportPath)
    {
        // Entries are only appended, so each entry's Index equals its position here and in the
        // emitted $Roots array, which the script indexes with a row's first column.
        var roots = new List<Root>();
        // Keys compare case-insensitively, so two files whose disk name, root and volume id differ
        // only in letter case share one root entry.
        var rootsByKey = new Dictionary<string, Root>(StringComparer.OrdinalIgnoreCase);
        var data = new StringBuilder();
        // Maps a root index to the number of rows that use it, shown as a trailing comment on each
        // $Roots line.
        var countsPerDisk = new Dictionary<int, int>();
        long bytes = 0;
        int count = 0;

        foreach (ResultFile file in files)
        {
            string path = file.Meta.Path;
            // Rows are tab-separated and line-delimited, so a tab would shift the columns and a
            // line break would split a row in the script's parser. Without line breaks no row can
            // start with the '@ that closes the here-string.
            if (path.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0)
            {
                AppLog.Warn("Path with control characters is not added to the delete script: " + path);
                continue;
            }

            string root = VolumeInfo.GetDriveRoot(path);
            // For disk Backup1 on E:\ with volume id 1234ABCD the key is Backup1|E:\|1234ABCD. A
            // null volume id leaves the last part empty, so files on that root with and without a
            // known id get two separate entries.
            string key = file.DiskName + "|" + root + "|" + file.Meta.VolumeId;
            if (!rootsByKey.TryGetValue(key, out Root? entry))
            {
                // Index is taken before the add: the first new root gets 0, the second gets 1, and
                // so on.
                entry = new Root(roots.Count, file.DiskName, root, file.Meta.VolumeId);
                roots.Add(entry);
                rootsByKey[key] = entry;
            }

            // Cuts off the first root.Length characters. Path E:\Photos\a.jpg with root E:\ stores
            // Photos\a.jpg, which the script later joins to that root's Current value.
            string relative = path.Substring(root.Length);
            data.Append(entry.Index.ToString(CultureInfo.InvariantCulture)).Append('\t');
            // An unknown size becomes an empty column; the script then stores $null and skips the
            // size check for that file.
            data.Append(file.Meta.Size?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append('\t');
            // Uppercase hex is the form Get-FileHash reports. An empty column makes the script
            // skip the checksum check for that file even without -SkipChecksum.
            data.Append(file.Meta.Checksum?.ToUpperInvariant() ?? string.Empty).Append('\t');
            data.Append(relative).Append("\r\n");

            // Unknown sizes add nothing, so $TotalBytes and the confirmation prompt count only
            // files whose size the index knows.
            bytes += file.Meta.Size ?? 0;
            countsPerDisk[entry.Index] = countsPerDisk.GetValueOrDefault(entry.Index) + 1;
            count++;
        }

        var script = new StringBuilder();
        // The header holds the help comment block and the param block. It must come first because
        // PowerShell accepts CmdletBinding and param only as the script's first statement.
        script.Append(Header(reportPath, count, bytes, roots, Path.GetFileName(scriptPath)));

        // The $Roots table comes before the file rows so the user can edit Current near the top of
        // the script.
        script.Append("# ------------------------------------------------------------------ disks\r\n");
        script.Append("# If a disk is now connected under another drive letter, change 'Current' (e.g. 'F:\\').\r\n");
        script.Append("$Roots = @(\r\n");
        for (int i = 0; i < roots.Count; i++)
        {
            Root r = roots[i];
            int n = countsPerDisk.GetValueOrDefault(r.Index);
            script.Append("    @{ Disk = ").Append(Ps(r.Disk));
            script.Append("; Original = ").Append(Ps(r.Original));
            // Current starts equal to Original. The script builds every path and runs the
            // availability and serial checks against Current, so a changed drive letter needs only
            // this value edited.
            script.Append("; Current = ").Append(Ps(r.Original));
            // A null id is written as $null, which makes the script skip the volume serial
            // comparison for that root.
            script.Append("; VolumeId = ").Append(r.VolumeId == null ? "$null" : Ps(r.VolumeId));
            script.Append(" }");
            // The comma goes only between elements. The trailing comment shows the row count with
            // invariant grouping, so 1234 rows give # 1,234 file(s).
            script.Append(i < roots.Count - 1 ? "," : string.Empty);
            script.Append("   # ").Append(n.ToString("N0", CultureInfo.InvariantCulture)).Append(" file(s)\r\n");
        }
        script.Append(")\r\n\r\n");

        // Written as plain invariant digits so PowerShell reads it as a number for Format-Size in
        // the script.
        script.Append("$TotalBytes = ").Append(bytes.ToString(CultureInfo.InvariantCulture)).Append("\r\n\r\n");

        script.Append("# ------------------------------------------------------------------ files to delete\r\n");
        script.Append("# Columns (tab separated): disk index in $Roots, size in bytes, SHA256 from the index, path relative to the drive root.\r\n");
        // A single-quoted here-string keeps its content literal, with no variable expansion. The
        // closing '@ must start a line, which the line break after the last row provides, and with
        // no rows the string is empty.
        script.Append("$FileData = @'\r\n");
        script.Append(data);
        script.Append("'@\r\n\r\n");

        // The body comes after the tables because it reads $Roots, $TotalBytes and $FileData when
        // it runs.
        script.Append(Body);

        // A bare file name gives an empty directory name; the file then goes to the current
        // directory and no folder is created.
        string? dir = Path.GetDirectoryName(scriptPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // Written atomically: an interrupted write must never leave behind a truncated table that the user
        // then executes.
        AppPaths.WriteAllTextAtomic(scriptPath, script.ToString(), new UTF8Encoding(true));
        AppLog.Info($"Delete script written: {scriptPath} ({count:N0} files, {CompareService.FormatBytes(bytes)}, {roots.Count} disk root(s)).");
        // Disks is the number of root entries, so one disk seen under two roots or two volume ids
        // counts twice.
        return new DeleteScriptResult { ScriptPath = scriptPath, Files = count, Bytes = bytes, Disks = roots.Count };
    }

    /// <summary>
    /// A PowerShell single-quoted string, hardened against command injection. Unicode "right single quote"
    /// look-alikes are doubled as well as the ASCII quote: otherwise an apostrophe entered in a Windows
    /// edit control can be pasted back as U+2019 and close the string early, letting the rest of the
    /// value run as PowerShell code.
    /// </summary>
    internal static string Ps(string value)
    {
        // Capacity covers the value and both quotes; doubled quotes grow it past that. For O'Neil
        // the result is 'O''Neil', which PowerShell reads back as O'Neil.
        var sb = new StringBuilder(value.Length + 2).Append('\'');
        foreach (char c in value)
        {
            sb.Append(c);
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')
            {
                sb.Append(c);
            }
        }
        return sb.Append('\'').ToString();
    }

    /// <summary>Text for the comment block at the top: "#>" would end the block and run the rest as code.</summary>
    private static string? Comment(string? value) => value?.Replace("#>", "# >");

    /// <summary>
    /// Builds the comment-based help and the param block. Comment guards each value put into the
    /// block. The disk list drops repeated name (root) pairs, so Backup1 on E:\ under two volume
    /// ids appears once as Backup1 (E:\). -WhatIf is not declared in param because
    /// SupportsShouldProcess adds it, and the body reads it through $WhatIfPreference. The
    /// generation time uses the local clock.
    /// </summary>
    private static string Header(string reportPath, int count, long bytes, List<Root> roots, string scriptName)
    {
        return
            "<#\n" +
            ".SYNOPSIS\n" +
            "    Deletes the duplicate files that were marked in DiskToolkit.\n" +
            "\n" +
            ".DESCRIPTION\n" +
            $"    Generated by DiskToolkit on {DateTime.Now:yyyy-MM-dd HH:mm}\n" +
            $"    Report : {Comment(reportPath)}\n" +
            $"    Files  : {count:N0}\n" +
            $"    Size   : {CompareService.FormatBytes(bytes)}\n" +
            $"    Disks  : {Comment(string.Join(", ", roots.Select(r => r.Disk + " (" + r.Original + ")").Distinct()))}\n" +
            "\n" +
            "    Safety checks for every file before it is deleted:\n" +
            "      - the disk must be connected (and be the same volume, when its serial number is known);\n" +
            "      - the file must exist and its size must still match the index;\n" +
            "      - its SHA256 checksum must match the index (when the index has one; skip with -SkipChecksum).\n" +
            "    Files that fail a check are skipped and reported. Everything is logged to\n" +
            "    %LOCALAPPDATA%\\DiskToolkit\\Logs\\DeleteScript_<date>.log\n" +
            "\n" +
            ".PARAMETER WhatIf\n" +
            "    Show what would be deleted without deleting anything. RECOMMENDED for the first run.\n" +
            "\n" +
            ".PARAMETER UseRecycleBin\n" +
            "    Move the files to the Recycle Bin instead of deleting them permanently.\n" +
            "    (Removable USB drives have no Recycle Bin; there files are deleted permanently.)\n" +
            "\n" +
            ".PARAMETER SkipChecksum\n" +
            "    Do not verify the SHA256 checksum (faster, less safe).\n" +
            "\n" +
            ".PARAMETER RemoveEmptyFolders\n" +
            "    Remove folders that became empty after deleting.\n" +
            "\n" +
            ".PARAMETER Force\n" +
            "    Do not ask for confirmation.\n" +
            "\n" +
            ".EXAMPLE\n" +
            $"    powershell -ExecutionPolicy Bypass -File .\\{Comment(scriptName)} -WhatIf\n" +
            "\n" +
            ".EXAMPLE\n" +
            $"    powershell -ExecutionPolicy Bypass -File .\\{Comment(scriptName)} -UseRecycleBin\n" +
            "#>\n" +
            "[CmdletBinding(SupportsShouldProcess = $true)]\n" +
            "param(\n" +
            "    [switch]$UseRecycleBin,\n" +
            "    [switch]$SkipChecksum,\n" +
            "    [switch]$RemoveEmptyFolders,\n" +
            "    [switch]$Force\n" +
            ")\n" +
            "\n";
    }

    /// <summary>
    /// Runs in this order: open a timestamped log, parse $FileData back into rows, and mark each
    /// root usable or not. It then asks for an exact uppercase YES unless -Force or -WhatIf is set,
    /// and checks and deletes each file. A root fails when its Current path is missing or, for a
    /// bare drive like F: or F:\ with a known id, when the reported volume serial differs; a failed
    /// serial query leaves the root usable. Under -WhatIf, ShouldProcess returns false, so files
    /// are only counted as would-delete and no folders are removed.
    /// </summary>
    private const string Body =
        "# ------------------------------------------------------------------ script\n" +
        "Set-StrictMode -Version 2\n" +
        "$ErrorActionPreference = 'Stop'\n" +
        "\n" +
        "$logDir = Join-Path $env:LOCALAPPDATA 'DiskToolkit\\Logs'\n" +
        "[void][System.IO.Directory]::CreateDirectory($logDir)\n" +
        "$logFile = Join-Path $logDir ('DeleteScript_{0:yyyyMMdd_HHmmss}.log' -f (Get-Date))\n" +
        "$isDryRun = [bool]$WhatIfPreference\n" +
        "\n" +
        "function Write-Log([string]$Level, [string]$Message) {\n" +
        "    $line = '[{0:yyyy-MM-dd HH:mm:ss}] [{1,-5}] {2}' -f (Get-Date), $Level, $Message\n" +
        "    # .NET call instead of Add-Content: Add-Content would honour -WhatIf and write nothing.\n" +
        "    [System.IO.File]::AppendAllText($logFile, $line + [Environment]::NewLine, [System.Text.Encoding]::UTF8)\n" +
        "    switch ($Level) {\n" +
        "        'ERROR' { Write-Host $line -ForegroundColor Red }\n" +
        "        'WARN'  { Write-Host $line -ForegroundColor Yellow }\n" +
        "        default { Write-Host $line }\n" +
        "    }\n" +
        "}\n" +
        "\n" +
        "function Format-Size([double]$Bytes) {\n" +
        "    $units = 'B', 'KB', 'MB', 'GB', 'TB'\n" +
        "    $i = 0\n" +
        "    while ($Bytes -ge 1024 -and $i -lt $units.Count - 1) { $Bytes /= 1024; $i++ }\n" +
        "    return ('{0:0.##} {1}' -f $Bytes, $units[$i])\n" +
        "}\n" +
        "\n" +
        "# Parse the file list.\n" +
        "$Files = New-Object System.Collections.Generic.List[object]\n" +
        "foreach ($line in ($FileData -split \"`r?`n\")) {\n" +
        "    if ([string]::IsNullOrWhiteSpace($line)) { continue }\n" +
        "    $p = $line -split \"`t\", 4\n" +
        "    $size = $null\n" +
        "    if ($p[1] -ne '') { $size = [long]$p[1] }\n" +
        "    $Files.Add([pscustomobject]@{ R = [int]$p[0]; S = $size; H = $p[2]; P = $p[3] })\n" +
        "}\n" +
        "\n" +
        "Write-Log 'INFO' (\"Delete script started. Files: {0:N0}, size: {1}, dry run (-WhatIf): {2}, recycle bin: {3}, verify checksum: {4}. Log: {5}\" -f `\n" +
        "    $Files.Count, (Format-Size $TotalBytes), $isDryRun, [bool]$UseRecycleBin, (-not $SkipChecksum), $logFile)\n" +
        "\n" +
        "# Check the disks.\n" +
        "$rootOk = @{}\n" +
        "for ($i = 0; $i -lt $Roots.Count; $i++) {\n" +
        "    $r = $Roots[$i]\n" +
        "    $ok = $true\n" +
        "    if ($r.Current -and -not (Test-Path -LiteralPath $r.Current)) {\n" +
        "        Write-Log 'WARN' (\"Disk '{0}' is not available at {1} - its files are skipped. Connect the disk or change 'Current' in `$Roots.\" -f $r.Disk, $r.Current)\n" +
        "        $ok = $false\n" +
        "    }\n" +
        "    elseif ($r.VolumeId -and $r.Current -match '^[A-Za-z]:\\\\?$') {\n" +
        "        $device = $r.Current.Substring(0, 2)\n" +
        "        $serial = $null\n" +
        "        try { $serial = (Get-CimInstance -ClassName Win32_LogicalDisk -Filter (\"DeviceID='{0}'\" -f $device)).VolumeSerialNumber } catch { }\n" +
        "        if ($serial -and $serial -ne $r.VolumeId) {\n" +
        "            Write-Log 'WARN' (\"Drive {0} is not disk '{1}' (volume serial {2}, expected {3}) - its files are skipped.\" -f $device, $r.Disk, $serial, $r.VolumeId)\n" +
        "            $ok = $false\n" +
        "        }\n" +
        "    }\n" +
        "    $rootOk[$i] = $ok\n" +
        "}\n" +
        "\n" +
        "if (-not $isDryRun -and -not $Force) {\n" +
        "    $mode = 'PERMANENTLY DELETE'\n" +
        "    if ($UseRecycleBin) { $mode = 'move to the Recycle Bin' }\n" +
        "    $answer = Read-Host (\"This will {0} {1:N0} file(s) ({2}). Type YES to continue\" -f $mode, $Files.Count, (Format-Size $TotalBytes))\n" +
        "    if ($answer -cne 'YES') {\n" +
        "        Write-Log 'INFO' 'Canceled by user.'\n" +
        "        return\n" +
        "    }\n" +
        "}\n" +
        "\n" +
        "if ($UseRecycleBin) { Add-Type -AssemblyName Microsoft.VisualBasic }\n" +
        "\n" +
        "$deleted = 0; $wouldDelete = 0; $skipped = 0; $failed = 0; [long]$freed = 0\n" +
        "$folders = New-Object 'System.Collections.Generic.HashSet[string]' ([StringComparer]::OrdinalIgnoreCase)\n" +
        "$n = 0\n" +
        "\n" +
        "foreach ($f in $Files) {\n" +
        "    $n++\n" +
        "    if ($n % 25 -eq 1) {\n" +
        "        Write-Progress -Activity 'Deleting duplicate files' -Status ('{0:N0} of {1:N0}' -f $n, $Files.Count) -PercentComplete ([int]($n * 100 / $Files.Count))\n" +
        "    }\n" +
        "\n" +
        "    if (-not $rootOk[$f.R]) { $skipped++; continue }\n" +
        "    $path = [System.IO.Path]::Combine($Roots[$f.R].Current, $f.P)\n" +
        "\n" +
        "    try {\n" +
        "        if (-not (Test-Path -LiteralPath $path -PathType Leaf)) {\n" +
        "            Write-Log 'WARN' \"Skipped (not found): $path\"\n" +
        "            $skipped++; continue\n" +
        "        }\n" +
        "\n" +
        "        $item = Get-Item -LiteralPath $path -Force\n" +
        "        if ($null -ne $f.S -and $item.Length -ne $f.S) {\n" +
        "            Write-Log 'WARN' (\"Skipped (size changed since indexing: {0} instead of {1} bytes): {2}\" -f $item.Length, $f.S, $path)\n" +
        "            $skipped++; continue\n" +
        "        }\n" +
        "\n" +
        "        if (-not $SkipChecksum -and $f.H) {\n" +
        "            $hash = (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash\n" +
        "            if ($hash -ne $f.H) {\n" +
        "                Write-Log 'WARN' \"Skipped (checksum changed since indexing): $path\"\n" +
        "                $skipped++; continue\n" +
        "            }\n" +
        "        }\n" +
        "\n" +
        "        if ($PSCmdlet.ShouldProcess($path, 'Delete file')) {\n" +
        "            if ($item.IsReadOnly) { $item.IsReadOnly = $false }\n" +
        "            if ($UseRecycleBin) {\n" +
        "                [Microsoft.VisualBasic.FileIO.FileSystem]::DeleteFile($path, 'OnlyErrorDialogs', 'SendToRecycleBin')\n" +
        "            }\n" +
        "            else {\n" +
        "                Remove-Item -LiteralPath $path -Force -Confirm:$false\n" +
        "            }\n" +
        "            $deleted++\n" +
        "            $freed += $item.Length\n" +
        "            [void]$folders.Add($item.DirectoryName)\n" +
        "            Write-Log 'INFO' \"Deleted: $path\"\n" +
        "        }\n" +
        "        else {\n" +
        "            $wouldDelete++\n" +
        "            $freed += $item.Length\n" +
        "            Write-Log 'INFO' \"Would delete: $path\"\n" +
        "        }\n" +
        "    }\n" +
        "    catch {\n" +
        "        $failed++\n" +
        "        Write-Log 'ERROR' (\"Failed: {0} - {1}\" -f $path, $_.Exception.Message)\n" +
        "    }\n" +
        "}\n" +
        "Write-Progress -Activity 'Deleting duplicate files' -Completed\n" +
        "\n" +
        "if ($RemoveEmptyFolders -and -not $isDryRun) {\n" +
        "    $removedFolders = 0\n" +
        "    foreach ($folder in ($folders | Sort-Object Length -Descending)) {\n" +
        "        $current = $folder\n" +
        "        while ($current -and (Test-Path -LiteralPath $current -PathType Container)) {\n" +
        "            $parent = [System.IO.Path]::GetDirectoryName($current)\n" +
        "            if (-not $parent) { break }  # never remove a drive root\n" +
        "            if (@(Get-ChildItem -LiteralPath $current -Force).Count -gt 0) { break }\n" +
        "            try {\n" +
        "                Remove-Item -LiteralPath $current -Force -Confirm:$false\n" +
        "                Write-Log 'INFO' \"Removed empty folder: $current\"\n" +
        "                $removedFolders++\n" +
        "            }\n" +
        "            catch {\n" +
        "                Write-Log 'WARN' (\"Could not remove folder {0}: {1}\" -f $current, $_.Exception.Message)\n" +
        "                break\n" +
        "            }\n" +
        "            $current = $parent\n" +
        "        }\n" +
        "    }\n" +
        "    Write-Log 'INFO' (\"Empty folders removed: {0:N0}\" -f $removedFolders)\n" +
        "}\n" +
        "\n" +
        "if ($isDryRun) {\n" +
        "    Write-Log 'INFO' (\"DRY RUN finished. Would delete: {0:N0} file(s), {1}. Skipped: {2:N0}. Errors: {3:N0}.\" -f $wouldDelete, (Format-Size $freed), $skipped, $failed)\n" +
        "}\n" +
        "else {\n" +
        "    Write-Log 'INFO' (\"Finished. Deleted: {0:N0} file(s), {1} freed. Skipped: {2:N0}. Errors: {3:N0}.\" -f $deleted, (Format-Size $freed), $skipped, $failed)\n" +
        "}\n" +
        "Write-Host \"Log file: $logFile\"\n";

    /// <summary>
    /// Index is the entry's position in the roots list, and Original is the drive root taken from
    /// the indexed paths. VolumeId stays null when the index has none.
    /// </summary>
    private sealed record Root(int Index, string Disk, string Original, string? VolumeId);
}
