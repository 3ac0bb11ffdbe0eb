using System;

namespace Gimped.DataTypeConversion
{
    /// <summary>
    /// Writes a checked option value as an SQL literal for the column's configured type.
    /// </summary>
    public class TypeConvert
    {
        private static readonly string[] NumericTypes = { "integer", "int", "decimal", "numeric", "float", "double", "real" };

        /// <summary>
        /// A numeric type returns the value as it is; any other type, or none, returns it single-quoted
        /// with each quote doubled, so "O'Brien" becomes 'O''Brien'.
        /// </summary>
        public static string Convert(string strValue, string strType)
        {
            if (strType != null && Array.IndexOf(NumericTypes, strType.Trim().ToLower()) >= 0) return strValue;
            return "'" + strValue.Replace("'", "''") + "'";
        }
    }
}
