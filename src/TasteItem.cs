namespace SyriMex.Core;

/// <summary>
/// 코어 내부 취향 표현.
/// </summary>
public sealed record TasteItem(long Id, double Weight, long At);
