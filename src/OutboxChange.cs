using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyriMex.Core;

/// <summary>
/// 클라이언트가 보내는 동기화 변경 1건.
/// </summary>
public sealed record OutboxChange(string Kind, string ItemKey, JsonObject? Data, long UpdatedAt, bool Deleted);
