/*
 * Turns a list of marked result files into a self-contained PowerShell script that deletes them,
 * and writes that script to disk. Write groups the files into numbered roots keyed by disk name,
 * drive root and volume id, and emits one tab-separated row per file that points at its root's
 * index. It then joins the Header text, a $Roots table, a $FileData here-string and the fixed Body
 * script, in that order. Ps and Comment escape every outside value placed in a string literal or
 * in the help block. The returned counts describe only the rows actually written, because paths
 * with control characters are dropped.
 */
using System.Text;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Returned by Write. Files and Bytes count only rows that made it into the script, and Disks is
/// the number of distinct roots.
/// </summary>
public class DeleteScriptResult
{
    public string ScriptPath { get; set; } = string.Empty;

    public int Files { get; set; }

    /// <summary>
    /// Sum of the known sizes. A file whose size is unknown adds 0.
    /// </summary>
    public long Bytes { get; set; }

    public int Disks { get; set; }
}

/// <summary>
/// Writes a PowerShell script that deletes the marked files listed in a DiskToolkit report. The script does not
/// trust the report blindly: it checks each disk, verifies the volume serial number the report was generated
/// with, and re-checks size and SHA256 of every file right before deleting it. Files that fail a check are
/// skipped and logged instead of deleted.
/// </summary>
public static class DeleteScriptWriter
{
    /// <summary>
    /// Index is this root's position in the list and the value written in each file row's first
    /// column. Original seeds both Original and Current in the script. A null VolumeId is written
    /// as $null, which turns off the serial check for that root.
    /// </summary>
    private sealed record Root(int Index, string Disk, string Original, string? VolumeId);

    // PowerShell single-quoted string literal: only the quote characters themselves are special.
    // "smart quotes" are folded to ' by Windows PowerShell, so they are escaped as well.
    private static string Ps(string value)
    {
        var sb = new StringBuilder(value.Length + 2).Append('\'');
        foreach (char c in value)
        {
            sb.Append(c);
            // Example: Ps("it's") yields 'it''s'. Each quote-like character is doubled as itself,
            // so ’ becomes ’’, which PowerShell still reads as one escaped quote.
            if (c is '\'' or '‘' or '’' or '‚' or '‛')
            {
                sb.Append(c);
            }
        }
        return sb.Append('\'').ToString();
    }

    // Text placed inside the <# #> help block must not close it early.
    private static string Comment(string value) => value.Replace("#>", "# >");

    /// <summary>
    /// Files are handled in input order and nothing removes duplicates. A path listed twice gets
    /// two rows and is counted twice in the totals.
    /// </summary>
    public static DeleteScriptResult Write(string scriptPath, IReadOnlyList<ResultFile> files, string reportPath)
    {
        var roots = new List<Root>();
        // The key is compared case-insensitively, so names differing only in case share a Root.
        // Because VolumeId is part of the key, the same disk name and drive with two different
        // serials produce two roots.
        var byKey = new Dictionary<string, Root>(StringComparer.OrdinalIgnoreCase);
        var fileData = new StringBuilder();
        // Used only for the per-disk file count shown as a comment beside each $Roots entry.
        var countByRoot = new Dictionary<int, int>();
        long totalBytes = 0;
        int written = 0;

        foreach (var f in files)
        {
            string path = f.Meta.Path;
            // A tab or line break would corrupt the tab/CRLF separated list below.
            if (path.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0)
            {
                AppLog.Warn($"Path with control characters is not added to the delete script: {path}");
                continue;
            }

            string root = VolumeInfo.GetDriveRoot(path);
            string key = $"{f.DiskName}|{root}|{f.Meta.VolumeId}";
            if (!byKey.TryGetValue(key, out var r))
            {
                r = new Root(roots.Count, f.DiskName, root, f.Meta.VolumeId);
                roots.Add(r);
                byKey[key] = r;
            }

            // Drops as many leading characters as the root has, so the root must be a prefix of
            // the path. Example: root "D:\" and path "D:\a\b.txt" give "a\b.txt", which the script
            // later combines with Current.
            string rel = path[root.Length..];
            // Columns are index, size, checksum and relative path. A missing size or checksum
            // becomes an empty column, which the script reads as "skip this check". The size uses
            // the invariant culture so the script's [long] cast can parse it, and the checksum is
            // upper-cased to match the hex form Get-FileHash returns.
            fileData.Append(r.Index).Append('\t')
                    .Append(f.Meta.Size?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Append('\t')
                    .Append(f.Meta.Checksum?.ToUpperInvariant() ?? string.Empty).Append('\t')
                    .Append(rel).Append("\r\n");

            totalBytes += f.Meta.Size ?? 0;
            // GetValueOrDefault starts a new root at 0, so its first file sets the count to 1.
            countByRoot[r.Index] = countByRoot.GetValueOrDefault(r.Index) + 1;
            written++;
        }

        var sb = new StringBuilder();
        sb.Append(Header(reportPath, written, totalBytes, roots, Path.GetFileName(scriptPath)));
        sb.Append("# ------------------------------------------------------------------ disks\r\n");
        sb.Append("# If a disk is now connected under another drive letter, change 'Current' (e.g. 'F:\\').\r\n");
        sb.Append("$Roots = @(\r\n");
        // The comma is left off after the last entry, so the array literal stays valid. Current
        // starts equal to Original, so the script works as is while drive letters are unchanged.
        for (int i = 0; i < roots.Count; i++)
        {
            var r = roots[i];
            int fileCount = countByRoot.GetValueOrDefault(r.Index);
            sb.Append("    @{ Disk = ").Append(Ps(r.Disk))
              .Append("; Original = ").Append(Ps(r.Original))
              .Append("; Current = ").Append(Ps(r.Original))
              .Append("; VolumeId = ").Append(r.VolumeId is null ? "$null" : Ps(r.VolumeId))
              .Append(" }").Append(i < roots.Count - 1 ? "," : string.Empty)
              .Append("   # ").Append(fileCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)).Append(" file(s)\r\n");
        }
        sb.Append(")\r\n\r\n");
        // Written in the invariant culture with no group separators, so PowerShell reads it as a
        // plain number.
        sb.Append("$TotalBytes = ").Append(totalBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n\r\n");
        sb.Append("# ------------------------------------------------------------------ files to delete\r\n");
        sb.Append("# Columns (tab separated): disk index in $Roots, size in bytes, SHA256 from the index, path relative to the drive root.\r\n");
        // A single-quoted here-string keeps its text literally, so $ and quotes in paths are not
        // expanded. It ends only at a line beginning with '@. Every row begins with a digit and no
        // path contains a line break, so the data cannot end it early.
        sb.Append("$FileData = @'\r\n");
        sb.Append(fileData);
        sb.Append("'@\r\n\r\n");
        // Body must come after the data it reads ($Roots, $FileData, $TotalBytes), while the param
        // block in Header must stay first. Body parses the rows and checks each root by existence
        // and, for a bare drive letter, by volume serial. Unless -WhatIf or -Force is given, it
        // asks for a case-sensitive YES. It then re-checks existence, size and hash before each
        // delete, and finally removes emptied folders, deepest path first.
        sb.Append(Body);

        // A bare file name has no directory part. In that case nothing is created and the path is
        // used as given.
        string dir = Path.GetDirectoryName(scriptPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The byte-order mark matters because Windows PowerShell reads a BOM-less script in the
        // ANSI code page, which would garble non-ASCII paths and disk names.
        AppPaths.WriteAllTextAtomic(scriptPath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        AppLog.Info($"Delete script written: {scriptPath} ({written:N0} files, {CompareService.FormatBytes(totalBytes)}, {roots.Count} disk root(s)).");
        // Disks is roots.Count, which can be larger than the number of distinct disk names when
        // one disk appears under several roots or volume ids.
        return new DeleteScriptResult { ScriptPath = scriptPath, Files = written, Bytes = totalBytes, Disks = roots.Count };
    }

    /// <summary>
    /// Builds the comment-based help and the param block. Every outside text placed inside &lt;#
    /// #&gt; goes through Comment. The Disks line lists distinct "Disk (root)" pairs, so roots that
    /// differ only by VolumeId appear once. The generation time uses local time.
    /// </summary>
    private static string Header(string reportPath, int count, long bytes, List<Root> roots, string scriptName)
    {
        return
$@"<#
.SYNOPSIS
    Deletes the duplicate files that were marked in DiskToolkit.

.DESCRIPTION
    Generated by DiskToolkit on {DateTime.Now:yyyy-MM-dd HH:mm}
    Report : {Comment(reportPath)}
    Files  : {count:N0}
    Size   : {CompareService.FormatBytes(bytes)}
    Disks  : {Comment(string.Join(", ", roots.Select(r => r.Disk + " (" + r.Original + ")").Distinct()))}

    Safety checks for every file before it is deleted:
      - the disk must be connected (and be the same volume, when its serial number is known);
      - the file must exist and its size must still match the index;
      - its SHA256 checksum must match the index (when the index has one; skip with -SkipChecksum).
    Files that fail a check are skipped and reported. Everything is logged to
    %LOCALAPPDATA%\DiskToolkit\Logs\DeleteScript_<date>.log

.PARAMETER WhatIf
    Show what would be deleted without deleting anything. RECOMMENDED for the first run.

.PARAMETER UseRecycleBin
    Move the files to the Recycle Bin instead of deleting them permanently.
    (Removable USB drives have no Recycle Bin; there files are deleted permanently.)

.PARAMETER SkipChecksum
    Do not verify the SHA256 checksum (faster, less safe).

.PARAMETER RemoveEmptyFolders
    Remove folders that became empty after deleting.

.PARAMETER Force
    Do not ask for confirmation.

.EXAMPLE
    powershell -ExecutionPolicy Bypass -File .\{Comment(scriptName)} -WhatIf

.EXAMPLE
    powershell -ExecutionPolicy Bypass -File .\{Comment(scriptName)} -UseRecycleBin
#>
[CmdletBinding(SupportsShouldProcess = $true)]
param(
    [switch]$UseRecycleBin,
    [switch]$SkipChecksum,
    [switch]$RemoveEmptyFolders,
    [switch]$Force
)

";
    }

    // Kept as a plain string: it is PowerShell, not C#.
    private const string Body =
@"# ------------------------------------------------------------------ script
Set-StrictMode -Version 2
$ErrorActionPreference = 'Stop'

$logDir = Join-Path $env:LOCALAPPDATA 'DiskToolkit\Logs'
[void][System.IO.Directory]::CreateDirectory($logDir)
$logFile = Join-Path $logDir ('DeleteScript_{0:yyyyMMdd_HHmmss}.log' -f (Get-Date))
$isDryRun = [bool]$WhatIfPreference

function Write-Log([string]$Level, [string]$Message) {
    $line = '[{0:yyyy-MM-dd HH:mm:ss}] [{1,-5}] {2}' -f (Get-Date), $Level, $Message
    # .NET call instead of Add-Content: Add-Content would honour -WhatIf and write nothing.
    [System.IO.File]::AppendAllText($logFile, $line + [Environment]::NewLine, [System.Text.Encoding]::UTF8)
    switch ($Level) {
        'ERROR' { Write-Host $line -ForegroundColor Red }
        'WARN'  { Write-Host $line -ForegroundColor Yellow }
        default { Write-Host $line }
    }
}

function Format-Size([double]$Bytes) {
    $units = 'B', 'KB', 'MB', 'GB', 'TB'
    $i = 0
    while ($Bytes -ge 1024 -and $i -lt $units.Count - 1) { $Bytes /= 1024; $i++ }
    return ('{0:0.##} {1}' -f $Bytes, $units[$i])
}

# Parse the file list.
$Files = New-Object System.Collections.Generic.List[object]
foreach ($line in ($FileData -split ""`r?`n"")) {
    if ([string]::IsNullOrWhiteSpace($line)) { continue }
    $p = $line -split ""`t"", 4
    $size = $null
    if ($p[1] -ne '') { $size = [long]$p[1] }
    $Files.Add([pscustomobject]@{ R = [int]$p[0]; S = $size; H = $p[2]; P = $p[3] })
}

Write-Log 'INFO' (""Delete script started. Files: {0:N0}, size: {1}, dry run (-WhatIf): {2}, recycle bin: {3}, verify checksum: {4}. Log: {5}"" -f `
    $Files.Count, (Format-Size $TotalBytes), $isDryRun, [bool]$UseRecycleBin, (-not $SkipChecksum), $logFile)

# Check the disks.
$rootOk = @{}
for ($i = 0; $i -lt $Roots.Count; $i++) {
    $r = $Roots[$i]
    $ok = $true
    if ($r.Current -and -not (Test-Path -LiteralPath $r.Current)) {
        Write-Log 'WARN' (""Disk '{0}' is not available at {1} - its files are skipped. Connect the disk or change 'Current' in `$Roots."" -f $r.Disk, $r.Current)
        $ok = $false
    }
    elseif ($r.VolumeId -and $r.Current -match '^[A-Za-z]:\\?$') {
        $device = $r.Current.Substring(0, 2)
        $serial = $null
        try { $serial = (Get-CimInstance -ClassName Win32_LogicalDisk -Filter (""DeviceID='{0}'"" -f $device)).VolumeSerialNumber } catch { }
        if ($serial -and $serial -ne $r.VolumeId) {
            Write-Log 'WARN' (""Drive {0} is not disk '{1}' (volume serial {2}, expected {3}) - its files are skipped."" -f $device, $r.Disk, $serial, $r.VolumeId)
            $ok = $false
        }
    }
    $rootOk[$i] = $ok
}

if (-not $isDryRun -and -not $Force) {
    $mode = 'PERMANENTLY DELETE'
    if ($UseRecycleBin) { $mode = 'move to the Recycle Bin' }
    $answer = Read-Host (""This will {0} {1:N0} file(s) ({2}). Type YES to continue"" -f $mode, $Files.Count, (Format-Size $TotalBytes))
    if ($answer -cne 'YES') {
        Write-Log 'INFO' 'Canceled by user.'
        return
    }
}

if ($UseRecycleBin) { Add-Type -AssemblyName Microsoft.VisualBasic }

$deleted = 0; $wouldDelete = 0; $skipped = 0; $failed = 0; [long]$freed = 0
$folders = New-Object 'System.Collections.Generic.HashSet[string]' ([StringComparer]::OrdinalIgnoreCase)
$n = 0

foreach ($f in $Files) {
    $n++
    if ($n % 25 -eq 1) {
        Write-Progress -Activity 'Deleting duplicate files' -Status ('{0:N0} of {1:N0}' -f $n, $Files.Count) -PercentComplete ([int]($n * 100 / $Files.Count))
    }

    if (-not $rootOk[$f.R]) { $skipped++; continue }
    $path = [System.IO.Path]::Combine($Roots[$f.R].Current, $f.P)

    try {
        if (-not (Test-Path -LiteralPath $path -PathType Leaf)) {
            Write-Log 'WARN' ""Skipped (not found): $path""
            $skipped++; continue
        }

        $item = Get-Item -LiteralPath $path -Force
        if ($null -ne $f.S -and $item.Length -ne $f.S) {
            Write-Log 'WARN' (""Skipped (size changed since indexing: {0} instead of {1} bytes): {2}"" -f $item.Length, $f.S, $path)
            $skipped++; continue
        }

        if (-not $SkipChecksum -and $f.H) {
            $hash = (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash
            if ($hash -ne $f.H) {
                Write-Log 'WARN' ""Skipped (checksum changed since indexing): $path""
                $skipped++; continue
            }
        }

        if ($PSCmdlet.ShouldProcess($path, 'Delete file')) {
            if ($item.IsReadOnly) { $item.IsReadOnly = $false }
            if ($UseRecycleBin) {
                [Microsoft.VisualBasic.FileIO.FileSystem]::DeleteFile($path, 'OnlyErrorDialogs', 'SendToRecycleBin')
            }
            else {
                Remove-Item -LiteralPath $path -Force -Confirm:$false
            }
            $deleted++
            $freed += $item.Length
            [void]$folders.Add($item.DirectoryName)
            Write-Log 'INFO' ""Deleted: $path""
        }
        else {
            $wouldDelete++
            $freed += $item.Length
            Write-Log 'INFO' ""Would delete: $path""
        }
    }
    catch {
        $failed++
        Write-Log 'ERROR' (""Failed: {0} - {1}"" -f $path, $_.Exception.Message)
    }
}
Write-Progress -Activity 'Deleting duplicate files' -Completed

if ($RemoveEmptyFolders -and -not $isDryRun) {
    $removedFolders = 0
    foreach ($folder in ($folders | Sort-Object Length -Descending)) {
        $current = $folder
        while ($current -and (Test-Path -LiteralPath $current -PathType Container)) {
            $parent = [System.IO.Path]::GetDirectoryName($current)
            if (-not $parent) { break }  # never remove a drive root
            if (@(Get-ChildItem -LiteralPath $current -Force).Count -gt 0) { break }
            try {
                Remove-Item -LiteralPath $current -Force -Confirm:$false
                Write-Log 'INFO' ""Removed empty folder: $current""
                $removedFolders++
            }
            catch {
                Write-Log 'WARN' (""Could not remove folder {0}: {1}"" -f $current, $_.Exception.Message)
                break
            }
            $current = $parent
        }
    }
    Write-Log 'INFO' (""Empty folders removed: {0:N0}"" -f $removedFolders)
}

if ($isDryRun) {
    Write-Log 'INFO' (""DRY RUN finished. Would delete: {0:N0} file(s), {1}. Skipped: {2:N0}. Errors: {3:N0}."" -f $wouldDelete, (Format-Size $freed), $skipped, $failed)
}
else {
    Write-Log 'INFO' (""Finished. Deleted: {0:N0} file(s), {1} freed. Skipped: {2:N0}. Errors: {3:N0}."" -f $deleted, (Format-Size $freed), $skipped, $failed)
}
Write-Host ""Log file: $logFile""
";
}
