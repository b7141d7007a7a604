/*
 * Plain classes that describe tables and columns. ODBCConnector.ReadSchema fills
 * DataReaderSchemaInfo, mostly as text, from a reader's schema table.
 * QueryCreator.InsertDataQueryforAllTableSchema reads all of its public properties by reflection
 * to build INSERT rows, so adding, removing or renaming a property here changes that INSERT's
 * column list. ColumnInfo carries the name, type code and size text that QueryCreator maps to SQL
 * types.
 */
using System;
using QuaveRex.Helper;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.IO.Compression;

namespace QuaveRex.Model
{
    public class ODBCAlltableSchemaInfo
    {
        public string TableQualifier { get; set; }
        public string TableOwner { get; set; }
        public string TableName { get; set; }      
        public string TableType { get; set; }
        public string Remarks { get; set; }
    }
    
    public class ODBCSchemaInfo
    {
        public string TableQualifier { get; set; }
        public string TableOwner { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string TypeName { get; set; }
        public string Precision { get; set; }
        public string Length { get; set; }
        public string Scale { get; set; }
        public string Radix { get; set; }
        public string Nullable { get; set; }
        public string Remarks { get; set; }
        public Type PropertyType { get; set; }
    }
    public class Field
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public string Len1 { get; set; }
        public string Len2 { get; set; }
        public int Order { get; set; }
        public bool IsPivotalColumn { get; set; }

    }

    public class DataReaderSchemaInfo
    {
        public string BaseTableName { get; set; }
        public string ColumnName { get; set; }
        public string ColumnOrdinal { get; set; }
        public string ColumnSize { get; set; }
        public string NumericPrecision { get; set; }
        public string DataType { get; set; }
        public string NumericScale { get; set; }
        public string ProviderType { get; set; }
        public string IsLong { get; set; } 
        public string AllowDBNull { get; set; }
        public string IsReadOnly { get; set; }
        public string IsRowVersion { get; set; }
        public string IsUnique { get; set; }
        public string IsKey { get; set; }
        public string IsAutoIncrement { get; set; }
        public string BaseSchemaName { get; set; }
        public string BaseCatalogName { get; set; }
        public string BaseColumnName { get; set; }
        /// <summary>
        /// Set in ReadSchema by Type.GetType on the DataType text, e.g. "System.Int32" gives
        /// typeof(int). A name that does not resolve leaves it null.
        /// </summary>
        public Type PropertyType { get; set; }
        public string SourceInfo { get; set; }
        /// <summary>
        /// Not nullable and left at its default by ReadSchema, so an INSERT built from these
        /// objects always writes a value here, never NULL.
        /// </summary>
        public DateTime SourceDate { get; set; }
        public int RecordCount { get; set; }



    }


    public class ColumnInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// A type code for QueryCreator; the default 0 maps to nvarchar(MAX) and to String.
        /// </summary>
        public int Type { get; set; }
        public string Length { get; set; }
        public string Precision { get; set; }

    }


}
