/*
 * Describes one query column and caches its distinct values. A column built from a TableColumn
 * copies the column's label, length, type, name, format name and owning table. The table then
 * supplies the qualified CodeName, the alias and the table name, and its presence decides whether
 * format names are looked up. Callers fill the value cache with AddValuesToCache, page through it
 * with GetDistinctValues and empty it with ClearCache. RetrievedValueCount and the
 * FormattedValues, RawValues, DisplayValues and Values lists all read that same cache.
 * MakeQueryValue and MakeRawValue turn user input into query text according to the column type and
 * the date subcategory that GetDateSubCategory works out once and keeps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using GARRETRA.Shared;
using GARRETRA.Shared.Query;

using GARRETRA.EG.DataAccess;
using GARRETRA.EG.DataAccess.DataModel;

namespace GARRETRA.EG.QueryModel
{
    public class QMColumnInfo : IDisposable, IBasicQueryColumnInfo
    {
        /// <summary>
        /// Unknown until set, either by the TableColumn constructor or through _Type; it decides
        /// FilterDataType, Type, IsCharacter and every date branch below.
        /// </summary>
        private ColumnType m_eType = ColumnType.Unknown;
        private DMType m_eDMType = DMType.DMT_UNKNOWN;
        private string m_strLabel = String.Empty;
        GARRETRAFormat m_Format = GARRETRAFormat.Empty;
        /// <summary>
        /// -1 until a length is given; MaxLen and Length both return it unchanged.
        /// </summary>
        private int m_nMaxLen = -1;
        private string m_strName = String.Empty;
        /// <summary>
        /// Starts at -1 and changes only through DVSAvailable; it is kept apart from the cached
        /// list, whose size RetrievedValueCount reports.
        /// </summary>
        private int m_nDistinctValuesAvailable = -1;//number of distinct values available as calculated previously
        //list of cached distinct values
        private List<QMColumnValue> m_DistinctValues = new List<QMColumnValue>(); 
        /// <summary>
        /// Dispose closes this accessor only when it is open, and then drops the reference.
        /// </summary>
        private DataAccessor m_DVDataAcc = null;
        private Table m_Table = null;
        /// <summary>
        /// Attached from outside; nothing in this class opens the accessor, it is only closed in
        /// Dispose.
        /// </summary>
        internal DataAccessor DataAcc
        {
            get{ return m_DVDataAcc;}
            set{ m_DVDataAcc = value;}
        }
        /// <summary>
        /// The format name as text; GetDateSubCategory parses it to choose between the date and
        /// datetime subcategories.
        /// </summary>
        private string m_strOFName = string.Empty;
        /// <summary>
        /// Cached result of GetDateSubCategory, where NONE means not yet decided; once set it is
        /// returned as is, even if OtherFormatName changes later.
        /// </summary>
        private UtilityFunctions.EGDATEFORMATCAT m_subcat = UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_NONE;
        //constructor
        public QMColumnInfo()
        {
        }
        /// <summary>
        /// nLoc becomes the column number. A column whose format category is DateTime is stored as
        /// a DateTime column whatever its own ColumnType says, so it takes the date paths in
        /// MakeQueryValue and MakeRawValue.
        /// </summary>
        public QMColumnInfo(TableColumn col, Table t, int nLoc)
        {
            m_strOFName = col.Format.ToString();
            m_ColNum = nLoc;
            _Label = col.Label;
            _MaxLen = col.Length;
            _Type = (col.FormatCategory == FormatCategory.DateTime) ? ColumnType.DateTime : col.ColumnType;
            _Name = col.Name;
            _DMType = col.DMType;
            _Table = t;
        }
        /// <summary>
        /// Write-only setters used by the constructor; the values are read back through Label,
        /// ColGroup and FormatType, MaxLen and Length, DMType and Name.
        /// </summary>
        internal string _Label
        {
            set { m_strLabel = value; }
        }
        internal ColumnType _Type
        {
            set { m_eType = value; }
        }
        internal int _MaxLen
        {
            set { m_nMaxLen = value; }
        }
        internal DMType _DMType
        {
            set { m_eDMType = value; }
        }
        internal string _Name
        {
            set { m_strName = value; }
        }
        internal Table _Table
        {
            get { return m_Table; }
            set { m_Table = value; }
        }
        internal int DVSAvailable
        {
            get { return m_nDistinctValuesAvailable; }
            set { m_nDistinctValuesAvailable = value; }
        }
        
        private bool IsDateType
        {
            get
            {
                return (m_eType == ColumnType.Date || m_eType == ColumnType.Time);
            }
        }
        /// <summary>
        /// Stays 1 for columns made with the parameterless constructor; the TableColumn constructor
        /// replaces it with nLoc.
        /// </summary>
        private int m_ColNum = 1;
        internal int ColumnNumber
        {
            get { return m_ColNum; }
            set { m_ColNum = value; }
        }
        /// <summary>
        /// Returns a new array holding a slice of the cache, or null when nStartAt is at or past
        /// the end. A count of zero or less means everything from nStartAt on, and the count is cut
        /// to what remains. With 10 cached values, nStartAt 8 and nNumToGet 5 give the two values
        /// at 8 and 9; nStartAt 3 and nNumToGet 0 give seven values.
        /// </summary>
        internal QMColumnValue[] GetDistinctValues(int nStartAt, int nNumToGet)
        {
            QMColumnValue[] qmColVals = null;
            if (nStartAt < m_DistinctValues.Count)
            {

                nNumToGet = (nNumToGet > 0) ? nNumToGet : m_DistinctValues.Count;
                int nReturned = nNumToGet;
                //can't return more than we have
                if(((nNumToGet + nStartAt) > m_DistinctValues.Count))
                {
                    nReturned = m_DistinctValues.Count - nStartAt;
                }
                qmColVals = new QMColumnValue[nReturned];
                for (int i = 0; i < nReturned; i++)
                {
                    qmColVals[i] = m_DistinctValues[i + nStartAt];
                }
            }
            return qmColVals;
        }
        /// <summary>
        /// Empties the cache so that RetrievedValueCount becomes 0; DVSAvailable is left as it was.
        /// </summary>
        internal void ClearCache()
        {
            m_DistinctValues.Clear();
        }
        /// <summary>
        /// Appends the values in the given order and keeps duplicates; null or empty arrays are
        /// ignored. Call ClearCache first to replace the cache rather than extend it.
        /// </summary>
        internal void AddValuesToCache(QMColumnValue[] QMValues)
        {
            if (QMValues != null && QMValues.Length > 0)
            {
                m_DistinctValues.AddRange(QMValues);
            }
        }
        #region "IBasicQueryColumn Members"
        /// <summary>
        /// This returns true only while m_Format differs from GARRETRAFormat.Empty. Nothing in this class
        /// assigns m_Format.
        /// </summary>
        public bool HasFormat
        {
            get
            {
                if (m_Format != GARRETRAFormat.Empty)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public string OtherFormatName
        {
            get { return m_strOFName; }
            set //needed for FilterDescription
            {
                m_strOFName = value;
            }
        }
        /// <summary>
        /// Works out once whether a date-like column is treated as a date or a datetime. With a
        /// table, a Date column defaults to DATETIME and becomes DATE only when its format name
        /// parses to a built-in format in the Date category. A DateTime column gets DATETIME with
        /// or without a table. A Date column without a table, a Time column and other types return
        /// whatever is cached, which is NONE at first.
        /// </summary>
        public UtilityFunctions.EGDATEFORMATCAT GetDateSubCategory()
        {
            if (m_Table != null)
            {
                if (m_eType == ColumnType.Date)
                {
                    if (m_subcat != UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_NONE)//already determined 
                        return m_subcat;

                    m_subcat = UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_DATETIME;
                    GARRETRAFormat sfFormat;
                    // A name that does not parse, or that is not a built-in format, leaves the
                    // DATETIME default in place.
                    if ((GARRETRAFormat.TryParse(m_strOFName, out sfFormat) &&
                        GARRETRAFormatter.BuiltinFormats.Contains(sfFormat)))
                    {
                        FormatCategory catFormat = GARRETRAFormatter.BuiltinFormats[sfFormat].Category;
                        if (catFormat == FormatCategory.Date)
                        {
                            m_subcat = UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_DATE;
                        }
                    }
                }
                if (m_eType == ColumnType.DateTime)
                {
                    if (m_subcat != UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_NONE)//already determined 
                        return m_subcat;

                    m_subcat = UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_DATETIME;
                }

            }
            else if (m_eType == ColumnType.DateTime)
            {
                if (m_subcat == UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_NONE)
                {
                    m_subcat = UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_DATETIME;
                }
            }
            return m_subcat;
            
        }
        public int RetrievedValueCount
        {
            get { return m_DistinctValues.Count; }
        }
        public ColumnType ColGroup
        {
            get { return m_eType; }
        }
        public string Label
        {
            get { return m_strLabel; }
            set { m_strLabel = value; }
        }
        /// <summary>
        /// Shows the name with the label in parentheses: name AGE with label Age in years gives AGE
        /// (Age in years). A null or empty label gives the name alone.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string strDisplayName = string.Empty;
                string strColumnName = this.Name;

                if ((this.m_strLabel != null) && (this.m_strLabel.Length > 0))
                {
                    strDisplayName = string.Format("{0} ({1})", strColumnName, this.m_strLabel);
                }
                else
                {
                    strDisplayName = strColumnName;
                }
                return strDisplayName;
            }
        }
        public int MaxLen
        {
            get { return m_nMaxLen; }
        }
        public DMType DMType
        {
            get { return m_eDMType; }
        }
        public string Name
        {
            get { return m_strName; }
        }
        /// <summary>
        /// Qualifies the column name with the table's CodeName, as TBL.COL, and falls back to the
        /// bare name when there is no table.
        /// </summary>
        public string CodeName
        {
	        get 
	        { 
		        string strName = m_strName;
                if (m_Table != null)
                {
                    strName = String.Format("{0}.{1}", m_Table.CodeName, m_strName);
                }
		        return strName;
	        }
        }
        /// <summary>
        /// Empty string when there is no table; TableName below does the same.
        /// </summary>
        public string TableAlias
        {
            get
            {
                if (m_Table != null)
                {
                    return m_Table.Alias;
                }
                return String.Empty;
            }
        }
        public string TableName
        {
            get
            {
                if (m_Table != null)
                {
                    return m_Table.TableName;
                }
                return String.Empty;
            }
        }
        public Table Table
        {
      	  get{return m_Table;}
        }
        #endregion
        #region IDisposable Members
        private bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
           
        }
        /// <summary>
        /// Only the explicit Dispose path touches the accessor. The finalizer passes false and only
        /// marks the object disposed, and any later call does nothing. A failure while closing is
        /// swallowed and the reference is still dropped. Finalization is suppressed only on the
        /// explicit path.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    try
                    {
                        // An accessor that is attached but not open is left in place.
                        if (m_DVDataAcc != null && m_DVDataAcc.IsOpen)
                        {
                            m_DVDataAcc.Close();
                            m_DVDataAcc = null;
                        }
                    }
                    catch (Exception )
                    {
                        //While this not our responsibility(ie. our fault we're throwing an exception, might as well be sure to clean up as much as we can.
                        m_DVDataAcc = null;
                    }
                    System.GC.SuppressFinalize(this);
                }
                disposed = true;
            }
        }
        #endregion
        /// <summary>
        /// Runs only when Dispose was never called, and passes false so that no managed objects are
        /// touched.
        /// </summary>
        ~QMColumnInfo()
        {
            Dispose(false);
        }
        #region IBasicQueryColumn Members

        /// <summary>
        /// Each column type maps to the filter type of the same kind, and Character maps to String.
        /// Unknown and any unlisted type map to Numeric.
        /// </summary>
        public FilterDataType FilterDataType
        {
            get {
                FilterDataType fvFilterType = FilterDataType.String;
                switch(m_eType)
                {
                    case ColumnType.Character:
                        fvFilterType = FilterDataType.String;
                        break;
                    case ColumnType.Label:
                        fvFilterType = FilterDataType.Label;
                        break;
                    case ColumnType.Date:
                        fvFilterType = FilterDataType.Date;
                        break;
                    case ColumnType.GUID:
                        fvFilterType = FilterDataType.GUID;
                        break;
                    case ColumnType.Numeric:
                        fvFilterType = FilterDataType.Numeric;
                        break;
                    case ColumnType.DateTime:
                        fvFilterType = FilterDataType.DateTime;
                        break;
                    case ColumnType.Time:
                        fvFilterType = FilterDataType.Time;
                        break;
                    case ColumnType.Unknown:
                    default:
                        fvFilterType = FilterDataType.Numeric;
                        break;
                }

                return fvFilterType; 
            }
        }

        public GARRETRAFormat Format
        {
            get { return m_Format; }
        }

        public ColumnType FormatType
        {
            get { return m_eType; }
        }

        /// <summary>
        /// This list and the other list properties below build a new list from the cache on every
        /// call, in cache order, and return an empty list when nothing is cached.
        /// </summary>
        public IList<string> FormattedValues
        {
            get {
                List <string> listVals = new List<string>();
                if(m_DistinctValues != null && m_DistinctValues.Count > 0)
                {
                    foreach(QMColumnValue qmcv in m_DistinctValues)
                    {
                        listVals.Add(qmcv.FormattedValue);
                    }   
                }
                return listVals;
            }
        }

        /// <summary>
        /// This column always reports an empty input format.
        /// </summary>
        public GARRETRAFormat Informat
        {
            get { return GARRETRAFormat.Empty; }
        }

        public bool IsCharacter
        {
            get {
                if (m_eType == ColumnType.Character || m_eType == ColumnType.Label)
                {
                    return true;
                }
                return false; 
            }
        }

        public int Length
        {
            get { return m_nMaxLen; }
        }

        /// <summary>
        /// Turns a filter value into query text. Strings are tried first as a date in the invariant
        /// culture, then in the current culture, and only then as a number, so text that reads as
        /// both is handled as a date. Doubles and ints go straight to the numeric path. Any other
        /// type falls to the string branch, where the cast fails and null is returned. Numeric and
        /// date input both end in GetOleDateFromGARRETRADate, and the column type chooses the date
        /// handling.
        /// </summary>
        public string MakeQueryValue(object val)
        {
            string sQueryValue = null;
            double doubleVal = 0;
            DateTime dateVal = DateTime.MinValue;
            bool fNumericVal = false;
            bool fDateVal = false;

            if (val.GetType() == typeof(string))
            {
                fDateVal = DateTime.TryParse(val as string, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateVal);
                if(!fDateVal){//Try with current culture
                    fDateVal = DateTime.TryParse(val as string, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dateVal);
                }
                if(!fDateVal){
                    fNumericVal = Double.TryParse(val as string, out doubleVal);                    
                }
            }
            else if (val.GetType() == typeof(double) || (val.GetType() == typeof(int)))
            {
                fNumericVal = true;
                doubleVal = System.Convert.ToDouble(val);
            }

            if (fNumericVal)
            {
                // For Date and DateTime columns a number is read as a GARRETRA date value and converted
                // with the column's date subcategory. For any other column type it uses the .NET
                // conversion with no subcategory.
                if (m_eType == ColumnType.Date || m_eType == ColumnType.DateTime)
                {
                    //convert it here to an ole date.  When we pass the query as ole date, it will be correctly converted 
                    sQueryValue = UtilityFunctions.GetOleDateFromGARRETRADate(doubleVal, UtilityFunctions.EGDATETYPE.EG_DEFAULT, this.GetDateSubCategory());
                }
                else
                {
                    sQueryValue = UtilityFunctions.GetOleDateFromGARRETRADate(doubleVal, UtilityFunctions.EGDATETYPE.EG_DOTNET, UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_NONE);
                }
            }
            else if (fDateVal)
            {
                // Date and DateTime columns keep the whole parsed value; every other column keeps
                // only the time of day, which is converted as a GARRETRA time.
                if (m_eType == ColumnType.Date || m_eType == ColumnType.DateTime)
                {
                    try
                    {
                        // The date subcategory decides whether the parsed date becomes a GARRETRA date
                        // or a GARRETRA datetime before conversion. A conversion FormatException leaves
                        // the result null.
                        if (UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_DATE == this.GetDateSubCategory())
                            doubleVal = DateTimeValuesConverter.DotNetToGARRETRADate(dateVal);
                        else
                            doubleVal = DateTimeValuesConverter.DotNetToGARRETRADatetime(dateVal);
                        sQueryValue = UtilityFunctions.GetOleDateFromGARRETRADate(doubleVal, UtilityFunctions.EGDATETYPE.EG_DEFAULT, this.GetDateSubCategory());
                    }
                    catch (FormatException) { }
                }
                else
                {
                    try
                    {
                        doubleVal = DateTimeValuesConverter.DotNetToGARRETRATime(dateVal.TimeOfDay);
                        sQueryValue = UtilityFunctions.GetOleDateFromGARRETRADate(doubleVal, UtilityFunctions.EGDATETYPE.EG_DOTNET, UtilityFunctions.EGDATEFORMATCAT.EGDATEFORMAT_NONE);
                    }
                    catch (FormatException) { }
                }
            }
            else
            {
                //Treat as string
                try
                {
                    // Reached for strings that parsed as neither a date nor a number, and for
                    // other types, whose cast throws and is caught, leaving null.
                    sQueryValue = (string)val;
                }
                catch (Exception) { }
            }
            return sQueryValue;

        }
        /// <summary>
        /// Strips a quoted GARRETRA date literal such as 'value'dt, 'value'd or 'value't. nFlag is 0 for
        /// DT, 1 for D, 2 for T and -1 when nothing was stripped. 'DT is checked before 'D so that
        /// a datetime literal is not taken as a date literal.
        /// </summary>
        public static String RemoveDateLiteral(String literalVal, out int nFlag)
        {
            // "DT" is DateTime
            // "D" is Date
            // "T" is Time
            nFlag = -1;
            // Only text that starts with a quote is examined, and a match at index 0 is ignored,
            // so the opening quote is never taken as the closing one. For input 'abc'd the
            // upper-cased text 'ABC'D has no 'DT, has 'D at index 4 and sets nFlag to 1. Cutting
            // at 4 leaves 'ABC, and dropping the first character leaves ABC. Stripped results come
            // back upper-cased; unstripped input comes back trimmed but in its own case.
            int ind = 0;
            String strFull = literalVal.Trim();
            String str = strFull.ToUpper();
            if (!String.IsNullOrEmpty(str) && str[0] == '\'')
            {
                ind = str.LastIndexOf("'DT");
                if (ind > 0)
                {
                    nFlag = 0;
                }
                else
                {
                    ind = str.LastIndexOf("'D");
                    if (ind > 0)
                    {
                        nFlag = 1;
                    }
                    else
                    {
                        ind = str.LastIndexOf("'T");
                        if (ind > 0)
                        {
                            nFlag = 2;
                        }
                    }
                }                
            }
            // remove DATE literal if flag is set
            if (nFlag > -1)
            {
                strFull = str.Substring(0, ind);
                strFull = strFull.Substring(1);
            }
            return strFull;
        }
        /// <summary>
        /// The empty check runs before any type check, so even a character column gets "." for
        /// empty input. Non-empty text is parsed with the invariant culture and converted by
        /// FilterDataType. The number is returned in round-trip "R" form, so converting it back
        /// loses no precision.
        /// </summary>
        public object MakeRawValue(string formattedVal)
        {
            // returns a raw value for date, datetime and time columns, missing for empty input, null otherwise
            
            double dblGARRETRAVal = 0;
            bool IsGARRETRADate = false;
            int nFlagLiteral = -1;
            // strip the quotes and the date, time or datetime literal suffix
            String formattedVal_NOLiteral = RemoveDateLiteral(formattedVal, out nFlagLiteral);

            if (String.IsNullOrEmpty(formattedVal_NOLiteral)) return ".";

            try
            {
                DateTime dtValue = DateTime.Parse(formattedVal_NOLiteral, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);//This value must be InvariantCulture

                switch (FilterDataType)
                {
                    case FilterDataType.Date: dblGARRETRAVal = UtilityFunctions.GetGARRETRADateFromDateTimeValue(dtValue);
                        IsGARRETRADate = true;
                        break;
                    case FilterDataType.DateTime: dblGARRETRAVal = UtilityFunctions.GetGARRETRADateTimeFromDateTimeValue(dtValue);
                        IsGARRETRADate = true;
                        break;
                    case FilterDataType.Time: dblGARRETRAVal = UtilityFunctions.GetGARRETRATimeFromDateTimeValue(dtValue);
                        IsGARRETRADate = true;
                        break;
                    default: break;

                }
            }
            catch
            {
                IsGARRETRADate = false;
            }

            if (IsGARRETRADate == true)
            {
                // return a numeric GARRETRA value (that uses GARRETRA extended floating point range) 
                // no conversion to OLE or any other float is needed when it gets passed to MakeQueryValue...
                return dblGARRETRAVal.ToString("R");
            }
            else
            {
                return null;
            }

        }

        public IList<string> RawValues
        {
	        get	
            {
                List <string> listVals = new List<string>();
                if (m_DistinctValues != null && m_DistinctValues.Count > 0)
                {
                    foreach (QMColumnValue qmcv in m_DistinctValues)
                    {
                        listVals.Add(qmcv.RawValue);
                    }
                }
                return listVals;
            }
        }

        public IList<string> DisplayValues
        {
            get
            {
                List<string> listVals = new List<string>();
                if (m_DistinctValues != null && m_DistinctValues.Count > 0)
                {
                    foreach (QMColumnValue qmcv in m_DistinctValues)
                    {
                        listVals.Add(qmcv.DisplayValue);
                    }
                }
                return listVals;
            }
        }
        /// <summary>
        /// Character columns report string, and every other type, Label included, reports Double;
        /// IsCharacter, by contrast, counts Label as character.
        /// </summary>
        public Type Type
        {
            get 
            {
                Type aType = typeof(Double);
                if (m_eType == ColumnType.Character)
                {
                    aType = typeof(string);
                }
                return aType;
            }
        }

        /// <summary>
        /// Holds the raw value strings as objects, the same items that RawValues returns.
        /// </summary>
        public IList<object> Values
        {
            get
            {
                List<object> listVals = new List<object>();
                if (m_DistinctValues != null && m_DistinctValues.Count > 0)
                {
                    foreach (QMColumnValue qmcv in m_DistinctValues)
                    {
                        listVals.Add(qmcv.RawValue);
                    }
                }
                return listVals;
            }
        }


        #endregion
    }
}
