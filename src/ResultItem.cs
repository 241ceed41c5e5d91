using System;
using System.Configuration;
using System.Globalization;
using System.Xml;
using GARRETRA.Shared;

namespace GARRETRA.EG.QueryModel
{
    public class ResultItem
    {
        #region Types
        public enum ResultItemType 
        {
            COLUMN,
            AGGREGATE,
            COMPUTED
        };
        
        // static since we expect this to be set before committing any commands
        static bool bAutoApplySummaryFormats = true;
        public static bool AutoApplySummaryFormats
        {
            get
            {
                return bAutoApplySummaryFormats;
            }
            set
            {
                bAutoApplySummaryFormats = value;
            }
        }
        #endregion

        static string[] SummaryFunctions = {"avg", "sum", "min", "max",
                                            "count", "mean", "n", "nmiss", "freq", "css", "cv", "prt",
                                            "range", "std", "stderr", "sumwgt", "t", "uss", "var"};
        #region Define member variables
        const string ALIAS_TAG = "Alias";   // Tag used for searching XML
        const string TABLEID_TAG = "TableID";
        private Table m_Table;
        private string m_strAlias = string.Empty;
        const string FORMAT_TAG = "Format";
        private string m_strFormat = string.Empty;
        const string LENGTH_TAG = "Length";
        private int m_nLength = -1;
        const string LABEL_TAG = "Label";
        private string m_strLabel;
        const string LABEL_MODIFIED_TAG = "LabelModified";
        private bool m_labelModified;
        const string BASECOLNAME_TAG = "BaseColumnName";
        private string m_strBaseCol = string.Empty;
        const string CALCID_TAG = "CalcID";
        private Calculation m_Calc;
        const string RESULTID_TAG = "ResultID";
        private string m_ID;        // The identifier for this item
        private bool m_IsCustomAggregate = false;
        private EGQueryModel _qm;
        #endregion
        #region Events
        internal delegate void AliasChangeRequestHandler(object sender, ResultItemEventArgs ea);
        internal event AliasChangeRequestHandler OnAliasChanged;
        internal delegate void CalculationAddedHandler(object sender, ResultItemEventArgs ea);
        internal event CalculationAddedHandler OnCalculationAdded;
        #endregion

        #region Standard Item Constructor
        /// <summary>
        /// Constructor for ResultItem when creating out of a column
        /// </summary>
        /// <param name="table">Table ID in which the column belongs</param>
        /// <param name="column">The name for the column in the table</param>
        /// <param name="strFormat">The format for this result item</param>
        /// <param name="qm"></param>
        public ResultItem(Table table, string column, string strFormat, EGQueryModel qm)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table", "table cannot be null");
            }

            if ((column == null) || (column.Length == 0))
            {
                throw new ArgumentException("Column must be valid", "column");
            }
            m_strAlias = string.Empty;
            m_Table = table;
            m_strBaseCol = column;
            
            if (strFormat != null)
            {
                m_strFormat = strFormat;
            }
            else
            {
                m_strFormat = string.Empty;
            }
            // Set identifier for this object
            m_ID = System.Guid.NewGuid().ToString();
            _qm = qm;
        }
        #endregion
        #region Calculation constructor
        /// <summary>
        /// Constructor for a calculated ResultItem
        /// </summary>
        /// <param name="calc">The calculated item to make</param>
        /// <param name="qm"></param>
        public ResultItem(Calculation calc, EGQueryModel qm)
        {
            if (calc == null)
            {
                throw new ArgumentNullException("calc", "Calculation cannot be null");
            }
            m_Calc = calc;

            // if we have an aggregate we should seed the table and column
            if (m_Calc.IsAggregate)
            {
                m_Table = m_Calc.table;
                m_strBaseCol = m_Calc.BaseName;
            }
            // Set identifier for this object
            m_ID = System.Guid.NewGuid().ToString();
            _qm = qm;
        }
        #endregion

        #region Standard XML Constructor
        /// <summary>
        /// Constructor for ResultItem that recreates it from an XML node
        /// </summary>
        /// <param name="xNode">The XML node holding the information for this ResultItem</param>
        /// <param name="qm"></param>
        public ResultItem(XmlNode xNode, EGQueryModel qm, double dwVersion)
        {
            XmlNode xCurrent = xNode[RESULTID_TAG];
            // If we found an ID then store it up
            if (xCurrent != null)
            {
                m_ID = xCurrent.InnerText;
            }
            else
            {
                // Set identifier for this object
                m_ID = System.Guid.NewGuid().ToString();
            }

            xCurrent = xNode[ALIAS_TAG];   
            if (xCurrent != null)
            {               
                m_strAlias = xCurrent.InnerText;               
            }
            else
            {
                m_strAlias = string.Empty;
            }
            
            xCurrent = xNode[FORMAT_TAG];
            if (xCurrent != null)
            {
                m_strFormat = xCurrent.InnerText;
            }
            else
            {
                m_strFormat = string.Empty;
            }
            m_nLength = -1;
            xCurrent = xNode[LENGTH_TAG];
            if (xCurrent != null)
            {
                // Convert.ToInt32 throws on text that is not an integer, so a bad Length element
                // stops the whole load. A missing element leaves -1, meaning no length.
                m_nLength = Convert.ToInt32(xCurrent.InnerText);
            }
            xCurrent = xNode[TABLEID_TAG];
            if (xCurrent != null)
            {
                // An id that no table matches may give null; later code such as SQL expects a
                // table whenever there is no calculation.
                m_Table = qm.GetTable(xCurrent.InnerText);
            }
            else
            {
                m_Table = null;
            }

            // Files of version 4.0 and later store label, base column and calculation id directly.
            // Older files carry an Expression element that is rebuilt into a Calculation in the
            // else branch.
            if (dwVersion >= 4.0)
            {
                xCurrent = xNode[LABEL_TAG];
                if (xCurrent != null)
                {
                    m_strLabel = xCurrent.InnerText;
                }
                else
                {
                    m_strLabel = null;
                }
                xCurrent = xNode[BASECOLNAME_TAG];
                if (xCurrent != null)
                {
                    m_strBaseCol = xCurrent.InnerText;
                }
                else
                {
                    // ColumnName returns m_strBaseCol, so when the element is missing the field
                    // keeps its current value, the empty-string initializer.
                    m_strBaseCol = ColumnName;
                }
                xCurrent = xNode[CALCID_TAG];
                if (xCurrent != null)
                {
                    m_Calc = qm.GetCalculation(xCurrent.InnerText);
                    // There  is a change in where the label and alias are mapped in 3.2, the file version seems to be the correct version see RR 52.

                    if (m_Calc != null && dwVersion <= 4.2)
                    {

                        m_Calc.Label = m_strLabel;
                        m_strLabel = string.Empty;
                        // Below 4.2 the alias and format also belonged to the result item. The
                        // alias is copied only if the calculation has none, and the format always
                        // moves across.
                        if (dwVersion < 4.2)
                        {
                            if ((!string.IsNullOrEmpty(this.m_strAlias)) && (string.IsNullOrEmpty(this.m_Calc.Alias)))
                            {
                                this.m_Calc.SetAlias(this.m_strAlias);
                            }

                            m_Calc.Format = m_strFormat;
                            m_strFormat = string.Empty;
                        }
                       
                    }
                  
                }
                else
                {
                    m_Calc = null;
                }
            }
            else
            {
                // Output serializaiton: in 3.2b1 we attempted to make everything work better in one query
                // so we take from the old serialization string an refill in the new ResultItem
                if (dwVersion < 4.0)
                {
                    SQLExpression SQExp = null;
                    XmlNode xCheck = xNode["Expression"];
                    if (xCheck != null)
                    {
                        SQExp = new SQLExpression(xCheck);
                    }
                    else
                    {
                        // A pre-4.0 item cannot be rebuilt without its expression, so loading
                        // fails rather than producing an empty item.
                        throw new QueryModelException(QueryModelExceptionType.Serialization_Error, "Missing Expression in result item", null);
                    }
                    bool bIsComputed = false;
                    xCurrent = xNode["IsComputed"];
                    if (xCurrent != null)
                    {
                        bIsComputed = Convert.ToBoolean(xCurrent.InnerText);
                    }
                    // With no table, or with a left side that is not a plain column, the old item
                    // can only be represented as a calculation.
                    if (m_Table == null)
                    {
                        bIsComputed = true;
                    }
                    if (SQExp.SQLXLHSType != LHS_TYPE.LHS_COLUMN)
                    {
                        bIsComputed = true;
                    }

                    if (bIsComputed)
                    {
                        // A computed item with no alias takes the column part after the first dot
                        // of its expression, so "t.price" becomes "price".
                        if ((Alias == null) || (Alias.Length == 0))
                        {
                            if (SQExp.SQLXLHSType == LHS_TYPE.LHS_COLUMN)
                            {
                                string strTemp = SQExp.SQLXLHSString;
                                int nStart = strTemp.IndexOf('.');
                                if (nStart >= 0)
                                {
                                    strTemp = SQExp.SQLXLHSString.Substring(nStart + 1);
                                }
                                m_strAlias = strTemp;
                            }
                        }

                        string strInstanceName = string.Empty;

                        // The instance name is the base column, or else the alias, with a leading
                        // underscore, for example "_price".
                        if (!string.IsNullOrEmpty(m_strBaseCol))
                            strInstanceName = string.Format("_{0}", m_strBaseCol);
                        else
                            strInstanceName = string.Format("_{0}", this.Alias);

                        m_Calc = new Calculation(Alias, strInstanceName, SQExp, qm);

                        // The calculation is registered with the query model before the aggregate
                        // check, so it stays registered even when conversion takes the
                        // replacement-value path.
                        qm.AddCalculation(m_Calc);
                        bool bDistinct = false;
                        string strInnerExp = string.Empty;
                        QMColumnInfo colInfo = null;
                        // This overwrites m_Table with the table found in the expression, or null
                        // when none matches.
                        string strAgg = GetAggregateInfo(qm, SQExp.SQLXLHSString, out m_Table, out colInfo, out strInnerExp, out bDistinct);
                        if ((strAgg != null) && (strAgg.Length > 0))
                        {
                            if (colInfo != null)
                            {
                                m_Calc.MakeAggregate(m_Table, colInfo.Name);
                                if (string.IsNullOrEmpty(m_Calc.Format))
                                {
                                    if (colInfo != null)
                                    {
                                        if (!colInfo.Format.IsEmpty)
                                        {
                                            m_Calc.Format = colInfo.Format.ToString();
                                        }
                                        else
                                        {
                                            m_Calc.Format = colInfo.OtherFormatName;
                                        }
                                    }
                                }

                                // This replaces the column format chosen just above, so that
                                // fallback only holds briefly; with auto formats off it becomes
                                // empty.
                                if (AutoApplySummaryFormats)
                                    m_Calc.Format = GetFormatForAggregateFunction(strAgg, colInfo.FormatType);
                                else
                                    m_Calc.Format = string.Empty;
                                m_strBaseCol = colInfo.Name;
                                // The distinct flag is kept in the function text, for example "SUM
                                // DISTINCT", which GetFormatForAggregateFunction also recognises.
                                SQExp.SQLXLHSString = (bDistinct) ? (strAgg + " DISTINCT") : strAgg;
                                SQExp.SetSQLXRHSType(RHS_TYPE.RHS_COLUMN, colInfo.ColGroup);
                                SQExp.RightHandSideStringOne = strInnerExp;
                            }
                        }
                        else
                        {
                            m_Calc.AttemptToConvert_3DotX_ExpressionToReplaceValues(qm);
                        }
                        // The stored format always wins at the end of an upgrade, overriding any
                        // aggregate format set above, even when it is empty.
                        m_Calc.Format = m_strFormat;
                        m_strFormat = string.Empty;
                    }
                    else
                    {
                        // we need to at least get the m_strBaseCol right, but may need to update table as 
                        // well since in 3.12, new tables could already be present when the result items
                        // are being serialized in
                        string strExp = SQExp.SQLXLHSString;
                        int nCheck = strExp.IndexOf(".");
                        // Greater than zero, so an expression starting with a dot leaves the base
                        // column unchanged. The table is replaced only when the prefix names a
                        // different, known table alias; the comparison ignores case.
                        if (nCheck > 0)
                        {
                            m_strBaseCol = strExp.Substring(nCheck + 1);
                            string strLeft = strExp.Substring(0, nCheck);
                            if ((m_Table != null) && (string.Compare(strLeft, m_Table.Alias, true) != 0))
                            {
                                Table newTable = qm.TableFromAlias(strLeft);
                                if (newTable != null)
                                    m_Table = newTable;
                            }
                        }
                    }
                }
            }

            // before 4.3, we were sometimes adding the calc alias name to the ri alias even if that is not what
            // the user desired. In 4.3, we stopped doing this. This code assumes that if the alias was not on the pre 4.3
            // ri,  then it should not be on the 4.3 (and beyond) ri. 

            if (dwVersion <= 4.3 )
            {
                if (m_Calc != null)
                {
                    if (GetCopyCalculationAliasToResultItem() == true)
                    {
                        this.m_strAlias = m_Calc.Alias;
                    }
                }
            }

            xCurrent = xNode[LABEL_MODIFIED_TAG];
            if (xCurrent != null)
            {
                bool bTest = false;
                // An unparsable value is ignored and leaves the flag false.
                bool bConverted = bool.TryParse(xCurrent.InnerText, out bTest);
                if (bConverted == true)
                {
                    m_labelModified = bTest;
                }
            }
            // If we load and do not have any label modified info, check the label, if non-blank set
            // labelModified to true
            if ((dwVersion < 5.1) && !String.IsNullOrEmpty(m_strLabel))
            {
                m_labelModified = true;
            }
            _qm = qm;
            // Subscribed only for items loaded from XML; the other constructors leave
            // OnCalculationAdded without a handler unless one is attached elsewhere.
            OnCalculationAdded += new CalculationAddedHandler(qm.OnCalculationAdded);            
        }


        // Checks whether or not copy calculation alias has been set in the config.

        private static bool GetCopyCalculationAliasToResultItem()
        {

            // Read once and cached for the life of the process; later changes to the config are
            // not picked up. Only a value of "true", in any case, turns it on.
            if (copyCalculationAliasToResultItem == null)
            {
                string configSettingValue = ConfigurationManager.AppSettings["CopyCalculationAliasToResultItem"];

                // if config is not defined to this project, 
                // the readable value based on the current implementation.

                copyCalculationAliasToResultItem = !string.IsNullOrEmpty(configSettingValue) && configSettingValue.Equals("true", StringComparison.InvariantCultureIgnoreCase);

            }

            return copyCalculationAliasToResultItem.Value;
        }

        // Flag for setting option on whether to copy Calculation Alias to Result item.

        private static bool? copyCalculationAliasToResultItem = null;
        #endregion
        #region Public Properties
        /// <summary>
        /// The calculation from which this ResultItem is built from  
        /// </summary>
        public Calculation calculation
        {
            get
            {
                return m_Calc;
            }
        }
        /// <summary>
        /// Replaces the calulation for the current calc with the one that is passed in
        /// </summary>
        /// <param name="calc">The new Calculation to be used by this ResultItem</param>
        public void ReplaceCalculation(Calculation calc)
        {
            // calc must not be null; every field is refreshed from it, so earlier item-level
            // alias, format, label and length are lost.
            m_Calc = calc;
            m_strAlias = m_Calc.Alias;
            m_strFormat = m_Calc.Format;
            m_strLabel = m_Calc.Label;
            m_nLength = m_Calc.Length;
            m_strBaseCol = m_Calc.BaseName;
            m_Table = m_Calc.table;
        }
        /// <summary>
        /// Replaces the table and column in a ResultItem
        /// </summary>
        /// <param name="table">The table that the ResultItem is related to</param>
        /// <param name="column">The column name in the table</param>
        public void ReplaceColumn(Table table, string column)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table", "table cannot be null");
            }

            if ((column == null) || (column.Length == 0))
            {
                throw new ArgumentException("Column must be valid", "column");
            }
            // For calculations only the source is moved. For plain columns a changed column keeps
            // its old name as the alias, so the output name stays the same.
            if (m_Calc != null)
            {
                m_Table = table;
                m_strBaseCol = column;
            }
            else
            {
                if (m_strBaseCol != column)
                {
                    m_strAlias = m_strBaseCol;
                }
                m_Table = table;
                m_strBaseCol = column;
            }
        }
        /// <summary>
        /// Returns the aggregate function for this item (must be aggregate)
        /// </summary>
        public string Function
        {
            get
            {
                string strFn = string.Empty;
                if (IsAggregate)
                {
                    strFn = m_Calc.SqlExpression.SQLXLHSString;
                }
                return strFn;
            }
        }
        /// <summary>
        /// Returns one of the enum types for the type of RI
        /// </summary>
        public ResultItemType RIType
        {
            get
            {
                ResultItemType rt = ResultItemType.COLUMN;

                if (m_Calc != null)
                {
                    if (m_Calc.IsAggregate)
                    {
                        rt = ResultItemType.AGGREGATE;
                    }
                    else
                    {
                        rt = ResultItemType.COMPUTED;
                    }
                }
                // A custom aggregate is reported as COMPUTED, whatever the calculation says.
                if (m_IsCustomAggregate)
                {
                    rt = ResultItemType.COMPUTED;
                }
                return rt;
            }
        }
        /// <summary>
        /// Make the result item column into an aggregate based on the passed in function
        /// </summary>
        /// <param name="strFN">The aggregate function to be applied to this column</param>
        /// <param name="type">The type of function to create.</param>
        public void MakeAggregate(string strCalcName, string strCalcAlias, string strFN, ColumnType type)
        {
            // The item's alias is set first and a new calculation is then built, so the setter
            // works on the old calculation, if any, and may fire OnAliasChanged.
            m_IsCustomAggregate = false;
            // With no base column the current code name is used, which is the alias or else empty.
            if ((m_strBaseCol == null) || (m_strBaseCol.Length == 0))
            {
                m_strBaseCol = CodeName;
            }
            // Have to do this in two steps, because otherwise I mess up
            // the width calculation
            SQLExpression SQExp = new SQLExpression();
            SQExp.SetSQLXLHSType(LHS_TYPE.LHS_FUNCTION, type);
            SQExp.SetSQLXRHSType(RHS_TYPE.RHS_COLUMN,type);
            SQExp.SQLXLHSString = strFN;
            SQExp.RightHandSideStringOne = m_strBaseCol;
            Alias = strCalcAlias;
            Label = string.Empty;
            m_Calc = new Calculation(strCalcAlias,strCalcName, SQExp, _qm);
            m_Calc.MakeAggregate(m_Table, m_strBaseCol);
            // figure out the format that we should use
            if (ColumnInfo != null)
            {
                if (AutoApplySummaryFormats)
                    m_Calc.Format = GetFormatForAggregateFunction(strFN, type);
                else
                    m_Calc.Format = string.Empty;
            }
            // The event is raised after the calculation is fully built, so handlers see its final
            // format.
            if (OnCalculationAdded != null)
            {
                ResultItemEventArgs eArgs = new ResultItemEventArgs(m_Calc);
                OnCalculationAdded(this, eArgs);
            }
        }

        public void ModifyAggregate(string strCalcName, string strCalcAlias, string strFN, ColumnType type)
        {
            if (m_Calc != null)  // just being cast. No point inf wherewe are creating  any calculation
            {
                if (!IsCustomAggregate)  // just being cast
                {
                    // The name and alias arguments are ignored on this path; they are applied only
                    // below, and only if non-empty.
                    MakeAggregate(strFN, type);  // create a new calculation based in new measure
                }
                else  // should never be the case  in our application
                {
                    MakeCustomAggregate(strCalcName, strCalcAlias, strFN, type);
                }
               
                if (!String.IsNullOrEmpty(strCalcName))
                {
                    m_Calc.ColumnName = strCalcName;
                }
                if (!String.IsNullOrEmpty(strCalcAlias))
                {
                    m_Calc.Alias = strCalcAlias;
                }
               
            }
        }

        /// <summary>
        /// True means IsCustomAggregate
        /// </summary>
        public bool IsCustomAggregate { get { return m_IsCustomAggregate; } }

        /// <summary>
        /// Make strFN into an aggregate, where the string is something like
        /// "sum(distinct {0}) as "test"
        /// where {0} (there can be multiple columns) is replaced by m_strBaseCol
        /// the type is not used because it is unknown. This can be used when you make a Computation for
        /// tricky functions such as COUNT(*). "count(*) as Bob"
        /// </summary>
        /// <param name="strFN">The aggregate function</param>
        /// <param name="type">The type of function to create.</param>
        public void MakeCustomAggregate(string strCalcName, string strCalcAlias, string strFN, ColumnType type)
        {
            m_IsCustomAggregate = true;
            if ((m_strBaseCol == null) || (m_strBaseCol.Length == 0))
            {
                m_strBaseCol = CodeName;
            }
            // Have to do this in two steps, because otherwise I mess up
            // the width calculation
            SQLExpression SQExp = new SQLExpression();
            SQExp.SetSQLXLHSType(LHS_TYPE.LHS_STRING, 0);
            SQExp.SetSQLXRHSType(RHS_TYPE.RHS_UNKNOWN, 0);
            // strFN is a composite format string, for example "sum(distinct {0})", which becomes
            // "sum(distinct price)". Stray braces make string.Format throw.
            SQExp.SQLXLHSString = string.Format(strFN, m_strBaseCol);
            // A null alias means the names of the current calculation are reused, which then must
            // not be null.
            if (strCalcAlias != null)
            {
                Alias = strCalcAlias;
            }
            else
            {
                strCalcAlias = m_Calc.Alias;
                strCalcName = m_Calc.ColumnName;
            }
            Label = string.Empty;
            m_Calc = new Calculation(strCalcAlias,strCalcName, SQExp, _qm);
            if (OnCalculationAdded != null)
            {
                ResultItemEventArgs eArgs = new ResultItemEventArgs(m_Calc);
                OnCalculationAdded(this, eArgs);
            }
        }
        /// <summary>
        /// Aggregates the ResultItem, swaps out a replacement, but does not create a new alias
        /// Used when the user has a computed column and we want to aggregate to give them some
        /// idea of the aggregate values.
        /// </summary>
        /// <param name="strFN">The column to aggregate</param>
        /// <param name="type">The type of function to create.</param>
        public void MakeAggregate(string strFN, ColumnType type)
        {
            // Keeps the existing calculation and its alias, and only swaps the function or wraps
            // the expression.
            if (m_Calc != null)
            {
                if (m_Calc.IsAggregate)
                {
                    SQLExpression expression = m_Calc.SqlExpression;
                    expression.SQLXLHSString = strFN;
                    if ((m_strBaseCol == null) || (m_strBaseCol.Length == 0))
                    {
                        // A base column is taken from the right side after the first dot, so
                        // "t.price" gives "price".
                        string strRight = expression.RightHandSideStringOne;
                        int nDot = strRight.IndexOf(".");
                        if (nDot >= 0)
                        {
                            m_strBaseCol = strRight.Substring(nDot + 1);
                        }
                        else
                        {
                            m_strBaseCol = strRight;
                        }
                    }
                    if (ColumnInfo != null)
                    {
                        m_Calc.Format = AutoApplySummaryFormats ? GetFormatForAggregateFunction(strFN, type) : string.Empty;
                    }
                }
                else
                {
                    // An expression that already holds an aggregate cannot be wrapped in another
                    // one.
                    if (Parser.ContainsAggregate(m_Calc.SQL) == false)
                    {
                        // 7-1-04 - Added test IsReplacement so we do not take strFN and then use it as the 
                        // new SQL
                        string strSQL = m_Calc.SQL;
                        // A replacement keeps its full SQL; any other calculation wraps only the
                        // left-side string.
                        if (m_Calc.IsReplacement == false)
                        {
                            strSQL = m_Calc.SqlExpression.SQLXLHSString;
                        }
                        m_Calc.MakeAggregate(strFN, strSQL);
                    }
                    else
                    {
                        throw new QueryModelException(QueryModelExceptionType.Cannot_Aggregate, "You cannot change a computed column to an Aggregate", null);
                    }
                }
            }
            else
            {
                throw new QueryModelException(QueryModelExceptionType.Cannot_Aggregate, "Calculation has not been created", null);
            }
        }
        /// <summary>
        /// Removes an aggregation from the result and puts it back to the column state (if a base column exists)
        /// This many not work very well with the namespacing of the template currently.
        /// </summary>
        /// <param name="strAlias">Alias name to use when everything else fails</param>
        public void RemoveAggregation(string strAlias)
        {
            // Cleared before the check, so the flag is reset even when this method throws.
            m_IsCustomAggregate = false;
            if (!IsAggregate)
            {
                throw new InvalidOperationException("This is not an aggregate result item");
            }
            string strBaseCol = m_Calc.BaseName;
            // Replacements and calculations keep their calculation with the aggregate removed and
            // lose the table. A plain aggregated column drops the calculation below and goes back
            // to its table.
            if(m_Calc.IsReplacement || m_Calc.IsCalculation)
            {
                m_Calc.RemoveAggregation();
                m_Table = null;
            }
            else
            {
                m_Table = m_Calc.table;
            }
            if ((m_strBaseCol == null) || (m_strBaseCol.Length == 0))
            {
                m_strBaseCol = strBaseCol;
            }
            m_strAlias = string.Empty;
            if ((m_Calc.IsReplacement == false) && (m_Calc.IsCalculation == false))
            {
                m_Calc = null;
                // An alias equal to the base column would be redundant, so it is dropped.
                if (m_strBaseCol == strAlias)
                {
                    strAlias = string.Empty;
                }
                m_strAlias = strAlias;
            }
            // Label, length and format are reset, so the restored item starts with no overrides.
            m_strLabel = null;
            m_nLength = -1;
            m_strFormat = string.Empty;
        }
        /// <summary>
        /// Alias if there is one getter/setter
        /// </summary>
        public string Alias
        {
            get
            {
                string strAlias = m_strAlias;

                // The alias may be set at the calc and not at the RI.
                if (this.m_Calc != null)
                {
                    if (string.IsNullOrEmpty(this.m_strAlias))
                    {
                        strAlias = this.m_Calc.Alias;
                    }
                }

                return strAlias;
            }
            set
            {
                string newName = value;
                if(m_Calc != null)
                {
                    // A calculation always needs a name, so empty is rejected only when there is
                    // one.
                    if ((newName == null) || (newName.Length == 0))
                    {
                        throw new ArgumentException("Alias must not be null or empty", ALIAS_TAG);
                    }
                }
                // OnAliasChanged may veto or rewrite the name; a veto throws and changes nothing.
                if (m_strAlias != value)
                {
                    AliasChangeRequestHandler aliasHandler = this.OnAliasChanged;
                    if (aliasHandler != null)
                    {
                        ResultItemEventArgs eArgs = new ResultItemEventArgs(value);
                        aliasHandler(this, eArgs);
                        if (eArgs.CancelChange)
                        {
                            throw new ArgumentException("Invalid Alias", "value");
                        }
                        else
                        {
                            newName = eArgs.strNewAlias;
                        }
                    }
                    if (m_Calc == null)
                    {
                        m_strAlias = newName;
                    }
                }
                // Runs even when the value is unchanged, so the calculation's alias is always
                // brought into line with the item's.
                if (m_Calc != null)
                {
                    m_Calc.Alias = newName;
                    m_strAlias = newName;
                }
            }
        }
        /// <summary>
        /// Returns the current expression, which is either the calc expression or 
        /// a generated expression
        /// </summary>
        public SQLExpression Expression
        { 
            get
            {
                // Throws NullReferenceException for a plain column item, which has no calculation.
                return m_Calc.SqlExpression;
            }
        }

       
        /// <summary>
        /// Returns the Format for the Result Item
        /// </summary>
        public string Format
        {
            get
            {
                if (m_Calc != null)
                {
                    return m_Calc.Format;
                }
                else
                {
                    return m_strFormat;
                }
            }
            set
            {
                if (m_Calc != null)
                {
                    m_Calc.Format = value;
                }
                else
                {
                    m_strFormat = value;
                }
            }
        }
        /// <summary>
        /// Returns and Sets the Length for the Result Item
        /// </summary>
        public int Length
        {
            get
            {
                if (m_Calc != null)
                {
                    return m_Calc.Length;
                }
                else
                {
                    return m_nLength;
                }
            }
            set
            {
                if (m_Calc != null)
                {
                    m_Calc.Length = value;
                }
                else
                {
                    m_nLength = ValidateLength(value);
                }
            }
        }
        /// <summary>
        /// Negative means no length and returns -1. Character and georeferenced columns are clamped
        /// to 1..32767 and others to 3..8, so 2 becomes 3 and 12 becomes 8.
        /// </summary>
        public int ValidateLength(int nLength)
        {
            if (nLength >= 0)
            {
                if ((IsCharacter == true) || (IsGeoref))
                {
                    if (nLength < 1)
                    {
                        nLength = 1;
                    }
                    if (nLength > 32767)
                    {
                        nLength = 32767;
                    }
                }
                else
                {
                    if (nLength < 3)
                    {
                        nLength = 3;
                    }
                    if (nLength > 8)
                    {
                        nLength = 8;
                    }
                }
                return nLength;
            }
            return -1;
        }
        /// <summary>
        /// The Table the Result Item relates to or null if the Calculation 
        /// or Aggregate replaces the column name
        /// </summary>
        public Table table
        {
            get
            {
                return m_Table;
            }
            set
            {
                m_Table = value;
            }
        }
        /// <summary>
        /// Unaliased basic column name or null if the item is a calculation
        /// </summary>
        public string ColumnName
        {
            get
            {
                return m_strBaseCol;
            }
        }
        /// <summary>
        /// Represents the columninfo for the column1
        /// </summary>
        public QMColumnInfo ColumnInfo
        {
            get
            {
                if(m_Table == null)
                {
                    return null;
                }
                QMColumnInfo info = null;
                // Any lookup failure is turned into null, which callers treat as an unknown
                // column.
                try
                {
                    info = m_Table.GetColumnInfo(ColumnName);
                }
                catch (Exception)
                {
                    // caller deals with returning null.
                }
                return info;
            }
        }
        /// <summary>
        /// Determine if we have a character datatype based on m_strBaseCol or m_Calc
        /// </summary>
        public bool IsCharacter
        {
            get
            {
                bool bTest = false;
                if (IsComputed)
                {
                    bTest = m_Calc.IsCharacter;
                }
                else
                {
                    QMColumnInfo colInfo = ColumnInfo;
                    if (colInfo != null)
                    {
                        if (colInfo.ColGroup == ColumnType.CHARACTER)
                        {
                            bTest = true;
                        }
                    }
                    else if ((m_strFormat != null) && (m_strFormat.Length > 0))
                    {
                        bTest = (m_strFormat[0] == '$');
                    }
                }
                
                return bTest;
            }
        }
        /// <summary>
        /// Determines if the Result Item is a Georef variable based on the
        /// colInfo
        /// </summary>
        public bool IsGeoref
        {
            get
            {
                bool bTest = false;
                QMColumnInfo colInfo = ColumnInfo;
                if( (colInfo != null) && (colInfo.ColGroup == ColumnType.GEOREFERENCED))
                {
                    bTest = true;
                }
                return bTest;
            }

        }
        /// <summary>
        /// Returns true if this result item represents a replacment expression
        /// defined in discover, and not ones used for aggregation or are
        /// otherwise handled specially
        /// </summary>
        public bool IsReplacement
        {
            get
            {
                bool bTest = false;
                if (m_Calc != null)
                {
                    bTest = m_Calc.IsReplacement;
                }
                return bTest;
            }
        }
        /// <summary>
        /// Returns true if this is an aggregate
        /// </summary>
        public bool IsAggregate
        {
            get
            {
                bool bTest = false;
                if (m_Calc != null)
                {
                    bTest = m_Calc.IsAggregate;
                }
                return bTest;
            }
        }
        /// <summary>
        /// Returns the code name for this column, this is the alias if it exists
        /// otherwise the basic column name will be used
        /// </summary>
        public string CodeName
        {
            get
            {
                string strReturn = string.Empty;
                string strAlias = Alias;
                if((strAlias != null) && (strAlias.Length > 0))
                {
                    strReturn = strAlias;
                }
                else
                {
                    strReturn = m_strBaseCol;
                }
                return strReturn;
            }
        }
        /// <summary>
        /// Returns true if the Result Item represents a Calculation
        /// </summary>
        public bool IsComputed
        {
            get
            {
                return (m_Calc != null);
            }
        }
        /// <summary>
        /// Returns the Label or an empty string if there is not one
        /// </summary>
        public string Label
        {
            get
            {
                if (m_Calc != null)
                {
                    return m_Calc.Label;
                }
                else
                {
                    // An unmodified label defers to the column's own label, but only when the item
                    // also has a non-empty label.
                    if ((m_strLabel != null) && (m_strLabel.Length > 0) && (ColumnInfo != null) && (ColumnInfo.Label.Length > 0) && LabelModified == false)
                    {
                        return ColumnInfo.Label;
                    }
                    else
                    {
                        return m_strLabel;
                    }
                }
            }
            set
            {
                if (m_Calc != null)
                {
                    m_Calc.Label = value;
                }
                else
                {
                    m_strLabel = value;
                }
            }
        }

        /// <summary>
        /// Returns and Sets the Label by user modification status
        /// </summary>
        public bool LabelModified
        {
            get
            {
                return m_labelModified;
            }
            set
            {
                m_labelModified = value;
            }
        }

        /// <summary>
        /// Returns a display name for the result item which 
        /// is a concatenation of the Alias (or base name if no alias)
        /// and the label if there is one formatted as
        /// "Alias (label)"
        /// </summary>
        public string DisplayName
        {
            get
            {
                string strReturn = string.Empty;
                string strAlias = CodeName;
                // Uses the stored label directly, so calculation labels are never shown here.
                if ( (m_strLabel != null) 
                    && (m_strLabel.Length > 0)
                    )
                {
                    if ((ColumnInfo != null) && (ColumnInfo.Label.Length > 0) && LabelModified == false)
                    {
                        strReturn = string.Format("{0} ({1})", strAlias, ColumnInfo.Label);
                    }
                    else
                    {
                        strReturn = string.Format("{0} ({1})", strAlias, m_strLabel);
                    }
                }
                else
                {
                    strReturn = strAlias;
                }
                return strReturn;
            }
        }
        /// <summary>
        /// Returns the basic column or calculation name suitible to be sent 
        /// back via serialization 
        /// </summary>
        public string InputName
        {
            get
            {
                string strReturn = m_strBaseCol;
                if (m_Calc != null)
                {
                   strReturn = m_Calc.ColumnName;
                }
                else if (m_Table != null)
                {
                    // For example "t1.price"; items without a table give the bare column name.
                    strReturn = string.Format("{0}.{1}",m_Table.CodeName,m_strBaseCol );
                }
                return strReturn;
            }
        }
        /// <summary>
        /// Returns the identifier for this object
        /// </summary>
        public string ID
        {
            get
            {
                return m_ID;
            }
        }
        /// <summary>
        /// forms the SQL string for the ResultItem
        /// </summary>
        public string SQL
        {
            get
            {
                string strSQL = string.Empty;
                if (m_Calc != null)
                {
                    if(m_Calc.IsAggregate)
                    {
                        // Aggregates are wrapped in parentheses, for example "(SUM(t.price))".
                        strSQL = string.Format("({0})", m_Calc.SQL);
                    }
                    else
                    {
                        strSQL = m_Calc.SQL;
                    }
                }
                else
                {
                    strSQL = m_strBaseCol;
                    // Plain column items must have a table here; a null table throws. An empty
                    // table alias gives the bare column name.
                    if (!string.IsNullOrEmpty(m_Table.Alias))
                    {
                        strSQL = string.Format("{0}.{1}", m_Table.Alias, m_strBaseCol);
                    }
                }
                return strSQL;
            }
        }
        #endregion
        #region Private functions
        /// <summary>
        /// This function returns the basic format for a particular aggregate function
        /// and column type. This helps us to set the format up so that such functions
        /// like count have no format etc. 
        /// </summary>
        /// <param name="strFN">The aggreagte function name (for example sum)</param>
        /// <param name="type">The type of the column to which the aggregate applies</param>
        /// <returns>The format to be applied based on the arguments</returns>
        private string GetFormatForAggregateFunction(string strFN, ColumnType type)
        {
            string strResult = string.Empty;
            if ((strFN != null) && (strFN.Length > 0))
            {
                // Character columns never get a summary format.
                if (type != ColumnType.CHARACTER)
                {
                    string strTest = strFN.ToUpper(CultureInfo.InvariantCulture).Trim();
                    bool bUseFormat = false;
                    switch (strTest)
                    {
                        case "AVG" :
                        case "AVG DISTINCT" :
                        case "SUM" :
                        case "SUM DISTINCT" :
                        case "MEAN":
                        case "MEAN DISTINCT":
                        case "MIN" :
                        case "MAX" :
                        case "RANGE" :
                            // Only these functions keep the column's units, so they inherit its
                            // format. Count, std and the like get none.
                            bUseFormat = true;
                            break;
                        default:
                            break;

                    }
                    if (bUseFormat && (ColumnInfo != null))
                    {
                        if (ColumnInfo.Format.IsEmpty == false)
                        {
                            strResult = ColumnInfo.Format.ToString();
                        }
                        else
                        {
                            strResult = ColumnInfo.OtherFormatName;
                        }
                    }

                }
            }
            return strResult;
        }
        /// <summary>
        /// Trims the quote from an expression by removing "" from the beginning and trailing "n" of the
        /// expression, generally used for stripping out SQL wrapped strings formatted by Discoery 
        /// for example in 'somevalue'n  "'"somevalue"'"n trailing n will be removed
        /// </summary>
        /// <param name="strExp">Expression to remove quotes from</param>
        /// <returns>Returns a string with quotes and the trailing n removed</returns>
        private string TrimQuotes(string strExp)
        {
            string strReturn = strExp;
            if (strExp.StartsWith("\"") && (strExp.ToLower().EndsWith("n")))
            {
                // Drops the opening quote and the last two characters, the closing quote and the
                // trailing n, so "'a''b'n" gives "a''b" and then "a'b". A string shorter than
                // three characters throws here.
                string strTemp = strExp.Substring(1, strExp.Length - 3);
                strReturn = strTemp.Replace("\"\"", "\"");
            }
            else if (strExp.StartsWith("'") && (strExp.ToLower().EndsWith("n")))
            {
                string strTemp = strExp.Substring(1, strExp.Length - 3);
                strReturn = strTemp.Replace("''","'");
            }
            return strReturn;
        }
        /// <summary>
        /// Given a subject expression a new subject expression, distinct and aggregate function
        /// and the table related to the expression if found for upgrade purposes (discover 3.1 didn't store enough information)
        /// </summary>
        /// <param name="strSubjectExp"></param>
        /// <param name="tableID">The matching table or null for none</param>
        /// <param name="ColumnName">The bare column name formatted in </param>
        /// <param name="strInnerExp">Returned expression that was within the paren's of the input</param>
        /// <param name="bDistinct">True if distinct was used</param>
        /// <returns></returns>
        private string GetAggregateInfo(EGQueryModel qm, string strSubjectExp, out Table tableID, out QMColumnInfo columnInfo, out string strInnerExp, out bool bDistinct)
        {
            string strAgg = null;
            // Lowercased here, so the inner expression and alias handed back are lowercase; the
            // function name is uppercased again below.
            string strExp = strSubjectExp.ToLower();
            strExp = strExp.Trim();
            bDistinct = false;
            tableID = null;
            columnInfo = null;
            strInnerExp = string.Empty;
            int nCloseParen = strExp.IndexOf(")");
            // Only an expression whose first closing parenthesis is its last character is looked
            // at, so "sum(x)" qualifies but "sum(x) + 1" or "sum(f(x))" returns null.
            if(nCloseParen == (strExp.Length - 1))
            {
                // A comma outside quotes means more than one argument, and such an expression is
                // not treated as a single-column aggregate.
                int nTest = UtilityFunctions.FindNoCaseOutsideQuotes(strExp, ",", 0);
                if(nTest < 0)
                {
                    strInnerExp = Parser.GetAggregateExpression(strExp, out strAgg);
                    if ((strAgg != null) && (strAgg.Length > 0))
                    {
                        strAgg = strAgg.ToUpper();
                        int nDistinct = strExp.IndexOf("distinct");
                        // Uses greater than zero, so a "distinct" at the very start of the
                        // expression is not counted; in "sum(distinct x)" it is found at index 4.
                        bDistinct = (nDistinct > 0);
                        strInnerExp = strInnerExp.Trim();
                        if ((strInnerExp != null) && (strInnerExp.Length > 0))
                        {
                            int nDot = strInnerExp.IndexOf(".");
                            if (nDot > 0)
                            {
                                // Takes the text before the dot as the table alias, so both
                                // "t1 .col" and "t1.col" give "t1".
                                string strAlias = strInnerExp.Substring(0, nDot).TrimEnd();
                                string strBaseName = strInnerExp.Substring(nDot + 1).TrimEnd();
                                tableID = qm.TableFromAlias(strAlias);
                                if (tableID != null)
                                {
                                    strBaseName = TrimQuotes(strBaseName);
                                    if ((strBaseName != null) && (strBaseName.Length > 0))
                                    {
                                        columnInfo = tableID.GetColumnInfo(strBaseName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
           return strAgg;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Writes the internal state of the ResultItem out to the XmlTextWrite passed in
        /// </summary>
        /// <param name="xWriter">The XmlTextWriter to write the state into for serialization</param>
        internal void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(RESULTID_TAG, m_ID);
            xWriter.WriteElementString(ALIAS_TAG, m_strAlias);
            // The table id is written only when present; on load its absence leaves the table
            // null.
            if (m_Table != null)
            {
                xWriter.WriteElementString(TABLEID_TAG, m_Table.ID);
            }
            xWriter.WriteElementString(FORMAT_TAG, m_strFormat);
            xWriter.WriteElementString(LENGTH_TAG, m_nLength.ToString());
            // The label and its modified flag are written together, so a null label also drops the
            // flag and loads as not modified.
            if (m_strLabel != null)
            {
                xWriter.WriteElementString(LABEL_TAG, m_strLabel);
                xWriter.WriteElementString(LABEL_MODIFIED_TAG, m_labelModified.ToString());
            }
            if (m_strBaseCol != null)
            {
                xWriter.WriteElementString(BASECOLNAME_TAG, m_strBaseCol);
            }
            if (m_Calc != null)
            {
                xWriter.WriteElementString(CALCID_TAG, m_Calc.ID);
            }
        }
        #endregion
      
        #region Member Functions
        /// <summary>
        /// Sets the Alias by calling the Alias setter
        /// </summary>
        /// <param name="strAlias">The alias to set</param>
        public void SetAlias(string strAlias)
        {
            // With a calculation the alias goes onto it only, and the item-level alias stays as it
            // was.
            if (m_Calc != null)
            {
                m_Calc.SetAlias(strAlias);
            }
            else
            {
                m_strAlias = strAlias;
            }
        }
        #endregion
    }
}
