/*
 * Shared xUnit collection fixture. It writes a configuration and one root destination file into a
 * per-run working home, then starts three services in this process with the -fm, -fmrm and -fis
 * switches, all joined by the in-process bus. Tests reach the services only through Send, which
 * publishes under a fresh correlation id and picks the reply out of what the bus hands to
 * UnclaimedResponse. Rule and CreateRule build and store rules; Eventually polls for effects that
 * may show up later.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using NationalInstruments.Skyline.FileMoving;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.FileMoving.Tests
{
    /// <summary>
    /// Runs the three services as the host joins them, on a working home of the test run's own and
    /// the server at 127.0.0.1:$MONGO_PORT.
    /// </summary>
    public sealed class HostFixture
    {
        public const string AdminKey = "admin-key";
        public const string ViewerKey = "viewer-key";
        /// <summary>
        /// One home per test run, shared by every test class and exported as SKYLINE_HOME.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "filemoving-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Responses keyed by correlation id: filled by the UnclaimedResponse handler and emptied
        /// by Send.
        /// </summary>
        private readonly ConcurrentDictionary<string, GenericMessage> _responses = new ConcurrentDictionary<string, GenericMessage>();

        [ModuleInitializer]
        internal static void SetHome()
        {
            // Set before any test touches the paths that the services keep.
            Environment.SetEnvironmentVariable("SKYLINE_HOME", Home);
        }

        public HostFixture()
        {
            WriteConfiguration(Home, "mongodb://127.0.0.1:" + (Environment.GetEnvironmentVariable("MONGO_PORT") ?? "27017"));
            RootsDirectory = Path.Combine(Home, "Data", "FileMoving");
            Archive = Path.Combine(Home, "Archive");
            // Configuration and the root file are written before StartServices is called. RootId
            // comes from the file name alone, and rules refer to the root by it.
            WriteRoot("root.json", "Root", Archive);
            RootId = FileMovingRootDestinationPathModelFactory.GetRootPathIdFromFileName("root.json");
            // Send does not go through PublishSynchronous, so its correlation ids are never
            // registered as waiting, and their responses fall through to UnclaimedResponse. This
            // handler stores them for Send.
            InProcessBus.UnclaimedResponse += response => _responses[response.Header.CorrelationId] = response;
            Program.StartServices(new[] { "-fm", "-fmrm", "-fis" }, new ManualResetEvent(false));
        }

        public string RootsDirectory { get; }

        public string Archive { get; }

        public string RootId { get; }

        public static void WriteConfiguration(string home, string connectionString)
        {
            Directory.CreateDirectory(Path.Combine(home, "Config"));
            File.WriteAllText(Path.Combine(home, "Config", "ApiKeys.json"),
                "{\"ApiKeys\": {\"admin-key\": \"filemoving:*\", \"viewer-key\": \"filemoving:View\", \"service-key\": \"file:*\"}}");
            // A null connection string leaves only the whitelisted key in the section. Otherwise
            // each call names a fresh database, so no run or case sees rules left behind by
            // another.
            var section = connectionString == null ? "{\"WhitelistedApiKey\": \"service-key\"}" : JsonConvert.SerializeObject(new JObject
            {
                ["Mongo.ConnectionString"] = connectionString,
                ["Mongo.Database"] = "tests" + Guid.NewGuid().ToString("N"),
                ["WhitelistedApiKey"] = "service-key",
            });
            // The section sits under a FileMoving key; the 'no section' case overwrites this file
            // to drop that key.
            File.WriteAllText(Path.Combine(home, "Config", "FileMoving.json"), "{\"FileMoving\": " + section + "}");
        }

        public void WriteRoot(string fileName, string displayName, string path)
        {
            Directory.CreateDirectory(RootsDirectory);
            File.WriteAllText(Path.Combine(RootsDirectory, fileName), JsonConvert.SerializeObject(new { DisplayName = displayName, Path = path }));
        }

        /// <summary>
        /// Publishes one message as the host does and returns the body of its response, or null.
        /// </summary>
        public JObject Send(string messageName, string apiKey, object body)
        {
            var header = new MessageHeader { MessageName = messageName, ApiKey = apiKey, CorrelationId = Guid.NewGuid().ToString() };
            InProcessBus.Publish(new GenericMessage(header, JsonConvert.SerializeObject(body)));
            // A response is found only if a service answered before Publish returned. Otherwise,
            // or when nothing subscribes to the name, the result is null.
            return _responses.TryRemove(header.CorrelationId, out var response) ? JObject.Parse(response.Body) : null;
        }

        /// <summary>
        /// A rule body for the root; unless a test gives it a query, it matches no file, so that it
        /// moves no other test's files.
        /// </summary>
        public object Rule(string name, string template = "x", bool enabled = false, bool deleteOriginal = false, object query = null, string id = null, string root = null)
        {
            return new
            {
                Id = id,
                RuleName = name,
                RuleMatchingMetadata = query ?? new { PathQuery = new { Value = "never", Operation = "Contains" } },
                RootDestinationPathId = root ?? RootId,
                DestinationPathRelativeToRoot = template,
                FileExistsConflictResolutionOption = "Overwrite",
                DeleteOriginal = deleteOriginal,
                ReplaceInvalidChars = false,
                Enabled = enabled,
            };
        }

        public string CreateRule(object rule)
        {
            var response = Send("FileMovingRuleCreateRequest", AdminKey, rule);
            Assert.Null(ErrorName(response));
            return (string)response["Rule"]["Id"];
        }

        public static string ErrorName(JObject response)
        {
            // Null both when Error is absent and when it is JSON null.
            return response["Error"] is JObject error ? (string)error["Name"] : null;
        }

        public static void Eventually(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 50 ms for up to 10 s, then asserts once more, so a condition that turns
            // true right at the deadline still passes.
            while (!condition() && stopwatch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }

    /// <summary>
    /// Every test class marked [Collection("Host")] shares one HostFixture, built once, so the
    /// services start once per run.
    /// </summary>
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
