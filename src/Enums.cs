/*
 * Declares option enums for subtitle and poster size, licence plan, update status, buffering and
 * live format, each member numbered explicitly.
 */
namespace SyriMex.Core;

public enum SubtitleSize { Small = 0, Medium = 1, Large = 2, XLarge = 3 }
public enum PosterSize { Small = 0, Medium = 1, Large = 2 }

public enum LicencePlan { Unknown = 0, Trial = 1, Full = 2, None = 3 }

public enum UpdateStatus { UpToDate = 0, Available = 1, Required = 2 }

public enum BufferMode { LowLatency = 0, Normal = 1, Large = 2 }

public enum LiveFormat { Ts = 0, Hls = 1, Auto = 2 }
