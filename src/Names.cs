using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriMex.Core;

/// <summary>
/// Разбор сырых имён провайдера. Везде одинаково (карточка, плеер, сведения,
/// поиск): теги, качество и год не заслоняют название.
/// </summary>
public static class Names
{
    // Тег провайдера: префикс из маркерованных сегментов «| ru |», «┃ En ┃».
    static readonly Regex TagPrefix = new(
        @"^\s*(?:[|┃\[]\s*[^|┃\]]{1,24}\s*[|┃\]]\s*)+",
        RegexOptions.Compiled);
    static readonly Regex YearParen =
        new(@"[(\[]((?:19|20)\d{2})[)\]]", RegexOptions.Compiled);
    // Год без скобок: «…2010 - 4K|HDRR».
    static readonly Regex YearDash =
        new(@"\s+-\s+((?:19|20)\d{2})(?=\s*(?:-|$))", RegexOptions.Compiled);
    // Метка качества — только в хвосте: «- 4K|3D», «WEB-DL 2160p.pro».
    // Посреди названия («4K UHD - Интерстеллар») не трогаем.
    static readonly Regex Quality = new(
        @"(?i)\s*(?:-\s*)?\b(4K|UHD|HDR|HEVC|H265)\b\s*$",
        RegexOptions.Compiled);
    static readonly Regex Noise = new(@"[⏺ʳᵉᶜ]+", RegexOptions.Compiled);
    static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.Compiled);
    static readonly Regex Uhd = new(@"(?i)\b(4K|UHD|2160P)\b", RegexOptions.Compiled);
    static readonly Regex Hdr = new(@"(?i)\bHDR\b", RegexOptions.Compiled);

    // Разбор одного имени повторяется много раз за рендер — кэш обязателен.
    public sealed record Parsed(
        string Clean, string? Tag, string? Year, IReadOnlyList<string> Badges);

    static readonly ConcurrentDictionary<string, Parsed> Cache = new();
    static readonly char[] TagTrim = { '|', '┃', '[', ']', ' ', '\t' };

    public static Parsed Parse(string name)
    {
        // Cache is keyed by the raw name, so identical provider strings are parsed once until the
        // cache is cleared.
        if (Cache.TryGetValue(name, out var hit)) return hit;

        var text = TagPrefix.Replace(name, "");
        text = YearParen.Replace(text, "");
        text = YearDash.Replace(text, "");
        text = Noise.Replace(text, "");
        // «4K - Интерстеллар - HDR·HDRR»: снять подряд идущие хвосты
        // качества вместе с разделяющими «- »/«·».
        for (var pass = 0; pass < 2; pass++)
        {
            // Two passes strip stacked tails like "- HDR - 4K"; a single Replace leaves the inner
            // label once the outer one and its dash are gone.
            text = Quality.Replace(text, "").Trim();
            text = text.TrimEnd('-', '·', ' ');
        }
        var clean = Spaces.Replace(text, " ").Trim();
        // If stripping removed everything, for example a name made only of tag and quality labels,
        // fall back to the trimmed raw name so the title is never empty.
        if (clean.Length == 0) clean = name.Trim();

        string? tag = null;
        // The tag is taken from the original name, because text already had the prefix removed.
        var m = TagPrefix.Match(name);
        if (m.Success)
        {
            // Последний маркерованный сегмент несёт тег и у двойной разметки
            // «ᴬⱽᴼ | EN | › HDRip-AVC › RU · Советский».
            var raw = m.Value.Trim().Trim(TagTrim);
            // For "| RU || EN |" or "[RU] [EN]" only the text after the last marker is kept, giving "EN".
            var cut = raw.LastIndexOfAny(new[] { '|', '┃', '[', ']' });
            if (cut >= 0) raw = raw[(cut + 1)..];
            raw = raw.Trim(TagTrim);
            tag = raw.Length == 0 ? null : raw;
        }

        // Год — только в скобках или после « - »: хвостовое «, 2015» не считается,
        // иначе «Операция «Ы», Очень интересный фильм, 2015» или
        // «Инопланетное вторжение: Битва за Лос-Анджелес (2011)» разбирались бы неверно.
        var year = YearParen.Match(name);
        // The bracketed year wins; the dash form is only tried when no bracketed year exists.
        if (!year.Success) year = YearDash.Match(name);
        string? yearValue = year.Success ? year.Groups[1].Value : null;

        var badges = new List<string>();
        // Badges are read from the full raw name, so a quality label in the middle of the title
        // still yields a badge even though Clean keeps it.
        if (Uhd.IsMatch(name)) badges.Add("4K");
        if (Hdr.IsMatch(name)) badges.Add("HDR");

        var result = new Parsed(clean, tag, yearValue, badges);
        // Clearing everything past 6000 entries bounds memory without eviction bookkeeping; parses
        // after that just repopulate it.
        if (Cache.Count > 6000)
        {
            Cache.Clear();
        }
        Cache[name] = result;
        return result;
    }

    public static string Clean(string name) => Parse(name).Clean;
    public static string? Tag(string name) => Parse(name).Tag;
    public static string? Year(string name) => Parse(name).Year;
    public static IReadOnlyList<string> Badges(string name) => Parse(name).Badges;

    /// <summary>
    /// Ключ поиска: без диакритики и в нижнем регистре.
    /// FormD режет «й» на «и»+комбинирующий знак; одного
    /// ToLowerInvariant мало, «й» (U+0439) и «й» из «и»+U+0306 не равны
    /// по ординалу.
    /// </summary>
    public static string SearchKey(string text)
    {
        var d = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d)
        {
            // Dropping nonspacing marks after FormD turns "й" into "и" and "ё" into "е", so both
            // spellings search alike.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }
}
