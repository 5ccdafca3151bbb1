/*
 * Holds one root destination folder as stored in MongoDB: its id, display name and path. The Bson
 * attributes map Id to the document _id with ObjectId representation and the other two fields to
 * camel-case element names. It converts to FileMovingRootDestinationPath, keeping the id, and to
 * the configuration type, which drops it. Equality compares all three fields.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;

namespace NationalInstruments.Skyline.FileMoving
{
    public class FileMovingRootDestinationPathModel
    {
        public FileMovingRootDestinationPathModel() {}

        public FileMovingRootDestinationPathModel(string id, string displayName, string path)
            : this()
        {
            Id = id;
            DisplayName = displayName;
            Path = path;
        }

        /// <summary>
        /// Copies the three string references from another model.
        /// </summary>
        public FileMovingRootDestinationPathModel(FileMovingRootDestinationPathModel model)
        {
            Id = model.Id;
            DisplayName = model.DisplayName;
            Path = model.Path;
        }

        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        [BsonElement("displayName")]
        public string DisplayName { get; set; }

        [BsonElement("path")]
        public string Path { get; set; }

        public FileMovingRootDestinationPath ToFileMovingRootDestinationPath()
        {
            return new FileMovingRootDestinationPath()
            {
                Id = Id,
                DisplayName = DisplayName,
                Path = Path
            };
        }

        /// <summary>
        /// Drops Id: the configuration form is what root path JSON files deserialize into in the
        /// factory, where the id comes from the file name instead.
        /// </summary>
        public FileMovingRootDestinationPathConfiguration ToFileMovingRootDestinationPathConfiguration()
        {
            return new FileMovingRootDestinationPathConfiguration()
            {
                DisplayName = DisplayName,
                Path = Path
            };
        }

        public bool Equals(FileMovingRootDestinationPathModel other)
        {
            if (other == null)
            {
                return false;
            }

            return Equals(this.Id, other.Id) && Equals(this.DisplayName, other.DisplayName) && Equals(this.Path, other.Path);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as FileMovingRootDestinationPathModel);
        }

        public override int GetHashCode()
        {
            // Null fields, as on models built for deleted files, hash as 0, matching Equals.
            return (Id?.GetHashCode() ?? 0) ^ (DisplayName?.GetHashCode() ?? 0) ^ (Path?.GetHashCode() ?? 0);
        }
    }
}
