/*
 * Generates a PowerShell script that copies the newest version of a project, gathered from several
 * locations, into one target folder. Template puts the pieces together in order: a help header
 * with a summary placeholder, a $Sources array built from the locations, an $ItemData here-string
 * holding an items placeholder, and a fixed script body. Build fills both placeholders. The
 * summary gets per-location counts, and the here-string gets one tab-separated line per chosen
 * folder or file. Write saves that text atomically as UTF-8 with a byte order mark, logs the
 * counts and returns them. The two records describe cells and "newest at" entries of the
 * comparison matrix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>One cell of the comparison matrix.</summary>
public sealed record LatestCell(LatestCellKind Kind, string Text, string Tip)
{
    /// <summary>Whether this version can be the chosen (newest) one.</summary>
    public bool CanBeSource => Kind is not (LatestCellKind.ByReference or LatestCellKind.Absent);
}

/// <summary>The "newest at" description of a location (leader or laggard).</summary>
public sealed record NewestAt(string Text, string Tip, NewestAtKind Kind, int Leader);

/// <summary>
/// The class holds no state. Template returns the script with both placeholders still in it, and
/// Build fills them. A location's position in the list passed to these methods is also its index in
/// $Sources and the value in each item's source column, so every call for one script must use the
/// same list in the same order.
/// </summary>
public static class LatestCopyScriptWriter
{
    /// <summary>Placeholders in the copy template.</summary>
    public const string ItemsPlaceholder = "#__ITEMS__", SummaryPlaceholder = "#__SUMMARY__";

    /// <summary>The file lines: one folder/file per line, tab separated:
    /// D|F, the index of the source location (in $Sources), its path relative to the source root (empty = the whole root),
    /// and below a folder the parts that are NOT taken from this source ('|' separated path parts).</summary>
    public static string ItemLine(LatestCopyItem item) =>
        (item.IsFolder ? 'D' : 'F') + "\t" + item.Source.ToString(CultureInfo.InvariantCulture) + "\t" + item.RelativePath
        + "\t" + string.Join("|", item.Excludes);

    /// <summary>
    /// Makes one line per location, in list order, and counts the items whose Source equals that
    /// location's index. For example, with locations [A, B] and items (folder from 1, folder from
    /// 1, file from 1), the result is "    From A: 0 folder(s), 0 file(s)" and then "    From B: 2
    /// folder(s), 1 file(s)", joined by CRLF. The four-space indent matches the .DESCRIPTION text
    /// in the help block.
    /// </summary>
    public static string Summary(IReadOnlyList<VersionLocation> locs, IReadOnlyList<LatestCopyItem> items) =>
        string.Join("\r\n", locs.Select((l, i) =>
        {
            // Matching on the index i ties each item to a location by position, not by label, so
            // two locations with the same label are still counted apart.
            int dirs = items.Count(x => x.Source == i && x.IsFolder), files = items.Count(x => x.Source == i && !x.IsFolder);
            // The N0 format uses the current culture, so 1234 folders could show as "1,234" or
            // "1.234" depending on the machine.
            return $"    From {l.Label}: {dirs:N0} folder(s), {files:N0} file(s)";
        }));

    /// <summary>The script for the chosen folders and files, with its placeholders filled in.</summary>
    public static string Build(IReadOnlyList<VersionLocation> locs, IReadOnlyList<LatestCopyItem> items, string reportPath)
    {
        // Collects the item lines that replace the items placeholder inside the $ItemData
        // here-string.
        StringBuilder data = new();
        foreach (LatestCopyItem item in items)
        {
            // Tab separates the columns, CR and LF separate the lines the script splits on, and
            // '|' separates the exclude list. A relative path holding any of these would shift or
            // split columns when the script reads it back, so such a path is left out instead.
            if (item.RelativePath.IndexOfAny(new[] { '\t', '\r', '\n', '|' }) >= 0)
            {
                // Only a log warning is written for the left-out item. The other items are still
                // added.
                AppLog.Warn("Path with control characters is not added to the copy script: " + item.RelativePath);
                continue;
            }
            // Each line ends in CRLF. The script splits $ItemData on an optional CR followed by LF
            // and skips blank lines.
            data.Append(ItemLine(item)).Append("\r\n");
        }

        // The placeholder is replaced together with its own CRLF, because each item line already
        // ends in CRLF. The closing '@ therefore lands on the line right after the last item. With
        // no items, data is empty and the here-string opens and closes on adjacent lines, so the
        // script finds no items and logs "Nothing to copy."
        return Template(locs, reportPath).Replace(SummaryPlaceholder, Summary(locs, items))
                                         .Replace(ItemsPlaceholder + "\r\n", data.ToString());
    }

    /// <summary>
    /// Returns counts taken from the items as passed in, split into folders (IsFolder) and files.
    /// </summary>
    public static LatestCopyScriptResult Write(string scriptPath, IReadOnlyList<VersionLocation> locs,
                                                IReadOnlyList<LatestCopyItem> items, string reportPath)
    {
        // GetDirectoryName gives null for a root path and an empty string for a bare file name. In
        // both cases no folder is created first.
        string? folder = Path.GetDirectoryName(scriptPath);
        // CreateDirectory also succeeds when the folder already exists, so it is called without a
        // check.
        if (!string.IsNullOrEmpty(folder)) { Directory.CreateDirectory(folder); }
        // A .ps1 is saved as UTF-8 WITH a byte order mark (Windows PowerShell 5.1 reads a BOM-less script with the system code page).
        AppPaths.WriteAllTextAtomic(scriptPath, Build(locs, items, reportPath), new UTF8Encoding(true));
        // These counts are taken again from the item list, so they match the values in the
        // returned result.
        AppLog.Info($"Latest-version copy script written: {scriptPath} ({items.Count(i => i.IsFolder):N0} folder(s), {items.Count(i => !i.IsFolder):N0} file(s)).");
        return new LatestCopyScriptResult
        {
            ScriptPath = scriptPath, Folders = items.Count(i => i.IsFolder), Files = items.Count(i => !i.IsFolder)
        };
    }

    /// <summary>The copy script with its sources and item placeholders; the summary is filled in where the scan result is known.</summary>
    public static string Template(IReadOnlyList<VersionLocation> locs, string reportPath)
    {
        // The order of the appends matters, because each part relies on the ones before it: header
        // and param block, then $Sources, then $ItemData, then the body that reads all of them.
        StringBuilder sb = new();
        // The header comes first because it holds the comment-based help and the
        // CmdletBinding/param block, and PowerShell only accepts param as the first statement of a
        // script.
        sb.Append(Header(reportPath));

        sb.Append("# ------------------------------------------------------------------ sources\r\n");
        // The Root values are read only when the script runs, so a user can edit them in the saved
        // script before running it.
        sb.Append("# Change 'Root' when a disk is now connected under another drive letter or the folder has moved.\r\n");
        // Each source is written as a hashtable. The body later adds a Full key to it, holding the
        // resolved root path, once that root has been found.
        sb.Append("$Sources = @(\r\n");
        // A comma follows every entry except the last one. With three locations, entries 0 and 1
        // end in "," and entry 2 does not.
        for (int i = 0; i < locs.Count; i++)
        {
            VersionLocation l = locs[i];
            // Label, root and volume id are passed through DeleteScriptWriter.Ps. A null RootPath
            // is passed as an empty string, and the body skips, with a warning, every source whose
            // Root is empty. A null VolumeId becomes $null, which turns off the body's
            // volume-serial check for that source.
            sb.Append("    @{ Name = ").Append(DeleteScriptWriter.Ps(l.Label))
              .Append("; Root = ").Append(DeleteScriptWriter.Ps(l.RootPath ?? string.Empty))
              .Append("; VolumeId = ").Append(l.VolumeId == null ? "$null" : DeleteScriptWriter.Ps(l.VolumeId))
              .Append(" }").Append(i < locs.Count - 1 ? "," : string.Empty).Append("\r\n");
        }
        // Closes the @( array and leaves a blank line before the next section.
        sb.Append(")\r\n\r\n");

        sb.Append("# ------------------------------------------------------------------ what to copy\r\n");
        sb.Append("# Columns (tab separated): D = folder with everything below it / F = file, source (index in $Sources),\r\n");
        // These lines are copied into the script so a reader of the saved file can interpret the
        // $ItemData columns.
        sb.Append("# path relative to the source root (empty = the whole root), paths below a folder that are NOT taken from this source ('|' separated).\r\n");
        // A single-quoted here-string does not expand variables or escapes, so characters like $
        // or backtick in paths stay literal. The placeholder sits alone on its line, and Build
        // replaces that line together with its CRLF.
        sb.Append("$ItemData = @'\r\n").Append(ItemsPlaceholder).Append("\r\n'@\r\n\r\n");
        // The body checks every source and stops before copying if any source overlaps the target.
        // A missing root or a volume-serial mismatch only skips that source's items. When two
        // items give the same relative path, the first one wins. Under a folder item, any path
        // whose own path or a parent folder appears in its exclude list is skipped. A target file
        // counts as already there when its size is equal and its date is within 2 seconds of the
        // source. If the target is 10 seconds newer, it is skipped unless -Overwrite is given; if
        // it is older, it is replaced.
        sb.Append(Body);
        return sb.ToString();
    }

    /// <summary>
    /// The help text records the local generation time and the report path. SupportsShouldProcess
    /// is what provides the documented -WhatIf switch, which the body reads through
    /// $WhatIfPreference to do a dry run. Target defaults to $PSScriptRoot, and the body falls back
    /// further when that is empty.
    /// </summary>
    private static string Header(string reportPath) =>
$@"<#
.SYNOPSIS
    Copies the newest version of a project, collected from several locations, into one folder.

.DESCRIPTION
    Generated by DiskToolkit (Compare versions - latest version) on {DateTime.Now:yyyy-MM-dd HH:mm}
    Report : {reportPath}
{SummaryPlaceholder}

    The target is the folder this script is in (or -Target). Put the script in a NEW, empty folder and run it there.
    Every chosen folder is copied with all its files and sub folders from its source, except the sub folders and
    files that were given another source (or 'skip'). Files are read from the disks as they are NOW.

    Safety:
      - every source must be connected (and be the same volume, when its serial number is known);
      - the target may not be inside a source, and no source inside the target;
      - a file that already exists in the target is left alone when it is the same (size + date) or newer,
        and replaced only when the source is newer (or always with -Overwrite);
      - the last-modified date of the source is kept. Everything is logged to
        %LOCALAPPDATA%\DiskToolkit\Logs\LatestCopy_<date>.log

.PARAMETER Target
    Folder to copy to. Default: the folder of this script.

.PARAMETER WhatIf
    Show what would be copied without copying anything. RECOMMENDED for the first run.

.PARAMETER Overwrite
    Also replace files in the target that are newer than or differ from the source.

.PARAMETER Verify
    Compare the SHA256 of every copied file with the source (slower, safest).

.PARAMETER Force
    Do not ask for confirmation.

.EXAMPLE
    powershell -ExecutionPolicy Bypass -File .\Copy_latest_version.ps1 -WhatIf
#>
[CmdletBinding(SupportsShouldProcess = $true)]
param(
    [string]$Target = $PSScriptRoot,
    [switch]$Overwrite,
    [switch]$Verify,
    [switch]$Force
)

";

    /// <summary>The copy part of the script (after the placeholders).</summary>
    private const string Body = @"# ------------------------------------------------------------------ script
Set-StrictMode -Version 2
$ErrorActionPreference = 'Stop'

$logDir = Join-Path $env:LOCALAPPDATA 'DiskToolkit\Logs'
[void][System.IO.Directory]::CreateDirectory($logDir)
$logFile = Join-Path $logDir ('LatestCopy_{0:yyyyMMdd_HHmmss}.log' -f (Get-Date))
$isDryRun = [bool]$WhatIfPreference
$tolerance = [TimeSpan]::FromSeconds(2).Ticks
$ic = [System.StringComparison]::OrdinalIgnoreCase

function Write-Log([string]$Level, [string]$Message) {
    $line = '[{0:yyyy-MM-dd HH:mm:ss}] [{1,-5}] {2}' -f (Get-Date), $Level, $Message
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

function Get-FullPath([string]$Path) {
    $p = [System.IO.Path]::GetFullPath($Path)
    if ($p.Length -gt 3) { $p = $p.TrimEnd('\') }
    return $p
}

# True when $Inner is $Outer or a folder below it.
function Test-Inside([string]$Inner, [string]$Outer) {
    $a = $Inner.TrimEnd('\') + '\'
    $b = $Outer.TrimEnd('\') + '\'
    return $a.StartsWith($b, $ic)
}

# True when $Rel or one of its parent folders is in $Set.
function Test-Excluded([string]$Rel, $Set) {
    if ($Set.Count -eq 0) { return $false }
    $p = $Rel
    while ($true) {
        if ($Set.Contains($p)) { return $true }
        $i = $p.LastIndexOf('\')
        if ($i -lt 0) { return $false }
        $p = $p.Substring(0, $i)
    }
}

if (-not $Target -and $MyInvocation.MyCommand.Path) { $Target = Split-Path -Parent $MyInvocation.MyCommand.Path }
if (-not $Target) { $Target = (Get-Location).Path }
$Target = Get-FullPath $Target
Write-Log 'INFO' (""Latest-version copy started. Target: {0}. Dry run (-WhatIf): {1}, overwrite: {2}, verify: {3}. Log: {4}"" -f $Target, $isDryRun, [bool]$Overwrite, [bool]$Verify, $logFile)

# ---- check the sources
$sourceOk = @{}
$abort = $false
for ($i = 0; $i -lt $Sources.Count; $i++) {
    $s = $Sources[$i]
    $ok = $true
    if (-not $s.Root) {
        Write-Log 'WARN' (""Source '{0}' has no root folder - its items are skipped. Fill in 'Root' in `$Sources."" -f $s.Name)
        $ok = $false
    }
    elseif (-not (Test-Path -LiteralPath $s.Root -PathType Container)) {
        Write-Log 'WARN' (""Source '{0}' is not available at {1} - its items are skipped. Connect the disk or change 'Root' in `$Sources."" -f $s.Name, $s.Root)
        $ok = $false
    }
    else {
        $s.Full = Get-FullPath $s.Root
        if ((Test-Inside $Target $s.Full) -or (Test-Inside $s.Full $Target)) {
            Write-Log 'ERROR' (""The target {0} and source '{1}' ({2}) overlap. Put the script in a new folder outside the sources, or use -Target."" -f $Target, $s.Name, $s.Full)
            $abort = $true
        }
        if ($s.VolumeId -and $s.Full -match '^[A-Za-z]:') {
            $device = $s.Full.Substring(0, 2)
            $serial = $null
            try { $serial = (Get-CimInstance -ClassName Win32_LogicalDisk -Filter (""DeviceID='{0}'"" -f $device)).VolumeSerialNumber } catch { }
            if ($serial -and $serial -ne $s.VolumeId) {
                Write-Log 'WARN' (""Drive {0} is not the disk of '{1}' (volume serial {2}, expected {3}) - its items are skipped."" -f $device, $s.Name, $serial, $s.VolumeId)
                $ok = $false
            }
        }
    }
    $sourceOk[$i] = $ok
}
if ($abort) { Write-Log 'ERROR' 'Nothing has been copied.'; return }

# ---- build the list of files
$plan = New-Object System.Collections.Generic.List[object]
$seen = New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase)
$missingItems = 0; $duplicates = 0
foreach ($line in ($ItemData -split ""`r?`n"")) {
    if ([string]::IsNullOrWhiteSpace($line)) { continue }
    $p = $line -split ""`t"", 4
    $src = [int]$p[1]
    if (-not $sourceOk[$src]) { $missingItems++; continue }
    $s = $Sources[$src]
    $rel = $p[2]
    $path = if ($rel) { Join-Path $s.Full $rel } else { $s.Full }

    if ($p[0] -eq 'F') {
        if (-not (Test-Path -LiteralPath $path -PathType Leaf)) {
            Write-Log 'WARN' (""File not found on '{0}': {1}"" -f $s.Name, $path)
            $missingItems++; continue
        }
        $fi = Get-Item -LiteralPath $path -Force
        if ($seen.Add($rel)) { $plan.Add([pscustomobject]@{ Src = $fi.FullName; Rel = $rel; Size = $fi.Length; Time = $fi.LastWriteTimeUtc; From = $s.Name }) }
        else { $duplicates++ }
        continue
    }

    if (-not (Test-Path -LiteralPath $path -PathType Container)) {
        Write-Log 'WARN' (""Folder not found on '{0}': {1}"" -f $s.Name, $path)
        $missingItems++; continue
    }
    $exclude = New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase)
    if ($p.Count -gt 3 -and $p[3]) { foreach ($e in ($p[3] -split '\|')) { if ($e) { [void]$exclude.Add($e) } } }
    $rootLength = $s.Full.TrimEnd('\').Length
    $errs = $null
    $found = Get-ChildItem -LiteralPath $path -Recurse -File -Force -ErrorAction SilentlyContinue -ErrorVariable errs
    foreach ($e in @($errs)) { if ($e) { Write-Log 'WARN' (""Cannot read: {0}"" -f $e.Exception.Message) } }
    foreach ($fi in @($found)) {
        if ($null -eq $fi) { continue }
        $r = $fi.FullName.Substring($rootLength).TrimStart('\')
        if (Test-Excluded $r $exclude) { continue }
        if ($seen.Add($r)) { $plan.Add([pscustomobject]@{ Src = $fi.FullName; Rel = $r; Size = $fi.Length; Time = $fi.LastWriteTimeUtc; From = $s.Name }) }
        else { $duplicates++ }
    }
}

[long]$totalBytes = 0
foreach ($f in $plan) { $totalBytes += $f.Size }
foreach ($g in ($plan | Group-Object From)) {
    $b = 0; foreach ($f in $g.Group) { $b += $f.Size }
    Write-Log 'INFO' (""From {0}: {1:N0} file(s), {2}"" -f $g.Name, $g.Count, (Format-Size $b))
}
if ($missingItems -gt 0) { Write-Log 'WARN' (""{0:N0} chosen folder(s)/file(s) could not be found - see the warnings above."" -f $missingItems) }
if ($duplicates -gt 0) { Write-Log 'WARN' (""{0:N0} file(s) were chosen twice; the first choice is used."" -f $duplicates) }
if ($plan.Count -eq 0) { Write-Log 'INFO' 'Nothing to copy.'; return }

if (-not $isDryRun -and $Target -match '^[A-Za-z]:') {
    try {
        $free = ([System.IO.DriveInfo]::new($Target.Substring(0, 2))).AvailableFreeSpace
        if ($free -lt $totalBytes) { Write-Log 'WARN' (""The target has {0} free, but up to {1} will be copied."" -f (Format-Size $free), (Format-Size $totalBytes)) }
    } catch { }
}

if (-not $isDryRun -and -not $Force) {
    $answer = Read-Host (""This will copy {0:N0} file(s) ({1}) into {2}. Type YES to continue"" -f $plan.Count, (Format-Size $totalBytes), $Target)
    if ($answer -cne 'YES') { Write-Log 'INFO' 'Canceled by user.'; return }
}

# ---- copy
$copied = 0; $wouldCopy = 0; $same = 0; $skipped = 0; $failed = 0; [long]$copiedBytes = 0
$n = 0
foreach ($f in $plan) {
    $n++
    if ($n % 50 -eq 1) { Write-Progress -Activity ""Copying into $Target"" -Status ('{0:N0} of {1:N0}' -f $n, $plan.Count) -PercentComplete ([int]($n * 100 / $plan.Count)) }
    $dst = [System.IO.Path]::Combine($Target, $f.Rel)
    try {
        $what = 'Copy'
        if (Test-Path -LiteralPath $dst -PathType Leaf) {
            $di = Get-Item -LiteralPath $dst -Force
            $diff = $di.LastWriteTimeUtc.Ticks - $f.Time.Ticks
            if ($di.Length -eq $f.Size -and [Math]::Abs($diff) -le $tolerance) { $same++; continue }
            if (-not $Overwrite -and $diff -gt -$tolerance) {
                Write-Log 'WARN' (""Skipped (the target is newer or has the same date but differs; use -Overwrite to replace): {0}"" -f $dst)
                $skipped++; continue
            }
            $what = 'Replace'
            if ($di.IsReadOnly -and -not $isDryRun) { $di.IsReadOnly = $false }
        }
        if ($PSCmdlet.ShouldProcess($dst, ""$what from $($f.From): $($f.Src)"")) {
            $dir = [System.IO.Path]::GetDirectoryName($dst)
            if (-not (Test-Path -LiteralPath $dir -PathType Container)) { [void][System.IO.Directory]::CreateDirectory($dir) }
            Copy-Item -LiteralPath $f.Src -Destination $dst -Force -Confirm:$false
            $ti = Get-Item -LiteralPath $dst -Force
            $ro = $ti.IsReadOnly
            if ($ro) { $ti.IsReadOnly = $false }
            $ti.LastWriteTimeUtc = $f.Time
            if ($ro) { $ti.IsReadOnly = $true }
            if ($Verify) {
                $expected = (Get-FileHash -LiteralPath $f.Src -Algorithm SHA256).Hash
                $actual = (Get-FileHash -LiteralPath $dst -Algorithm SHA256).Hash
                if ($actual -ne $expected) { throw ""Verification failed (SHA256 differs) for $dst"" }
            }
            $copied++
            $copiedBytes += $f.Size
        }
        else {
            $wouldCopy++
            $copiedBytes += $f.Size
        }
    }
    catch {
        $failed++
        Write-Log 'ERROR' (""Failed: {0} -> {1} - {2}"" -f $f.Src, $dst, $_.Exception.Message)
    }
}
Write-Progress -Activity ""Copying into $Target"" -Completed

if ($isDryRun) {
    Write-Log 'INFO' (""DRY RUN finished. Would copy: {0:N0} file(s), {1}. Already there: {2:N0}. Skipped: {3:N0}. Errors: {4:N0}."" -f $wouldCopy, (Format-Size $copiedBytes), $same, $skipped, $failed)
}
else {
    Write-Log 'INFO' (""Finished. Copied: {0:N0} file(s), {1}. Already there: {2:N0}. Skipped: {3:N0}. Errors: {4:N0}."" -f $copied, (Format-Size $copiedBytes), $same, $skipped, $failed)
}
Write-Host ""Log file: $logFile""
";
}

/// <summary>What a written copy script holds.</summary>
public class LatestCopyScriptResult
{
    /// <summary>
    /// The number of items passed to Write with IsFolder set.
    /// </summary>
    public int Folders { get; set; }
    /// <summary>
    /// The number of items passed to Write without IsFolder.
    /// </summary>
    public int Files { get; set; }
    /// <summary>
    /// The path the script was saved to, exactly as given to Write.
    /// </summary>
    public string ScriptPath { get; set; } = string.Empty;
}
