/*
 * Holds one column's description, its name, SQL type, size, precision, nullability and type name,
 * with no behavior of its own.
 */
using System;

namespace OdbcWrapper
{
    public class OdbcColumnInfo
    {
        public string Name { get; set; }
        public SqlDataTypes SqlType { get; set; }
        public int ColumnSize { get; set; }
        public System.Int16 Precision { get; set; }
        public System.Int16 Nullable { get; set; }
        public string TypeName { get; set; }
    }
}
