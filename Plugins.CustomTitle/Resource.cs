using System;

namespace Plugins.CustomTitle;

/// <summary>
/// Text the plug-in writes to disk.
/// </summary>
public static class Resource
{
    /// <summary>
    /// The starting content of a local rule file: comment lines only, so it gives no rules. Columns
    /// are counted from 1 here; the parser counts them from 0.
    /// </summary>
    public static string InitialCustomRules { get; } = string.Join(Environment.NewLine,
        "# Custom title rules: one rule a line, columns separated by a tab; lines starting with # are comments.",
        "# Column 1: process name, e.g. notepad.",
        "# Column 2: regular expression matched against the window title that gives the document group.",
        "#   Without column 7 the group is the first capture group that is not empty; a rule whose group is empty does not apply.",
        "# Column 3: not read.",
        "# Column 4: regular expression matched against the window title that gives the document name (optional: without it the name is the group).",
        "#   Without column 6 the name is the first capture group that is not empty.",
        "# Column 5: not read.",
        "# Column 6: replacement for the name expression, e.g. $1 (optional).",
        "# Column 7: replacement for the group expression, e.g. $1 (optional).",
        "");
}
