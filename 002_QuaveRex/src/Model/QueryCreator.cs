/*
 * Builds SQL statements as text by concatenation and maps integer type codes to SQL type names and
 * to .NET types. CreateSqlDataTableQuery and InsertDataQueryforAllTableSchema both pass a
 * ColumnInfo's code, length and precision to SelectDataTypeForSql. For INSERT, the returned type
 * text decides whether a value is quoted or handed to ToSqlValueLiteral. GetColumnNames and
 * GetTableName parse a simple SELECT ... FROM query for ODBCConnector.ReadSchema. The class keeps
 * no fields, so every result depends only on the arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace QuaveRex.Model
{
    public class QueryCreator
    {
        /// <summary>
        /// Each column adds a space, its name as given, a space, its mapped type and ", ". Example:
        /// table T with Id (code 10) and Name (code 4, length "50") gives "CREATE TABLE T (  Id
        /// int,  Name nvarchar (50))".
        /// </summary>
        public string CreateSqlDataTableQuery(ClientInfo clientinfo, List<ColumnInfo> columnInfo, string tableName)
        {
            StringBuilder sqlCreateQuery = new StringBuilder();

            sqlCreateQuery.Append("CREATE TABLE " + tableName.Trim());
            sqlCreateQuery.Append(" ( ");
            foreach (ColumnInfo column in columnInfo)
            {
                string dbType = SelectDataTypeForSql(column.Type, column.Length, column.Precision);
                sqlCreateQuery.Append(" ");
                sqlCreateQuery.Append(column.Name);
                sqlCreateQuery.Append(" ");
                sqlCreateQuery.Append(dbType);
                sqlCreateQuery.Append(", ");
            }
            
            // Removes the ", " after the last column. With an empty list it removes the "( "
            // instead, giving "CREATE TABLE T )".
            sqlCreateQuery.Length -= 2; 
            sqlCreateQuery.Append(")");
            return sqlCreateQuery.ToString();
        }

        /// <summary>
        /// The condition is always compared as a quoted string literal, trimmed and with each
        /// single quote doubled. Example: table T, column Name and " it's " give "DELETE FROM  T
        /// WHERE  Name= 'it''s'".
        /// </summary>
        public string DeleteSqlDataQuery(string tableName, string columnName, string condition)
        {
            StringBuilder sqlCreateQuery = new StringBuilder();
            sqlCreateQuery.Append("DELETE FROM  " + tableName.Trim() + " WHERE  " + columnName.Trim() + "= '" + condition.Trim().Replace("'", "''") + "'");
            return sqlCreateQuery.ToString();
        }

       

        /// <summary>
        /// Builds one multi-row statement shaped like "INSERT INTO T(a,b)VALUES(1,'x'),(2,'y')".
        /// The column names come from the items' public properties, read by reflection, and
        /// schemacolumnInfo only picks how each value is formatted. An empty schemaData gives
        /// "INSERT INTO T()VALUES".
        /// </summary>
        public string InsertDataQueryforAllTableSchema(string tableName, List<ColumnInfo> schemacolumnInfo, List<DataReaderSchemaInfo> schemaData)
        {
            List<string> columnNames = new List<string>();
            List<string> values = new List<string>();
            List<string> procValues = new List<string>();

            foreach (DataReaderSchemaInfo response in schemaData)
            {
                Type type = response.GetType();
                PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                // Reset for each item from its runtime type, so the statement's column list is the
                // last item's property names, in GetProperties order.
                columnNames = properties.Select(x => x.Name).ToList();

                List<string> valueList = new List<string>();

                foreach (PropertyInfo property in properties)
                {
                    // Each value takes the type of its own column; one not in the schema is text.
                    ColumnInfo column = schemacolumnInfo.FirstOrDefault(c => string.Equals(c.Name, property.Name, StringComparison.OrdinalIgnoreCase)) ?? new ColumnInfo();
                    string dbType = SelectDataTypeForSql(column.Type, column.Length, column.Precision);

                    object value = type.GetProperty(property.Name).GetValue(response, null);
                    if (value != null)
                    {
                        // Matches substrings of the type text, so "nvarchar (50)" and
                        // "nvarchar(MAX)" both match. Text, datetime and date values all become
                        // trimmed text in single quotes with quotes doubled, e.g. " it's " gives
                        // 'it''s'.
                        if (dbType.Contains("nvarchar"))
                        {
                            string EscapedString = value.ToString().Trim();
                            if (EscapedString.Contains("'"))
                            {
                                EscapedString = EscapedString.Replace("'", "''");
                            }
                            valueList.Add("'" + EscapedString + "'");
                        }
                        else if (dbType.Contains("datetime"))
                        {
                            string dateTimeString = value.ToString().Trim();
                            valueList.Add("'" + dateTimeString.Replace("'", "''") + "'");
                        }
                        else if (dbType.Contains("date"))
                        {
                            string dateTimeString = value.ToString().Trim();
                            valueList.Add("'" + dateTimeString.Replace("'", "''") + "'");
                        }
                        else
                        {
                            valueList.Add(ToSqlValueLiteral(value));
                        }
                    }
                    else
                    {
                        // NULL is written unquoted, whatever the column type.
                        valueList.Add("NULL");
                    }
                }
                values.Add("(" + string.Join(",", valueList) + ")");
            }
            procValues.Add("(" + string.Join(",", columnNames) + ")");
            StringBuilder sqlCreateQuery = new StringBuilder();
            sqlCreateQuery.Append("INSERT INTO " + tableName.Trim());
            sqlCreateQuery.Append(string.Join(",", procValues));
            sqlCreateQuery.Append("VALUES");
            sqlCreateQuery.Append(string.Join(",", values));
            return sqlCreateQuery.ToString();
        }

        /// <summary>
        /// Numeric runtime types are written with the invariant culture, so 1234.5m gives 1234.5
        /// under any current culture.
        /// </summary>
        private static string ToSqlValueLiteral(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // Other values are left bare only if their trimmed text parses as a decimal with at
            // most a leading sign and a point. "-12.5" stays bare, while "1,000", "1e5" and a
            // bool's "True" are quoted, e.g. 'True'.
            string text = value.ToString().Trim();
            decimal number;
            if (decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                return text;
            return "'" + text.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Length and precision are pasted in verbatim: code 6 with "18" and "2" gives "decimal
        /// (18, 2)", and a null length gives "nvarchar ()". Code 0, which a new ColumnInfo carries,
        /// and any unlisted code give nvarchar(MAX).
        /// </summary>
        public string SelectDataTypeForSql(int type, string length, string precision)
        {
            string sqlDataType = "";
            switch (type)
            {
                case 1:
                    sqlDataType = "bigint";
                    break;
                case 2:
                case 9:
                case 19:
                case 21:
                    sqlDataType = "binary (" + length + ")";
                    break;
                case 3:
                    sqlDataType = "bit";
                    break;
                case 6:
                    sqlDataType = "decimal (" + length + ", " + precision + ")";
                    break;
                case 7:
                    sqlDataType = "decimal (" + length + ", " + precision + ")";
                    break;
                case 8:
                    sqlDataType = "float";
                    break;
                case 4:
                    sqlDataType = "nvarchar (" + length + ")";
                    break;
                case 11:
                case 13:
                    sqlDataType = "nvarchar (" + length + ")";
                    break;
                case 12:
                    sqlDataType = "nvarchar(MAX)";
                    break;
                case 14:
                    sqlDataType = "real";
                    break;
                case 15:
                    sqlDataType = "uniqueidentifier";
                    break;
                case 18:
                    sqlDataType = "nvarchar(MAX)";
                    break;
                case 22:
                    sqlDataType = "nvarchar (" + length + ")";
                    break;
                case 5:
                    sqlDataType = "datetime";
                    break;
                case 16:
                case 23:
                    sqlDataType = "date";
                    break;
                case 24:
                    sqlDataType = "datetime";
                    break;
                case 10:
                    sqlDataType = "int";
                    break;
                case 20:
                    sqlDataType = "tinyint";
                    break;
                case 17:
                    sqlDataType = "smallint";
                    break;
                default:
                    sqlDataType = "nvarchar(MAX)";
                    break;
            }
            return sqlDataType;
        }

        /// <summary>
        /// Adds each trimmed comma-separated piece found between the first "SELECT " and the last "
        /// FROM ". "select a, b from t" adds "a" and "b", and "SELECT * FROM T" adds "*". Commas
        /// inside an expression also split it, while "x AS y" stays one piece.
        /// </summary>
        public static bool GetColumnNames(string queryString, List<string> columns)
        {
            bool boolResult = false;
            // The new list lives only in this parameter, so a caller that passes null gets no
            // names back even when true is returned.
            if (columns == null)
                columns = new List<string>();

            string strStart = "SELECT ";
            string strEnd = " FROM ";
            // Both keywords need plain spaces around them, so a line break before FROM returns
            // false with the list untouched. A null query throws here, outside the try.
            if (queryString.ToUpper().Contains(strStart) && queryString.ToUpper().Contains(strEnd))
            {
                try
                {
                    int start = queryString.IndexOf(strStart, 0, StringComparison.OrdinalIgnoreCase) + strStart.Length;
                    int end = queryString.LastIndexOf(strEnd, StringComparison.OrdinalIgnoreCase);
                    // If the last " FROM " starts before the first "SELECT " ends, the length is
                    // negative, Substring throws, and false is returned before anything is added.
                    string[] cols = queryString.Substring(start, end - start).Split(',');
                    foreach (string item in cols)
                    {
                        columns.Add(item.Trim());
                    }
                    boolResult = true;

                }
                catch (Exception ex)
                {
                    boolResult = false;
                }
            }
            return boolResult;
        }

        /// <summary>
        /// Returns the trimmed text after the last "FROM", found ignoring case. "SELECT a FROM
        /// dbo.T" gives "dbo.T", but "SELECT a FROM T WHERE x=1" gives "T WHERE x=1". With no FROM
        /// the index is -1, so the text from position 3 on is returned, still with true. Only an
        /// exception gives false and an empty name.
        /// </summary>
        public static bool GetTableName(string queryString, out string tableName)
        {
            tableName = "";
            bool boolResult = false;

            try
            {
                string strStart = "FROM";
                int start = queryString.ToUpper().LastIndexOf(strStart) + strStart.Length;
                tableName = queryString.Substring(start).Trim();
                boolResult = true;
            }
            catch (Exception ex)
            {
                boolResult = false;
            }

            return boolResult;
        }

        /// <summary>
        /// Switches on the same kind of code as SelectDataTypeForSql, returning the .NET type name
        /// and, through type, the Type itself: code 6 gives "Decimal" and decimal. Unlisted codes
        /// give String. Code 14 gives String here but real in SelectDataTypeForSql.
        /// </summary>
        public string SelectPropertyType(int dataType, out Type type)
        {
            string propertyType = "";
            type = typeof(string);
            switch (dataType)
            {
                case 1:
                    propertyType = "Int64";
                    type = typeof(long);
                    break;
                case 2:
                case 9:
                case 19:
                case 21:
                    propertyType = "Byte[]";
                    type = typeof(Byte[]);
                    break;
                case 20:
                    propertyType = "Byte";
                    type = typeof(Byte);
                    break;
                case 3:
                    propertyType = "Boolean";
                    type = typeof(bool);
                    break;
                case 4:
                    propertyType = "String";
                    type = typeof(string);
                    break;
                case 11:
                case 12:
                case 13:
                case 14:
                case 18:
                    propertyType = "String";
                    type = typeof(string);
                    break;
                case 22:
                    propertyType = "String";
                    type = typeof(string);
                    break;
                case 5:
                case 16:
                case 23:
                    propertyType = "DateTime";
                    type = typeof(DateTime);
                    break;
                case 24:
                    propertyType = "DateTime";
                    type = typeof(DateTime);
                    break;

                case 6:
                case 7:
                    propertyType = "Decimal";
                    type = typeof(decimal);
                    break;
                case 8:
                    propertyType = "Double";
                    type = typeof(double);
                    break;
                case 10:
                    propertyType = "Int32";
                    type = typeof(Int32);
                    break;
                case 15:
                    propertyType = "Guid";
                    type = typeof(Guid);
                    break;
                case 17:
                    propertyType = "Int16";
                    type = typeof(Int16);
                    break;
                default:
                    propertyType = "String";
                    type = typeof(string);
                    break;
            }
            return propertyType;
        }

    }
}
