/*
 * Aggregation state file that can embed a DataAggregationSettings under a Settings element. The
 * settings are written after the base content, and on reading a fresh settings object is created
 * and the node deserializes into it.
 */
using System;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
    public sealed class DataAggregationState : DataAggregationRawDataFile
    {
        public static readonly string Extension = ".dslx";

        public override string FileExtension => Extension;
        public DataAggregationSettings Settings { get; set; }

        public override void Serialize(IWritableNode node)
        {
            base.Serialize(node);

            if (Settings != null)
            {
                node.PushNode("Settings");
                Settings.Serialize(node);
                node.PopNode();
            }
        }

        public override bool Deserialize(IReadableNode node)
        {
            if (base.Deserialize(node))
                return true;

            if (node.Name == "Settings")
            {
                // A new instance is created for each Settings element, so the constructor defaults
                // apply before reading.
                Settings = new DataAggregationSettings();
                node.Deserialize(Settings);
                return true;
            }

            return false;
        }

        public override void BeginDeserialization(Version version)
        {
            base.BeginDeserialization(version);

            // Cleared so that a file without a Settings element reads back with Settings set to
            // null.
            Settings = null;
        }
    }
}
