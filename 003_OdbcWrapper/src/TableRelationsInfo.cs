/*
 * Holds one row of a foreign-key relation as read by GetTableRelationsInternal: the referenced
 * column and the referencing column, each with its catalog, owner and table.
 */
using System.Diagnostics;

namespace OdbcWrapper
{
    [DebuggerDisplay("{PkColumnName} ({PkTableName}) -> {FkColumnName} ({FkTableName})")]
    public class TableRelationsInfo
    {
        #region Properties

        public string PkCatalogName { get; set; }

        public string PkOwnerName { get; set; }

        public string PkTableName { get; set; }

        public string PkColumnName { get; set; }

        public string FkCatalogName { get; set; }

        public string FkOwnerName { get; set; }

        public string FkTableName { get; set; }

        public string FkColumnName { get; set; }

        #endregion

        /// <summary>
        /// Gives the same text as the DebuggerDisplay attribute.
        /// </summary>
        public override string ToString()
        {
            return $"{PkColumnName} ({PkTableName}) -> {FkColumnName} ({FkTableName})";
        }
    }
}
