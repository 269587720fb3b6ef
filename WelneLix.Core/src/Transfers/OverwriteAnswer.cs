namespace WelneLix.Core.Transfers;

/// <summary>
/// Overwrite decision info for an existing destination item,
/// shown by the UI's conflict dialog.
/// </summary>
public sealed record ExistingFileInfo(long Size, DateTime? ModifiedUtc);

/// <summary>
/// A resolved overwrite decision.
/// </summary>
public sealed record OverwriteAnswer(OverwriteAction Action, bool ApplyToAll = false, string? NewName = null);
