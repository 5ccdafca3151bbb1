// Stand-in for the platform's file service (FileIngestion.FileIngestionMessages): its messages and
// a small service, option "-fis", that keeps uploaded files under Data/FileIngestion/<id>/.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.FileIngestion.FileIngestionMessages
{
    public class FileIngestionMetadata
    {
        public string Id { get; set; }

        public string ServiceGroup { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public DateTime Created { get; set; }

        public int Size { get; set; }
    }

    public class FileAvailableBroadcast : BroadcastMessage
    {
        public FileIngestionMetadata Metadata { get; set; }
    }

    public class FileGetServerPathRequest : RequestMessage
    {
        public FileGetServerPathRequest()
        {
        }

        public FileGetServerPathRequest(string id)
        {
            Id = id;
        }

        public string Id { get; set; }
    }

    public class FileGetServerPathResponse : ResponseMessage
    {
        public FileGetServerPathResponse()
        {
        }

        public FileGetServerPathResponse(Message request, string path) : base(request, null)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public class FileDeleteRoutedMessage : RoutedMessage
    {
        public FileDeleteRoutedMessage()
        {
        }

        public FileDeleteRoutedMessage(List<string> ids)
        {
            Ids = ids;
        }

        public List<string> Ids { get; set; }
    }

    /// <summary>
    /// Uploads the local file at Path with the given properties.
    /// </summary>
    public class FileUploadRequest : RequestMessage
    {
        public string Path { get; set; }

        public Dictionary<string, string> Properties { get; set; }
    }

    public class FileUploadResponse : ResponseMessage
    {
        public FileUploadResponse(Message request, string id, Error error) : base(request, error)
        {
            Id = id;
        }

        public string Id { get; set; }
    }

    public static class FileIngestionMessageExtensions
    {
        public static FileAvailableBroadcast ToFileAvailableBroadcast(this GenericMessage message)
        {
            return message.ToMessage<FileAvailableBroadcast>();
        }

        public static FileGetServerPathResponse ToFileGetServerPathResponse(this GenericMessage message)
        {
            return message.ToMessage<FileGetServerPathResponse>();
        }
    }

    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-fis")]
    public class FileIngestionService : ManagedServiceBase
    {
        public const string Name = "FileIngestion";

        [ImportingConstructor]
        public FileIngestionService([Import] ManualResetEvent shutdownEvent)
            : base(new ManagedServiceBuilder(Name)
            {
                NoConfigurationRequest = true,
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler = traceLoggerProvider => new ApiKeyAuthHandler(traceLoggerProvider),
                },
            }, shutdownEvent)
        {
            RegisterWorkSubscriberCallback(typeof(FileUploadRequest), OnUpload);
            RegisterWorkSubscriberCallback(typeof(FileGetServerPathRequest), OnGetServerPath);
            RegisterWorkSubscriberCallback(typeof(FileDeleteRoutedMessage), OnDelete);
            Initialize();
        }

        private static string StorageDirectory => Path.Combine(SkylinePathConstants.DataDirectory, "FileIngestion");

        private void OnUpload(GenericMessage message)
        {
            var request = message.ToMessage<FileUploadRequest>();
            try
            {
                var id = Guid.NewGuid().ToString("N");
                var name = Path.GetFileName(request.Path);
                var directory = Directory.CreateDirectory(Path.Combine(StorageDirectory, id));
                var storedPath = Path.Combine(directory.FullName, name);
                File.Copy(request.Path, storedPath);

                var properties = new Dictionary<string, string>(request.Properties ?? new Dictionary<string, string>());
                properties["Name"] = name;
                var metadata = new FileIngestionMetadata
                {
                    Id = id,
                    ServiceGroup = SkylineEnvironmentConstants.DefaultServiceGroupName,
                    Properties = properties,
                    Created = DateTime.UtcNow,
                    Size = (int)new FileInfo(storedPath).Length,
                };
                PublishBroadcast(new FileAvailableBroadcast { Metadata = metadata });
                PublishResponse(new FileUploadResponse(request, id, null));
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                PublishResponse(new FileUploadResponse(request, null, new Error(ErrorCode.Register(Name, "UploadFailed", e.Message))));
            }
        }

        private void OnGetServerPath(GenericMessage message)
        {
            var request = message.ToMessage<FileGetServerPathRequest>();
            var directory = Path.Combine(StorageDirectory, request.Id ?? string.Empty);
            var path = !string.IsNullOrEmpty(request.Id) && Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory).FirstOrDefault()
                : null;
            PublishResponse(new FileGetServerPathResponse(request, path));
        }

        private void OnDelete(GenericMessage message)
        {
            var request = message.ToMessage<FileDeleteRoutedMessage>();
            if (!PolicyEvaluator.HasAction("file:Delete", request.AuthResult.Policies))
            {
                TraceLogger.Error(new Error(WebServicesErrorCodes.Unauthorized));
                return;
            }
            foreach (var id in request.Ids ?? new List<string>())
            {
                var directory = Path.Combine(StorageDirectory, id);
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
        }
    }
}
