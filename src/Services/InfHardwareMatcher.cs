using System.IO;
using System.Text;

namespace FendeDor.Services;

/// <summary>
/// Finds which INF lists a device: every hardware and compatible ID of an INF's model sections,
/// and a match rule that also accepts a less specific form of a device's ID.
/// </summary>
public static class InfHardwareMatcher
{
    /// <summary>
    /// Every ID in the model sections that [Manufacturer] names, with each of their target
    /// decorations, e.g. "NVIDIA_Devices" and "NVIDIA_Devices.NTamd64.10.0...16299". The set ignores
    /// case. IOException for a file that can't be read.
    /// </summary>
    public static IReadOnlySet<string> readHardwareIds(string infPath) => readHardwareIds(new InfFile(infPath));

    internal static IReadOnlySet<string> readHardwareIds(InfFile inf)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var model in inf.models()) ids.UnionWith(model.Ids);
        return ids;
    }

    /// <summary>
    /// True when ids holds the term or a less specific form of it, ignoring case: the term
    /// "PCI\VEN_10DE&amp;DEV_2684&amp;SUBSYS_16F110DE&amp;REV_A1" matches an INF that lists
    /// "PCI\VEN_10DE&amp;DEV_2684&amp;SUBSYS_16F110DE".
    /// </summary>
    public static bool matches(string term, IReadOnlySet<string> ids)
    {
        term = term.Trim();
        if (ids.Contains(term)) return true;
        for (var at = term.LastIndexOf('&'); at > 0; at = term.LastIndexOf('&', at - 1))
            if (ids.Contains(term[..at])) return true;
        return false;
    }
}

/// <summary>
/// An INF file read into sections of logical lines: comments outside quotes removed, "\" line
/// continuations joined. Values come back unquoted with %key% replaced from [Strings].
/// </summary>
internal sealed class InfFile
{
    private readonly Dictionary<string, List<string>> sections = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> strings = new(StringComparer.OrdinalIgnoreCase);

    public InfFile(string path)
    {
        List<string>? current = null;
        var pending = "";
        foreach (var raw in read(path).Split('\n'))
        {
            var line = stripComment(raw).Trim();
            if (line.EndsWith('\\'))
            {
                pending += line[..^1];
                continue;
            }
            line = (pending + line).Trim();
            pending = "";
            if (line.Length == 0) continue;
            if (line[0] == '[' && line.IndexOf(']') is var end and > 0)
            {
                var name = line[1..end].Trim();
                if (!sections.TryGetValue(name, out current)) sections[name] = current = new();
                continue;
            }
            current?.Add(line);
        }
        if (sections.TryGetValue("Strings", out var texts))
            foreach (var text in texts)
                if (split(text, false) is { Key: { Length: > 0 } key, Values: [var value, ..] })
                    strings.TryAdd(key, value);
    }

    /// <summary>
    /// Each line of a section as key and values; a line without "=" has an empty key. A missing
    /// section gives nothing.
    /// </summary>
    public IEnumerable<(string Key, string[] Values)> lines(string section)
        => sections.TryGetValue(section, out var found) ? found.Select(line => split(line, true)) : [];

    /// <summary>
    /// Every model line of every section that [Manufacturer] names: the manufacturer's name, the
    /// install section and the IDs that follow it.
    /// </summary>
    public IEnumerable<(string Manufacturer, string Section, string[] Ids)> models()
    {
        foreach (var (manufacturer, values) in lines("Manufacturer"))
        {
            if (values.Length == 0 || values[0].Length == 0) continue;
            var names = values.Skip(1).Where(value => value.Length > 0).Select(value => values[0] + "." + value).Prepend(values[0]);
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (var (_, model) in lines(name))
                    if (model.Length >= 2)
                        yield return (manufacturer, model[0], model.Skip(1).Where(id => id.Length > 0).ToArray());
        }
    }

    /// <summary>
    /// UTF-16 and UTF-8 by their byte order mark, else UTF-8 when the bytes are valid, else ANSI.
    /// </summary>
    private static string read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try { return decode(bytes, new UTF8Encoding(false, true)); }
        catch (DecoderFallbackException) { return decode(bytes, Encoding.Latin1); }

        static string decode(byte[] bytes, Encoding encoding)
        {
            using var reader = new StreamReader(new MemoryStream(bytes), encoding, true);
            return reader.ReadToEnd();
        }
    }

    private static string stripComment(string line)
    {
        var quoted = false;
        for (var index = 0; index < line.Length; index++)
        {
            if (line[index] == '"') quoted = !quoted;
            else if (line[index] == ';' && !quoted) return line[..index];
        }
        return line;
    }

    /// <summary>
    /// Splits at the first "=" and at each "," outside quotes. E.g. %Dev% = Section, "A,B" gives
    /// the string for Dev, then ["Section", "A,B"]; "" inside quotes is one quote.
    /// </summary>
    private (string Key, string[] Values) split(string line, bool substitute)
    {
        var equals = find(line, '=', 0);
        var key = equals < 0 ? "" : unquote(line[..equals], substitute);
        var rest = equals < 0 ? line : line[(equals + 1)..];
        var values = new List<string>();
        for (int start = 0, comma; ; start = comma + 1)
        {
            comma = find(rest, ',', start);
            values.Add(unquote(comma < 0 ? rest[start..] : rest[start..comma], substitute));
            if (comma < 0) break;
        }
        return (key, values is [""] ? [] : values.ToArray());
    }

    private static int find(string text, char wanted, int start)
    {
        var quoted = false;
        for (var index = start; index < text.Length; index++)
        {
            if (text[index] == '"') quoted = !quoted;
            else if (text[index] == wanted && !quoted) return index;
        }
        return -1;
    }

    private string unquote(string text, bool substitute)
    {
        var result = new StringBuilder();
        var quoted = false;
        text = text.Trim();
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            if (c == '"')
            {
                if (quoted && index + 1 < text.Length && text[index + 1] == '"') { result.Append('"'); index++; }
                else quoted = !quoted;
            }
            else if (substitute && !quoted && c == '%' && text.IndexOf('%', index + 1) is var close and > 0)
            {
                // "%%" is a literal percent sign; an unknown key stays as written.
                var name = text[(index + 1)..close];
                result.Append(name.Length == 0 ? "%" : strings.TryGetValue(name, out var value) ? value : "%" + name + "%");
                index = close;
            }
            else result.Append(c);
        }
        return result.ToString().Trim();
    }
}
