namespace Plugins.CustomTitle;

/// <summary>
/// Values the rule parser and the title retriever share.
/// </summary>
public static class CustomTitlePluginHelper
{
    /// <summary>The document type of every document the rules give: a file or folder on this computer.</summary>
    public const string ComputerDocumentTypePath = "ComputerPath";

    /// <summary>A rule-file line that starts with this is a comment.</summary>
    public const string CommentLineStartMaker = "#";
}
