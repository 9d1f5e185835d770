/*
 * Drives the custom-title plug-in with document commands and checks the line it prints, using a
 * rule file of tab-separated fields. Some tests start a private host on a fresh data folder and
 * read its whole output once that host is disposed. Others append rules to the shared host's file
 * and poll until the file watcher applies the edit. The jump-list tests redirect the application
 * data folder and switch the host setting around their action, then restore both.
 */
using Host;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

[Collection("host")]
public class CustomTitleTests
{
    /// <summary>
    /// The plug-in's retriever prints this prefix before its answer, so its presence or absence is
    /// what most assertions test.
    /// </summary>
    private const string Answer = "CustomTitleRetreiver:";
    private readonly HostFixture host;

    public CustomTitleTests(HostFixture host) => this.host = host;

    [Fact]
    public void TitleMatchedByALocalRuleWithGroupPatternAndNameReplacementGivesThatDocument()
    {
        // The fields are program, group pattern, empty, name pattern, empty and name replacement.
        // On the title "march.txt - Accounts" the group capture gives "Accounts", and the name
        // capture "march" becomes "file march" through $1.
        var dataDir = NewDataDir("ledger\t- (\\w+)$\t\t(\\w+)\\.txt - \\w+\t\tfile $1");

        var printed = RunOwnHost(dataDir, "document ledger 10 march.txt - Accounts");

        Assert.Equal($"{Answer} group=\"Accounts\" name=\"file march\" type=\"{CustomTitlePluginHelper.ComputerDocumentTypePath}\"{Environment.NewLine}", printed);
    }

    [Fact]
    public void EditOfTheLocalRuleFileIsPickedUpWithoutRestart()
    {
        // Every rule appended to the shared host's file stays there for later tests, so each such
        // test uses a program name of its own.
        Assert.DoesNotContain(Answer, host.Run("document scribe 11 draft - Scribe"));

        AddRule("scribe\t(\\w+) - Scribe");

        Assert.Contains($"{Answer} group=\"draft\" name=\"draft\"", AskUntilAnswered("document scribe 11 draft - Scribe"));
    }

    /// <summary>
    /// A legacy file moves into a missing or still-default local file and is deleted. With neither
    /// file, the default content is written. A local file that was already edited ("mine") wins,
    /// and the legacy file is left in place.
    /// </summary>
    [Theory]
    [InlineData("custom", null, "custom", false)]
    [InlineData("default", null, "default", false)]
    [InlineData(null, null, "default", false)]
    [InlineData("custom", "default", "custom", false)]
    [InlineData("custom", "mine", "mine", true)]
    public void AtStartTheLegacyRuleFileMovesOrGoesAndTheLocalFileIsCreated(string? legacy, string? local, string expectedLocal, bool legacyKept)
    {
        var dataDir = NewDataDir(Content(local));
        var legacyPath = Path.Combine(dataDir, "custom_rules_local.txt");
        if (legacy != null)
            File.WriteAllText(legacyPath, Content(legacy));

        RunOwnHost(dataDir);

        Assert.Equal(Content(expectedLocal), File.ReadAllText(RulesFile(dataDir)));
        Assert.Equal(legacyKept, File.Exists(legacyPath));
    }

    [Fact]
    public void WithJumpListSupportOnTheNameIsTheRecentFilesFullPath()
    {
        WithJumpLists(jumpLists =>
        {
            File.WriteAllText(Path.Combine(jumpLists, "a.automaticDestinations-ms"),
                "C:\\Old\\report.txt\t2024-01-01T10:00:00Z\nC:\\Docs\\other.txt\t2024-09-01T10:00:00Z\n");
            File.WriteAllText(Path.Combine(jumpLists, "b.automaticDestinations-ms"), "C:\\Docs\\report.txt\t2024-05-01T10:00:00Z\n");
            AddRule("jumppad\t(\\S+) - JumpPad");

            Assert.Contains($"{Answer} group=\"report.txt\" name=\"C:\\Docs\\report.txt\"", AskUntilAnswered("document jumppad 12 report.txt - JumpPad"));
        });
    }

    [Fact]
    public void AJumpListIsReadAgainWhenItsFileChangesAndANameWithNoEntryKeepsTheTitlesName()
    {
        WithJumpLists(jumpLists =>
        {
            var list = Path.Combine(jumpLists, "c.automaticDestinations-ms");
            File.WriteAllText(list, "C:\\A\\plan.txt\t2024-01-01T10:00:00Z\n");
            AddRule("planner\t(\\S+) - Planner");
            Assert.Contains("name=\"C:\\A\\plan.txt\"", AskUntilAnswered("document planner 13 plan.txt - Planner"));

            File.WriteAllText(list, "C:\\A\\plan.txt\t2024-01-01T10:00:00Z\nC:\\B\\plan.txt\t2024-02-01T10:00:00Z\n");
            // Moves the write time a minute ahead, so the change shows in the file's time even
            // when both writes land on the same timestamp.
            File.SetLastWriteTimeUtc(list, DateTime.UtcNow.AddMinutes(1));

            // C:\B\plan.txt is now the newer entry for plan.txt. The next line's idea.txt has no
            // entry, so its name stays as captured from the title.
            Assert.Contains("name=\"C:\\B\\plan.txt\"", host.Run("document planner 14 plan.txt - Planner"));
            Assert.Contains("name=\"idea.txt\"", host.Run("document planner 14 idea.txt - Planner"));
        });
    }

    [Theory]
    [InlineData("pad\t(\\w+)\\.txt", "untitled", null)]
    [InlineData("#pad\t(\\w+)", "notes", null)]
    [InlineData("pad\t(\\w+)\\.(\\w+)\t\t\t\t\t$2:$1", "notes.txt", "group=\"txt:notes\" name=\"txt:notes\"")]
    [InlineData("pad\t- (\\w+)$\t\t(z)?(\\w+)\\.txt", "notes.txt - Work", "group=\"Work\" name=\"notes\"")]
    [InlineData("pad\t(z*)\n PAD \t(\\w+)", "notes", "group=\"notes\" name=\"notes\"")]
    public void RulesOfTheRuleFile(string rules, string title, string? expected)
    {
        var printed = RunOwnHost(NewDataDir(rules.Replace("\n", Environment.NewLine)), $"document pad 15 {title}");

        // The cases expect no answer when the pattern does not match and none for a rule line
        // starting with #. With no name pattern, the replacement $2:$1 fills both group and name.
        // With (z)? left unmatched, the name comes from the capture that matched. A rule whose
        // pattern matches only empty text is passed over, and the next rule, " PAD ", still
        // matches program pad.
        if (expected == null)
            Assert.DoesNotContain(Answer, printed);
        else
            Assert.Contains($"{Answer} {expected}", printed);
    }

    /// <summary>"default" stands for the content the plug-in writes to a new local rule file.</summary>
    private static string Content(string? name) => name == "default" ? Resource.InitialCustomRules : name;

    private static string RulesFile(string dataDir) => Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "AllTitlesRule.ocr");

    /// <summary>A data folder of its own, holding a local rule file with this content if any.</summary>
    private static string NewDataDir(string? rules)
    {
        var dataDir = Directory.CreateTempSubdirectory("custom-title").FullName;
        if (rules != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RulesFile(dataDir)));
            File.WriteAllText(RulesFile(dataDir), rules);
        }
        return dataDir;
    }

    /// <summary>Starts a host with this plug-in alone over the data folder and runs the commands.</summary>
    private static string RunOwnHost(string dataDir, params string[] commands)
    {
        var output = new StringWriter();
        using (var own = new PluginHost(dataDir, output, "Plugins.CustomTitle"))
            foreach (var command in commands)
                own.Execute(command);
        return output.ToString();
    }

    private void AddRule(string rule) => File.AppendAllText(RulesFile(host.DataDir), rule + Environment.NewLine);

    /// <summary>The file watcher tells of an edit a moment later, so this asks again for a while.</summary>
    private string AskUntilAnswered(string command)
    {
        var printed = host.Run(command);
        // Tries at most 50 more times, 100 ms apart, which is about five seconds. The last output
        // is returned even without an answer, so the caller's assertion shows it.
        for (var i = 0; i < 50 && !printed.Contains(Answer); i++)
        {
            Thread.Sleep(100);
            printed = host.Run(command);
        }
        return printed;
    }

    /// <summary>
    /// Points the user's application data folder at a folder of its own (XDG_CONFIG_HOME where the
    /// runtime reads it) and turns jump-list support on, for the action only.
    /// </summary>
    private void WithJumpLists(Action<string> action)
    {
        var appData = Directory.CreateTempSubdirectory("custom-title-appdata").FullName;
        var jumpLists = Directory.CreateDirectory(Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations")).FullName;
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        try
        {
            // Switched on before the action and off again in finally, together with restoring the
            // variable and deleting the folder, so a failed assertion leaves the shared host as it
            // was.
            host.Run("set jump_list_app_support_enabled true");
            action(jumpLists);
        }
        finally
        {
            host.Run("set jump_list_app_support_enabled false");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            Directory.Delete(appData, true);
        }
    }
}
