/*
 * Describes one backup file found on disk, with its profile, creation time, counts and kind.
 */
namespace IconLock.Core;

public sealed record BackupInfo(
    string Path,
    string ProfileId,
    string ProfileName,
    DateTime CreatedUtc,
    int LayoutCount,
    int IconCount,
    string Kind);
