/*
 * Turns a version comparison into a PowerShell copy script, in two steps that callers run in
 * order. Plan walks the version rows for one target location and decides, per row, whether the
 * newest copy should be copied there as missing (C), replace an older version (U) or overwrite a
 * newer or conflicting one (O). It collects these decisions as CopyItem entries in a CopyPlan,
 * along with per-reason counters and a byte total. Write then groups the item paths by location
 * and drive into a $Roots table, encodes each item as a tab-separated line inside a here-string,
 * and writes that data between a generated help/param header and the fixed script body.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>
/// Builds and writes a PowerShell script that brings compared directories up to date using the
/// newest version of every file: missing files are copied; existing versions that are older than the newest
/// are overwritten (with -BackupFolder the older version is backed up first); newer versions and conflicts are
/// overwritten only when the user asked for it. The script warns when a target disk lacks free space and asks
/// before copying when it is started without -Force.
/// </summary>
public static class CopyScriptWriter
{
    /// <summary>Plans which files need to be copied.</summary>
    public static CopyPlan Plan(
        IReadOnlyList<VersionLocation> locations,
        IEnumerable<VersionRow> rows,
        int target,
        bool copyMissing,
        bool updateOlder,
        bool overwriteNewerAndConflicts)
    {
        // The target root is trimmed and a null root becomes empty; an empty root only matters for
        // missing files, which need a root to build their target path.
        var plan = new CopyPlan();
        var tgt = locations[target];
        var tgtRoot = (tgt.RootPath ?? string.Empty).Trim();

        foreach (var row in rows)
        {
            // Rows are skipped when they have no reference copy, when the reference is the target
            // itself, or when the reference index is outside Copies; row.Copies[target] is indexed
            // without such a check, so Copies must reach the target index.
            if (row.ReferenceLocation < 0 || row.ReferenceLocation == target
                || row.ReferenceLocation >= row.Copies.Count)
            {
                continue;
            }

            var src = row.Copies[row.ReferenceLocation];
            var dst = row.Copies[target];
            // Only a reference copy that exists and has a path can serve as the source.
            if (!src.Exists || src.Path is null)
            {
                continue;
            }

            var srcLoc = locations[row.ReferenceLocation];

            // Without the overwrite option a conflict row is dropped entirely; it is counted as
            // SkippedConflict only when the target copy is missing, newer or different, so an
            // older target in a conflict row is dropped without being counted.
            if (row.Status == VersionRowStatus.Conflict && !overwriteNewerAndConflicts)
            {
                if (dst.State is CopyState.Missing or CopyState.Newer or CopyState.Different)
                {
                    plan.SkippedConflict++;
                }
                continue;
            }

            char action;
            string targetPath;
            // Each target state either picks an action letter and target path or leaves the row
            // with a continue; only the three states below can produce an item.
            switch (dst.State)
            {
                case CopyState.Missing:
                    if (!copyMissing)
                    {
                        continue;
                    }
                    // A missing file has no target path of its own, so it is placed under the
                    // target root; with no root it cannot be placed and is counted as
                    // SkippedNoRoot.
                    if (tgtRoot.Length == 0)
                    {
                        plan.SkippedNoRoot++;
                        continue;
                    }
                    action = 'C';
                    // The target path keeps the source's path relative to the source root, rebuilt
                    // under the target root by Combine.
                    targetPath = Combine(tgtRoot, VersionCompareService.RelativeTo(src.Path, srcLoc.RootPath));
                    plan.Missing++;
                    break;

                // Elsewhere rows are counted only when missing files were requested, and they
                // never become items.
                case CopyState.Elsewhere:
                    if (!copyMissing)
                    {
                        continue;
                    }
                    plan.SkippedElsewhere++;
                    continue;

                case CopyState.Older:
                    if (!updateOlder)
                    {
                        continue;
                    }
                    action = 'U';
                    // Updates and overwrites write over the existing target copy, so its own path
                    // is used; a null path here is caught by the empty check below.
                    targetPath = dst.Path!;
                    plan.Older++;
                    break;

                case CopyState.Newer:
                case CopyState.Different:
                    if (!overwriteNewerAndConflicts)
                    {
                        continue;
                    }
                    action = 'O';
                    targetPath = dst.Path!;
                    plan.Overwrite++;
                    break;

                default:
                    continue;   // nothing to do for the other states
            }

            // This guards against an empty or null target path reaching the script.
            if (string.IsNullOrEmpty(targetPath))
            {
                continue;
            }

            plan.Items.Add(new CopyItem
            {
                Action = action,
                Source = srcLoc,
                Target = tgt,
                SourcePath = src.Path,
                TargetPath = targetPath,
                Size = src.Size,
                Checksum = src.Checksum,
            });
            // A file of unknown size adds 0, so Bytes is a lower bound when some sizes are null.
            plan.Bytes += src.Size ?? 0;
        }

        return plan;
    }

    /// <summary>
    /// Joins a root and a relative path using the root's separator style and converts the relative
    /// part to that separator. Example: ("E:\", "Photos/a.jpg") finds a backslash and gives
    /// "E:\Photos\a.jpg". ("/mnt/disk/", "Photos\a.jpg") finds only '/' and gives
    /// "/mnt/disk/Photos/a.jpg". A bare "E:" takes '\' because of its colon.
    /// </summary>
    private static string Combine(string root, string relative)
    {
        // Keep the separator already used by the root path ("\" or "/").
        var sep = root.Contains('\\') || root.Length >= 2 && root[1] == ':' ? '\\' : root.Contains('/') ? '/' : '\\';
        // Trailing separators are trimmed first so the root and the relative part are joined by
        // exactly one separator.
        return root.TrimEnd('\\', '/') + sep + (sep == '\\' ? relative.Replace('/', '\\') : relative.Replace('\\', '/'));
    }

    /// <summary>
    /// Index is both the position in the roots list and the number written into the script's disk
    /// columns; Original is the drive root prefix that is removed from each path.
    /// </summary>
    private sealed record Root(int Index, string Label, string Original, string? VolumeId);

    public static CopyScriptResult Write(string scriptPath, CopyPlan plan, string reportPath)
    {
        var roots = new List<Root>();
        // Keys combine the location index with the drive root and ignore case, so "e:\" and "E:\"
        // for the same location share one $Roots entry, while two locations on one drive get
        // separate entries.
        var lookup = new Dictionary<string, Root>(StringComparer.OrdinalIgnoreCase);

        // Returns the entry for this location and drive, creating it on first use with the next
        // free index.
        Root RootFor(VersionLocation loc, string path)
        {
            var drive = VolumeInfo.GetDriveRoot(path);
            var key = loc.Index + "|" + drive;
            if (!lookup.TryGetValue(key, out var r))
            {
                r = new Root(roots.Count, loc.Label, drive, loc.VolumeId);
                roots.Add(r);
                lookup[key] = r;
            }
            return r;
        }

        var data = new StringBuilder();
        var bytesPerTarget = new Dictionary<int, long>();
        var totalFiles = 0;
        long totalBytes = 0;

        foreach (var it in plan.Items)
        {
            // The data format is one line per file with tab-separated columns, so a tab, CR or LF
            // in a path would break the parsing. Such items are logged and dropped, and the file
            // and byte totals below count only the lines that are written.
            if (it.SourcePath.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0
                || it.TargetPath.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0)
            {
                AppLog.Warn($"Path with control characters is not added to the copy script: {it.SourcePath}");
                continue;
            }

            var srcRoot = RootFor(it.Source, it.SourcePath);
            var dstRoot = RootFor(it.Target, it.TargetPath);
            // Column order must match the script's parser: source index, target index, action,
            // size (empty when unknown), checksum (empty when unknown), then the source and target
            // paths with their drive root prefix cut off by length. Each path must therefore start
            // with its root's Original text.
            data.Append(srcRoot.Index.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(dstRoot.Index.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(it.Action).Append('\t')
                .Append(it.Size?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append('\t')
                .Append(it.Checksum ?? string.Empty).Append('\t')
                .Append(it.SourcePath.Substring(srcRoot.Original.Length)).Append('\t')
                .Append(it.TargetPath.Substring(dstRoot.Original.Length)).Append("\r\n");

            // Per-target byte sums become the Bytes value of each $Roots entry, which the script
            // compares with free space on that drive.
            bytesPerTarget[dstRoot.Index] = bytesPerTarget.GetValueOrDefault(dstRoot.Index) + (it.Size ?? 0);
            totalBytes += it.Size ?? 0;
            totalFiles++;
        }

        // The script is labelled with the first item's target location, or "?" when no items
        // remain.
        var targetLabel = plan.Items.FirstOrDefault()?.Target.Label ?? "?";

        var sb = new StringBuilder();
        // The header has to come first because it holds the comment-based help and the param
        // block, which PowerShell accepts only at the top of the script. The variables below must
        // be defined before Body, which reads them.
        sb.Append(Header(reportPath, targetLabel, totalFiles, totalBytes, plan, Path.GetFileName(scriptPath)));
        sb.Append("# ------------------------------------------------------------------ disks\r\n");
        sb.Append("# If a disk is now connected under another drive letter, change 'Current' (e.g. 'F:\\').\r\n");
        sb.Append("$Roots = @(\r\n");
        for (var i = 0; i < roots.Count; i++)
        {
            var r = roots[i];
            // Current starts out equal to Original; the script resolves paths against Current, so
            // a user only has to edit Current if a disk has been remounted. Folder is the backup
            // subfolder name used for this disk under -BackupFolder.
            sb.Append("    @{ Disk = ").Append(DeleteScriptWriter.Ps(r.Label))
              .Append("; Folder = ").Append(DeleteScriptWriter.Ps(AppPaths.SafeFileName(r.Label)))
              .Append("; Original = ").Append(DeleteScriptWriter.Ps(r.Original))
              .Append("; Current = ").Append(DeleteScriptWriter.Ps(r.Original))
              .Append("; VolumeId = ").Append(r.VolumeId is null ? "$null" : DeleteScriptWriter.Ps(r.VolumeId))
              .Append("; Bytes = ").Append(bytesPerTarget.GetValueOrDefault(r.Index).ToString(CultureInfo.InvariantCulture))
              .Append(" }").Append(i < roots.Count - 1 ? "," : string.Empty).Append("\r\n");
        }
        sb.Append(")\r\n\r\n");
        sb.Append("$TargetName = ").Append(DeleteScriptWriter.Ps(targetLabel)).Append("\r\n");
        sb.Append("$TotalBytes = ").Append(totalBytes.ToString(CultureInfo.InvariantCulture)).Append("\r\n\r\n");
        sb.Append("# ------------------------------------------------------------------ files to copy\r\n");
        sb.Append("# Columns (tab separated): source disk, target disk (index in $Roots), action (C = missing, U = older version, O = overwrite),\r\n");
        sb.Append("# size in bytes, SHA256 from the index, source path and target path relative to the drive root.\r\n");
        // A single-quoted here-string keeps '$' and backticks in paths literal. Each data line
        // starts with a digit, so no line can be read as the closing '@, and the final CRLF keeps
        // the terminator at the start of a line. An empty plan produces an empty here-string.
        sb.Append("$FileData = @'\r\n").Append(data).Append("'@\r\n\r\n");
        sb.Append(Body);

        var dir = Path.GetDirectoryName(scriptPath);
        if (!string.IsNullOrEmpty(dir))
        {
            // Path.GetDirectoryName returns empty for a bare file name, so the directory is
            // created only when the script path names one.
            Directory.CreateDirectory(dir);
        }
        // The true argument makes UTF8Encoding write a byte order mark; without one, Windows
        // PowerShell reads a script using the system code page, which would garble non-ASCII
        // paths.
        AppPaths.WriteAllTextAtomic(scriptPath, sb.ToString(), new UTF8Encoding(true));
        AppLog.Info($"Copy script written: {scriptPath} ({totalFiles:N0} files, {CompareService.FormatBytes(totalBytes)}, target '{targetLabel}').");

        // Files and Bytes report what was written to the script, which can be less than the plan
        // when items were dropped above.
        return new CopyScriptResult { ScriptPath = scriptPath, Files = totalFiles, Bytes = totalBytes };
    }

    // Keeps a value from closing the comment block it is written into.
    private static string CommentSafe(string value) => (value ?? string.Empty).Replace("#>", "# >");

    /// <summary>
    /// Every interpolated value passes through CommentSafe because it lands inside the &lt;# #&gt;
    /// help block. SupportsShouldProcess supplies -WhatIf and the $PSCmdlet.ShouldProcess call that
    /// the body uses for its dry run, so WhatIf is documented here but is not declared in param.
    /// </summary>
    private static string Header(string reportPath, string target, int count, long bytes, CopyPlan plan, string scriptName)
    {
        reportPath = CommentSafe(reportPath);
        target = CommentSafe(target);
        scriptName = CommentSafe(scriptName);
        return
            $"<#\n" +
            $".SYNOPSIS\n" +
            $"    Brings location '{target}' up to date with the newest versions found by DiskToolkit (Compare versions).\n\n" +
            $".DESCRIPTION\n" +
            $"    Generated by DiskToolkit on {DateTime.Now:yyyy-MM-dd HH:mm}\n" +
            $"    Report : {reportPath}\n" +
            $"    Target : {target}\n" +
            $"    Files  : {count:N0}  (missing: {plan.Missing:N0}, older version: {plan.Older:N0}, overwrite newer/conflict: {plan.Overwrite:N0})\n" +
            $"    Size   : {CompareService.FormatBytes(bytes)}\n\n" +
            $"    Safety checks for every file before it is copied:\n" +
            $"      - source and target disk must be connected (and be the same volume, when its serial number is known);\n" +
            $"      - the source must exist and its size must still match the index;\n" +
            $"      - 'missing' files: skipped when a file now exists at the target path;\n" +
            $"      - 'older version' files: skipped when the target is no longer older than the source;\n" +
            $"      - with -BackupFolder, a target file is moved there before it is overwritten.\n" +
            $"    The last-modified date of the source is kept. Everything is logged to\n" +
            $"    %LOCALAPPDATA%\\DiskToolkit\\Logs\\CopyScript_<date>.log\n\n" +
            $".PARAMETER WhatIf\n" +
            $"    Show what would be copied without copying anything. RECOMMENDED for the first run.\n\n" +
            $".PARAMETER BackupFolder\n" +
            $"    Move files that are overwritten to this folder first (keeps the old version).\n\n" +
            $".PARAMETER Verify\n" +
            $"    Compare the SHA256 of every copied file with the source (slower, safest).\n\n" +
            $".PARAMETER Force\n" +
            $"    Do not ask for confirmation.\n\n" +
            $".EXAMPLE\n" +
            $"    powershell -ExecutionPolicy Bypass -File .\\{scriptName} -WhatIf\n\n" +
            $".EXAMPLE\n" +
            $"    powershell -ExecutionPolicy Bypass -File .\\{scriptName} -BackupFolder 'D:\\OldVersions' -Verify\n" +
            $"#>\n" +
            $"[CmdletBinding(SupportsShouldProcess = $true)]\n" +
            $"param(\n" +
            $"    [string]$BackupFolder,\n" +
            $"    [switch]$Verify,\n" +
            $"    [switch]$Force\n" +
            $")\n\n";
    }

    // The main body: reads $FileData, copies/updates the files, logs every step. ASCII only.
    private const string Body = @"# ------------------------------------------------------------------ script
Set-StrictMode -Version 2
$ErrorActionPreference = 'Stop'

$logDir = Join-Path $env:LOCALAPPDATA 'DiskToolkit\Logs'
[void][System.IO.Directory]::CreateDirectory($logDir)
$logFile = Join-Path $logDir ('CopyScript_{0:yyyyMMdd_HHmmss}.log' -f (Get-Date))
$isDryRun = [bool]$WhatIfPreference
$tolerance = [TimeSpan]::FromSeconds(2).Ticks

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

$Files = New-Object System.Collections.Generic.List[object]
foreach ($line in ($FileData -split ""`r?`n"")) {
    if ([string]::IsNullOrWhiteSpace($line)) { continue }
    $p = $line -split ""`t"", 7
    $size = $null
    if ($p[3] -ne '') { $size = [long]$p[3] }
    $Files.Add([pscustomobject]@{ SR = [int]$p[0]; DR = [int]$p[1]; A = $p[2]; S = $size; H = $p[4]; SP = $p[5]; DP = $p[6] })
}

Write-Log 'INFO' (""Copy script started. Target: {0}. Files: {1:N0}, size: {2}, dry run (-WhatIf): {3}, backup folder: {4}, verify: {5}. Log: {6}"" -f `
    $TargetName, $Files.Count, (Format-Size $TotalBytes), $isDryRun, $BackupFolder, [bool]$Verify, $logFile)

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
    if ($ok -and $r.Bytes -gt 0 -and $r.Current -match '^[A-Za-z]:\\?$') {
        try {
            $free = ([System.IO.DriveInfo]::new($r.Current.Substring(0, 2))).AvailableFreeSpace
            if ($free -lt $r.Bytes) {
                Write-Log 'WARN' (""Disk '{0}' ({1}) has {2} free, but up to {3} will be copied to it. The copy may stop when the disk is full."" -f $r.Disk, $r.Current, (Format-Size $free), (Format-Size $r.Bytes))
            }
        } catch { }
    }
    $rootOk[$i] = $ok
}

if (-not $isDryRun -and -not $Force) {
    $answer = Read-Host (""This will copy {0:N0} file(s) ({1}) to '{2}'. Type YES to continue"" -f $Files.Count, (Format-Size $TotalBytes), $TargetName)
    if ($answer -cne 'YES') {
        Write-Log 'INFO' 'Canceled by user.'
        return
    }
}

$copied = 0; $wouldCopy = 0; $skipped = 0; $failed = 0; [long]$copiedBytes = 0
$n = 0
foreach ($f in $Files) {
    $n++
    if ($n % 25 -eq 1) {
        Write-Progress -Activity ""Copying to $TargetName"" -Status ('{0:N0} of {1:N0}' -f $n, $Files.Count) -PercentComplete ([int]($n * 100 / $Files.Count))
    }
    if (-not $rootOk[$f.SR] -or -not $rootOk[$f.DR]) { $skipped++; continue }
    $src = [System.IO.Path]::Combine($Roots[$f.SR].Current, $f.SP)
    $dst = [System.IO.Path]::Combine($Roots[$f.DR].Current, $f.DP)

    try {
        if (-not (Test-Path -LiteralPath $src -PathType Leaf)) {
            Write-Log 'WARN' ""Skipped (source not found): $src""
            $skipped++; continue
        }
        $si = Get-Item -LiteralPath $src -Force
        if ($null -ne $f.S -and $si.Length -ne $f.S) {
            Write-Log 'WARN' (""Skipped (source changed since indexing: {0} instead of {1} bytes): {2}"" -f $si.Length, $f.S, $src)
            $skipped++; continue
        }

        $di = $null
        if (Test-Path -LiteralPath $dst -PathType Leaf) { $di = Get-Item -LiteralPath $dst -Force }
        if ($null -ne $di) {
            if ($f.A -eq 'C') {
                Write-Log 'WARN' ""Skipped (a file exists now at the target path): $dst""
                $skipped++; continue
            }
            if ($f.A -eq 'U' -and $di.LastWriteTimeUtc.Ticks -ge ($si.LastWriteTimeUtc.Ticks - $tolerance)) {
                Write-Log 'WARN' ""Skipped (target is not older than the source anymore): $dst""
                $skipped++; continue
            }
        }

        $what = 'Copy missing file'
        if ($f.A -eq 'U') { $what = 'Replace older version' }
        if ($f.A -eq 'O') { $what = 'OVERWRITE newer/conflicting version' }

        if ($PSCmdlet.ShouldProcess($dst, ""$what from $src"")) {
            $dir = [System.IO.Path]::GetDirectoryName($dst)
            if (-not (Test-Path -LiteralPath $dir -PathType Container)) { [void][System.IO.Directory]::CreateDirectory($dir) }
            if ($null -ne $di) {
                if ($BackupFolder) {
                    $backup = [System.IO.Path]::Combine($BackupFolder, $Roots[$f.DR].Folder, $f.DP)
                    if (Test-Path -LiteralPath $backup) { $backup = '{0}.{1:yyyyMMdd_HHmmss}' -f $backup, (Get-Date) }
                    [void][System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($backup))
                    Move-Item -LiteralPath $dst -Destination $backup -Force -Confirm:$false
                    Write-Log 'INFO' ""Backed up: $dst -> $backup""
                }
                elseif ($di.IsReadOnly) { $di.IsReadOnly = $false }
            }
            Copy-Item -LiteralPath $src -Destination $dst -Force -Confirm:$false
            $ti = Get-Item -LiteralPath $dst -Force
            $ro = $ti.IsReadOnly
            if ($ro) { $ti.IsReadOnly = $false }
            $ti.LastWriteTimeUtc = $si.LastWriteTimeUtc
            if ($ro) { $ti.IsReadOnly = $true }
            if ($Verify) {
                $expected = $f.H
                if (-not $expected) { $expected = (Get-FileHash -LiteralPath $src -Algorithm SHA256).Hash }
                $actual = (Get-FileHash -LiteralPath $dst -Algorithm SHA256).Hash
                if ($actual -ne $expected) { throw ""Verification failed (SHA256 differs) for $dst"" }
            }
            $copied++
            $copiedBytes += $si.Length
            Write-Log 'INFO' ""$($what): $src -> $dst""
        }
        else {
            $wouldCopy++
            $copiedBytes += $si.Length
            Write-Log 'INFO' ""Would $($what.ToLower()): $src -> $dst""
        }
    }
    catch {
        $failed++
        Write-Log 'ERROR' (""Failed: {0} -> {1} - {2}"" -f $src, $dst, $_.Exception.Message)
    }
}
Write-Progress -Activity ""Copying to $TargetName"" -Completed

if ($isDryRun) {
    Write-Log 'INFO' (""DRY RUN finished. Would copy: {0:N0} file(s), {1}. Skipped: {2:N0}. Errors: {3:N0}."" -f $wouldCopy, (Format-Size $copiedBytes), $skipped, $failed)
}
else {
    Write-Log 'INFO' (""Finished. Copied: {0:N0} file(s), {1}. Skipped: {2:N0}. Errors: {3:N0}."" -f $copied, (Format-Size $copiedBytes), $skipped, $failed)
}
Write-Host ""Log file: $logFile""
";
}

/// <summary>One file to copy to a location.</summary>
public class CopyItem
{
    public char Action { get; set; }                       // C = missing, U = older version, O = overwrite
    public VersionLocation Source { get; set; } = null!;
    public VersionLocation Target { get; set; } = null!;
    public string SourcePath { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    /// <summary>
    /// Null when the size is unknown; the size column is then left empty, the script skips its size
    /// check, and the file adds 0 to all byte totals.
    /// </summary>
    public long? Size { get; set; }
    /// <summary>
    /// Written as the hash column; with -Verify the script compares the copy's SHA256 with it and
    /// hashes the source instead when it is empty.
    /// </summary>
    public string? Checksum { get; set; }
}

/// <summary>What would be copied to a location.</summary>
public class CopyPlan
{
    /// <summary>
    /// Items are added in row order and Write emits them in the same order, which is the order the
    /// script copies them.
    /// </summary>
    public List<CopyItem> Items { get; } = new();
    /// <summary>
    /// Missing, Older and Overwrite count the planned items by action letter C, U and O.
    /// </summary>
    public int Missing { get; set; }
    public int Older { get; set; }
    public int Overwrite { get; set; }
    /// <summary>
    /// SkippedElsewhere, SkippedNoRoot and SkippedConflict count rows that produced no item, each
    /// for the reason given in Plan.
    /// </summary>
    public int SkippedElsewhere { get; set; }
    public int SkippedNoRoot { get; set; }
    public int SkippedConflict { get; set; }
    /// <summary>
    /// Sum of planned sizes; it can be larger than the byte total reported by Write when some items
    /// are dropped there.
    /// </summary>
    public long Bytes { get; set; }
}

/// <summary>
/// The result of writing the copy script. <see cref="Files"/> is 0 when the plan was empty.
/// </summary>
public class CopyScriptResult
{
    public string ScriptPath { get; set; } = string.Empty;
    /// <summary>
    /// Files is the number of data lines actually written to the script.
    /// </summary>
    public int Files { get; set; }
    public long Bytes { get; set; }
}
