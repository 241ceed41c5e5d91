/*
 * Wraps one input data source used by a query and works out where that data lives on the query's
 * target server and how generated code should refer to it. SetLibraryAndMemberOnTargetServer does
 * the resolution: it either copies the data to another server or assigns a unique libref on the
 * source server, then builds library.member reference strings. LibRef, Library and Member trigger
 * it lazily while their cached strings are empty. Column metadata is cached by position, and
 * distinct values are read through temporary SQL query data sources into each column's own cache.
 * CleanupCachedStuff resets all of this on close, dispose or a change of input, and the XML
 * constructor and WriteSerializationString save and restore the persistent fields.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Security;

using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.DataAccess.Credentials;
using GARRETRA.EG.SDS.Model;
using GARRETRA.EC.ServerInterfaces;
using GARRETRA.Shared;
using GARRETRA.Shared.Query;
using GARRETRA.Shared.AddIns;

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// Owns a read accessor for the input data, a per-column cache and the resolved library, member
    /// and submit strings. Most getters fill these caches on first use, and CleanupCachedStuff is
    /// the one place that clears them together.
    /// </summary>
    public class Table : IDisposable
    {
        #region Public Delegates and EventHandlers

        /// <summary>
        /// Handlers receive QueryModelEventArgs whose OldAlias holds the alias in force before the
        /// change; the new one is read from Alias.
        /// </summary>
        public delegate void AliasChangedHandler(object sender, QueryModelEventArgs ea);

        #endregion

        #region Public Events

        /// <summary>
        /// Raised only from ChangeTableAlias, and only when the new alias differs from the current
        /// one.
        /// </summary>
        public event AliasChangedHandler AliasChanged;

        #endregion

        #region Public enums

        /// <summary>
        /// Chooses which fact about the data source GetTableProperty returns; every value is turned
        /// into a string there.
        /// </summary>
        public enum TABLE_PROPERTIES
        {
            CREATED,
            MODIFIED,
            LABEL,
            INDEXED,
            COMPRESSED,
            DATATYPE,
            SOURCETYPE,
            LOCATION,
            ACTIVELIBREF,
            SERVER
        }

        #endregion

        #region Private consts

        /// <summary>
        /// These element names are shared by the XML constructor and WriteSerializationString, so
        /// renaming one breaks reading documents already saved under the old name.
        /// </summary>
        private const string TABLE_ID_TAG = "ID";
        private const string INPUT_TABLE_NAME_TAG = "InputTableName";
        private const string ALIAS_TAG = "Alias";
        private const string OPTIONS_TAG = "Options";
        private const string DATA_ID_TAG = "DataID";
        private const string EXPANDED_TAG = "Expanded";
        private const string INCLUDE_SCHEMA_TAG = "IncludeSchema";
        private const string SCHEMA_TAG = "Schema";
        private const string INPUT_TABLE_ORIGINAL_SERVER_TAG = "InputTableOriginalServer";
        private const string INPUT_TABLE_ORIGINAL_LIBRARY_TAG = "InputTableOriginalLibrary";
        private const string INPUT_TABLE_ORIGINAL_MEMBER_TAG = "InputTableOriginalMember";
        private const string INPUT_TABLE_ORIGINAL_ENGINE_TAG = "InputTableOriginalEngine";

        #endregion

        #region Private member variables

        /// <summary>
        /// Identity of the table: a new GUID for tables built from input data, or the text of the
        /// ID element when read from XML.
        /// </summary>
        private string m_ID;
        private bool m_ExpandedState = true;
        /// <summary>
        /// Library.member reference with any password text embedded; LibRef returns it when
        /// password tags are turned off.
        /// </summary>
        private string m_strLibRefPlain = string.Empty;
        /// <summary>
        /// Same reference as m_strLibRefPlain, but with a password placeholder tag in place of the
        /// password; LibRef returns it when EGQueryModel.UsePasswordTags is set.
        /// </summary>
        private string m_strLibRefTag = string.Empty;
        private string m_strAlias = string.Empty;
        private string m_strOptions = string.Empty;
        private string m_strLibrary = string.Empty;
        private string m_strMember = string.Empty;
        private string m_strTableName = string.Empty;
        private string m_strTargetServer = string.Empty;
        private string m_strDataID = string.Empty;
        /// <summary>
        /// Dataset reference, possibly followed by member options, used as the FROM target of
        /// distinct-value queries. Empty until the first such query assigns a unique libref, and
        /// emptied again when CleanupCachedStuff deassigns it.
        /// </summary>
        private string m_strDVLibRef = string.Empty;
        /// <summary>
        /// Column info keyed by zero-based column position; each QMColumnInfo is handed position
        /// plus one.
        /// </summary>
        private Dictionary<int, QMColumnInfo> m_ColInfoMap = new Dictionary<int, QMColumnInfo>();
        /// <summary>
        /// -1 means not yet read; RowCount fills it on demand and stores 0 if reading fails.
        /// </summary>
        private long m_nNumRows = -1;
        /// <summary>
        /// -1 means not yet read; ColumnCount fills it on demand and stores 0 if reading fails.
        /// </summary>
        private int m_nNumCols = -1;
        private DataAccessor m_DataAcc;
        private ICanBeInputData m_InputData;
        /// <summary>
        /// Set at the end of SetLibraryAndMemberOnTargetServer so repeated calls return at once;
        /// the Library, Member and LibRef getters clear it before retrying, and CleanupCachedStuff
        /// clears it as well.
        /// </summary>
        private bool m_bWasAss = false;
        /// <summary>
        /// Submit string captured when the input is assigned a unique libref on the same server,
        /// returned by SubmitString.
        /// </summary>
        private string m_strLibRefAssign = string.Empty;
        /// <summary>
        /// Matching end-submit string, returned by EndSubmitString.
        /// </summary>
        private string m_strLibRefUnAssign = string.Empty;
        /// <summary>
        /// Source modification date recorded after the last copy to another server and passed to
        /// the copy routine on the next copy; put back to MinValue whenever the target server or
        /// input data changes.
        /// </summary>
        private DateTime m_dtLastCopiedToTargetServerDate = DateTime.MinValue;
        private string m_strInputTableName = string.Empty;
        private string m_strSchema = string.Empty;
        /// <summary>
        /// Null until a copy to another server succeeds; may then carry a " (pw=...)" suffix, which
        /// SetLibraryAndMemberOnTargetServer strips before reusing the name.
        /// </summary>
        private string m_strTargetMemberName = null;
        private bool m_bIncludeSchema = false;
        /// <summary>
        /// These four fields are only ever filled from XML; WriteSerializationString writes the
        /// current server, library, member and engine instead, so after a reload they describe the
        /// state at the time of the previous save.
        /// </summary>
        private string m_inputTableOriginalServer = string.Empty;
        private string m_inputTableOriginalLibrary = string.Empty;
        private string m_inputTableOriginalMember = string.Empty;
        private string m_inputTableOriginalEngine = string.Empty;

        /// <summary>
        /// Guards Dispose(bool) so the cleanup runs at most once.
        /// </summary>
        private bool disposed = false;

        #endregion

        #region Constructors

        /// <summary>
        /// A null input is accepted; the table then has no data ID until InputData is set.
        /// </summary>
        public Table(ICanBeInputData id)
        {
            m_ID = Guid.NewGuid().ToString();

            m_InputData = id;
            if (m_InputData != null)
            {
                // Subscribing lets the source drop this table's cached accessor through
                // DataAccessorClosing when it closes it.
                m_InputData.AccessorClosing += DataAccessorClosing;
                m_strDataID = id.ID;
            }
        }

        /// <summary>
        /// Rebuilds a table from its saved XML elements. Only ID and DataID are required, and a
        /// missing one throws a Serialization_Error QueryModelException. The input data itself is
        /// not attached here, so InputData has to be set before any data is read.
        /// </summary>
        public Table(XmlNode xNode, EGQueryModel qm)
        {
            XmlElement e;
            // ID
            if ((e = xNode[TABLE_ID_TAG]) != null)
            {
                m_ID = e.InnerText;
            }
            else
            {
                throw new QueryModelException(QueryModelExceptionType.Serialization_Error, "ID Node not found in Table", null);
            }

            // InputTableName
            if ((e = xNode[INPUT_TABLE_NAME_TAG]) != null)
                m_strInputTableName = e.InnerText;
            else
                m_strInputTableName = string.Empty;

            // IncludeSchema
            if ((e = xNode[INCLUDE_SCHEMA_TAG]) != null)
                m_bIncludeSchema = Convert.ToBoolean(e.InnerText);

            // Schema
            if ((e = xNode[SCHEMA_TAG]) != null)
                m_strSchema = e.InnerText;

            // Alias
            if ((e = xNode[ALIAS_TAG]) != null)
            {
                m_strAlias = e.InnerText;
            }
            else
            {
                m_strAlias = string.Empty;
            }

            // Options
            if ((e = xNode[OPTIONS_TAG]) != null)
            {
                m_strOptions = e.InnerText;
            }
            else
            {
                m_strOptions = string.Empty;
            }

            // Expanded
            if ((e = xNode[EXPANDED_TAG]) != null)
            {
                m_ExpandedState = Convert.ToBoolean(e.InnerText);
            }

            // DataID
            if ((e = xNode[DATA_ID_TAG]) != null)
            {
                m_strDataID = e.InnerText;
            }
            else
            {
                throw new QueryModelException(QueryModelExceptionType.Serialization_Error, "ProjectMember Data ID not found", null);
            }

            // Target Server
            m_strTargetServer = qm.Server;

            // InputTableOriginalServer

            if ((e = xNode[INPUT_TABLE_ORIGINAL_SERVER_TAG]) != null)
            {
                m_inputTableOriginalServer = e.InnerText;
            }
            else
            {
                m_inputTableOriginalServer = String.Empty;
            }

            // InputTableOriginalLibrary
            if ((e = xNode[INPUT_TABLE_ORIGINAL_LIBRARY_TAG]) != null)
            {
                m_inputTableOriginalLibrary = e.InnerText;
            }
            else
            {
                m_inputTableOriginalLibrary = String.Empty;
            }

            // InputTableOriginalMember
            if ((e = xNode[INPUT_TABLE_ORIGINAL_MEMBER_TAG]) != null)
            {
                m_inputTableOriginalMember = e.InnerText;
            }
            else
            {
                m_inputTableOriginalMember = String.Empty;
            }

            // InputTableOriginalEngine
            if ((e = xNode[INPUT_TABLE_ORIGINAL_ENGINE_TAG]) != null)
            {
                m_inputTableOriginalEngine = e.InnerText;
            }
            else
            {
                m_inputTableOriginalEngine = String.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Reopens through OpenDataAccessor whenever the cached accessor is missing or closed, so
        /// reading this property can throw a QueryModelException.
        /// </summary>
        private DataAccessor Accessor
        {
            get
            {
                if (m_DataAcc == null || !m_DataAcc.IsOpen)
                {
                    OpenDataAccessor();
                }
                return m_DataAcc;
            }
        }

        #region Internal methods
        /// <summary>
        /// True only when the input sits on the same server as the target and its data model is a
        /// DataSourceManager whose source type is SQLView; false whenever there is no input.
        /// </summary>
        internal bool CanBeUsedInView()
        {
            bool bCanBeUsedInView = false;

            if (m_InputData != null && m_InputData.Server == m_strTargetServer)
            {
                DataSourceManager dm = m_InputData.DataModel as DataSourceManager;
                if (dm != null)
                {
                    bCanBeUsedInView = (DataSourceType.SQLView == dm.DataSourceType);
                }
            }

            return bCanBeUsedInView;
        }

        /// <summary>
        /// The comparison is an ordinal string equality, so a change of case alone still counts as
        /// a new alias and raises the event.
        /// </summary>
        internal void ChangeTableAlias(string strNewAlias)
        {
            if (strNewAlias != m_strAlias)
            {
                // Captured before the overwrite so handlers can see the previous alias in the
                // event arguments.
                string strOldAlias = m_strAlias;

                // Change the alias
                m_strAlias = strNewAlias;

                // Raise the Event
                if (AliasChanged != null)
                {
                    QueryModelEventArgs ea = new QueryModelEventArgs(this, QUERYMODEL_EVENT_TYPE.TABLE_ALIAS_CHANGE);
                    ea.OldAlias = strOldAlias;
                    AliasChanged(this, ea);
                }
            }
        }
        
        /// <summary>
        /// Cleanup that leaves the server connection open.
        /// </summary>
        internal void CleanupCachedStuff(bool deAssign)
        {
            CleanupCachedStuff(deAssign, false);
        }

        /// <summary>
        /// Releases cached state in a fixed order: first each column's distinct-value accessor,
        /// then, when deAssign is set, the distinct-value libref, the column infos and the input's
        /// accessor, then optionally the connection. Finally the resolved names, counts and column
        /// map are reset so the next access resolves and reads everything again.
        /// </summary>
        internal void CleanupCachedStuff(bool deAssign, bool closeAndResetConnection)
        {
            QueryModelException ex = null;

            ICollection tmpCollection = m_ColInfoMap.Values;
            if (tmpCollection.Count > 0)
            {
                // Close errors are swallowed so that one failing accessor does not stop the rest
                // from being released.
                foreach (QMColumnInfo qi in tmpCollection)
                {
                    if (qi.DataAcc != null)
                    {
                        try
                        {
                            qi.DataAcc.Close();
                            qi.DataAcc = null;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            if (m_InputData != null)
            {
                DataSourceManager dm = InputData.DataModel as DataSourceManager;
                // DeAssign
                if (deAssign && (m_strDVLibRef.Length > 0))
                {
                    try
                    {
                        if (dm != null)
                        {
                            string libref = m_strDVLibRef;
                            // The stored reference can carry member options after the member, so
                            // only the text before the first dot is the libref; for example
                            // "DVA1.T1(OBS=10)" deassigns "DVA1".
                            int idx = m_strDVLibRef.IndexOf(".");
                            if (idx >= 0)
                            {
                                libref = m_strDVLibRef.Substring(0, idx);
                            }
                            dm.DeassignUniqueLibref(libref, null);
                        }
                    }
                    catch (Exception e)
                    {
                        EGQueryModel._Logger.Error("Error Cleaning up cache", e);
                    }
                    // Cleared even when the deassign failed, so the next distinct-value query
                    // assigns a new libref rather than reusing this one.
                    m_strDVLibRef = String.Empty;
                    ICollection inputColCollection = m_ColInfoMap.Values;
                    foreach (QMColumnInfo inputCol in inputColCollection)
                    {
                        inputCol.Dispose();
                    }
                    m_ColInfoMap.Clear();
                }

                // The input's accessor is closed only when nothing else is using it; emptying the
                // reference strings makes LibRef resolve again on its next read.
                if (deAssign && !m_InputData.IsAccessorBeingUsed())
                {
                    m_InputData.CloseAccessor();
                    m_strLibRefPlain = string.Empty;
                    m_strLibRefTag = string.Empty;
                }

                // Reset the connection
                if (closeAndResetConnection && dm != null)
                {
                    // Runs with or without deAssign, as long as the input's data model is a
                    // DataSourceManager.
                    dm.CloseAndResetConnection();
                }
            }

            // These resets run even when there is no input data, so every cached value is empty or
            // -1 afterwards.
            m_strLibrary = string.Empty;
            m_strMember = string.Empty;
            m_strTableName = string.Empty;
            m_nNumCols = -1;
            m_nNumRows = -1;
            m_DataAcc = null;
            m_ColInfoMap.Clear();

            if (ex != null)
            {
                throw ex;
            }

            // Cleared last, so the next SetLibraryAndMemberOnTargetServer call does its work again
            // instead of returning early.
            m_bWasAss = false;
        }

        /// <summary>
        /// Always builds a fresh QMColumnInfo and replaces any entry already at that position, so
        /// values cached on the old entry are dropped.
        /// </summary>
        private QMColumnInfo GetColInfo(TableColumn col, int nLoc)
        {
            QMColumnInfo qi = new QMColumnInfo(col, this, nLoc + 1);

            if (m_ColInfoMap.ContainsKey(nLoc))
            {
                m_ColInfoMap[nLoc] = qi;
            }
            else
            {
                m_ColInfoMap.Add(nLoc, qi);
            }

            return qi;
        }

        /// <summary>
        /// Searches only columns already in the cache, comparing names case-insensitively through
        /// invariant upper case; returns the first match or null. The public distinct-value methods
        /// depend on this, so a column never loaded into the cache yields null there.
        /// </summary>
        private QMColumnInfo GetColInfobyName(string strColName)
        {
            QMColumnInfo qi = null;

            ICollection c = m_ColInfoMap.Values;
            foreach (QMColumnInfo inputCol in c)
            {
                if (inputCol.Name.ToUpperInvariant() == strColName.ToUpperInvariant())
                {
                    qi = inputCol;
                    break;
                }
            }

            return qi;
        }

        /// <summary>
        /// Reads up to nNumValsToGet rows, starting at row nStartAt, from the column's
        /// distinct-value accessor and converts each row into display, formatted and raw strings.
        /// The accessor is opened on first use and kept on the column until CleanupCachedStuff
        /// closes it. Errors are logged, and the result is null when nothing was read.
        /// </summary>
        private QMColumnValue[] GetDistinctValues(QMColumnInfo qi, int nStartAt, int nNumValsToGet, int nMaxValsToGet)
        {
            QMColumnValue[] retVal = null;
            int idx = 0;

            DataAccessor dataAcc = qi.DataAcc;

            if (dataAcc == null)
            {
                // OpenDistinctValueAccessor may throw; the throw happens outside the try below and
                // reaches the caller.
                qi.DataAcc = OpenDistinctValueAccessor(qi, nMaxValsToGet);
            }

            dataAcc = qi.DataAcc;
            if (dataAcc != null)
            {
                try
                {
                    if (nNumValsToGet <= 0)
                    {
                        // A count of zero or less means all rows of the main accessor, capped to
                        // int.MaxValue.
                        nNumValsToGet = (int)Math.Min(int.MaxValue, Accessor.RowCount);
                    }

                    // RowCount
                    long nRowCount = dataAcc.RowCount;

                    // A row count of -1 or below means the count is unknown, and reading goes
                    // ahead anyway.
                    if (nRowCount > nStartAt || nRowCount <= -1)
                    {
                        int TransferRowCount = nNumValsToGet;

                        // Shrinks the request to the rows that remain; for example with 50 rows, a
                        // start of 40 and a request of 20, only 10 are read.
                        if ((nRowCount >= 1) && nRowCount < (nStartAt + nNumValsToGet))
                        {
                            // Transfer with actual amount of data
                            TransferRowCount = (int)Math.Min(int.MaxValue, (nRowCount - nStartAt));
                        }

                        // Position the cursor at the correct record
                        bool isEOF = false;
                        // A failed positioning is logged and treated as end of data, so the method
                        // then returns null instead of throwing.
                        try
                        {
                            dataAcc.PositionCursor(nStartAt);
                            // calculate if EOF
                            isEOF = dataAcc.EOF;
                        }
                        catch (Exception e)
                        {
                            string strErrMsg = e.Message;
                            string sMsg = String.Format("Error Setting Cursor{0}: {1}", Environment.NewLine, strErrMsg);
                            EGQueryModel._Logger.Error(sMsg, e);
                            isEOF = true;
                        }

                        // Array to store values
                        ArrayList a = null;

                        if (!isEOF)
                        {
                            // A transfer count of -1 here only comes from an unknown main row
                            // count; the list then starts with room for 100 values.
                            if (TransferRowCount != -1)
                            {
                                a = new ArrayList(TransferRowCount);
                            }
                            else
                            {
                                a = new ArrayList(100);
                            }
                        }

                        int nNumberDone = 0;
                        bool bTransferAll = false;
                        // With an unknown count the loop reads a single row first and then takes
                        // the real limit from the accessor's RowCount, which may be known once
                        // reading has begun.
                        if (TransferRowCount == -1)
                        {
                            bTransferAll = true;
                            TransferRowCount = 1;
                        }

                        while (!isEOF && (nNumberDone < TransferRowCount))
                        {
                            string strFormattedVal;
                            object varNativeVal;

                            // get value
                            bool HasCellValue =
                                dataAcc.GetFormattedAndNativeCellValue(idx,
                                                                       out strFormattedVal,
                                                                       out varNativeVal);

                            QMColumnValue v = new QMColumnValue();
                            // When the call returns true the value is stored as blank: empty
                            // strings for character columns and a single period in all three
                            // fields for every other group.
                            if (HasCellValue)
                            {
                                if (qi.ColGroup == ColumnType.Character)
                                {
                                    v.DisplayValue = string.Empty;
                                    v.FormattedValue = string.Empty;
                                    v.RawValue = string.Empty;
                                }
                                else
                                {
                                    v.DisplayValue = ".";
                                    v.FormattedValue = ".";
                                    v.RawValue = ".";
                                }
                                a.Add(v);
                            }
                            else
                            {
                                // See if formatted value is allowed to have spaces
                                if (qi.ColGroup == ColumnType.Character)
                                {
                                    // Character values lose trailing spaces only; the same trimmed
                                    // text is used for raw and display, while the formatted text
                                    // is trimmed separately.
                                    string strRawVal = varNativeVal.ToString().TrimEnd(' ');
                                    v.RawValue = strRawVal;
                                    v.DisplayValue = strRawVal;
                                    v.FormattedValue = strFormattedVal.TrimEnd(' ');

                                    a.Add(v);
                                }
                                else
                                {
                                    try
                                    {
                                        // Raw numbers use the round-trip format with the invariant
                                        // culture, so 0.1 becomes "0.1" in every locale; values
                                        // that cannot be converted fall back to ToString.
                                        double dRawVal = Convert.ToDouble(varNativeVal);
                                        v.RawValue = dRawVal.ToString("R", CultureInfo.InvariantCulture);
                                    }
                                    catch
                                    {
                                        v.RawValue = varNativeVal.ToString();
                                    }
                                    v.FormattedValue = strFormattedVal.Trim();
                                    double d = 0;
                                    ColumnType nColGrp = qi.ColGroup;

                                    string strDT = string.Empty;
                                    string strTM = string.Empty;
                                    DateTime dt = DateTime.Now;

                                    int DisplayMode = -1;

                                    switch (nColGrp)
                                    {
                                        case ColumnType.Date:
                                            d = (double)varNativeVal;
                                            DisplayMode = 1;
                                            // Date columns use date display mode 1 unless the
                                            // column's date sub-category is MIXED, in which case
                                            // they are shown as datetimes through mode 0.
                                            if (nColGrp == ColumnType.Date)
                                            {
                                                UtilityFunctions.EGDATEFORMATCAT nSubCat = qi.GetDateSubCategory();
                                                if (nSubCat == UtilityFunctions.EGDATEFORMATCAT.MIXED)
                                                {
                                                    DisplayMode = 0;
                                                }
                                            }

                                            switch (DisplayMode)
                                            {
                                                case 0:
                                                    {
                                                        FilterValueDate tmpFV = new FilterValueDate(d, FilterValueDate.InputFormat.GARRETRA, ColumnType.DateTime);
                                                        v.DisplayValue = tmpFV.ToStringForDisplay();
                                                        break;
                                                    }
                                                case 1:
                                                    {
                                                        FilterValueDate tmpFV = new FilterValueDate(d, FilterValueDate.InputFormat.DATE, ColumnType.Date);
                                                        v.DisplayValue = tmpFV.ToStringForDisplay();
                                                        break;
                                                    }
                                            }
                                            break;
                                        case ColumnType.DateTime:
                                            {
                                                d = (double)varNativeVal;
                                                FilterValueDate tmpFV = new FilterValueDate(d, FilterValueDate.InputFormat.GARRETRA, ColumnType.DateTime);
                                                v.DisplayValue = tmpFV.ToStringForDisplay();
                                                break;
                                            }
                                        case ColumnType.Time:
                                            {
                                                d = (double)varNativeVal;
                                                FilterValueDate tmpFV = new FilterValueDate(d, FilterValueDate.InputFormat.TIME, ColumnType.Time);
                                                v.DisplayValue = tmpFV.ToStringForDisplay();
                                                break;
                                            }
                                        case ColumnType.Numeric:
                                        case ColumnType.Double:
                                            d = (double)varNativeVal;
                                            // Numeric and Double values are formatted by
                                            // FilterValueNumeric using the column group.
                                            FilterValueNumeric tmpFN =
                                                new FilterValueNumeric(d, nColGrp);
                                            v.DisplayValue = tmpFN.ToStringForDisplay();
                                            break;
                                        default:
                                            // Other groups drop trailing zeros only when a period
                                            // appears after the first character, then drop a
                                            // trailing period: "12.500" becomes "12.5", "3.000"
                                            // becomes "3", and "100" stays as it is.
                                            string strVal = varNativeVal.ToString().Trim();
                                            if (strVal.IndexOf('.') > 0)
                                            {
                                                strVal = strVal.TrimEnd('0');
                                            }
                                            strVal = strVal.TrimEnd('.');
                                            v.DisplayValue = strVal;
                                            break;
                                    }

                                    a.Add(v);
                                }
                            }
                            // The cursor moves on and EOF is read again after each row, so the
                            // loop ends at the end of data or at the transfer count, whichever
                            // comes first.
                            dataAcc.PositionCursorOnNextRecord();

                            // calculate if EOF
                            isEOF = dataAcc.EOF;
                            nNumberDone++;

                            if (bTransferAll)
                            {
                                TransferRowCount = (int)Math.Min(Int32.MaxValue, dataAcc.RowCount);
                                bTransferAll = false;
                            }
                        }

                        // Returns null rather than an empty array when no value was collected.
                        if (a != null && a.Count > 0)
                        {
                            retVal = new QMColumnValue[a.Count];
                            a.CopyTo(retVal);
                        }
                    }
                }
                catch (Exception e)
                {
                    string strErrMsg = e.Message;
                    string sMsg = String.Format("Error Getting Distinct Values{0}{1}", Environment.NewLine, strErrMsg);
                    EGQueryModel._Logger.Error(sMsg, e);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Maps a library name to its libref on the given server through the SDS model; on any
        /// error it logs and returns the name unchanged.
        /// </summary>
        private string GetSDSLibRef(string strLibrary, string strServer)
        {
            string ret = strLibrary;

            try
            {
                ret = GARRETRA.EG.SDS.Model.Library.LibrefFromName(strServer, strLibrary);
            }
            catch (Exception e)
            {
                EGQueryModel._Logger.Error(String.Format("Exception in GetSDSLibRef{0}{1}", Environment.NewLine, e.Message), e);
            }

            return ret;
        }

        /// <summary>
        /// Looks up the target server's libraries by the Library property, which can itself start
        /// resolution. Any exception, including an unknown server, is reported as not assigned.
        /// </summary>
        private bool MyLibraryIsAssigned()
        {
            bool bLibIsAssigned = false;
            if (m_strLibrary != null && m_strLibrary.Length > 0)
            {
                try
                {
                    Server mySDSServer = Broker.Instance.Root.Servers[m_strTargetServer] as Server;
                    bLibIsAssigned = mySDSServer.GetLibraries(Base.eOrigin.ANY)[Library].IsAssigned;
                }
                catch (Exception)
                {
                    bLibIsAssigned = false;
                }
            }

            return bLibIsAssigned;
        }

        /// <summary>
        /// Does nothing while the cached accessor is open. Otherwise it asks the input for a read
        /// accessor and then calls ProtectAccessor on it. A missing input, a failed protect or any
        /// other error is wrapped in an InputData_Error QueryModelException that carries this table
        /// in ExceptionData.
        /// </summary>
        private void OpenDataAccessor()
        {
            if (m_DataAcc == null || !m_DataAcc.IsOpen)
            {
                try
                {
                    if (m_InputData != null)
                    {
                        m_DataAcc = m_InputData.GetOpenDataAccessor(OpenMode.Read) as DataAccessor;
                        if (!m_InputData.ProtectAccessor())
                        {
                            throw new QueryModelException(QueryModelExceptionType.InputData_Error, "Can't get read accessor", null);
                        }
                    }
                    else
                    {
                        throw new QueryModelException(QueryModelExceptionType.InputData_Error, "Input data not set", null);
                    }
                }
                catch (System.Exception e)
                {
                    QueryModelException qe = new QueryModelException(QueryModelExceptionType.InputData_Error, "Unable to open data", e);
                    qe.ExceptionData = this;
                    throw qe;
                }
            }
        }

        /// <summary>
        /// Builds and opens an accessor over SELECT DISTINCT of one column, ordered by that column,
        /// reading from a uniquely assigned copy of the input. The libref is assigned only while
        /// m_strDVLibRef is empty, so later calls on the same table reuse it. Returns null without
        /// an input or DataSourceManager, or when the main accessor is open for write and cannot be
        /// protected.
        /// </summary>
        private DataAccessor OpenDistinctValueAccessor(QMColumnInfo qi, int nMaxValsToGet)
        {
            DataAccessor da = null;

            if (m_InputData != null)
            {
                DataSourceManager dm = m_InputData.DataModel as DataSourceManager;
                // If no libRef then get one.
                if (dm != null)
                {
                    string strServer = dm.Server;

                    // Default the server to the target server
                    if (string.IsNullOrEmpty(strServer))
                        strServer = m_strTargetServer;

                    // A random table alias keeps the generated names apart; for example with 12345
                    // the select list reads "t12345.NAME AS F1" for a column NAME.
                    Random rnd = new Random();
                    int nTable = rnd.Next();
                    string colName = UtilityFunctions.GARRETRAValidLiteral(qi.Name);

                    StringBuilder sb = new StringBuilder("SELECT DISTINCT ");
                    sb.AppendFormat("t{0}.{1} AS F1", nTable, colName);

                    if (m_strDVLibRef.Length == 0)
                    {
                        string newLibref;
                        string newMemname;
                        dm.AssignUniqueLibref(null, out newLibref, out newMemname, true, "DVA");

                        SecureString password;

                        // The dataset string is built from the SDS libref and the new member, then
                        // parsed back so that any password is split out and the member name can be
                        // made a valid literal.
                        string dataset = string.Format("{0}.{1}", GetSDSLibRef(newLibref, strServer), newMemname);
                        if (dataset != null)
                        {
                            // We know that the dataset is fully qualified as libref.table...
                            // ...so we just need to parse this, it's fine
                            CodeCredentialFilter.ParseDataSet(dataset, out newLibref, out newMemname, out password);
                            newMemname = UtilityFunctions.GARRETRAValidLiteral(newMemname);
                            dataset = string.Format("{0}.{1}", newLibref, newMemname);

                            // Data members get one option list that can hold the password and a
                            // row limit; for example no password and nMaxValsToGet of 500 give
                            // "(FIRSTOBS=1 OBS=500)". Other member types only get a "(PW= ...)"
                            // suffix when a password exists.
                            if (dm.MemberType == GarretraMemberType.Data)
                            {
                                // create memopts string for the dataset
                                string sMemOpts = String.Empty;

                                bool hasMemOpts = !password.IsNullOrEmpty();
                                bool hasMaxRows = (nMaxValsToGet != -1);

                                if (hasMemOpts || hasMaxRows)
                                {
                                    StringBuilder memopts = new StringBuilder("(");

                                    if (hasMemOpts)
                                    {
                                        memopts.AppendFormat("PW={0}", password.ToManagedString());
                                    }

                                    if (hasMaxRows)
                                    {
                                        if (hasMemOpts)
                                        {
                                            memopts.Append(" ");
                                        }
                                        memopts.AppendFormat("FIRSTOBS=1 OBS={0}", nMaxValsToGet);
                                    }

                                    memopts.Append(")");

                                    sMemOpts = memopts.ToString();
                                }

                                m_strDVLibRef = string.Format("{0}.{1}{2}", newLibref, newMemname, sMemOpts);
                            }
                            else
                            {
                                m_strDVLibRef = string.Format("{0}.{1}", newLibref, newMemname);
                                if (!password.IsNullOrEmpty())
                                {
                                    m_strDVLibRef = string.Format("{0}.{1}(PW= {2})", newLibref, newMemname, password.ToManagedString());
                                }
                            }
                        }
                    }

                    // make a new one and fire it up and get back the values
                    string strLibref = dm.GetLibrefString();

                    sb.AppendFormat(" FROM {0} AS t{1}", m_strDVLibRef, nTable);
                    sb.AppendFormat(" ORDER BY t{0}.{1}", nTable, colName);

                    // A temporary Query data source whose libref property carries the SQL text
                    // itself; its server is the source server, or the target server when the
                    // source names none.
                    DNADecoder dna = new DNADecoder(DNADecoder.eTypes.Library, "Query", 1);
                    dna.SetProperty(DNADecoder.eProperties.Server, strServer);
                    dna.SetProperty(DNADecoder.eProperties.Libref, sb.ToString());
                    DataSourceManager tempDM = new DataSourceManager(dna);

                    try
                    {
                        // Reading Accessor may open the main accessor; when it is open for write
                        // and cannot be protected, no distinct-value accessor is made.
                        if (Accessor.OpenMode == OpenMode.Write && !m_InputData.ProtectAccessor())
                        {
                            return null;
                        }

                        da = tempDM.CreateDataAccessor();
                        da.DataBindMode = DataBindMode.Advanced;
                        da.OpenMode = OpenMode.Advanced;
                        da.PreReadSqlViewsOnOpen = true;
                        da.Open();

                        // Set the format if it's blank
                        TableColumnCollection altCols = da.GetAlternateColumns();
                        if (altCols == null)
                        {
                            // the alternate columns will be null if this is raw SQL (since there is no metadata available)
                            // hence we'll just use the columns instead
                            altCols = da.Columns;
                        }
                        // When the query returns exactly one column, its format is copied into
                        // OtherFormatName, but only if that name is still blank, so a format set
                        // earlier is kept.
                        if (altCols != null && altCols.Count == 1)
                        {
                            TableColumn altCol = altCols[0];
                            if (altCol != null
                                && (string.IsNullOrEmpty(qi.OtherFormatName)))
                            {
                                qi.OtherFormatName = altCol.Format.ToString();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The partly opened accessor is closed and dropped before the error is
                        // rethrown as a DataModel_Error.
                        EGQueryModel._Logger.Error("Error opening Data Accessor for Distinct Values", e);
                        if (da != null)
                        {
                            try
                            {
                                if (da.IsOpen)
                                {
                                    da.Close();
                                }
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                da = null;
                            }

                        }
                        throw new QueryModelException(QueryModelExceptionType.DataModel_Error, "Unable to open data accessor", e);
                    }
                }
            }

            return da;
        }

        /// <summary>
        /// Setting a different server puts the last-copy date back to MinValue; setting the same
        /// value changes nothing.
        /// </summary>
        internal string TargetServer
        {
            get
            {
                return m_strTargetServer;
            }
            set
            {
                if (m_strTargetServer != value)
                {
                    m_dtLastCopiedToTargetServerDate = DateTime.MinValue;
                    m_strTargetServer = value;
                }
            }
        }


        /// <summary>
        /// Resolves the library and member that code on the target server should use for the input.
        /// On a different server the data is copied across; on the same server the input is
        /// assigned a unique libref. Both the plain and the tagged reference strings are then
        /// built. Runs once until m_bWasAss is cleared, and throws Server_Not_Set when no server is
        /// given.
        /// </summary>
        internal void SetLibraryAndMemberOnTargetServer(string strTargetServer)
        {
            // Only try if we've not done this before
            if (m_bWasAss)
                return;

            if (strTargetServer != null && strTargetServer.Length > 0)
            {
                try
                {
                    // Check to see if we can open the source
                    try
                    {
                        // An input that cannot be opened stops resolution here, wrapped with the
                        // invalid-input message; the outer handler may still swallow it when the
                        // library is already assigned.
                        OpenDataAccessor();
                    }
                    catch (Exception e)
                    {
                        string strExceptMsg = Strings.InvalidInputData;
                        throw new QueryModelException(QueryModelExceptionType.InputData_Error, strExceptMsg, e);
                    }

                    DataSourceManager dm = m_InputData.DataModel as DataSourceManager;
                    if (dm != null)
                    {
                        // Check to see if we're on the same server - if so use that data
                        string sourceServer = dm.Server;

                        // Default library, used when neither the copy nor the assignment provides
                        // one.
                        string newLibref = "WORK";
                        // A member name set by an earlier copy is reused, without the password
                        // text added to it below, so a repeated copy targets the same member.
                        string tmpTargetMemberName = string.IsNullOrEmpty(m_strTargetMemberName) ? dm.TableName : m_strTargetMemberName.Split(new string[] { " (pw=" }, StringSplitOptions.None)[0];

                        // The source server's workspace is connected before either branch, and the
                        // copy branch also connects the target server.
                        EGQueryModel.ConnectToGARRETRAWorkspace(sourceServer);

                        if (sourceServer != strTargetServer)
                        {
                            if (m_strTargetServer != strTargetServer)
                            {
                                m_dtLastCopiedToTargetServerDate = DateTime.MinValue;
                            }
                            m_strTargetServer = strTargetServer;
                            // Make sure we are connected to our GARRETRA server (SASTKInitalize)
                            EGQueryModel.ConnectToGARRETRAWorkspace(m_strTargetServer);
                            // The copy routine receives the last-copy date and may rename the
                            // member through the ref argument; only a true result stores the name
                            // and the source's modified date.
                            if (DataModelUtilities.CopyDataWithoutIntegrityConstraints(dm, m_strTargetServer, m_dtLastCopiedToTargetServerDate, out newLibref, ref tmpTargetMemberName))
                            {
                                m_strTargetMemberName = tmpTargetMemberName;
                                if (DataModelUtilities.IsGarretraData(dm) && !dm.Password.IsNullOrEmpty())
                                {   
                                    // The password is appended to the member name only for GARRETRA
                                    // data, so later references open the password-protected copy.
                                    m_strTargetMemberName = m_strTargetMemberName + String.Format(" (pw={0})", dm.Password.ToManagedString());                                    
                                }

                                m_dtLastCopiedToTargetServerDate = dm.DataSourceModifiedDate;
                            }
                        }
                        else
                        {
                            if (m_strTargetServer != strTargetServer)
                            {
                                m_dtLastCopiedToTargetServerDate = DateTime.MinValue;
                            }

                            m_strTargetServer = strTargetServer;
                            dm.TargetServer = strTargetServer;
                            // On the same server no copy is made: the input is assigned a unique
                            // libref, and the assign and unassign strings are kept for
                            // SubmitString and EndSubmitString.
                            dm.AssignUniqueLibref(null, out newLibref, out tmpTargetMemberName, out m_strLibRefAssign, out m_strLibRefUnAssign);
                        }

                        m_strLibrary = newLibref;
                        m_strMember = tmpTargetMemberName;

                        // The member is quoted as an extended literal when the source server
                        // supports extended member names, and as a plain literal otherwise.
                        string targetMemberName = Util.ExtendedMemberNameIsSupported(Server) ? UtilityFunctions.GARRETRAValidExtendedLiteral(tmpTargetMemberName) : UtilityFunctions.GARRETRAValidLiteral(tmpTargetMemberName);
                        string libref = GetSDSLibRef(m_strLibrary, m_strTargetServer);
                        m_strLibRefPlain = string.Format("{0}.{1}", libref, targetMemberName);
                        m_strLibRefTag = m_strLibRefPlain;
                        if (!dm.Password.IsNullOrEmpty())
                        {
                            // Both forms append "(PW= ...)": the tag form holds a read-password
                            // tag tied to the decoder's unique ID, and the plain form holds the
                            // password text itself.
                            m_strLibRefTag = string.Format("{0}.{1} (PW= {2})", libref, targetMemberName, CodeCredentialFilter.GetDataSetPasswordTag(dm.Decoder.UniqueID, DataSetPasswords.Read));
                            m_strLibRefPlain = string.Format("{0}.{1} (PW= {2})", libref, targetMemberName, dm.Password.ToManagedString());
                        }

                        // The stored input table name follows whichever form LibRef returns under
                        // the current password-tag setting.
                        m_strInputTableName = this.LibRef;
                    }
                }
                catch (GarretraServerNotValidException ex)
                {
                    throw new QueryModelException(QueryModelExceptionType.Server_Not_Valid, Server, ex);
                }
                catch (System.Exception e)
                {
                    string strErrMsg = e.Message;


                    // Other failures are swallowed when the library is still assigned, and the
                    // method then goes on to mark itself done.
                    if (!MyLibraryIsAssigned())
                    {
                        throw new QueryModelException(QueryModelExceptionType.DataModel_Error, strErrMsg, e);
                    }
                }
            }
            else
            {
                throw new QueryModelException(QueryModelExceptionType.Server_Not_Set, "Query Server Not Set", null);
            }

            // Also reached after a swallowed error, so later calls do nothing until a getter or
            // cleanup clears the flag.
            m_bWasAss = true;
        }

        /// <summary>
        /// Writes the elements in the order the XML constructor expects. The "original" elements
        /// are written from the live source server, the resolved library and member, and the engine
        /// lookup, not from the fields that were read from XML.
        /// </summary>
        internal void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(TABLE_ID_TAG, m_ID);
            xWriter.WriteElementString(INPUT_TABLE_NAME_TAG, m_strInputTableName);
            xWriter.WriteElementString(INCLUDE_SCHEMA_TAG, m_bIncludeSchema.ToString());
            xWriter.WriteElementString(SCHEMA_TAG, m_strSchema);
            xWriter.WriteElementString(ALIAS_TAG, m_strAlias);
            xWriter.WriteElementString(OPTIONS_TAG, m_strOptions);
            xWriter.WriteElementString(EXPANDED_TAG, m_ExpandedState.ToString());

            if (m_InputData != null)
            {
                // The live input's ID takes precedence over the stored data ID.
                xWriter.WriteElementString(DATA_ID_TAG, m_InputData.ID);
            }
            else
            {
                xWriter.WriteElementString(DATA_ID_TAG, m_strDataID);
            }

            // Write the original server and the original library and original member
            xWriter.WriteElementString(INPUT_TABLE_ORIGINAL_SERVER_TAG, Server);
            xWriter.WriteElementString(INPUT_TABLE_ORIGINAL_LIBRARY_TAG, m_strLibrary);
            xWriter.WriteElementString(INPUT_TABLE_ORIGINAL_MEMBER_TAG, m_strMember);

            // Store the orinal engine of the inputdata passed to the Query
            xWriter.WriteElementString(INPUT_TABLE_ORIGINAL_ENGINE_TAG, this.GetTableEngine());
        }
        #endregion

        #region Methods

        public string ActiveDataSource
        {
            get
            {
                string sds = string.Empty;
                if (m_InputData != null)
                {
                    sds = m_InputData.ActiveDataSource;
                }
                return sds;
            }
        }

        /// <summary>
        /// Returns an empty string when there is no input or DataSourceManager. Dates use the "F"
        /// full date and time pattern of the current culture, and any other value goes through
        /// ToString.
        /// </summary>
        public string GetTableProperty(TABLE_PROPERTIES prty)
        {
            object propertyValue = null;

            DataSourceManager dm = null;
            if (m_InputData != null)
            {
                dm = m_InputData.DataModel as DataSourceManager;
            }
            if (dm != null)
            {
                switch (prty)
                {
                    case TABLE_PROPERTIES.CREATED:
                        propertyValue = dm.DataSourceCreatedDate.ToString("F");
                        break;
                    case TABLE_PROPERTIES.MODIFIED:
                        propertyValue = dm.DataSourceModifiedDate.ToString("F");
                        break;
                    case TABLE_PROPERTIES.LABEL:
                        propertyValue = dm.DataSetLabel;
                        break;
                    case TABLE_PROPERTIES.INDEXED:
                        propertyValue = dm.IsDataSourceIndexed;
                        break;
                    case TABLE_PROPERTIES.COMPRESSED:
                        propertyValue = dm.IsDataSourceCompressed;
                        break;
                    case TABLE_PROPERTIES.DATATYPE:
                        propertyValue = dm.DataSetType;
                        if (propertyValue == null) { propertyValue = String.Empty; }
                        break;
                    case TABLE_PROPERTIES.SOURCETYPE:
                        propertyValue = dm.DataSourceType;
                        break;
                    case TABLE_PROPERTIES.LOCATION:
                        propertyValue = dm.FriendlyActiveDataSource;
                        break;
                    case TABLE_PROPERTIES.ACTIVELIBREF:
                        string activeLibref;
                        string activeMember;
                        dm.GetActiveLibraryNameAndMember(out activeLibref, out activeMember);
                        string strLibrefAndMember = activeLibref + "." + activeMember;
                        // When both parts are empty the text is just ".", which is reported as an
                        // empty string.
                        if (strLibrefAndMember.Trim().Equals("."))
                        {
                            propertyValue = String.Empty;
                        }
                        else
                        {
                            propertyValue = activeLibref + "." + activeMember;
                        }
                        break;
                    case TABLE_PROPERTIES.SERVER:
                        propertyValue = dm.Server;
                        break;
                }
            }

            string strVal = string.Empty;
            if (propertyValue != null)
            {
                strVal = propertyValue.ToString();
            }
            return strVal;
        }

        public string GetTableProjectLabel()
        {
            if (m_InputData != null)
            {
                return m_InputData.Label;
            }

            return string.Empty;
        }

        /// <summary>
        /// Prefers the source server's display name and falls back to the input's own server name
        /// when Server is empty; on any error it returns whatever name it had so far.
        /// </summary>
        public string GetDisplayServerString()
        {
            string strSrvr = string.Empty;

            if (m_InputData != null)
            {
                try
                {
                    strSrvr = Server;

                    if (string.IsNullOrEmpty(strSrvr))
                    {
                        strSrvr = m_InputData.Server;
                    }

                    Server sdsSrvr = Broker.Instance.Root.Servers[strSrvr] as Server;

                    if (sdsSrvr != null)
                    {
                        strSrvr = sdsSrvr.DisplayName;
                    }
                }
                catch (Exception)
                {
                    // Shouldn't throw, but just in case
                }
            }

            return strSrvr;
        }

        /// <summary>
        /// Reading LibRef here can start resolution; the result reads "target : reference".
        /// </summary>
        public string GetDisplayReferenceString()
        {
            string strLibRef = this.LibRef;
            string strDisplayRef = string.Format("{0} : {1}", m_strTargetServer, strLibRef);
            return strDisplayRef;
        }

        public bool IncludeSchema
        {
            get
            {
                return m_bIncludeSchema;
            }
            set
            {
                m_bIncludeSchema = value;
            }
        }

        public string Schema
        {
            get
            {
                return m_strSchema;
            }
            set
            {
                m_strSchema = value;
            }
        }

        /// <summary>
        /// Looks the library up by libref first, then by name among all of the target server's
        /// libraries. Engine "META" with an auth domain is displayed as "META [domain]". Any
        /// exception leaves the connection info partly filled instead of throwing.
        /// </summary>
        public QMConnectInfo GetDatabaseProperties()
        {
            QMConnectInfo qci = new QMConnectInfo();
            if (m_strLibrary != null && m_strLibrary.Length > 0)
            {
                try
                {
                    Library sdsLib = GARRETRA.EG.SDS.Model.Library.LibraryFromLibref(m_strTargetServer, m_strLibrary);
                    if (sdsLib != null)
                    {
                        qci.DBEngine = sdsLib.Engine;
                        qci.DBDisplayName = qci.DBEngine;
                        if (qci.DBEngine.CompareTo("META") == 0)
                        {
                            string sAuthDomain = sdsLib.AuthDomain;
                            if (sAuthDomain != null && sAuthDomain.Length > 0)
                            {
                                qci.DBDisplayName = string.Format("{0} [{1}]", qci.DBEngine, sAuthDomain);
                            }
                        }
                        qci.DBSchema = sdsLib.DBSchema;
                        qci.DBServer = sdsLib.DBServer;
                        qci.DBUser = sdsLib.User;
                        qci.DBPassword = sdsLib.Password;
                        qci.DBOptions = sdsLib.Options;
                        // Treated as a database connection when the library says it is a DBMS or
                        // its engine is a DBMS engine.
                        qci.DBConnection = sdsLib.IsDBMS || GARRETRA.EG.SDS.Model.Library.IsDbmsEngine(qci.DBEngine);
                        qci.DBAuthDomain = sdsLib.AuthDomain;
                    }
                    else
                    {
                        Server sdsSrvr = Broker.Instance.Root.Servers[m_strTargetServer] as Server;
                        SDSCollection<ILibrary> dscLibs = sdsSrvr.GetLibraries(Base.eOrigin.ANY);
                        sdsLib = dscLibs[Library] as Library;

                        if (sdsLib != null)
                        {
                            qci.DBEngine = sdsLib.Engine;
                            qci.DBDisplayName = qci.DBEngine;
                            if (qci.DBEngine.CompareTo("META") == 0)
                            {
                                string sAuthDomain = sdsLib.AuthDomain;
                                if (sAuthDomain != null && sAuthDomain.Length > 0)
                                {
                                    qci.DBDisplayName = string.Format("{0} [{1}]", qci.DBEngine, sAuthDomain);
                                }
                            }
                        }

                        qci.DBSchema = sdsLib.DBSchema;
                        qci.DBServer = sdsLib.DBServer;
                        qci.DBUser = sdsLib.User;
                        qci.DBPassword = sdsLib.Password;
                        qci.DBOptions = sdsLib.Options;
                        qci.DBConnection = sdsLib.IsDBMS;
                        qci.DBAuthDomain = sdsLib.AuthDomain;

                    }
                }
                catch (Exception)
                {
                    // Just return what we have
                }
            }

            return qci;
        }

        /// <summary>
        /// Uses the same two lookups as GetDatabaseProperties but returns only the engine, with the
        /// auth domain appended for META, or an empty string when nothing is found.
        /// </summary>
        public string GetTableEngine()
        {
            string sEngine = string.Empty;

            if (m_strLibrary != null && m_strLibrary.Length > 0)
            {
                try
                {
                    Library sdsLib = GARRETRA.EG.SDS.Model.Library.LibraryFromLibref(m_strTargetServer, m_strLibrary);
                    if (sdsLib != null)
                    {
                        sEngine = sdsLib.Engine;
                        if (sEngine.CompareTo("META") == 0)
                        {
                            string sAuthDomain = sdsLib.AuthDomain;
                            if (sAuthDomain != null && sAuthDomain.Length > 0)
                            {
                                sEngine = string.Format("{0} [{1}]", sEngine, sAuthDomain);
                            }
                        }

                    }
                    else
                    {
                        Server sdsSrvr = Broker.Instance.Root.Servers[m_strTargetServer] as Server;
                        SDSCollection<ILibrary> dscLibs = sdsSrvr.GetLibraries(Base.eOrigin.ANY);
                        sdsLib = dscLibs[Library] as Library;
                        if (sdsLib != null)
                        {
                            sEngine = sdsLib.Engine;
                            if (sEngine.CompareTo("META") == 0)
                            {
                                string sAuthDomain = sdsLib.AuthDomain;
                                if (sAuthDomain != null && sAuthDomain.Length > 0)
                                {
                                    sEngine = string.Format("{0} [{1}]", sEngine, sAuthDomain);
                                }
                            }
                        }
                    }

                }
                catch (Exception)
                {
                    // Just return what we have
                }
            }

            return sEngine;
        }

        public void Close(bool DeAssign)
        {
            Close(DeAssign, false);
        }

        /// <summary>
        /// Close is only a public name for CleanupCachedStuff.
        /// </summary>
        public void Close(bool DeAssign, bool closeAndResetConnection)
        {
            CleanupCachedStuff(DeAssign, closeAndResetConnection);
        }
        #endregion

        #region Properties

        public string Alias
        {
            get
            {
                return m_strAlias;
            }
        }

        public string Options
        {
            get
            {
                return m_strOptions;
            }
            set
            {
                m_strOptions = value;
            }
        }

        public bool ExpandedState
        {
            get
            {
                return m_ExpandedState;
            }
            set
            {
                m_ExpandedState = value;
            }
        }

        /// <summary>
        /// Returns the alias when set, otherwise TableName, which is read from the data model on
        /// first use.
        /// </summary>
        public string CodeName
        {
            get
            {
                string strTN = m_strTableName;
                if (m_strAlias != null && m_strAlias.Length > 0)
                {
                    strTN = m_strAlias;
                }
                else
                {
                    strTN = TableName;
                }

                return strTN;
            }
        }

        /// <summary>
        /// A read failure stores 0, so the count is not tried again until CleanupCachedStuff puts
        /// it back to -1.
        /// </summary>
        public int ColumnCount
        {
            get
            {
                if (m_nNumCols == -1)
                {
                    try
                    {
                        OpenDataAccessor();
                        m_nNumCols = Accessor.ColumnCount;
                    }
                    catch
                    {
                        m_nNumCols = 0;
                    }
                }

                return m_nNumCols;
            }
        }

        /// <summary>
        /// Returns null when there are no columns; otherwise the columns in position order,
        /// skipping positions without a column.
        /// </summary>
        public ArrayList ColumnInfoList
        {
            get
            {
                ArrayList alCols = null;
                int nNumCols = ColumnCount;
                if (nNumCols > 0)
                {
                    alCols = new ArrayList(nNumCols);
                    for (int i = 0; i < nNumCols; i++)
                    {
                        QMColumnInfo qi = GetColumnInfo(i);
                        if (qi != null)
                        {
                            alCols.Add(qi);
                        }
                    }
                }

                return alCols;
            }
        }

        public string DataID
        {
            get
            {
                return m_strDataID;
            }
            set
            {
                m_strDataID = value;
            }
        }

        /// <summary>
        /// Null when there is no input or its data model is not a DataSourceManager.
        /// </summary>
        public DataSourceManager dataSourceManager
        {
            get
            {
                DataSourceManager dm = null;
                if (m_InputData != null)
                {
                    dm = m_InputData.DataModel as DataSourceManager;
                }
                return dm;
            }
        }

        /// <summary>
        /// Shows "alias ( table )" only when the alias is not blank and differs from the table name
        /// ignoring case; for example alias A on table CLASS gives "A ( CLASS )".
        /// </summary>
        public string DisplayName
        {
            get
            {
                string retVal = TableName;
                if (m_strAlias != null && m_strAlias.Trim().Length > 0 && (string.Compare(m_strAlias, TableName, true) != 0))
                {
                    retVal = string.Format("{0} ( {1} )", m_strAlias, TableName);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Cached once read; the data model is asked only when the source server equals the target
        /// server, and null or empty is returned otherwise.
        /// </summary>
        public string EndSubmitString
        {
            get
            {
                string strRet = m_strLibRefUnAssign;

                if (strRet == null || strRet.Length == 0)
                {
                    if (Server == m_strTargetServer)
                    {
                        DataSourceManager dm = dataSourceManager;
                        if (dm != null)
                        {

                            strRet = m_strLibRefUnAssign = dm.EndSubmitString;
                        }

                    }
                }
                return strRet;
            }
        }

        /// <summary>
        /// Serves from the cache, or builds and caches the entry from the accessor's alternate
        /// columns, falling back to the plain columns when there are none; this opens the main
        /// accessor and can throw.
        /// </summary>
        public QMColumnInfo GetColumnInfo(int ColNum)
        {
            QMColumnInfo qi = null;
            if (m_ColInfoMap.ContainsKey(ColNum))
            {
                qi = m_ColInfoMap[ColNum];
            }
            else
            {
                TableColumnCollection columnCollection = Accessor.GetAlternateColumns();
                if (columnCollection == null)
                {
                    columnCollection = Accessor.Columns;
                }
                TableColumn col = null;
                if (columnCollection != null)
                {
                    col = columnCollection[ColNum];
                }

                if (col != null)
                {
                    qi = GetColInfo(col, ColNum);
                }
            }

            return qi;
        }

        /// <summary>
        /// Opens the accessor and checks the cache first; if opening fails the result is null
        /// without looking further. A column found in the accessor is cached at its index position.
        /// </summary>
        public QMColumnInfo GetColumnInfo(string strName)
        {
            QMColumnInfo qi = null;
            bool bError = false;

            try
            {
                OpenDataAccessor();
                qi = GetColInfobyName(strName);
            }
            catch (Exception)
            {
                bError = true;
            }

            if (qi == null && !bError)
            {
                TableColumnCollection columnCollection = Accessor.GetAlternateColumns();
                if (columnCollection == null)
                {
                    columnCollection = Accessor.Columns;
                }
                if (columnCollection != null)
                {
                    try
                    {
                        TableColumn col = columnCollection[strName];
                        int nPos = columnCollection.IndexOf(col);
                        if (col != null)
                        {
                            qi = GetColInfo(col, nPos);
                        }
                    }
                    catch (Exception e)
                    {
                        EGQueryModel._Logger.Error("Error Getting Column information", e);
                        qi = null;
                    }
                }
            }

            return qi;
        }

        /// <summary>
        /// Adds every column not yet cached, keyed by its own IndexPosition, and returns the total
        /// column count; nothing is read when the cache already holds as many entries as there are
        /// columns.
        /// </summary>
        private int CacheAllColumnsAndReturnCount()
        {
            int retVal = this.ColumnCount;

            // We're only interested in getting the unretrieved columns
            int retrievedCount = m_ColInfoMap.Count;

            if (retVal > retrievedCount)
            {
                TableColumnCollection columnCollection = Accessor.GetAlternateColumns();
                if (columnCollection == null)
                {
                    columnCollection = Accessor.Columns;
                }
                if (columnCollection != null)
                {
                    foreach (TableColumn col in columnCollection)
                    {
                        if (col != null && (!m_ColInfoMap.ContainsKey(col.IndexPosition)))
                        {
                            QMColumnInfo qi = new QMColumnInfo(col, this, col.IndexPosition + 1);

                            m_ColInfoMap.Add(col.IndexPosition, qi);
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// The array is filled from the dictionary's enumeration, which does not sort by column
        /// position.
        /// </summary>
        public QMColumnInfo[] GetColumnInfoList()
        {
            int nCount = CacheAllColumnsAndReturnCount();
            QMColumnInfo[] qiList = new QMColumnInfo[nCount];

            m_ColInfoMap.Values.CopyTo(qiList, 0);

            return qiList;
        }

        /// <summary>
        /// Names come back in position order because each one is fetched by index.
        /// </summary>
        public List<string> GetColumnNameList()
        {
            int nCount = CacheAllColumnsAndReturnCount();
            List<string> columnNames = new List<string>(nCount);

            if (nCount > 0)
            {
                for (int i = 0; i < nCount; i++)
                {
                    QMColumnInfo qi = GetColumnInfo(i);
                    if (qi != null)
                    {
                        columnNames.Add(qi.Name);
                    }
                }
            }

            return columnNames;
        }

        /// <summary>
        /// Returns the first nNumValsToGet distinct values. Only the part missing from the column's
        /// cache is fetched, so with 20 cached and 50 requested, 30 values are read from row 20. A
        /// request of -1 first counts all distinct values. Returns null for a column that is not
        /// already cached.
        /// </summary>
        public QMColumnValue[] GetDistinctValues(string ColumnName, int nNumValsToGet, int nMaxValsToGet)
        {
            QMColumnValue[] retVal = null;
            QMColumnInfo qi = GetColInfobyName(ColumnName);
            if (qi != null)
            {
                int nAlreadyGot = qi.RetrievedValueCount;

                if (nNumValsToGet == -1)
                {
                    // Get all rows to get Correct value count
                    nNumValsToGet = GetDistinctValueCount(ColumnName, true);
                }

                if (nAlreadyGot < nNumValsToGet)
                {
                    int nStartAt = nAlreadyGot;
                    int nNumAdditional = nNumValsToGet - nStartAt;

                    QMColumnValue[] moreVals = GetDistinctValues(qi, nStartAt, nNumAdditional, nMaxValsToGet);
                    if (moreVals != null)
                    {
                        qi.AddValuesToCache(moreVals);
                    }
                }

                // Get the values
                retVal = qi.GetDistinctValues(0, nNumValsToGet);
            }

            return retVal;
        }

        /// <summary>
        /// Returns values from nStartAt for nNumValsToGet items, where -1 means up to the end. When
        /// the cache falls short, reading starts at the cache end; for example with 30 cached,
        /// start 40 and count 10, rows 30 to 49 are read.
        /// </summary>
        public QMColumnValue[] GetDistinctValues(string ColumnName, int nStartAt, int nNumValsToGet, int nMaxValsToGet)
        {
            if (nNumValsToGet == -1)
            {
                nNumValsToGet = GetDistinctValueCount(ColumnName, true) - nStartAt;
            }

            QMColumnValue[] retVal = null;
            QMColumnInfo qi = GetColInfobyName(ColumnName);
            if (qi != null)
            {
                retVal = qi.GetDistinctValues(nStartAt, nNumValsToGet);
                if (retVal == null || retVal.Length < nNumValsToGet)
                {
                    // Fetching goes on from the end of the cache up to the end of the range.
                    int nStart = qi.RetrievedValueCount;
                    int nNumToGet = nStartAt + nNumValsToGet - nStart;

                    QMColumnValue[] moreVals = GetDistinctValues(qi, nStart, nNumToGet, nMaxValsToGet);
                    if (moreVals != null)
                    {
                        qi.AddValuesToCache(moreVals);
                    }

                    retVal = qi.GetDistinctValues(nStartAt, nNumValsToGet);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the cached count when known, otherwise counts the rows of a SELECT DISTINCT over
        /// a temporary unique libref and caches the result on the column. Without bForce nothing is
        /// counted when the input's row count is unknown. Returns -1 when the count is unknown,
        /// exceeds int.MaxValue, or the write-mode accessor cannot be protected.
        /// </summary>
        public int GetDistinctValueCount(string ColumnName, bool bForce)
        {
            int nDVS = -1;

            QMColumnInfo qi = GetColInfobyName(ColumnName);
            if (qi != null)
            {
                nDVS = qi.DVSAvailable;

                if (nDVS == -1 && m_InputData != null)
                {
                    DataSourceManager dm = m_InputData.DataModel as DataSourceManager;
                    if (dm != null)
                    {
                        string strServer = dm.Server;

                        // Default the server to the target server
                        if (string.IsNullOrEmpty(strServer))
                            strServer = m_strTargetServer;
                        
                        bool continueFlag = true;
                        if (!bForce)
                        {
                            DataAccessor da = (DataAccessor)m_InputData.GetOpenDataAccessor(OpenMode.Read);
                            if (da.RowCount == -1)
                            {
                                continueFlag = false;
                            }
                        }
                        if (continueFlag)
                        {
                            StringBuilder sb = new StringBuilder("SELECT DISTINCT ");
                            sb.Append(UtilityFunctions.GARRETRAValidLiteral(qi.Name));
                            string newLibref = string.Empty;
                            string newMemname = string.Empty;
                            dm.AssignUniqueLibref(null, out newLibref, out newMemname, true);

                            string strCreateDS = string.Format("{0}.{1}", newLibref, newMemname);

                            sb.AppendFormat(" FROM {0}.{1}", newLibref, newMemname);
                            sb.AppendFormat(" ORDER BY {0}", UtilityFunctions.GARRETRAValidLiteral(qi.Name));

                            DNADecoder dna = new DNADecoder(DNADecoder.eTypes.Library, "Query", 1);
                            dna.SetProperty(DNADecoder.eProperties.Server, strServer);
                            dna.SetProperty(DNADecoder.eProperties.Libref, sb.ToString());
                            DataSourceManager tempDM = new DataSourceManager(dna);

                            DataAccessor tempDB = null;

                            try
                            {
                                if (Accessor.OpenMode == OpenMode.Write && !m_InputData.ProtectAccessor())
                                {
                                    return -1;
                                }

                                tempDB = tempDM.CreateDataAccessor();
                                tempDB.DataBindMode = DataBindMode.Advanced;
                                tempDB.OpenMode = OpenMode.Advanced;
                                tempDB.PreReadSqlViewsOnOpen = true;
                                tempDB.Open();
                                // Row counts at or above int.MaxValue are reported as -1 and
                                // stored as such.
                                nDVS = tempDB.RowCount < Int32.MaxValue ? (int)tempDB.RowCount : -1;
                                qi.DVSAvailable = nDVS;
                            }
                            catch (Exception e)
                            {
                                throw new QueryModelException(QueryModelExceptionType.DataModel_Error, "Unable to Get Distinct Values", e);
                            }
                            finally
                            {
                                try
                                {
                                    //  Remove dataset
                                    if (tempDB != null)
                                    {
                                        if (tempDB.IsOpen)
                                        {
                                            tempDB.Close();
                                        }
                                        tempDB = null;
                                    }

                                    // The formatted name always contains at least the period, so
                                    // the temporary libref is always deassigned here.
                                    if (strCreateDS.Length > 0)
                                    {
                                        dm.DeassignUniqueLibref(newLibref, null);
                                    }
                                }
                                catch (Exception e)
                                {
                                    EGQueryModel._Logger.Error("Error Getting Distinct Value Count", e);
                                }
                            }
                        }
                    }
                }
            }

            return nDVS;
        }

        /// <summary>
        /// A read failure stores 0, and the count is read again only after CleanupCachedStuff puts
        /// it back to -1.
        /// </summary>
        public long RowCount
        {
            get
            {
                if (m_nNumRows == -1)
                {
                    try
                    {
                        OpenDataAccessor();
                        m_nNumRows = Accessor.RowCount;
                    }
                    catch
                    {
                        m_nNumRows = 0;
                    }
                }

                return m_nNumRows;
            }
        }

        public string ID
        {
            get
            {
                return m_ID;
            }
        }

        /// <summary>
        /// Changing the source releases everything cached for the old one, including its librefs,
        /// its event handler and its last copy, before the new source is attached. The data ID is
        /// refreshed even when the same source is assigned again.
        /// </summary>
        public ICanBeInputData InputData
        {
            get
            {
                return m_InputData;
            }
            set
            {
                if (m_InputData != value)
                {
                    // Just Connect to the new source
                    CleanupCachedStuff(true);
                    if (m_InputData != null)
                    {
                        // Unsubscribing before the swap keeps the old source from clearing this
                        // table's accessor later.
                        m_InputData.AccessorClosing -= DataAccessorClosing;
                    }
                    m_dtLastCopiedToTargetServerDate = DateTime.MinValue;
                    m_strTargetMemberName = null;
                    m_InputData = value;
                    if (m_InputData != null)
                    {
                        m_InputData.AccessorClosing += DataAccessorClosing;
                    }
                }
                if (m_InputData != null)
                {
                    m_strDataID = m_InputData.ID;
                }
            }
        }

        /// <summary>
        /// True only when the input's data model is a DataSourceManager whose detailed type is
        /// MSExchange.
        /// </summary>
        public bool IsExchange
        {
            get
            {
                bool bIsExchange = false;
                if (m_InputData != null)
                {
                    DataSourceManager dm = m_InputData.DataModel as DataSourceManager;
                    if (dm != null)
                    {
                        return (DetailedDataSourceType.MSExchange == dm.DataSourceDetailedType);
                    }
                }

                return bIsExchange;
            }
        }

        /// <summary>
        /// Runs resolution against the current target server and reports any failure through error;
        /// when resolution has already run it returns true at once.
        /// </summary>
        public bool IsValid(out Exception error)
        {
            bool bContinue = true;
            error = null;
            try
            {
                SetLibraryAndMemberOnTargetServer(m_strTargetServer);
            }
            catch (Exception e)
            {
                error = e;
                bContinue = false;
            }
            return bContinue;
        }

        /// <summary>
        /// While the library is empty, the flag is cleared and resolution is retried on every read;
        /// failures are ignored, so the result can stay empty.
        /// </summary>
        public string Library
        {
            get
            {
                if (m_strLibrary.Length == 0)
                {

                    m_bWasAss = false;
                    try
                    {
                        SetLibraryAndMemberOnTargetServer(m_strTargetServer);
                    }
                    catch (Exception)
                    {
                        // just return what we have
                    }
                }
                return m_strLibrary;
            }
        }

        /// <summary>
        /// Returns false only for a CredentialException. Other errors are logged and still report
        /// true, and an accessor that is already open is not checked again. An accessor opened here
        /// is kept as the cached one.
        /// </summary>
        public bool TestCredentials
        {
            get
            {
                bool testResult = true;
                if (m_DataAcc == null || !m_DataAcc.IsOpen)
                {
                    try
                    {
                        if (m_InputData != null)
                        {
                            m_DataAcc = m_InputData.GetOpenDataAccessor(OpenMode.Read) as DataAccessor;
                        }
                    }
                    catch (CredentialException ex)
                    {
                        EGQueryModel._Logger.Debug("A credentials exception was hit in GARRETRA.EG.QueryModel.Table.TestCredentials: ", ex);
                        testResult = false;
                    }
                    catch (Exception ex)
                    {
                        EGQueryModel._Logger.Debug("An non-credentials related exception has hit in GARRETRA.EG.QueryModel.Table.TestCredentials: ", ex);
                        
                    }
                }
                return testResult;
            }
        }

        /// <summary>
        /// Resolution is retried while any of the library, member or either reference string is
        /// empty; the password-tag setting then chooses which reference form is returned.
        /// </summary>
        public string LibRef
        {
            get
            {
                string strLibRef = string.Empty;
                if (m_strLibrary.Length == 0 || m_strMember.Length == 0 || m_strLibRefPlain.Length == 0 || m_strLibRefTag.Length == 0)
                {
                    m_bWasAss = false;
                    try
                    {
                        SetLibraryAndMemberOnTargetServer(m_strTargetServer);
                    }
                    catch (Exception)
                    {
                        // just return what we have
                    }
                }
                if (EGQueryModel.UsePasswordTags)
                {
                    strLibRef = m_strLibRefTag;
                }
                else
                {
                    strLibRef = m_strLibRefPlain;
                }

                return strLibRef;
            }
        }

        public string InputTableName
        {
            get
            {
                return m_strInputTableName;
            }
        }

        public string Member
        {
            get
            {
                if (m_strMember.Length == 0)
                {
                    m_bWasAss = false;
                    try
                    {
                        SetLibraryAndMemberOnTargetServer(m_strTargetServer);
                    }
                    catch (Exception)
                    {
                        // just return what we have
                    }
                }
                return m_strMember;
            }
        }

        /// <summary>
        /// Found by the source server's name, not the target's; null without an input or server
        /// name.
        /// </summary>
        public Server SDSServer
        {
            get
            {
                Server Srvr = null;

                string server = Server;

                if (m_InputData != null && server != null && server.Length > 0)
                {
                    Srvr = Broker.Instance.Root.Servers[server] as Server;
                }

                return Srvr;
            }
        }

        /// <summary>
        /// The input's own server, which can differ from the target server used by the query.
        /// </summary>
        public string Server
        {
            get
            {
                string strSrvr = string.Empty;

                if (m_InputData != null)
                {
                    strSrvr = m_InputData.Server;
                }
                return strSrvr;
            }
        }

        /// <summary>
        /// Cached once read; as with EndSubmitString, the data model is consulted only when the
        /// source server equals the target server.
        /// </summary>
        public string SubmitString
        {
            get
            {
                string strRet = m_strLibRefAssign;

                if (strRet == null || strRet.Length == 0)
                {
                    if (Server == m_strTargetServer)
                    {
                        DataSourceManager dm = dataSourceManager;
                        if (dm != null)
                        {

                            strRet = m_strLibRefAssign = dm.SubmitString;
                        }

                    }
                }
                return strRet;
            }
        }

        public string TableName
        {
            get
            {
                if (m_strTableName.Length == 0 && m_InputData != null)
                {
                    DataSourceManager dm = m_InputData.DataModel as DataSourceManager;
                    if (dm != null)
                    {
                        m_strTableName = dm.TableName;
                    }
                }

                return m_strTableName;
            }
        }

        /// <summary>
        /// On a Windows file system the submit string is split at its first opening parenthesis and
        /// next three commas into libref, path, server and a parenthesized option list. For example
        /// "A(L1,p,S,(RO))" gives "LIBNAME L1 S 'p' RO". Anywhere else the submit string is
        /// returned with its closing quote and semicolon put back as a quote.
        /// </summary>
        public string UsingClause
        {
            get
            {
                string strUC = null;

                Server sdsSrvr = SDSServer;
                if (sdsSrvr != null && eFileSystems.WINDOWS == sdsSrvr.FileSystem)
                {
                    string tmpLibRef = this.SubmitString;

                    if (tmpLibRef != null && tmpLibRef.Length > 0)
                    {
                        // Parse out the pieces of the LibRef
                        int startIdx = tmpLibRef.IndexOf("(");
                        int nextIdx = tmpLibRef.IndexOf(",");
                        if (startIdx > 0 && nextIdx > 0)
                        {
                            string strLib = tmpLibRef.Substring(startIdx + 1, nextIdx - startIdx - 1);
                            int nextIdx2 = tmpLibRef.IndexOf(',', nextIdx + 1);
                            if (nextIdx2 > nextIdx)
                            {
                                string strPath = tmpLibRef.Substring(nextIdx + 1, nextIdx2 - nextIdx - 1);

                                nextIdx = tmpLibRef.IndexOf(',', nextIdx2 + 1);
                                string strServer = string.Empty;
                                string strOpts = string.Empty;

                                if (nextIdx > nextIdx2)
                                {
                                    strServer = tmpLibRef.Substring(nextIdx2 + 1, nextIdx - nextIdx2 - 1);

                                    startIdx = tmpLibRef.IndexOf("(", nextIdx);
                                    if (startIdx > nextIdx)
                                    {
                                        int endIdx = tmpLibRef.IndexOf(')', startIdx);
                                        if (endIdx > 0)
                                        {
                                            strOpts = tmpLibRef.Substring(startIdx + 1, endIdx - startIdx - 1);
                                        }
                                    }
                                }

                                if (strPath != null && strPath.Trim().Length > 0)
                                {
                                    strUC = string.Format("LIBNAME {0} {1} '{2}' {3}", strLib, strServer, strPath, strOpts);
                                }
                                else
                                {
                                    strUC = string.Format("LIBNAME {0} {1} {2}", strLib, strServer, strOpts);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Assume Unix
                    strUC = this.SubmitString;
                    if (strUC != null && strUC.Length > 0)
                    {
                        // Looks for the semicolon only in the last four characters; for example a
                        // string ending in "path"; loses the quote and semicolon and then gets its
                        // quote back.
                        int nIdx = strUC.IndexOf(";", strUC.Length - 4);
                        if (nIdx > 0)
                        {
                            strUC = strUC.Substring(0, nIdx - 1);
                            strUC += "\"";
                        }
                    }
                }

                return strUC;
            }
        }

        /// <summary>
        /// This getter and the three after it return the values read from XML and are empty for
        /// tables built from input data.
        /// </summary>
        public string InputTableOriginalServer
        {
            get
            {
                return m_inputTableOriginalServer;
            }
        }

        public string InputTableOriginalLibrary
        {
            get
            {
                return m_inputTableOriginalLibrary;
            }
        }

        public string InputTableOriginalMember
        {
            get
            {
                return m_inputTableOriginalMember;
            }
        }

        public string InputTableOriginalEngine
        {
            get
            {
                return m_inputTableOriginalEngine;
            }
        }

        #endregion Properties

        #region IDisposable Members

        /// <summary>
        /// Disposing cleans up without deassigning librefs and stops listening to the input's
        /// accessor events.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The finalizer passes false, which only marks the object as disposed, so cleanup happens
        /// only through an explicit Dispose.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // dispose any managed code
                    CleanupCachedStuff(false);
                    if (m_InputData != null)
                    {
                        m_InputData.AccessorClosing -= DataAccessorClosing;
                    }

                    // Prevent the finalizer from running for this object
                    GC.SuppressFinalize(this);
                }

                disposed = true;
            }
        }

        // Use C# destructor syntax for finalization code.
        ~Table()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Forgets the cached accessor so the next use of Accessor opens a new one.
        /// </summary>
        private void DataAccessorClosing(object sender, ICBIDEventArgs ea)
        {
            m_DataAcc = null;
        }
    }
}
