namespace SyriMex.Core;

public enum CatalogSection { Live = 0, Movies = 1, Series = 2 }

/// <summary>
/// Queued is zero, so a default DownloadState reads as Queued.
/// </summary>
public enum DownloadState { Queued = 0, Downloading = 1, Done = 2, Failed = 3 }
