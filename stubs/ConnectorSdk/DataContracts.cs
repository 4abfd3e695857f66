// Stand-in for the connector SDK's data contracts (FieldInfo): called members only.
namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    public class FieldInfo
    {
        public FieldInfo(string name, string table, string type, string description)
        {
            Name = name;
            Table = table;
            Type = type;
            Description = description;
        }

        public string Name { get; set; }
        public string Table { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
    }
}
