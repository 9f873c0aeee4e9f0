using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiSrt.Helpers;

/// <summary>
/// Reads and rewrites the per-user settings file (<see cref="AppConfiguration.UserConfigPath"/>) that
/// <c>aisrt config set</c> and <c>aisrt setup</c> edit.
/// </summary>
public static class UserConfigStore
{
    /// <summary>Sets a value at a dotted key (<c>Translation:Provider</c>), creating sections on demand.</summary>
    public static void Set(string key, string value)
    {
        // An empty key, or one with an empty segment such as "Translation:" or "::", throws here
        // before the file is read, so a bad key never rewrites the file.
        var path = SplitKey(key);

        var root = Load();
        // The cast holds because Navigate with create returns the last object it reached, or the
        // root when the key has a single segment.
        var parent = (JsonObject)Navigate(root, path[..^1], create: true)!;

        // The existing property keeps its written case, so capitalization never multiplies.
        var existing = FindName(parent, path[^1]) ?? path[^1];
        parent[existing] = ToNode(value);

        Save(root);
    }

    /// <summary>Removes a key; the value from the files below takes over. Returns whether something was removed.</summary>
    public static bool Unset(string key)
    {
        var path = SplitKey(key);

        var root = Load();
        // A missing parent section, or one that is a value rather than an object, counts as
        // nothing removed, and the file is then not rewritten.
        if (Navigate(root, path[..^1], create: false) is not JsonObject parent || !Remove(parent, path[^1]))
        {
            return false;
        }

        Save(root);
        return true;
    }

    /// <summary>Every key the file sets, flattened to dotted keys with their values.</summary>
    public static IReadOnlyList<(string Key, string Value)> List()
    {
        var entries = new List<(string Key, string Value)>();
        Flatten(Load(), null, entries);
        return entries;
    }

    private static void Flatten(JsonObject node, string? prefix, List<(string, string)> entries)
    {
        foreach (var (name, child) in node)
        {
            // Nested objects come out as "Section:Name", the same colon form that Set and Unset
            // accept.
            var key = prefix is null ? name : $"{prefix}:{name}";
            if (child is JsonObject nested)
            {
                Flatten(nested, key, entries);
            }
            else if (child is not null)
            {
                // A JSON null is skipped. Arrays are shown as their JSON text, because only
                // objects are walked into.
                entries.Add((key, child is JsonValue value ? value.ToString() : child.ToJsonString()));
            }
        }
    }

    // ---- The dotted-key model ----
    private static string[] SplitKey(string key)
    {
        var segments = key.Split(':', StringSplitOptions.TrimEntries);
        // Split never returns zero segments, so the empty check falls to the per-segment test. " :
        // " trims down to two empty segments and is refused.
        if (segments.Length == 0 || segments.Any(segment => segment.Length == 0))
        {
            throw new ArgumentException($"'{key}' is not a configuration key (expected Section:Name).", nameof(key));
        }

        return segments;
    }

    /// <summary>
    /// Walks <c>Section:Name</c> case-insensitively (configuration keys are), keeping each level's own
    /// capitalization. When creating, a level holding something that is not an object is replaced.
    /// </summary>
    private static JsonNode? Navigate(JsonObject root, string[] path, bool create)
    {
        var node = root;
        foreach (var name in path)
        {
            var actual = FindName(node, name);
            if (actual is not null && node[actual] is JsonObject section)
            {
                node = section;
                continue;
            }

            if (!create)
            {
                // Without create, a non-object at this level is returned as it is. Unset then sees
                // a value, which is not a JsonObject, and reports false.
                return actual is null ? null : node[actual];
            }

            var created = new JsonObject();
            if (actual is not null)
            {
                // The differently cased name is removed first. Otherwise the new section, stored
                // under the caller's case, would sit beside the old value.
                node.Remove(actual);
            }

            node[name] = created;
            node = created;
        }

        return node;
    }

    /// <summary>
    /// The first property wins if the file holds two names that differ only in case.
    /// </summary>
    private static string? FindName(JsonObject node, string name) =>
        node.Select(property => property.Key).FirstOrDefault(key => key.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static bool Remove(JsonObject parent, string name)
    {
        var actual = FindName(parent, name);
        return actual is not null && parent.Remove(actual);
    }

    /// <summary>
    /// What <c>aisrt config set</c> writes: a boolean, a number where the text reads as one, otherwise the
    /// text as given.
    /// </summary>
    private static JsonNode? ToNode(string value)
    {
        var trimmed = value.Trim();
        // "true" and "False" become JSON booleans. The parse ignores case.
        if (bool.TryParse(trimmed, out var boolean))
        {
            return JsonValue.Create(boolean);
        }

        // "42" and "-7" become integers. "007" also parses, and is written as 7.
        if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
        {
            return JsonValue.Create(integer);
        }

        // A dot keeps plain notation, because "1E+07"-style output is legal JSON that nobody expects to find in a config file.
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && trimmed.Contains('.'))
        {
            return JsonValue.Create(number);
        }

        // The untrimmed text is stored, so surrounding spaces survive in string values.
        return JsonValue.Create(value);
    }

    // ---- File ----
    private static JsonObject Load()
    {
        var path = AppConfiguration.UserConfigPath;
        // A missing or blank file reads as an empty object, so the first Set creates the file.
        if (!File.Exists(path))
        {
            return new JsonObject();
        }

        var text = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(text))
        {
            return new JsonObject();
        }

        try
        {
            // Comments and trailing commas are accepted on read, but Save writes plain JSON, so
            // any comments are lost on the next write.
            return JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
                   {
                       CommentHandling = JsonCommentHandling.Skip,
                       AllowTrailingCommas = true,
                   }) as JsonObject
                   ?? throw new InvalidOperationException($"{path} does not hold a JSON object.");
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                $"{path} is not valid JSON ({exception.Message}). Fix or delete it, then try again.", exception);
        }
    }

    /// <summary>
    /// Writes indented JSON without a byte-order mark, through a temporary file and a move so an
    /// interrupted write cannot leave a truncated file behind.
    /// </summary>
    private static void Save(JsonObject root)
    {
        var path = AppConfiguration.UserConfigPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The temporary file sits beside the target, so the move stays on the same volume.
        var temp = path + ".tmp";
        using (var writer = new StreamWriter(temp, Utf8NoBom, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None }))
        {
            writer.Write(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\r\n");
        }

        File.Move(temp, path, overwrite: true);
    }

    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);
}
