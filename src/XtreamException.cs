using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriMex.Core;

/// Thrown with a code the UI reads.
public sealed class XtreamException(string message, string code = "generic", int? status = null) : Exception(message)
{
    /// <summary>
    /// A code the UI can branch on, "generic" unless given. Status stays null when not supplied.
    /// </summary>
    public string Code { get; } = code;
    public int? Status { get; } = status;
}
