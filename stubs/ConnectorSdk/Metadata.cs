// Stand-in for the connector SDK's connector metadata (ConnectorMetadata, its factory and
// service): called members only. The metadata is a name and a list of named property values.
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Autofac.Features.AttributeFilters;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Metadata
{
    public class ConnectorMetadata
    {
        public string Name { get; set; }

        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public interface IConnectorMetadataService
    {
        ConnectorMetadata Metadata { get; }
    }

    public class ConnectorMetadataService : IConnectorMetadataService
    {
        public ConnectorMetadataService([KeyFilter("ConnectorMetadata")] ConnectorMetadata metadata)
        {
            Metadata = metadata;
        }

        public ConnectorMetadata Metadata { get; }
    }
}

namespace Garvovex.Connectors.SDK.Common.Factories
{
    public static class ConnectorMetadataFactory
    {
        /// <summary>Reads &lt;ConnectorMetadata Name=".."&gt;&lt;Property Name=".." Value=".."/&gt;...&lt;/ConnectorMetadata&gt;.</summary>
        public static ConnectorMetadata Create(Stream stream)
        {
            var root = XDocument.Load(stream).Root;
            var metadata = new ConnectorMetadata { Name = (string)root.Attribute("Name") };
            foreach (var property in root.Elements("Property"))
                metadata.Properties[(string)property.Attribute("Name")] = (string)property.Attribute("Value");
            return metadata;
        }
    }
}
