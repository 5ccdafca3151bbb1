// Stand-in for the platform's auth (NationalInstruments.Skyline.MessageBus.Auth and
// SkylineUtilities.Auth), a plain sign-in stand-in: API keys and the actions each allows come
// from the "ApiKeys" configuration section ({"key": "action,action"}); session keys are issued in
// memory with the policies they are given.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.MessageBus.Auth
{
    public class AuthStatement
    {
        public AuthStatement(IEnumerable<string> actions, IEnumerable<string> resources, string workspace)
        {
            Actions = actions.ToList();
            Resources = resources.ToList();
            Workspace = workspace;
        }

        public List<string> Actions { get; }

        public List<string> Resources { get; }

        public string Workspace { get; }
    }

    public class AuthPolicy
    {
        public AuthPolicy(IEnumerable<AuthStatement> statements)
        {
            Statements = statements.ToList();
        }

        public List<AuthStatement> Statements { get; }
    }

    public class AuthResult
    {
        public AuthResult(IEnumerable<AuthPolicy> policies)
        {
            Policies = policies;
        }

        public IEnumerable<AuthPolicy> Policies { get; }
    }

    /// <summary>
    /// Sets a message's AuthResult from the API key in its header; a missing or unknown key gets no
    /// policies.
    /// </summary>
    public class ApiKeyAuthHandler
    {
        private readonly ITraceLoggerProvider _traceLoggerProvider;

        public ApiKeyAuthHandler(ITraceLoggerProvider traceLoggerProvider)
        {
            _traceLoggerProvider = traceLoggerProvider;
        }

        public void Authenticate(GenericMessage message)
        {
            var policies = ApiKeyStore.GetPolicies(message.Header.ApiKey);
            if (policies == null && !string.IsNullOrEmpty(message.Header.ApiKey))
            {
                _traceLoggerProvider.TraceLogger.Error("Unknown API key on {0}", message.Header.MessageName);
            }
            message.AuthResult = new AuthResult(policies ?? Enumerable.Empty<AuthPolicy>());
        }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Auth
{
    public static class PolicyEvaluator
    {
        public static bool HasAction(string action, IEnumerable<AuthPolicy> policies)
        {
            return policies != null && policies.SelectMany(p => p.Statements).SelectMany(s => s.Actions)
                .Any(allowed => allowed == "*" || allowed == action
                    || (allowed.EndsWith(":*", StringComparison.Ordinal) && action.StartsWith(allowed.Substring(0, allowed.Length - 1), StringComparison.Ordinal)));
        }
    }

    public interface IUserServicesFacade
    {
        string GetSessionKey(string apiKey, IEnumerable<AuthPolicy> policies);
    }

    public class UserServicesFacadeFactory
    {
        private readonly ITraceLogger _traceLogger;

        public UserServicesFacadeFactory(ITraceLogger traceLogger)
        {
            _traceLogger = traceLogger;
        }

        public IUserServicesFacade Create()
        {
            return new UserServicesFacade(_traceLogger);
        }

        private class UserServicesFacade : IUserServicesFacade
        {
            private readonly ITraceLogger _traceLogger;

            public UserServicesFacade(ITraceLogger traceLogger)
            {
                _traceLogger = traceLogger;
            }

            public string GetSessionKey(string apiKey, IEnumerable<AuthPolicy> policies)
            {
                if (ApiKeyStore.GetPolicies(apiKey) == null)
                {
                    _traceLogger.Error("A session key was refused for an unknown API key.");
                    throw new SkylineException("Unknown API key.");
                }
                return ApiKeyStore.IssueSessionKey(policies);
            }
        }
    }

    internal static class ApiKeyStore
    {
        public const string SectionName = "ApiKeys";
        // Read once, on the first key that is looked up.
        private static readonly Lazy<Dictionary<string, string>> ConfiguredKeys = new Lazy<Dictionary<string, string>>(
            () => ConfigurationManagerService.GetSection(ConfigurationManagerService.ReadSections(new List<string> { SectionName }), SectionName));
        private static readonly ConcurrentDictionary<string, IEnumerable<AuthPolicy>> SessionKeys = new ConcurrentDictionary<string, IEnumerable<AuthPolicy>>();

        /// <summary>
        /// Returns null for a missing or unknown key.
        /// </summary>
        public static IEnumerable<AuthPolicy> GetPolicies(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                return null;
            }
            if (SessionKeys.TryGetValue(apiKey, out var policies))
            {
                return policies;
            }
            if (ConfiguredKeys.Value == null || !ConfiguredKeys.Value.TryGetValue(apiKey, out var actions))
            {
                return null;
            }
            var statement = new AuthStatement(actions.Split(',').Select(a => a.Trim()), new[] { "*" }, "*");
            return new[] { new AuthPolicy(new[] { statement }) };
        }

        public static string IssueSessionKey(IEnumerable<AuthPolicy> policies)
        {
            var key = Guid.NewGuid().ToString("N");
            SessionKeys[key] = policies.ToList();
            return key;
        }
    }
}
