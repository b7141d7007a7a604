using QuaveRex.Helper;
using QuaveRex.Model;
using System;
using System.Globalization;

namespace QuaveRex.Script
{
    /// <summary>Conversions for XMLScript cell values.</summary>
    internal static class ScriptValues
    {
        /// <summary>Reads a script flag: true/false, yes/no, 1/0, t/f, y/n.
        /// Blank or unrecognised values are false (unrecognised ones are logged).</summary>
        internal static bool ParseBoolean(string value, ClientInfo client, int step, string what)
        {
            if(string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            string trimmed = value.Trim();
            // bool.TryParse accepts "true"/"false" in any letter case. The letter forms below are
            // matched only when that fails.
            if(bool.TryParse(trimmed, out bool parsed))
            {
                return parsed;
            }
            // Invariant upper-casing lets "yes" and "Yes" match the same case, and the result does
            // not depend on the machine's culture casing rules.
            switch(trimmed.ToUpperInvariant())
            {
                case "YES":
                case "1":
                case "T":
                case "Y":
                    return true;
                case "NO":
                case "0":
                case "F":
                case "N":
                    return false;
                default:
                    // The log keeps the untrimmed original text.
                    SWLogHelper.AddLog(client, step, what + " is not a recognised boolean; treating as false", DateTime.UtcNow, 0, "Value was '" + value + "'");
                    return false;
            }
        }

        /// <summary>Reads a date from a DateTime or its text form, trying the
        /// current culture first and the invariant culture second. A current
        /// culture whose calendar is not the Gregorian one would read 2026 as a
        /// year of its own calendar, so it is passed over.</summary>
        internal static bool TryParseDate(object value, out DateTime result)
        {
            result = default(DateTime);
            if(value == null || value == DBNull.Value)
            {
                return false;
            }
            if(value is DateTime)
            {
                // A DateTime is returned unchanged, Kind included, with no culture involved.
                result = (DateTime)value;
                return true;
            }
            string text = value.ToString();
            if(string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // A Gregorian current culture reads "03/04/2026" in its own day/month order. Only text
            // that culture rejects gets the invariant, month-first second try.
            CultureInfo local = CultureInfo.CurrentCulture.Calendar is GregorianCalendar ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
            return DateTime.TryParse(text, local, DateTimeStyles.None, out result)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        /// <summary>Formats a date as a SQL literal for the given date type, in the
        /// invariant culture; the default is the ODBC {d '...'} form.</summary>
        internal static string DatesForSQL(DateTime date, string dateType)
        {
            try
            {
                // A null dateType falls through to the default ODBC form.
                switch((dateType ?? string.Empty).ToUpperInvariant())
                {
                    case "NODATE":
                        return string.Empty;
                    case "ACCPAC":
                        // For example, 2026-03-04 gives 20260304, with no quotes.
                        return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    case "DATETIME":
                        return " Convert(Date,'" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "')";
                    case "SQLDATE":
                        // Unlike SQLTEXTDATE, this form carries no quotes.
                        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    case "SQLTEXTDATE":
                        return "'" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
                    case "TIMESTAMP":
                        // Only TIMESTAMP keeps the time of day. For 2026-03-04 14:30 it gives {ts
                        // '2026-03-04 14:30:00'}, while the default gives {d '2026-03-04'}.
                        return "{ts '" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'}";
                    default:
                        return "{d '" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'}";
                }
            }
            catch(Exception ex)
            {
                SWLogHelper.AddFailure(null, 20, "Error Message : " + ex.Message, DateTime.UtcNow, "DatesForSQL : Failed to get Date Format");
                return string.Empty;
            }
        }
    }
}
