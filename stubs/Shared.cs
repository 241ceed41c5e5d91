// Stand-in for the maker's shared library (namespace GARRETRA.Shared): column types, the code and
// name helpers of UtilityFunctions, formats, and the input-data contract that the host program
// hands to the query model. Written from its callers in src/; not the maker's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GARRETRA.Shared
{
    public enum ColumnType
    {
        Unknown,
        Character,
        Numeric,
        Date,
        Time,
        DateTime,
        Label,
        GUID,
        Geo,
        None,
        Notset,
        Boolean,
        Identifier,
        Double,
        GARRETRA,
        UNKNOWN = Unknown,
        CHARACTER = Character,
        CATEGORICAL = Character,
        NUMERIC = Numeric,
        DATE = Date,
        TIME = Time,
        DATETIME = DateTime,
        GEOREFERENCED = Geo
    }

    public enum FormatCategory
    {
        Unknown,
        Character,
        Numeric,
        Date,
        DateTime,
        Time
    }

    /// <summary>
    /// A format such as DATE9., DATETIME20., BEST12. or $20.: a name, an optional width and an
    /// optional number of decimals.
    /// </summary>
    public sealed class GARRETRAFormat
    {
        public static readonly GARRETRAFormat Empty = new GARRETRAFormat(string.Empty, 0, -1);

        private static readonly Regex s_Pattern = new Regex(@"^(\$?[A-Za-z_]*)(\d*)\.(\d*)$");

        private readonly string m_Name;
        private readonly int m_Width;
        private readonly int m_Decimals;

        public GARRETRAFormat(string name, int width, int decimals)
        {
            m_Name = name.ToUpperInvariant();
            m_Width = width;
            m_Decimals = decimals;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public bool IsEmpty
        {
            get { return m_Name.Length == 0 && m_Width == 0; }
        }

        /// <summary>
        /// Reads "NAMEw.d"; the name may be "$" alone and the width and decimals may be left out.
        /// </summary>
        public static bool TryParse(string text, out GARRETRAFormat format)
        {
            format = Empty;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            Match m = s_Pattern.Match(text.Trim());
            if (!m.Success || (m.Groups[1].Length == 0 && m.Groups[2].Length == 0))
            {
                return false;
            }
            int width = m.Groups[2].Length > 0 ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            int decimals = m.Groups[3].Length > 0 ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : -1;
            format = new GARRETRAFormat(m.Groups[1].Value, width, decimals);
            return true;
        }

        public override string ToString()
        {
            if (IsEmpty)
            {
                return string.Empty;
            }
            string text = m_Name + (m_Width > 0 ? m_Width.ToString(CultureInfo.InvariantCulture) : string.Empty) + ".";
            if (m_Decimals >= 0)
            {
                text += m_Decimals.ToString(CultureInfo.InvariantCulture);
            }
            return text;
        }

        public override bool Equals(object obj)
        {
            GARRETRAFormat other = obj as GARRETRAFormat;
            return other != null && other.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public static bool operator ==(GARRETRAFormat a, GARRETRAFormat b)
        {
            return object.Equals(a, b);
        }

        public static bool operator !=(GARRETRAFormat a, GARRETRAFormat b)
        {
            return !object.Equals(a, b);
        }
    }

    public static class GARRETRAFormatter
    {
        public static readonly BuiltinFormatCollection BuiltinFormats = new BuiltinFormatCollection();
    }

    public sealed class BuiltinFormat
    {
        internal BuiltinFormat(FormatCategory category)
        {
            Category = category;
        }

        public FormatCategory Category { get; private set; }
    }

    /// <summary>
    /// The built-in formats by name, each with the category of values it writes.
    /// </summary>
    public sealed class BuiltinFormatCollection
    {
        private readonly Dictionary<string, BuiltinFormat> m_Formats = new Dictionary<string, BuiltinFormat>();

        internal BuiltinFormatCollection()
        {
            Add(FormatCategory.Date, "DATE", "DDMMYY", "MMDDYY", "YYMMDD", "MONYY", "WEEKDATE", "WORDDATE", "E8601DA", "YYMMDDN");
            Add(FormatCategory.DateTime, "DATETIME", "E8601DT", "DATEAMPM");
            Add(FormatCategory.Time, "TIME", "HHMM", "TOD", "E8601TM");
            Add(FormatCategory.Numeric, "BEST", "COMMA", "DOLLAR", "F", "PERCENT", "Z", "");
            Add(FormatCategory.Character, "$", "$CHAR");
        }

        private void Add(FormatCategory category, params string[] names)
        {
            foreach (string name in names)
            {
                m_Formats[name] = new BuiltinFormat(category);
            }
        }

        public bool Contains(GARRETRAFormat format)
        {
            return format != null && m_Formats.ContainsKey(format.Name);
        }

        public BuiltinFormat this[GARRETRAFormat format]
        {
            get { return m_Formats[format.Name]; }
        }
    }

    public static class UtilityFunctions
    {
        public enum EGDATEFORMATCAT
        {
            EGDATEFORMAT_NONE,
            EGDATEFORMAT_DATE,
            EGDATEFORMAT_DATETIME,
            MIXED,
            DATE = EGDATEFORMAT_DATE
        }

        public enum EGDATETYPE
        {
            EG_DEFAULT,
            EG_DOTNET
        }

        private const int MAX_NAME_LENGTH = 32;
        private static readonly DateTime s_Origin = new DateTime(1960, 1, 1);
        private static readonly Regex s_ValidName = new Regex("^[A-Za-z_][A-Za-z0-9_]{0,31}$");

        private static bool IsValidName(string name)
        {
            return s_ValidName.IsMatch(name);
        }

        /// <summary>
        /// A valid name is returned as it is (so is an empty one); any other is written as a name
        /// literal 'text'n with inner quotes doubled.
        /// </summary>
        public static string GARRETRAValidLiteral(string name)
        {
            if (string.IsNullOrEmpty(name) || IsValidName(name))
            {
                return name;
            }
            return QuoteString(name, '\'') + "n";
        }

        /// <summary>
        /// The flag is the callers' form of the same rule.
        /// </summary>
        public static string GARRETRAValidLiteral(string name, bool bStrict)
        {
            return GARRETRAValidLiteral(name);
        }

        public static string GARRETRAValidExtendedLiteral(string name)
        {
            return GARRETRAValidLiteral(name);
        }

        /// <summary>
        /// A name literal, whether given as one or made here, is wrapped in %NRBQUOTE(...) so its
        /// quotes and special characters survive inside a macro call; a valid name needs no mask.
        /// </summary>
        public static string MaskGARRETRAValidExtendedLiteral(string name)
        {
            if (string.IsNullOrEmpty(name) || IsValidName(name))
            {
                return name;
            }
            return string.Format("%NRBQUOTE({0})", GARRETRAValidExtendedLiteral(StripLiteralSyntax(name)));
        }

        /// <summary>
        /// Every character that may not stand in a name becomes an underscore, a leading digit
        /// gets an underscore in front, and the result is cut to max characters.
        /// </summary>
        public static string GetValidGARRETRAName(string name, int max)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in name.Trim())
            {
                sb.Append((c < 128 && (char.IsLetterOrDigit(c) || c == '_')) ? c : '_');
            }
            if (sb.Length == 0 || char.IsDigit(sb[0]))
            {
                sb.Insert(0, '_');
            }
            string valid = sb.ToString();
            return valid.Length > max ? valid.Substring(0, max) : valid;
        }

        public static string GetValidBasicGARRETRAVariableName(string name, int max)
        {
            return GetValidGARRETRAName(name, max);
        }

        public static string GetValidMemberName(string name, int max)
        {
            return GetValidGARRETRAName(StripLiteralSyntax(name), max);
        }

        /// <summary>
        /// 'text'n or "text"n gives text with doubled quotes undone; anything else is unchanged.
        /// </summary>
        public static string StripLiteralSyntax(string name)
        {
            if (name != null && name.Length >= 3 && (name.EndsWith("'n", StringComparison.OrdinalIgnoreCase) || name.EndsWith("\"n", StringComparison.OrdinalIgnoreCase)) && name[0] == name[name.Length - 2])
            {
                return UnQuoteString(name.Substring(0, name.Length - 1));
            }
            return name;
        }

        public static string QuoteString(string text)
        {
            return QuoteString(text, '"');
        }

        public static string QuoteString(string text, char quote)
        {
            string q = quote.ToString();
            return q + (text ?? string.Empty).Replace(q, q + q) + q;
        }

        /// <summary>
        /// Removes one pair of surrounding quotes, single or double, and undoes doubled quotes.
        /// </summary>
        public static string UnQuoteString(string text)
        {
            if (text != null && text.Length >= 2 && (text[0] == '\'' || text[0] == '"') && text[text.Length - 1] == text[0])
            {
                string q = text[0].ToString();
                return text.Substring(1, text.Length - 2).Replace(q + q, q);
            }
            return text;
        }

        /// <summary>
        /// The first place at or after start where find stands, ignoring case and skipping quoted
        /// text; -1 when there is none.
        /// </summary>
        public static int FindNoCaseOutsideQuotes(string text, string find, int start)
        {
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                    continue;
                }
                if (i >= start && string.Compare(text, i, find, 0, find.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return i;
                }
                if (c == '\'' || c == '"')
                {
                    quote = c;
                }
            }
            return -1;
        }

        /// <summary>
        /// Wraps code at width: the line breaks already in the code stay, and a longer line is cut
        /// at its last blank outside quotes that keeps it within width (or at the first blank when
        /// there is none). Every line, the last one too, ends with CRLF.
        /// </summary>
        public static string CleanupGarretraCode(string code, int width)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string rawLine in code.Replace("\r\n", "\n").Split('\n'))
            {
                string line = rawLine.TrimEnd();
                while (line.Length > width)
                {
                    int cut = -1;
                    char quote = '\0';
                    for (int i = 0; i < line.Length && (i <= width || cut < 0); i++)
                    {
                        char c = line[i];
                        if (quote != '\0')
                        {
                            if (c == quote)
                            {
                                quote = '\0';
                            }
                        }
                        else if (c == '\'' || c == '"')
                        {
                            quote = c;
                        }
                        else if (c == ' ' && i > 0)
                        {
                            cut = i;
                        }
                    }
                    if (cut <= 0)
                    {
                        break;
                    }
                    sb.Append(line.Substring(0, cut)).Append("\r\n");
                    line = line.Substring(cut + 1).TrimStart();
                }
                sb.Append(line).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes a date value as a literal: days since 1 Jan 1960 as 'ddMMMyyyy'd for a date
        /// category, seconds since that midnight as 'ddMMMyyyy:HH:mm:ss'dt for a datetime or mixed
        /// one; with no category a .NET value is seconds after midnight, 'HH:mm:ss't, and a default
        /// one stays a plain number.
        /// </summary>
        public static string GetOleDateFromGARRETRADate(double value, EGDATETYPE type, EGDATEFORMATCAT category)
        {
            switch (category)
            {
                case EGDATEFORMATCAT.EGDATEFORMAT_DATE:
                    return "'" + DateText(value) + "'d";
                case EGDATEFORMATCAT.EGDATEFORMAT_DATETIME:
                case EGDATEFORMATCAT.MIXED:
                    return "'" + DateTimeText(value) + "'dt";
                default:
                    if (type == EGDATETYPE.EG_DOTNET)
                    {
                        return "'" + TimeText(value) + "'t";
                    }
                    return value.ToString("R", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Days from 1 Jan 1960 as DATE9. writes them: 15MAR2024.
        /// </summary>
        internal static string DateText(double days)
        {
            return s_Origin.AddDays(Math.Floor(days)).ToString("ddMMMyyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        /// <summary>
        /// Seconds from 1 Jan 1960 as DATETIME writes them: 15MAR2024:10:30:00.
        /// </summary>
        internal static string DateTimeText(double seconds)
        {
            return s_Origin.AddSeconds(Math.Floor(seconds)).ToString("ddMMMyyyy:HH:mm:ss", CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        /// <summary>
        /// Seconds after midnight as TIME writes them: 10:30:00 (hours may pass 24; a sign for
        /// negative times).
        /// </summary>
        internal static string TimeText(double seconds)
        {
            double abs = Math.Floor(Math.Abs(seconds));
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2:00}:{3:00}",
                (seconds < 0) ? "-" : string.Empty, Math.Floor(abs / 3600), Math.Floor(abs % 3600 / 60), abs % 60);
        }

        public static double GetGARRETRADateFromDateTimeValue(DateTime value)
        {
            return (value.Date - s_Origin).TotalDays;
        }

        public static double GetGARRETRADateTimeFromDateTimeValue(DateTime value)
        {
            return (value - s_Origin).TotalSeconds;
        }

        public static double GetGARRETRATimeFromDateTimeValue(DateTime value)
        {
            return value.TimeOfDay.TotalSeconds;
        }
    }

    public class ICBIDEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public delegate void CloseAccessorHandler(object sender, ICBIDEventArgs ea);

    /// <summary>
    /// Input data as the host program hands it to the query model.
    /// </summary>
    public interface ICanBeInputData
    {
        string ID { get; }
        string Server { get; }
        string Label { get; }
        string ActiveDataSource { get; }
        object DataModel { get; }
        bool IsSameData(ICanBeInputData other);
        object GetOpenDataAccessor(int openMode);
        bool ProtectAccessor();
        bool IsAccessorBeingUsed();
        void CloseAccessor();
        event CloseAccessorHandler AccessorClosing;
    }
}
