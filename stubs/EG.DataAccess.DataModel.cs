// Stand-in for the host's data access (namespace GARRETRA.EG.DataAccess.DataModel): data source
// managers and accessors over the in-memory catalog of GARRETRA.EG.SDS.Model, and one input-data
// object of the kind the host program hands to the query model. An accessor reads a catalog table,
// or computes the one query text that src/ sends (the distinct values of one column). Written from
// its callers in src/; not the maker's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text.RegularExpressions;
using GARRETRA.EG.SDS.Model;
using GARRETRA.Shared;

namespace GARRETRA.EG.DataAccess.DataModel
{
    public enum DMType
    {
        DMT_UNKNOWN,
        DMT_CHARACTER,
        DMT_NUMERIC
    }

    public enum DataSourceType
    {
        Normal,
        SQLView,
        DataView,
        Query
    }

    public enum DetailedDataSourceType
    {
        Unknown,
        V9,
        ReadOnly_V9,
        NotShared_V9,
        Shared_V9,
        DBMS,
        MSExchange
    }

    public enum GarretraMemberType
    {
        Data,
        View
    }

    public static class OpenMode
    {
        public const int Read = 0;
        public const int Write = 1;
        public const int Advanced = 2;
    }

    public static class DataBindMode
    {
        public const int Normal = 0;
        public const int Advanced = 1;
    }

    public class ExportOptions
    {
        public bool PreserveIntegrityConstraints { get; set; } = true;
    }

    public class DNADecoder
    {
        public enum eTypes
        {
            Library,
            TaskData
        }

        public enum eProperties
        {
            Server,
            Libref,
            SASSQLString
        }

        private readonly Dictionary<eProperties, string> m_Properties = new Dictionary<eProperties, string>();

        public DNADecoder(eTypes type, string name, int version)
        {
            Type = type;
            Name = name;
            UniqueID = Guid.NewGuid().ToString();
        }

        public eTypes Type { get; private set; }
        public string Name { get; private set; }
        public string UniqueID { get; private set; }

        public void SetProperty(eProperties property, string value)
        {
            m_Properties[property] = value;
        }

        internal string GetProperty(eProperties property)
        {
            string value;
            return m_Properties.TryGetValue(property, out value) ? value : null;
        }
    }

    public class TableColumn
    {
        public TableColumn(string name, string label, ColumnType type, int length, string format)
        {
            Name = name;
            Label = label ?? string.Empty;
            ColumnType = type;
            Length = length;
            GARRETRAFormat parsed;
            Format = GARRETRAFormat.TryParse(format, out parsed) ? parsed : GARRETRAFormat.Empty;
        }

        public string Name { get; private set; }
        public string Label { get; private set; }
        public ColumnType ColumnType { get; private set; }
        public int Length { get; private set; }
        public GARRETRAFormat Format { get; private set; }
        public int IndexPosition { get; internal set; }

        public DMType DMType
        {
            get { return ColumnType == ColumnType.Character ? DMType.DMT_CHARACTER : DMType.DMT_NUMERIC; }
        }

        public FormatCategory FormatCategory
        {
            get
            {
                if (GARRETRAFormatter.BuiltinFormats.Contains(Format))
                {
                    return GARRETRAFormatter.BuiltinFormats[Format].Category;
                }
                return ColumnType == ColumnType.Character ? FormatCategory.Character : FormatCategory.Numeric;
            }
        }

        internal TableColumn Rename(string name)
        {
            TableColumn copy = (TableColumn)MemberwiseClone();
            copy.Name = name;
            return copy;
        }

        /// <summary>
        /// The text a value shows through the column's format; null is missing.
        /// </summary>
        internal string FormatValue(object value)
        {
            if (value == null)
            {
                return ColumnType == ColumnType.Character ? string.Empty : ".";
            }
            if (value is string)
            {
                return (string)value;
            }
            double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            int decimals = 0;
            Match m = Regex.Match(Format.ToString(), @"\.(\d+)$");
            if (m.Success)
            {
                decimals = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            switch (FormatCategory)
            {
                case FormatCategory.Date:
                    return UtilityFunctions.DateText(d);
                case FormatCategory.DateTime:
                    return UtilityFunctions.DateTimeText(d);
                case FormatCategory.Time:
                    return UtilityFunctions.TimeText(d);
            }
            switch (Format.Name)
            {
                case "COMMA":
                    return d.ToString("N" + decimals, CultureInfo.InvariantCulture);
                case "DOLLAR":
                    return "$" + d.ToString("N" + decimals, CultureInfo.InvariantCulture);
                case "F":
                    return d.ToString("F" + decimals, CultureInfo.InvariantCulture);
                case "PERCENT":
                    return (d * 100).ToString("F" + decimals, CultureInfo.InvariantCulture) + "%";
            }
            return d.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    public class TableColumnCollection : IEnumerable
    {
        private readonly List<TableColumn> m_Columns = new List<TableColumn>();

        internal TableColumnCollection(IEnumerable<TableColumn> columns)
        {
            foreach (TableColumn column in columns)
            {
                column.IndexPosition = m_Columns.Count;
                m_Columns.Add(column);
            }
        }

        public int Count
        {
            get { return m_Columns.Count; }
        }

        public TableColumn this[int index]
        {
            get { return index >= 0 && index < m_Columns.Count ? m_Columns[index] : null; }
        }

        public TableColumn this[string name]
        {
            get { return m_Columns.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public int IndexOf(TableColumn column)
        {
            return m_Columns.IndexOf(column);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Columns.GetEnumerator();
        }
    }

    public class DataAccessor
    {
        // SELECT DISTINCT [tN.]col [AS F1] FROM libref.member[(options)] [AS tN] ORDER BY ...
        private static readonly Regex s_DistinctQuery = new Regex(
            @"^\s*SELECT\s+DISTINCT\s+(?:t\d+\.)?(?<col>'(?:[^']|'')*'n|[^\s,]+)(?:\s+AS\s+(?<as>\w+))?\s+FROM\s+(?<lib>[^.\s]+)\.(?<mem>'(?:[^']|'')*'n|[^\s(]+)\s*(?:\((?<opts>[^)]*)\))?(?:\s+AS\s+t\d+)?\s+ORDER\s+BY\s+.+$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly DataSourceManager m_Source;
        private TableColumnCollection m_Columns;
        private List<object[]> m_Rows;
        private long m_Cursor;

        internal DataAccessor(DataSourceManager source)
        {
            m_Source = source;
        }

        public int OpenMode { get; set; }
        public int DataBindMode { get; set; }
        public bool PreReadSqlViewsOnOpen { get; set; }
        public bool IsOpen { get; private set; }

        public void Open()
        {
            LibraryMember member = m_Source.Member;
            if (member != null)
            {
                m_Columns = new TableColumnCollection(member.Columns);
                m_Rows = new List<object[]>(member.Rows);
            }
            else
            {
                RunDistinctQuery(m_Source.QueryText);
            }
            m_Cursor = 0;
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public TableColumnCollection Columns
        {
            get { return m_Columns; }
        }

        /// <summary>
        /// The catalog keeps no second set of column descriptions.
        /// </summary>
        public TableColumnCollection GetAlternateColumns()
        {
            return null;
        }

        public long RowCount
        {
            get { return m_Rows.Count; }
        }

        public int ColumnCount
        {
            get { return m_Columns.Count; }
        }

        public bool EOF
        {
            get { return m_Cursor >= m_Rows.Count; }
        }

        public void PositionCursor(long row)
        {
            m_Cursor = row;
        }

        public void PositionCursorOnNextRecord()
        {
            m_Cursor++;
        }

        /// <summary>
        /// Gives the formatted and native value of a column in the current row. Returns true when
        /// the value is missing (a null, or a blank character value).
        /// </summary>
        public bool GetFormattedAndNativeCellValue(int column, out string formatted, out object native)
        {
            native = m_Rows[(int)m_Cursor][column];
            formatted = m_Columns[column].FormatValue(native);
            return IsMissing(native);
        }

        /// <summary>
        /// A null, or a blank character value, is the missing value.
        /// </summary>
        private static bool IsMissing(object value)
        {
            return value == null || (value is string && ((string)value).Trim().Length == 0);
        }

        private void RunDistinctQuery(string sql)
        {
            Match m = s_DistinctQuery.Match(sql ?? string.Empty);
            if (!m.Success)
            {
                throw new InvalidOperationException("The catalog cannot run this query: " + sql);
            }
            Server server = Broker.Instance.Root.Servers[m_Source.Server];
            Library library = server == null ? null : Library.LibraryFromLibref(server.Name, m.Groups["lib"].Value);
            LibraryMember member = library == null ? null : library.GetMember(UtilityFunctions.StripLiteralSyntax(m.Groups["mem"].Value));
            if (member == null)
            {
                throw new InvalidOperationException("Table not found: " + m.Groups["lib"].Value + "." + m.Groups["mem"].Value);
            }
            int index = member.IndexOf(UtilityFunctions.StripLiteralSyntax(m.Groups["col"].Value));
            if (index < 0)
            {
                throw new InvalidOperationException("Column not found: " + m.Groups["col"].Value);
            }
            int first = ReadOption(m.Groups["opts"].Value, "FIRSTOBS", 1);
            int obs = ReadOption(m.Groups["opts"].Value, "OBS", int.MaxValue);

            List<object> values = new List<object>();
            for (int i = first - 1; i < member.Rows.Count && i < obs; i++)
            {
                object value = member.Rows[i][index];
                if (IsMissing(value))
                {
                    value = null;
                }
                if (!values.Exists(v => object.Equals(v, value)))
                {
                    values.Add(value);
                }
            }
            // A blank is the missing value; missing values sort first and character values by
            // character code, as the server orders them.
            values.Sort((a, b) => a == null ? (b == null ? 0 : -1) : b == null ? 1
                : a is string ? string.CompareOrdinal((string)a, (string)b) : Comparer.DefaultInvariant.Compare(a, b));

            TableColumn column = member.Columns[index];
            m_Columns = new TableColumnCollection(new TableColumn[] { m.Groups["as"].Success ? column.Rename(m.Groups["as"].Value) : column });
            m_Rows = values.ConvertAll(v => new object[] { v });
        }

        private static int ReadOption(string options, string name, int missing)
        {
            Match m = Regex.Match(options ?? string.Empty, @"(?:^|\s)" + name + @"\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : missing;
        }
    }

    public class DataSourceManager : IDisposable
    {
        private readonly string m_Server;
        private readonly Library m_Library;
        private readonly string m_MemberName;
        private readonly DNADecoder m_Decoder;
        private readonly List<DataAccessor> m_Accessors = new List<DataAccessor>();

        /// <summary>
        /// A table of the catalog: the library is given by name or libref.
        /// </summary>
        public DataSourceManager(string server, string library, string member)
        {
            m_Server = server;
            m_Library = Library.GetLibrary(server, library);
            m_MemberName = member;
            m_Decoder = new DNADecoder(DNADecoder.eTypes.Library, member, 1);
            TargetServer = server;
        }

        /// <summary>
        /// A query on a server: the text is the decoder's Libref (a library-type decoder) or its
        /// SQL string (a task-data decoder).
        /// </summary>
        public DataSourceManager(DNADecoder decoder)
        {
            m_Decoder = decoder;
            m_Server = decoder.GetProperty(DNADecoder.eProperties.Server);
            TargetServer = m_Server;
        }

        internal LibraryMember Member
        {
            get { return m_Library == null ? null : m_Library.GetMember(m_MemberName); }
        }

        internal string QueryText
        {
            get { return m_Decoder.GetProperty(DNADecoder.eProperties.SASSQLString) ?? m_Decoder.GetProperty(DNADecoder.eProperties.Libref); }
        }

        private LibraryMember RequireMember()
        {
            LibraryMember member = Member;
            if (member == null)
            {
                throw new InvalidOperationException(string.Format("Table {0} not found on {1}", TableName, m_Server));
            }
            return member;
        }

        public DNADecoder Decoder
        {
            get { return m_Decoder; }
        }

        public string Server
        {
            get { return m_Server; }
        }

        public string TargetServer { get; set; }

        public string TableName
        {
            get { return m_Library == null ? m_Decoder.Name : m_MemberName; }
        }

        public string DisplayName
        {
            get { return TableName; }
        }

        /// <summary>
        /// For a table of a library that is not assigned, the LIBNAME statement that assigns it;
        /// for a query, its text.
        /// </summary>
        public string SubmitString
        {
            get
            {
                if (m_Library == null)
                {
                    return QueryText;
                }
                return m_Library.IsAssigned ? string.Empty : string.Format("LIBNAME {0} {1} \"{2}\";", m_Library.Libref, m_Library.Engine, m_Library.Path);
            }
        }

        public string EndSubmitString
        {
            get { return m_Library == null || m_Library.IsAssigned ? string.Empty : string.Format("LIBNAME {0} CLEAR;", m_Library.Libref); }
        }

        public SecureString Password
        {
            get { return Member == null ? new SecureString() : Member.Password; }
        }

        public DataSourceType DataSourceType
        {
            get { return m_Library == null ? DataSourceType.Query : RequireMember().DataSourceType; }
        }

        public DetailedDataSourceType DataSourceDetailedType
        {
            get
            {
                if (m_Library == null)
                {
                    return DetailedDataSourceType.Unknown;
                }
                return m_Library.IsDBMS ? DetailedDataSourceType.DBMS : DetailedDataSourceType.V9;
            }
        }

        public GarretraMemberType MemberType
        {
            get { return DataSourceType == DataSourceType.Normal ? GarretraMemberType.Data : GarretraMemberType.View; }
        }

        public DateTime DataSourceCreatedDate
        {
            get { return RequireMember().Created; }
        }

        public DateTime DataSourceModifiedDate
        {
            get { return RequireMember().Modified; }
        }

        public string DataSetLabel
        {
            get { return RequireMember().Label; }
        }

        public bool IsDataSourceIndexed
        {
            get { return false; }
        }

        public bool IsDataSourceCompressed
        {
            get { return false; }
        }

        public string DataSetType
        {
            get { return MemberType == GarretraMemberType.Data ? "DATA" : "VIEW"; }
        }

        public string FriendlyActiveDataSource
        {
            get { return string.Format("{0}:{1}", m_Server, GetLibrefString()); }
        }

        public string GetLibrefString()
        {
            return m_Library == null ? string.Empty : string.Format("{0}.{1}", m_Library.Libref, UtilityFunctions.GARRETRAValidLiteral(m_MemberName));
        }

        public void GetActiveLibraryNameAndMember(out string library, out string member)
        {
            library = m_Library == null ? string.Empty : m_Library.Libref;
            member = m_Library == null ? string.Empty : m_MemberName;
        }

        /// <summary>
        /// A new libref, named from the prefix, for this table's library; it lasts until
        /// DeassignUniqueLibref.
        /// </summary>
        public void AssignUniqueLibref(object session, out string libref, out string member, bool forceNew, string prefix)
        {
            Library alias = m_Library.Server.AssignUniqueLibref(m_Library.Resolved, prefix);
            libref = alias.Libref;
            member = m_MemberName;
        }

        public void AssignUniqueLibref(object session, out string libref, out string member, bool forceNew)
        {
            AssignUniqueLibref(session, out libref, out member, forceNew, "EG");
        }

        /// <summary>
        /// The libref to read this table on its server: the library's own when it is assigned,
        /// with no code; otherwise the LIBNAME code that assigns it and the code that clears it.
        /// </summary>
        public void AssignUniqueLibref(object session, out string libref, out string member, out string assignCode, out string unassignCode)
        {
            libref = m_Library.Libref;
            member = m_MemberName;
            assignCode = SubmitString;
            unassignCode = EndSubmitString;
        }

        public void DeassignUniqueLibref(string libref, object session)
        {
            m_Library.Server.Deassign(libref);
        }

        /// <summary>
        /// Copies this table, columns and rows, into the destination's library and member.
        /// </summary>
        public void ExportToDataSource(DataSourceManager destination, ExportOptions options)
        {
            LibraryMember source = RequireMember();
            LibraryMember copy = destination.m_Library.AddTable(destination.m_MemberName, source.Columns.ToArray());
            copy.Label = source.Label;
            copy.Rows.AddRange(source.Rows);
        }

        /// <summary>
        /// The name itself when the library has no such member, else the name with the first free
        /// number, cut so that it stays within 32 characters.
        /// </summary>
        public static string GenerateUniqueMemberName(string server, Library library, string name, object session)
        {
            string candidate = name;
            for (int i = 1; library.GetMember(candidate) != null; i++)
            {
                string number = i.ToString(CultureInfo.InvariantCulture);
                candidate = (name.Length + number.Length > 32 ? name.Substring(0, 32 - number.Length) : name) + number;
            }
            return candidate;
        }

        public static string GenerateUniqueMemberName(string server, string library, string name, object session)
        {
            return GenerateUniqueMemberName(server, Library.GetLibrary(server, library), name, session);
        }

        public DataAccessor CreateDataAccessor()
        {
            DataAccessor accessor = new DataAccessor(this);
            m_Accessors.Add(accessor);
            return accessor;
        }

        /// <summary>
        /// Closes every accessor this manager opened.
        /// </summary>
        public void CloseAndResetConnection()
        {
            foreach (DataAccessor accessor in m_Accessors)
            {
                accessor.Close();
            }
            m_Accessors.Clear();
        }

        public void Dispose()
        {
            CloseAndResetConnection();
        }
    }

    /// <summary>
    /// Input data over one data source manager, as the host program hands it in.
    /// </summary>
    public class InputData : ICanBeInputData
    {
        private readonly DataSourceManager m_Manager;
        private DataAccessor m_Accessor;

        public InputData(DataSourceManager manager)
        {
            m_Manager = manager;
            ID = Guid.NewGuid().ToString();
        }

        public event CloseAccessorHandler AccessorClosing;

        public string ID { get; set; }

        public string Server
        {
            get { return m_Manager.Server; }
        }

        public string Label
        {
            get { return m_Manager.TableName; }
        }

        public string ActiveDataSource
        {
            get { return m_Manager.GetLibrefString(); }
        }

        public object DataModel
        {
            get { return m_Manager; }
        }

        public bool IsSameData(ICanBeInputData other)
        {
            DataSourceManager dm = other == null ? null : other.DataModel as DataSourceManager;
            return dm != null && string.Equals(dm.Server, Server, StringComparison.OrdinalIgnoreCase)
                && string.Equals(dm.GetLibrefString(), m_Manager.GetLibrefString(), StringComparison.OrdinalIgnoreCase);
        }

        public object GetOpenDataAccessor(int openMode)
        {
            if (m_Accessor == null || !m_Accessor.IsOpen)
            {
                m_Accessor = m_Manager.CreateDataAccessor();
                m_Accessor.OpenMode = openMode;
                m_Accessor.Open();
            }
            return m_Accessor;
        }

        /// <summary>
        /// An open accessor can be kept for reading.
        /// </summary>
        public bool ProtectAccessor()
        {
            return m_Accessor != null && m_Accessor.IsOpen;
        }

        /// <summary>
        /// Nothing else in this host reads through the accessor.
        /// </summary>
        public bool IsAccessorBeingUsed()
        {
            return false;
        }

        public void CloseAccessor()
        {
            if (m_Accessor != null)
            {
                if (AccessorClosing != null)
                {
                    AccessorClosing(this, new ICBIDEventArgs());
                }
                m_Accessor.Close();
                m_Accessor = null;
            }
        }
    }
}
