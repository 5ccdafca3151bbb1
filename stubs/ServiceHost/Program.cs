// Stand-in for the platform's service host. It composes the ManagedServiceBase exports of the
// FileMoving and stubs assemblies whose "Option" is among its arguments, then reads one JSON
// message a line from standard input ({"MessageName": ..., "ApiKey": ..., "Body": {...}}),
// publishes it on the in-process bus and writes each unclaimed response to standard output.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.FileMoving;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.ServiceHost
{
    public static class Program
    {
        public static List<ManagedServiceBase> StartServices(IEnumerable<string> options, ManualResetEvent shutdownEvent)
        {
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(FileMovingService).Assembly),
                new AssemblyCatalog(typeof(ManagedServiceBase).Assembly));
            var container = new CompositionContainer(catalog);
            container.ComposeExportedValue(shutdownEvent);
            return container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
                .Where(export => options.Contains(export.Metadata["Option"] as string))
                .Select(export => export.Value)
                .ToList();
        }

        public static void Main(string[] args)
        {
            var shutdownEvent = new ManualResetEvent(false);
            InProcessBus.UnclaimedResponse += response => Console.Out.WriteLine(new JObject
            {
                ["MessageName"] = response.Header.MessageName,
                ["CorrelationId"] = response.Header.CorrelationId,
                ["Body"] = JToken.Parse(response.Body),
            }.ToString(Formatting.None));
            StartServices(args, shutdownEvent);
            Console.Error.WriteLine("Services started: " + string.Join(" ", args));

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    var input = JObject.Parse(line);
                    var header = new MessageHeader
                    {
                        MessageName = (string)input["MessageName"],
                        ApiKey = (string)input["ApiKey"],
                        CorrelationId = (string)input["CorrelationId"] ?? Guid.NewGuid().ToString(),
                    };
                    InProcessBus.Publish(new GenericMessage(header, input["Body"]?.ToString(Formatting.None)));
                }
                catch (JsonException e)
                {
                    Console.Error.WriteLine("Invalid input line: " + e.Message);
                }
            }
            shutdownEvent.Set();
        }
    }
}
