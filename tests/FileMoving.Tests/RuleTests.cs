/*
 * Unit tests of the rule model, the rules engine, the file action executor, the root file factory
 * and the root folder watcher, run without the bus or a database. Matching and template cases all
 * use the metadata from File: id file1, a Lab property, name Data.csv, a fixed Created date and a
 * size of 100, with Source as the path. Files are written under a temporary Root folder, which the
 * class creates once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileMoving.Errors;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using Xunit;

namespace NationalInstruments.Skyline.FileMoving.Tests
{
    public class RuleTests
    {
        private const string Source = "/srv/Lab1/Data.csv";
        private static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "filemoving-rules-" + Guid.NewGuid().ToString("N"))).FullName;

        private static FileIngestionMetadata File(string name = "Data.csv")
        {
            // The Lab value has spaces around it; templates trim them, and Contains still finds
            // a:b inside it.
            var properties = new Dictionary<string, string> { ["Lab"] = " A:B " };
            if (name != null)
            {
                properties["Name"] = name;
            }
            return new FileIngestionMetadata { Id = "file1", Properties = properties, Created = new DateTime(2026, 3, 5), Size = 100 };
        }

        private static FileMovingRuleModel Rule(FileMetadataQuery query, string template = "x", bool deleteOriginal = false, string root = "root", bool replaceInvalidChars = false)
        {
            return new FileMovingRuleModel("id", "rule", query, root, template, FileExistsConflictResolutionOption.Overwrite, deleteOriginal, replaceInvalidChars, true);
        }

        [Theory]
        [InlineData(QueryOperator.Contains, "CS", true)]
        [InlineData(QueryOperator.DoesNotContain, "cs", false)]
        [InlineData(QueryOperator.IsExactly, ".CSV", true)]
        [InlineData(QueryOperator.IsNot, ".csv", false)]
        public void StringOperatorsIgnoreCase(QueryOperator operation, string value, bool matches)
        {
            // The extension compared is .csv. Contains CS and IsExactly .CSV both match it, so
            // case is ignored.
            var query = new FileMetadataQuery { ExtensionQuery = new StringQueryEntry { Value = value, Operation = operation } };

            Assert.Equal(matches, Rule(query).Matches(File(), Source));
        }

        [Theory]
        [InlineData(QueryOperator.IsExactly, 100, true)]
        [InlineData(QueryOperator.IsNot, 100, false)]
        [InlineData(QueryOperator.IsLess, 100, false)]
        [InlineData(QueryOperator.IsGreater, 99, true)]
        [InlineData(QueryOperator.IsLessOrEqual, 100, true)]
        [InlineData(QueryOperator.IsGreaterOrEqual, 101, false)]
        public void SizeAndDateOperatorsCompareTheFileWithTheValue(QueryOperator operation, int value, bool matches)
        {
            var size = new FileMetadataQuery { SizeMinQuery = new IntQueryEntry { Value = value, Operation = operation } };
            // The date is shifted by value − 100 days, so both queries pose the same comparison.
            // For example, with value 99 the date is one day before Created and the size is one
            // below 100, so IsGreater holds for both.
            var date = new FileMetadataQuery { StartDate = new DateQueryEntry { Value = new DateTime(2026, 3, 5).AddDays(value - 100), Operation = operation } };

            // The file's value is on the left: IsLess 100 asks whether 100 < 100 and fails;
            // IsGreaterOrEqual 101 asks whether 100 >= 101 and fails.
            Assert.Equal(matches, Rule(size).Matches(File(), Source));
            Assert.Equal(matches, Rule(date).Matches(File(), Source));
        }

        [Fact]
        public void CriteriaAreAnded()
        {
            var lab = new StringQueryEntry { Key = "Lab", Value = "a:b", Operation = QueryOperator.Contains };
            var missing = new StringQueryEntry { Key = "Missing", Value = "x", Operation = QueryOperator.IsNot };
            var extension = new StringQueryEntry { Value = ".csv", Operation = QueryOperator.IsExactly };
            var small = new IntQueryEntry { Value = 50, Operation = QueryOperator.IsLess };

            // An empty query matches any file.
            Assert.True(Rule(new FileMetadataQuery()).Matches(File(), Source));
            Assert.True(Rule(new FileMetadataQuery { PropertiesQuery = new List<StringQueryEntry> { lab }, ExtensionQuery = extension }).Matches(File(), Source));
            // One failing criterion rejects the rule: the extension matches, but 100 is not below
            // 50.
            Assert.False(Rule(new FileMetadataQuery { ExtensionQuery = extension, SizeMaxQuery = small }).Matches(File(), Source));
            // A property the file lacks fails even an IsNot criterion.
            Assert.False(Rule(new FileMetadataQuery { PropertiesQuery = new List<StringQueryEntry> { missing } }).Matches(File(), Source));
            // Without a Name property the extension query fails, although Source ends in .csv, so
            // the extension is taken from Name, not from the path.
            Assert.False(Rule(new FileMetadataQuery { ExtensionQuery = extension }).Matches(File(null), Source));
            // PathQuery tests Source, where /lab1/ is found with case ignored.
            Assert.True(Rule(new FileMetadataQuery { PathQuery = new StringQueryEntry { Value = "/lab1/", Operation = QueryOperator.Contains }, ExtensionQuery = extension }).Matches(File(), Source));
            Assert.False(Rule(new FileMetadataQuery { PathQuery = extension }).Matches(File(), Source));
            // An ordering operator on a string criterion throws rather than giving false.
            Assert.Throws<ArgumentOutOfRangeException>(() => Rule(new FileMetadataQuery { IdQuery = new StringQueryEntry { Value = "f", Operation = QueryOperator.IsLess } }).Matches(File(), Source));
        }

        [Fact]
        public void TemplatesResolveFromTheFileAndCanReplaceInvalidCharacters()
        {
            var template = "<Year>/<Month>/<Day>/<Extension>/<Lab>";

            // Month and day are not zero-padded, and ' A:B ' loses its surrounding spaces.
            Assert.Equal(Path.Combine(Root, "2026", "3", "5", ".csv", "A:B"), Rule(null, template).GetFullDestinationPath(Root, File()));
            // With replaceInvalidChars set, the colon becomes an underscore.
            Assert.Equal(Path.Combine(Root, "2026", "3", "5", ".csv", "A_B"), Rule(null, template, replaceInvalidChars: true).GetFullDestinationPath(Root, File()));
            // A placeholder naming a property the file lacks throws; it does not resolve to an
            // empty segment.
            Assert.Throws<KeyNotFoundException>(() => Rule(null, "<Missing>").GetFullDestinationPath(Root, File()));
            Assert.Equal("a_b", FileMovingRuleExtensions.SanitizeFileName("a/b"));
        }

        [Fact]
        public void DestinationsMustStayInsideTheRoot()
        {
            FileMovingRuleExtensions.ValidateAbsoluteDestinationPath(Path.Combine(Root, "sub"), Root);
            // A destination equal to the root is accepted even when the root is given with a
            // trailing separator.
            FileMovingRuleExtensions.ValidateAbsoluteDestinationPath(Root, Root + Path.DirectorySeparatorChar);
            Rule(null, "<Year>/x").ValidateRelativePathTemplate(Root);

            // Root + X begins with the root's text but is a sibling folder, so it is refused.
            Assert.Throws<InvalidDestinationPathException>(() => FileMovingRuleExtensions.ValidateAbsoluteDestinationPath(Root + "X", Root));
            // a/../../x goes into a, back up to the root, then one level above it.
            Assert.Throws<InvalidDestinationPathException>(() => FileMovingRuleExtensions.ValidateRelativePath("a/../../x", Root));
            // A nested < makes the template malformed.
            Assert.Throws<InvalidDestinationPathException>(() => Rule(null, "<a<b>").ValidateRelativePathTemplate(Root));
        }

        [Fact]
        public void TheEngineGathersMatchingRulesAndSkipsFailingOnes()
        {
            // Only the root with id root exists. The third rule asks for a root named other, and
            // the fourth matches nothing because the file id is file1.
            var roots = new[] { new FileMovingRootDestinationPathModel("root", "Root", Root) };
            var rules = new[]
            {
                Rule(new FileMetadataQuery(), "copy"),
                Rule(new FileMetadataQuery(), "move", deleteOriginal: true),
                Rule(new FileMetadataQuery(), "unknown root", root: "other"),
                Rule(new FileMetadataQuery { IdQuery = new StringQueryEntry { Value = "other", Operation = QueryOperator.IsExactly } }, "no match"),
            };
            var engine = new RulesEngine();

            var action = engine.ApplyRulesOnFile(rules, "/source", File(), roots);

            // One matching rule with deleteOriginal turns the whole action into a move.
            Assert.Equal(FileAction.ActionOnFile.Move, action.Action);
            // Destinations follow rule order, each being the root plus the literal template. The
            // unmatched rule adds none, and the rule with the unknown root is skipped.
            Assert.Equal(new[] { Path.Combine(Root, "copy"), Path.Combine(Root, "move") }, action.Destinations.Select(d => d.DestinationPath));
            // Only the unknown root is recorded, as a KeyNotFoundException; a rule that simply
            // doesn't match is no error.
            Assert.IsType<KeyNotFoundException>(Assert.Single(engine.Errors));
            Assert.Equal(FileAction.ActionOnFile.Copy, engine.ApplyRulesOnFile(rules.Take(1), "/source", File(), roots).Action);
        }

        [Theory]
        [InlineData(FileExistsConflictResolutionOption.Overwrite, "new", null)]
        [InlineData(FileExistsConflictResolutionOption.Rename, "new", "old")]
        [InlineData(FileExistsConflictResolutionOption.Keep, "old", "new")]
        [InlineData(FileExistsConflictResolutionOption.DoNothing, "old", null)]
        public void AnExistingFileIsResolvedAsTheRuleSays(FileExistsConflictResolutionOption option, string named, string numbered)
        {
            // Each option gets its own folder holding a.txt with old, while the shared source.txt
            // holds new.
            var folder = Path.Combine(Root, option.ToString());
            Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(Path.Combine(folder, "a.txt"), "old");
            System.IO.File.WriteAllText(Path.Combine(Root, "source.txt"), "new");
            var executor = new FileActionExecutor(new FileSystemImplementation());
            var destination = new FileActionDestination("a.txt", folder, option, "rule");

            // Expected outcomes: Overwrite replaces a.txt. Rename moves the old file to a (2).txt
            // and writes the new one as a.txt. Keep leaves a.txt and writes the new one as a
            // (2).txt. DoNothing leaves both alone.
            executor.Execute(new FileAction(Path.Combine(Root, "source.txt"), "file1", FileAction.ActionOnFile.Copy, new[] { destination }));

            Assert.Equal(named, System.IO.File.ReadAllText(Path.Combine(folder, "a.txt")));
            var numberedPath = Path.Combine(folder, "a (2).txt");
            Assert.Equal(numbered, System.IO.File.Exists(numberedPath) ? System.IO.File.ReadAllText(numberedPath) : null);
            // Only DoNothing records an error, for the skipped copy.
            Assert.Equal(option == FileExistsConflictResolutionOption.DoNothing, executor.Errors.Any());
        }

        [Fact]
        public void AMoveDeletesTheOriginalOnlyWhenEveryCopySucceeded()
        {
            System.IO.File.WriteAllText(Path.Combine(Root, "moved.txt"), "new");
            var executor = new FileActionExecutor(new FileSystemImplementation());
            FileAction Action(FileAction.ActionOnFile kind, string folder) => new FileAction(Path.Combine(Root, "moved.txt"), "file1", kind,
                new[] { new FileActionDestination("moved.txt", Path.Combine(Root, folder), FileExistsConflictResolutionOption.DoNothing, "rule") });

            // A copy yields no follow-up messages.
            Assert.Empty(executor.Execute(Action(FileAction.ActionOnFile.Copy, "copied")));
            // A move whose every copy succeeded yields exactly one FileDeleteRoutedMessage naming
            // the file id.
            var delete = Assert.IsType<FileDeleteRoutedMessage>(Assert.Single(executor.Execute(Action(FileAction.ActionOnFile.Move, "moved"))));
            Assert.Equal(new[] { "file1" }, delete.Ids);
            // The same move again finds moved.txt already in the folder under DoNothing; the
            // failed copy produces no delete request.
            Assert.Empty(executor.Execute(Action(FileAction.ActionOnFile.Move, "moved")));
            // Errors accumulate across Execute calls, and the single entry comes from this last
            // call.
            Assert.Single(executor.Errors);
        }

        [Fact]
        public void RootPathFilesMustHoldJsonWithAPath()
        {
            var root = FileMovingRootDestinationPathModelFactory.CreateFromRootPathFile("r.json", "{\"DisplayName\": \"R\", \"Path\": \"" + Root + "\"}");

            // The factory appends a directory separator to the path.
            Assert.Equal(Root + Path.DirectorySeparatorChar, root.Path);
            // The id depends only on the file name: the same name with no content gives the same
            // id.
            Assert.Equal(FileMovingRootDestinationPathModelFactory.CreateFromRootPathFile("r.json", null).Id, root.Id);
            // Unreadable JSON and an empty Path throw different exceptions.
            Assert.Throws<RootDestinationPathsConfigurationException>(() => FileMovingRootDestinationPathModelFactory.CreateFromRootPathFile("r.json", "{bad"));
            Assert.Throws<InvalidRootPathJsonException>(() => FileMovingRootDestinationPathModelFactory.CreateFromRootPathFile("r.json", "{\"Path\": \"\"}"));
        }

        [Fact]
        public void ModelsWithUnsetFieldsCanBeHashed()
        {
            // Models with unset fields, such as a root built from null content or a rule from a
            // default FileMovingRule, must hash without throwing.
            Assert.Single(new HashSet<FileMovingRootDestinationPathModel> { FileMovingRootDestinationPathModelFactory.CreateFromRootPathFile("r.json", null) });
            Assert.Single(new HashSet<FileMovingRuleModel> { new FileMovingRuleModel(new FileMovingRule()) });
        }

        [Fact]
        public void AWatcherDropsEventsThatComeBeforeItsHandlers()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Root, "watched")).FullName;
            using var watcher = new FileSystemRootDestinationPathsWatcher(directory, new ConsoleTraceLogger("test"));
            // early.json is written and deleted before any handler is attached, and the pause lets
            // those events arrive while no handler is attached.
            System.IO.File.WriteAllText(Path.Combine(directory, "early.json"), "{\"Path\": \"early\"}");
            System.IO.File.Delete(Path.Combine(directory, "early.json"));
            System.Threading.Thread.Sleep(500);

            var added = new List<string>();
            // The file is created empty and then written, so its content may come with the change event.
            EventHandler<RootDestinationPathEventArgs> add = (sender, args) => added.Add(args.RootPath.Path);
            watcher.NewRootPath += add;
            watcher.ChangedRootPath += add;
            System.IO.File.WriteAllText(Path.Combine(directory, "late.json"), "{\"Path\": \"late\"}");
            // The watcher must still report the later file. Its events come in on their own, so
            // the check polls.
            HostFixture.Eventually(() => added.Count > 0);
        }
    }
}
