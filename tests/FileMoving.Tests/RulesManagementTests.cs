/*
 * Exercises the rule management messages end to end against a host shared through the "Host"
 * collection fixture: create, update, list, delete, set status and the allowed root list. Each
 * test sends a named message with an API key through the fixture, then reads either fields of the
 * reply or its error name via ErrorName. Tests create their own rules and filter every list by the
 * returned ids, so rules left by other tests in the shared host do not change the results. The
 * root test edits files in the fixture's roots directory and polls until replies reflect each
 * edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using Xunit;
using static NationalInstruments.Skyline.FileMoving.Tests.HostFixture;

namespace NationalInstruments.Skyline.FileMoving.Tests
{
    /// <summary>
    /// The collection attribute gives every test here the same HostFixture instance, and tests in
    /// one collection do not run in parallel.
    /// </summary>
    [Collection("Host")]
    public class RulesManagementTests
    {
        private readonly HostFixture _host;

        public RulesManagementTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Sends a list request, with the viewer key unless another is given, and returns just the
        /// Rules array of the reply; error cases call Send directly so they can read ErrorName
        /// instead.
        /// </summary>
        private JArray List(object request, string key = ViewerKey)
        {
            return (JArray)_host.Send("FileMovingRuleListRulesRequest", key, request)["Rules"];
        }

        [Fact]
        public void CreateStoresTheRuleUnderANewIdAndChecksItsTemplate()
        {
            var id = _host.CreateRule(_host.Rule("created", "<Year>/<Name>"));

            Assert.Equal("created", (string)List(new { Ids = new[] { id } }).Single()["RuleName"]);
            // Templates that climb out of the root with "..", absolute paths and an unknown root
            // id are all rejected with the same error name.
            Assert.Equal("FileMoving.InvalidDestinationPath", ErrorName(_host.Send("FileMovingRuleCreateRequest", AdminKey, _host.Rule("outside", "../x"))));
            Assert.Equal("FileMoving.InvalidDestinationPath", ErrorName(_host.Send("FileMovingRuleCreateRequest", AdminKey, _host.Rule("absolute", "/etc"))));
            Assert.Equal("FileMoving.InvalidDestinationPath", ErrorName(_host.Send("FileMovingRuleCreateRequest", AdminKey, _host.Rule("unknown root", root: "NOROOT"))));
            // Creation needs the admin key, so the viewer key is refused.
            Assert.Equal("WebServices.Unauthorized", ErrorName(_host.Send("FileMovingRuleCreateRequest", ViewerKey, _host.Rule("viewer"))));
        }

        [Fact]
        public void UpdateReplacesTheStoredRule()
        {
            var id = _host.CreateRule(_host.Rule("before"));

            var response = _host.Send("FileMovingRuleUpdateRequest", AdminKey, _host.Rule("after", "y", id: id));

            Assert.Null(ErrorName(response));
            var stored = List(new { Ids = new[] { id } }).Single();
            Assert.Equal("after", (string)stored["RuleName"]);
            Assert.Equal("y", (string)stored["DestinationPathRelativeToRoot"]);
            // A freshly generated ObjectId is well formed but matches no stored rule, so the error
            // is UpdateRuleFailed rather than an id format error.
            var missing = ObjectId.GenerateNewId().ToString();
            Assert.Equal("FileMoving.UpdateRuleFailed", ErrorName(_host.Send("FileMovingRuleUpdateRequest", AdminKey, _host.Rule("none", id: missing))));
        }

        [Fact]
        public void ListOrdersTakesAndSkips()
        {
            var ids = new[] { "b", "c", "a" }.Select(name => _host.CreateRule(_host.Rule(name))).ToArray();

            // Descending by name orders the three as c, b, a; skipping one and taking two leaves
            // b, a.
            var page = List(new { Ids = ids, OrderBy = "ruleName", OrderByDescending = true, Take = 2, Skip = 1 });
            Assert.Equal(new[] { "b", "a" }, page.Select(rule => (string)rule["RuleName"]));
            // A Take of 0 returns all three rules rather than an empty page.
            Assert.Equal(3, List(new { Ids = ids, Take = 0 }).Count);

            Assert.Equal("FileMoving.InvalidIdFormat", ErrorName(_host.Send("FileMovingRuleListRulesRequest", ViewerKey, new { Ids = new[] { "bad" } })));
            // With no key at all even a read is refused.
            Assert.Equal("WebServices.Unauthorized", ErrorName(_host.Send("FileMovingRuleListRulesRequest", null, new { })));
        }

        [Theory]
        [InlineData("FileMovingRuleDeleteRoutedMessage", "FileMoving.DeleteRulesCompletedPartially")]
        [InlineData("FileMovingRuleSetStatusRoutedMessage", "FileMoving.SetRulesStatusCompletedPartially")]
        public void DeleteAndSetStatusReportWhatWasFound(string messageName, string partialError)
        {
            var first = _host.CreateRule(_host.Rule("first"));
            var second = _host.CreateRule(_host.Rule("second"));
            var missing = ObjectId.GenerateNewId().ToString();

            // The same body serves both messages; for set status, Status true enables the listed
            // rules.
            Assert.Null(ErrorName(_host.Send(messageName, AdminKey, new { Ids = new[] { first }, Status = true })));
            // One found and one missing id gives the partial-completion error, yet the found rule
            // is still handled, as the checks at the end show.
            Assert.Equal(partialError, ErrorName(_host.Send(messageName, AdminKey, new { Ids = new[] { second, missing }, Status = true })));
            // An empty id list counts as an id format error.
            Assert.Equal("FileMoving.InvalidIdFormat", ErrorName(_host.Send(messageName, AdminKey, new { Ids = new string[0] })));
            Assert.Equal("WebServices.Unauthorized", ErrorName(_host.Send(messageName, ViewerKey, new { Ids = new[] { second } })));

            // After the two admin calls, first and second are both gone for delete or both enabled
            // for set status; the refused viewer call changed neither.
            var left = List(new { Ids = new[] { first, second } });
            if (messageName == "FileMovingRuleDeleteRoutedMessage")
            {
                Assert.Empty(left);
            }
            else
            {
                Assert.All(left, rule => Assert.True((bool)rule["Enabled"]));
            }
        }

        [Fact]
        public void AllowedRootsFollowTheRootPathFiles()
        {
            // Root ids derive from file names, so renaming a file yields a different id.
            var extra = FileMovingRootDestinationPathModelFactory.GetRootPathIdFromFileName("extra.json");
            var renamed = FileMovingRootDestinationPathModelFactory.GetRootPathIdFromFileName("renamed.json");
            // Maps each allowed root's id to its display name, using a fresh request on every
            // call.
            Dictionary<string, string> Roots() => ((JArray)_host.Send("FileMovingRuleGetAllowedRootDestinationPathsRequest", ViewerKey, new { })["RootDestinationPaths"])
                .ToDictionary(root => (string)root["Id"], root => (string)root["DisplayName"]);

            // The watchers must outlive a collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal("Root", Roots()[_host.RootId]);
            _host.WriteRoot("extra.json", "Extra", Path.Combine(Home, "Extra"));
            // Eventually polls because the replies catch up with file changes only after some
            // delay.
            Eventually(() => Roots().GetValueOrDefault(extra) == "Extra");
            _host.WriteRoot("extra.json", "Changed", Path.Combine(Home, "Extra"));
            Eventually(() => Roots().GetValueOrDefault(extra) == "Changed");
            File.Move(Path.Combine(_host.RootsDirectory, "extra.json"), Path.Combine(_host.RootsDirectory, "renamed.json"));
            // A rename must remove the old id and add the new one.
            Eventually(() => !Roots().ContainsKey(extra) && Roots().ContainsKey(renamed));
            File.Delete(Path.Combine(_host.RootsDirectory, "renamed.json"));
            Eventually(() => !Roots().ContainsKey(renamed));
            // An unknown key is refused for this read.
            Assert.Equal("WebServices.Unauthorized", ErrorName(_host.Send("FileMovingRuleGetAllowedRootDestinationPathsRequest", "unknown-key", new { })));
        }
    }
}
