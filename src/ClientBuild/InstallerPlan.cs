using System.Text.RegularExpressions;

namespace CalreTra.App.ClientBuild;

/// <summary>
/// One file the installer copies. <paramref name="Tome"/> is the archive path the
/// rule sits under, <paramref name="Source"/> the input it reads,
/// <paramref name="Container"/> the pack it is repacked into (none when it is
/// written out as a file of its own) and <paramref name="Target"/> the name it
/// gets there; <paramref name="Ogg"/> marks a rule of type ogg.
/// </summary>
internal sealed record InstallerFile(string Tome, string Source, string Container, string Target, bool Ogg);

/// <summary>
/// installer/InstallerFileList/InstallerFileList.xml. The plan is the <c>repack</c>
/// rules of the archives for the user target, kept in the order the list gives
/// them: a later rule for the same container and target replaces the earlier one
/// only where its <c>repack_into</c> says <c>conflict="replace"</c>, and anything
/// whose condition fails is left out.
/// </summary>
internal static partial class InstallerPlan
{
    /// <summary>The file list's place under the installer folder.</summary>
    public const string FileListName = @"InstallCD\InstallerFileList\InstallerFileList.xml";

    /// <summary>
    /// The <c>repack</c> rules whose conditions hold for <paramref name="locale"/>,
    /// in the order the list gives them, read from <paramref name="fileList"/>.
    /// </summary>
    public static IReadOnlyList<InstallerFile> Read(Stream fileList, string locale)
    {
        // The symbols an if can test for this locale; with "de" the set holds install-de,
        // FullInstallLK-install-de and Primary-install-de.
        var conditions = new HashSet<string>(StringComparer.Ordinal)
        {
            "Win32", "FullInstallLK",
            "install-" + locale, "FullInstallLK-install-" + locale, "Primary-install-" + locale,
        };
        var symbols = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ProductLocaleCode"] = locale,
        };
        // Keys are the container and the upper-cased target, so two rules naming one file in
        // different case meet the same slot.
        var positions = new Dictionary<(string Container, string Target), int>();
        var rules = new List<InstallerFile>();
        var scopes = new Stack<Frame>();
        // The root frame counts and answers true, so top-level content is read as if under a
        // passed if.
        scopes.Push(new Frame("", true, true, true));
        string? path = null;
        string? repackInto = null;
        string? target = null;
        bool repackFile = false;
        bool replace = false;

        using var xml = System.Xml.XmlReader.Create(fileList, new System.Xml.XmlReaderSettings
        {
            IgnoreComments = true,
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
        });
        while (xml.Read())
        {
            // Every element that was not empty pushed a frame, so each close pops exactly its own
            // and clears the state it set.
            if (xml.NodeType == System.Xml.XmlNodeType.EndElement)
            {
                var closed = scopes.Pop();
                if (closed.Name == "archive") path = null;
                else if (closed.Name == "target") target = null;
                else if (closed.Name == "repack_into") { repackInto = null; repackFile = false; }
                continue;
            }
            if (xml.NodeType != System.Xml.XmlNodeType.Element) continue;
            var parent = scopes.Peek();
            var name = xml.Name;

            // A then or else is judged from the if around it: Outer says whether that if itself
            // counted, Condition what it decided. Any other element just inherits whether its
            // parent counts.
            Frame scope = name switch
            {
                "if" => new Frame(name, parent.Active && Evaluate(xml, conditions), parent.Active, Evaluate(xml, conditions)),
                "then" => new Frame(name, parent.Outer && parent.Condition, parent.Outer, parent.Condition),
                "else" => new Frame(name, parent.Outer && !parent.Condition, parent.Outer, parent.Condition),
                _ => new Frame(name, parent.Active, parent.Active, true),
            };

            if (scope.Active)
            {
                switch (name)
                {
                    case "replace":
                        var symbol = xml.GetAttribute("symbol");
                        if (symbol is not null) symbols[symbol] = Expand(xml.GetAttribute("with") ?? "", symbols);
                        break;
                    case "archive":
                        path = Expand(xml.GetAttribute("path") ?? "", symbols);
                        break;
                    case "target":
                        target = xml.GetAttribute("location");
                        break;
                    case "repack_into":
                        repackFile = xml.GetAttribute("type") == "file";
                        repackInto = xml.GetAttribute("type") == "mpq"
                            ? Expand(xml.GetAttribute("container") ?? "", symbols)
                            : null;
                        replace = xml.GetAttribute("conflict") == "replace";
                        break;
                    case "repack":
                        // Rules outside an archive, outside the user target, or under a
                        // repack_into that is neither mpq nor file are skipped, not treated as
                        // errors.
                        if (path is null || target != "user" || (repackInto is null && !repackFile)) break;
                        var source = Expand(xml.GetAttribute("input0") ?? "", symbols);
                        var to = Expand(xml.GetAttribute("to") ?? "", symbols);
                        if (source.Length == 0 || to.Length == 0)
                            throw new InvalidDataException("The installer file list has an incomplete entry.");
                        var rule = new InstallerFile(path, source, repackInto!, to, xml.GetAttribute("type") == "ogg");
                        // For a file-type repack_into the container is null, so all such targets
                        // share one key space.
                        if (positions.TryGetValue((Container: repackInto!, Target: to.ToUpperInvariant()), out int existing))
                        {
                            // Without conflict="replace" the first rule for a slot stays and later
                            // ones are dropped, keeping the first one's place in the order.
                            if (replace) rules[existing] = rule;
                        }
                        else
                        {
                            positions[(Container: repackInto!, Target: to.ToUpperInvariant())] = rules.Count;
                            rules.Add(rule);
                        }
                        break;
                }
            }

            // A self-closing element gets no EndElement, so it is never pushed; a self-closing
            // repack_into is reset here since no close would do it.
            if (!xml.IsEmptyElement) scopes.Push(scope);
            else if (name == "repack_into") { repackInto = null; repackFile = false; }
        }

        return rules;
    }

    /// <summary>
    /// The <c>if</c>'s verdict, which its condition attributes decide from left to
    /// right: an <c>or_</c> one joins onto what went before by or, an <c>and_</c>
    /// one by and, and a bare one starts over; a <c>true_condition</c> holds when
    /// its symbol is in the set and a <c>false_condition</c> when it is not. An
    /// <c>if</c> with no condition at all is an error in the list.
    /// </summary>
    private static bool Evaluate(System.Xml.XmlReader reader, HashSet<string> conditions)
    {
        bool? value = null;
        if (reader.MoveToFirstAttribute())
        {
            do
            {
                var match = ConditionAttribute().Match(reader.Name);
                if (!match.Success) continue;
                // A true_condition is met when its symbol is in the set, a false_condition when it
                // is not.
                bool met = conditions.Contains(reader.Value) == (match.Groups[2].Value == "true");
                value = match.Groups[1].Value switch
                {
                    "or_" => value == true || met,
                    "and_" => value != false && met,
                    _ => met,
                };
            } while (reader.MoveToNextAttribute());
            // Leaves the reader back on the element so the caller's IsEmptyElement and
            // GetAttribute still refer to the if.
            reader.MoveToElement();
        }
        return value ?? throw new InvalidDataException("The installer file list has a condition without a test.");
    }

    /// <summary>The <c>{Name}</c>s in <paramref name="text"/>, answered by the symbol they name or left as they stand.</summary>
    private static string Expand(string text, Dictionary<string, string> symbols) =>
        SymbolPattern().Replace(text, match => symbols.TryGetValue(match.Groups[1].Value, out string? value) ? value : match.Value);

    /// <summary>
    /// Trailing digits let one element carry several tests, read in attribute order.
    /// </summary>
    [GeneratedRegex(@"^(or_|and_)?(true|false)_condition\d*$")]
    private static partial Regex ConditionAttribute();

    [GeneratedRegex(@"\{([A-Za-z0-9]+)\}")]
    private static partial Regex SymbolPattern();

    /// <summary>An open element: whether its content counts, whether the one around it does, and what its <c>if</c> decided.</summary>
    private sealed record Frame(string Name, bool Active, bool Outer, bool Condition);
}
