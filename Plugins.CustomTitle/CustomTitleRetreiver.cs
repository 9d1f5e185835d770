/*
 * Turns a tracked application's window title into a document by running regex rules from a local
 * and a common tab-separated rules file. GetDocument reads the Rules property, whose first read
 * resolves the local file path and starts a watcher on that file. A change event clears the loaded
 * rules, so the next call re-reads both files. For the first rule that yields a non-empty group,
 * the document name may be replaced by a jump-list lookup, and the result may be cached per
 * application. One lock guards rule loading, the cache and watcher shutdown.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.IO;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string commonRulesDir;
        private readonly string localRulesDir;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache cache;
        private string commonRulesFilePath;
        private string localRulesFilePath;
        private CustomTitleFileWatcher watcher;
        /// <summary>
        /// Null means not yet loaded; FileChanged resets it to null so the next GetDocument parses
        /// the files again.
        /// </summary>
        private RuleEntry[] rules;
        private readonly object allTitleRulesLock = new object();

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir,
            JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.cache = new RecentFileCache();
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        /// <summary>
        /// localRulesFilePath is set before StartWatchers runs, so the read of this property inside
        /// StartWatchers returns the path instead of recursing. Only this local file is watched.
        /// </summary>
        private string AllTitleRuleFilePath
        {
            get
            {
                if (this.localRulesFilePath == null)
                {
                    this.localRulesFilePath = this.GetLocalRulesFilePath();
                    this.StartWatchers();
                }

                return this.localRulesFilePath;
            }
        }

        /// <summary>
        /// Computed once and never watched, so edits to the common file are only picked up when a
        /// change to the local file clears the rules.
        /// </summary>
        private string CommonTitleRuleFilePath => this.commonRulesFilePath ?? (this.commonRulesFilePath = this.GetCommonRulesFilePath());

        /// <summary>
        /// Local rules come first and are tried first. RuleEntry does not override Equals, so Union
        /// compares by reference and, with fresh objects from each parse, keeps every entry.
        /// </summary>
        private RuleEntry[] Rules => this.rules ?? (this.rules =
            ParseRetreiverFile(AllTitleRuleFilePath)
                .Union(ParseRetreiverFile(CommonTitleRuleFilePath))
                .ToArray());

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, "AllTitlesRule.ocr");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, "AllTitlesRule.ocr");
        }

        /// <summary>
        /// Serves a cached result when one exists. Otherwise it tries rules whose process name
        /// matches case-insensitively, in order, and returns the first rule's result with a
        /// non-empty group. It returns null when no rule yields a group.
        /// </summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (allTitleRulesLock)
            {
                if (Rules != null)
                {
                    var cachedValue = cache.GetOrClearFromCache(application);
                    if (cachedValue != null)
                        return cachedValue;
                    foreach (var rule in Rules.Where(q => string.Equals(application.ProcessName, q.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        string parsedDocumentFolder = "";
                        string parsedDocumentName = "";
                        // With a replacement, the whole title goes through Regex.Replace, and text
                        // outside the match is kept. For example, title "Report.docx - Word" with
                        // pattern "(.*) - Word" and replacement "$1" gives "Report.docx". If the
                        // pattern does not match, the rule is skipped.
                        if (rule.GroupReplacement != null)
                        {
                            if (!TransformByRegexp(application.WindowTitle, rule.GroupTitlePattern,
                                rule.GroupReplacement, out string parsedDocumentFolderReplaced))
                                continue;
                            parsedDocumentFolder = parsedDocumentFolderReplaced;
                        }
                        else
                        {
                            var match = Regex.Match(application.WindowTitle,
                                rule.GroupTitlePattern);
                            // Uses the first capture group that is non-empty after trimming. With
                            // no match or no groups, the folder stays empty and the check further
                            // down skips the rule.
                            if (match.Success && match.Groups.Count >= 2)
                            {
                                for (int i = 1; i < match.Groups.Count; ++i)
                                {
                                    parsedDocumentFolder = match.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(parsedDocumentFolder))
                                        break;
                                }
                            }
                        }

                        // A name replacement that fails to match skips the whole rule, even when a
                        // group was found. With no name pattern, the name is the group.
                        if (rule.NameTitlePattern != null)
                        {
                            if (rule.NameReplacement != null)
                            {
                                if (!TransformByRegexp(application.WindowTitle, rule.NameTitlePattern,
                                    rule.NameReplacement, out string parsedDocumentNameReplaced))
                                {
                                    continue;
                                }
                                parsedDocumentName = parsedDocumentNameReplaced;
                            }
                            else
                            {
                                var match = Regex.Match(application.WindowTitle,
                                    rule.NameTitlePattern);
                                if (match.Success && match.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < match.Groups.Count; ++i)
                                    {
                                        parsedDocumentName = match.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(parsedDocumentName))
                                            break;
                                    }
                                }
                            }
                        }
                        else
                            parsedDocumentName = parsedDocumentFolder;
                        
                        if (!string.IsNullOrEmpty(parsedDocumentFolder))
                        {
                            DocumentInfo di;

                            // ProcessId.Value requires the application to carry a process id here.
                            // A file name found in the jump list takes precedence over the name
                            // parsed from the title.
                            if (this.jumpListRecentFileRetriever.IsEnabled)
                            {
                                var jumpListResult = jumpListRecentFileRetriever.GetRecentFilePathDocument(parsedDocumentFolder, application.ProcessId.Value);
                                var jumpListRecentFileName = jumpListResult.lastModifiedFullName;
                                var jumpListRetryExceeded = jumpListResult.jumpListFoundExceedRetryLimit;
                                di = new DocumentInfo()
                                {
                                    DocumentGroupName = parsedDocumentFolder,
                                    DocumentName = jumpListRecentFileName ?? parsedDocumentName,
                                    DocumentType = CustomTitlePluginHelper.ComputerDocumentTypePath
                                };
                                // The result is cached only once the lookup reports its retry
                                // limit was exceeded. It is then cached if a file was found or if
                                // the cache's own check returns true. Until then, each call
                                // repeats the jump-list lookup.
                                if (jumpListRetryExceeded)
                                {
                                    if (jumpListRecentFileName != null
                                        || cache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        cache.Cache(application, di);
                                    }
                                }
                            }
                            else
                            {
                                // Without jump lists the title-derived result is final, so it is
                                // cached straight away.
                                di = new DocumentInfo()
                                {
                                    DocumentGroupName = parsedDocumentFolder,
                                    DocumentName = parsedDocumentName,
                                    DocumentType = CustomTitlePluginHelper.ComputerDocumentTypePath
                                };
                                cache.Cache(application, di);
                            }
                            return di;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The evaluator counts matches while m.Result expands substitutions such as $1. value is
        /// the full title with every match replaced, and the method returns true when at least one
        /// match occurred.
        /// </summary>
        private bool TransformByRegexp(string title, string regexp, string replace, out string value)
        {
            int replaceCounter = 0;
            value = Regex.Replace(title, regexp, m =>
            {
                replaceCounter++;
                return m.Result(replace);
            });
            return replaceCounter > 0;
        }

        /// <summary>
        /// Taken under the lock so shutdown cannot interleave with GetDocument or FileChanged.
        /// </summary>
        public void Dispose()
        {
            lock (allTitleRulesLock)
            {
                StopWatchers();
            }
        }

        /// <summary>
        /// Stopping first detaches any earlier handler, so FileChanged is never subscribed twice.
        /// Failures are logged and rules still load, just without reloading on change.
        /// </summary>
        private void StartWatchers()
        {
            try
            {
                StopWatchers();
                if (watcher == null)
                    watcher = new CustomTitleFileWatcher(AllTitleRuleFilePath);
                watcher.Changed += FileChanged;
                watcher.Start();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Unsubscribes before stopping so no change event reaches FileChanged after the watcher is
        /// released.
        /// </summary>
        private void StopWatchers()
        {
            if (watcher != null)
            {
                watcher.Changed -= FileChanged;
                watcher.Stop();
                watcher = null;
            }
        }

        /// <summary>
        /// Only the rules are dropped; entries already in the cache stay until the cache itself
        /// clears them.
        /// </summary>
        private void FileChanged(object sender, EventArgs eventArgs)
        {
            lock (allTitleRulesLock)
            {
                this.rules = null;                
            }
        }

        /// <summary>
        /// A missing file leaves the content empty and yields no rules. Any exception, including
        /// one that persists through the retries, is logged and an empty array is returned, so a
        /// bad file disables its rules instead of failing GetDocument.
        /// </summary>
        private static RuleEntry[] ParseRetreiverFile(string filePath)
        {
            try
            {
                string fileContent = "";

                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filePath))
                        fileContent = File.ReadAllText(filePath, Encoding.UTF8);
                });

                // Lines split on Environment.NewLine, so a file using other line endings reads as
                // a single line. Comment lines and lines with fewer than two tab fields are
                // dropped. Columns used: 0 process, 1 group pattern, 3 name pattern, 5 name
                // replacement, 6 group replacement; columns 2 and 4 are not read. For example,
                // "notepad\t(.*) - Notepad" gives a rule with only a process name and a group
                // pattern.
                return fileContent.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(q => !q.StartsWith(CustomTitlePluginHelper.CommentLineStartMaker) && q.Split('\t').Length > 1).Select(q =>
                    {
                        var items = q.Split('\t');
                        return new RuleEntry()
                        {
                            ProcessName = items[0].Trim(),
                            GroupTitlePattern = items[1].Trim(),
                            NameTitlePattern = CustomTitleRetreiver.GetRulePart(items, 3),
                            GroupReplacement = CustomTitleRetreiver.GetRulePart(items, 6),
                            NameReplacement = CustomTitleRetreiver.GetRulePart(items, 5),
                        };
                    }).ToArray();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return new RuleEntry[0];
            }
        }

        private class RuleEntry
        {
            public string ProcessName { get; set; }
            public string GroupTitlePattern { get; set; }
            public string NameTitlePattern { get; set; }
            public string GroupReplacement { get; set; }
            public string NameReplacement { get; set; }
        }

        /// <summary>
        /// Returns null when the column is absent or blank after trimming, so an empty column means
        /// the option is unset rather than an empty pattern or replacement.
        /// </summary>
        internal static string GetRulePart(string[] items, int index)
        {
            if (items.Length <= index)
                return null;
            var replace = items[index]?.Trim();
            if (replace != null && !string.IsNullOrEmpty(replace))
                return replace;
            return null;
        }
    }
}
