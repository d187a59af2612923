using System;
using System.Runtime.InteropServices;

namespace DiskToolkit.Infrastructure;

/// <summary>
/// The volume serial number for a path. DriveInfo.DriveFormat is "NTFS" for every
/// fixed volume on Windows, so it cannot tell two ordinary NTFS partitions apart.
/// The serial number can, and two partitions with the same serial are really one
/// partition reached through a mount point (C:\SHARE is C:\ seen from inside C:).
/// </summary>
public static class VolumeInfo
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeInformationW(
        string? rootPathName,
        System.Text.StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        System.Text.StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    /// <summary>Hex serial number of the volume containing <paramref name="path"/>, or null.</summary>
    public static string? GetVolumeId(string path)
    {
        // Off Windows there is no serial number, and callers are left with GetDriveRoot.
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            string? root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
                return null;
            // The volume API wants a root ending in a backslash. A UNC root such as \\srv\data
            // comes back without one.
            if (!root.EndsWith('\\'))
                root += "\\";

            // Only the serial number is requested, so both name buffers are null with size 0. X8
            // pads to eight hex digits, e.g. 0x1A2B gives "00001A2B".
            return GetVolumeInformationW(root, null, 0, out uint serial, out _, out _, null, 0)
                ? serial.ToString("X8")
                : null;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Volume serial number of {path} could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>Drive root of <paramref name="path"/> — "C:\\" or "/" — as a fallback key.</summary>
    public static string GetDriveRoot(string path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;
        // The drive letter is uppercased so "c:\x" and "C:\y" give the same key "C:\".
        if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
            return $"{char.ToUpperInvariant(path[0])}:\\";
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // For a UNC path the root is server plus share: "\\srv\data\a.txt" gives
            // "\\srv\data\", and a bare "\\srv" gives empty.
            int slash1 = path.IndexOf('\\', 2);
            if (slash1 < 0)
                return string.Empty;
            int slash2 = path.IndexOf('\\', slash1 + 1);
            return slash2 < 0 ? path + "\\" : path[..(slash2 + 1)];
        }
        if (path.StartsWith('/'))
            return "/";
        // Relative paths have no root and give empty.
        return string.Empty;
    }
}
