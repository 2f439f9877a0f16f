/*
 * Declares an enum of three OneDrive choices and the MoveFileEx flag values as a [Flags] enum, so
 * they combine with |. It also declares P/Invoke bindings to kernel32 MoveFileEx and CopyFileEx.
 * Both use Unicode strings and SetLastError, so after a false return Marshal.GetLastWin32Error
 * gives the failure code.
 */
using System;
using System.Runtime.InteropServices;

namespace Dubbing_Studio.Services;

public enum OneDriveAction { Move, Pause, Continue }

[Flags]
internal enum MoveFileFlags : uint
{
    MOVEFILE_REPLACE_EXISTING = 0x1,
    MOVEFILE_COPY_ALLOWED = 0x2,
    MOVEFILE_DELAY_UNTIL_REBOOT = 0x4,
    MOVEFILE_WRITE_THROUGH = 0x8,
    MOVEFILE_CREATE_HARDLINK = 0x10,
    MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x20,
}

internal static class Native
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

    /// <summary>
    /// pbCancel is passed by reference, so the native copy reads the caller's variable. Passing
    /// IntPtr.Zero for lpProgressRoutine means the copy runs without a progress callback.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CopyFileEx(string lpExistingFileName, string lpNewFileName,
        IntPtr lpProgressRoutine, IntPtr lpData, ref int pbCancel, uint dwCopyFlags);
}
