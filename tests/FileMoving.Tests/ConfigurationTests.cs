/*
 * Runs the host as a separate dotnet process, once for each way of breaking the configuration.
 * Each run sends one FileMovingRuleListRulesRequest on standard input, then checks that the
 * FileMoving and FileMovingRulesManagement services each log the expected error and that nothing
 * is written to standard output. Every case gets its own working home in the temp folder, apart
 * from the fixture's home.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServiceHost;
using Xunit;

namespace NationalInstruments.Skyline.FileMoving.Tests
{
    /// <summary>
    /// Starts the host as a program of its own, on a working home that breaks one part of the
    /// configuration, and reads what both services log.
    /// </summary>
    public class ConfigurationTests
    {
        [Theory]
        [InlineData("no section", "Section FileMoving not found", "FileMoving.InvalidConfiguration")]
        [InlineData("no server", "FileMoving.InvalidConfiguration", "FileMoving.InvalidConfiguration")]
        [InlineData("no roots folder", "FileMoving.InvalidRootDestinationPathsConfiguration", "FileMoving.InvalidRootDestinationPathsConfiguration")]
        [InlineData("no database", "FileMoving.AuthenticationFailed", "FileMoving.AuthenticationFailed")]
        public async Task ABrokenConfigurationLeavesBothServicesUnconfigured(string broken, string fileMovingError, string rulesManagementError)
        {
            var home = Path.Combine(Path.GetTempPath(), "filemoving-config-" + Guid.NewGuid().ToString("N"));
            var port = Environment.GetEnvironmentVariable("MONGO_PORT") ?? "27017";
            // 'no server' writes a section with no Mongo keys. 'no database' points at port 1 with
            // 300 ms timeouts, so server selection fails quickly.
            HostFixture.WriteConfiguration(home, broken == "no server" ? null
                : broken == "no database" ? "mongodb://127.0.0.1:1/?serverSelectionTimeoutMS=300&connectTimeoutMS=300"
                : "mongodb://127.0.0.1:" + port);
            if (broken == "no section")
            {
                File.WriteAllText(Path.Combine(home, "Config", "FileMoving.json"), "{\"Other\": {}}");
            }
            if (broken != "no roots folder")
            {
                Directory.CreateDirectory(Path.Combine(home, "Data", "FileMoving"));
            }

            var start = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" -fm -fmrm")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ProcessStartInfo copies this process's environment, where the module initializer set
            // SKYLINE_HOME to the fixture's home, so it must be replaced here.
            start.Environment["SKYLINE_HOME"] = home;
            using var host = Process.Start(start);
            host.StandardInput.WriteLine("{\"MessageName\": \"FileMovingRuleListRulesRequest\", \"ApiKey\": \"admin-key\", \"Body\": {}}");
            // The test then waits for exit with no timeout, so it relies on the host stopping once
            // its input is closed.
            host.StandardInput.Close();
            // Standard output is read in the background while standard error is read to the end,
            // so neither pipe can fill up and block the child.
            var output = host.StandardOutput.ReadToEndAsync();
            var errors = await host.StandardError.ReadToEndAsync();
            await host.WaitForExitAsync();

            Assert.Matches(@"\[FileMoving\] ERROR .*" + fileMovingError, errors);
            Assert.Matches(@"\[FileMovingRulesManagement\] ERROR .*" + rulesManagementError, errors);
            Assert.Empty(await output);
        }
    }
}
