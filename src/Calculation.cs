using System;
using System.Xml;
using System.Globalization;
using System.Collections;
using GARRETRA.Shared.AddIns;
using GARRETRA.Shared;
using log4net;
using GARRETRA.EG.QueryModel;

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// Class to allow creation of new (Calculated) columns in a query model
    /// </summary>
    public class Calculation
    {
        #region Event Delegates
        
        //Added this so we can ask editing substructures if it is ok to 
        //change a calculation alias AFTER this one.
        //This addresses the case where someone edit a calc, but then doesn't like their
        //edit so tries clicking cancel (without ok-ing the calc edit) but fails and 
        //gets an error dialog complaining the alias has changed.
        public delegate bool BeforeCalculationAliasChangedHandler(Calculation sender, string reqAlias);

        #endregion Event Delegates

        #region Events
        /// <summary>
        /// This event is fired whenever the Alias of a calculation is changed
        /// </summary>
        public event System.EventHandler AliasChanged;
        public event BeforeCalculationAliasChangedHandler BeforeAliasChanged;

        /// <summary>
        /// Copy the imformation from the source calculation into this calculation
        /// </summary>
        /// <param name="calc"></param>
        /// <param name="qm"></param>
        
        public void CopyFrom(Calculation calc, EGQueryModel qm)
        {
            // The copy is updated in place rather than replaced, so any code holding this object
            // or its expression keeps a valid reference.
            _qm = qm;

            if (calc.m_Exp != null)
            {
                if (m_Exp == null)
                {
                    m_Exp = new SQLExpression(calc.m_Exp);
                }
                else
                {
                    m_Exp.CopyFrom(calc.m_Exp);
                }
            }
            else
            {
                m_Exp = null;
            }

            if (calc.m_Replacement != null)
            {
                if (m_Replacement == null)
                {
                    m_Replacement = new QueryReplacement(calc.m_Replacement, qm);
                }
                else
                {
                    m_Replacement.CopyFrom(calc.m_Replacement, qm);
                }
            }
            else
            {
                m_Replacement = null;
            }
            // Copying through the public getters does not fire alias events. The fields are
            // written directly, not through the Alias setter.
            m_strAlias = calc.Alias;
            m_strLabel = calc.Label;
            m_strFormat = calc.Format;
            m_bIsReplacement = calc.IsReplacement;
            m_bIsAggregate = calc.m_bIsAggregate;
            m_strBaseName = calc.m_strBaseName;
            m_strColumnName = calc.m_strColumnName;
            // Tables are shared references. Only the expression and the replacement get their own
            // copies.
            m_Table = calc.m_Table;
            m_BaseTable = calc.m_BaseTable;
            m_ID = calc.m_ID;

            // Goes through the Length setter, so any negative value is stored as -1.
            this.Length = calc.Length;
        }

        #endregion Events
        #region Properties

        /// <summary>
        /// This is the rule used to decide if this calculation represents a character ( as opposed to numeric ) column
        /// The answer to this question is determined (in order of importance) from :
        /// - The calculation is not aggregated
        /// - Whether this calculation is a replacement ( in which case the replacement rules apply )
        /// - Whether this calculation is a value from a column ( in which case the rules governing that column apply ( this is only used with pre 3.2 projects - for all normal calcs we have a QueryReplacement)
        /// - Whether the format applied is blank ( in which case we treat this as a character column )
        ///
        /// </summary>
        public bool IsCharacter
        {
            get
            {
                bool fChar = false;

                // An aggregate always reports non-character, whatever its source column or format
                // is.
                if (!this.IsAggregate)
                {
                    if (this.Replacement != null)
                    {
                        fChar = this.Replacement.IsCharacter;
                    }
                    else if (this.ColumnInfo != null)
                    {
                        QMColumnInfo colinfo = this.ColumnInfo;

                        // Geo columns are treated as character, just like Character columns.
                        if (colinfo.ColGroup == ColumnType.Character || colinfo.ColGroup == ColumnType.Geo)
                        {
                            fChar = true;
                        }

                    }
                    else if (m_strFormat != null && m_strFormat.Length > 0)
                    {
                        // A format whose first character is '$' counts as character. An empty or
                        // null format counts as numeric.
                        fChar = (m_strFormat[0] == '$');
                    }
                }

                return fChar;
            }
        }

        string m_strLabel=string.Empty;
        /// <summary>
        /// This is the Format ( if any) associated with the calculation
        /// </summary>
        public string Format
        {
            get
            {
                return this.m_strFormat;
            }

            set
            {
                this.m_strFormat = value;
            }
        }
        /// <summary>
        /// This is the Label ( if any) associated with the calculation
        /// </summary>
        public string Label
        {
            get
            {
                return this.m_strLabel;
            }

            set
            {
                this.m_strLabel = value;
            }
        }
        int m_nLength = -1;
        public int Length
        {
            get
            {
                return m_nLength;
            }

            set
            {
                int length = value;
                // Any negative length is normalised to -1. For example, -5 is stored as -1.
                if (length >= 0)
                {
                    m_nLength = length;
                }
                else
                {
                    m_nLength = -1;
                }
           }
        }

        public string Alias
        {
            get
            {
                return m_strAlias;
            }

            set
            {

                string newAlias = value;

                // Null or empty is rejected before the veto handlers run.
                if (newAlias == null || newAlias.Length == 0)
                {
                    throw new System.ArgumentException("Alias must not be null or empty", ALIAS_TAG);
                }

                // Setting the same alias again is a no-op: no veto check and no event.
                if (m_strAlias != newAlias)
                {
                    // The veto runs before any state changes. A false result throws, which leaves
                    // the old alias in place and raises no AliasChanged event.
                    if (this.BeforeAliasChanged != null)
                    {
                        //if any ui is waiting for this calculation to be 'edited' then this method
                        //will return false to tell us not to allow the change.
                        if (!this.BeforeAliasChanged(this, newAlias))
                        {
                            throw new ArgumentException("Alias not unique", "value");
                        }
                    }

                    string oldAlias = m_strAlias;

                    m_strAlias = newAlias;

                    if (AliasChanged != null)
                    {
                        // Handlers are re-ordered so that ResultItem targets run before all
                        // others. Each ResultItem is inserted at the front, so ResultItems run in
                        // reverse subscription order. The other handlers run in subscription
                        // order.
                        Delegate[] methodDelegates = AliasChanged.GetInvocationList();

                        //order for updating nodes is important, ResultItems must
                        //come before other objects
                        ArrayList orderedMethodDelegates = new ArrayList(methodDelegates.Length);

                        for (int i = methodDelegates.GetLowerBound(0);
                             i <= methodDelegates.GetUpperBound(0); i++)
                        {
                            if (methodDelegates[i].Target is ResultItem)
                            {
                                orderedMethodDelegates.Insert(0,methodDelegates[i]);
                            }
                            else
                            {
                                orderedMethodDelegates.Add(methodDelegates[i]);
                            }

                        }

                        QueryModelEventArgs args = new QueryModelEventArgs(QUERYMODEL_EVENT_TYPE.CALCULATION_ALIAS_CHANGED);
                        // Handlers receive the previous alias through the args. The new alias can
                        // be read from the sender.
                        args.OldAlias = oldAlias;

                        object[] parameters = new object[] { this, args };


                        foreach (Delegate myDelegate in orderedMethodDelegates)
                        {
                            // DynamicInvoke wraps handler exceptions in TargetInvocationException.
                            // The alias has already changed by this point, so a throwing handler
                            // leaves later handlers uncalled.
                            myDelegate.DynamicInvoke(parameters);

                        }
                    }
                }
            }
        }

        string m_strBaseName = string.Empty;

        /// <summary>
        /// This is the BaseName of the column for which this is a calculation or Replacement
        /// It may be set to null on creation of an empty replacement - in which case it gets
        /// set when the user chooses the column to replace
        /// </summary>
        public string BaseName
        {
            get
            {
                return this.m_strBaseName;
            }
            set
            {
                m_strBaseName = value;
            }
        }

        string m_strColumnName = string.Empty;
        /// <summary>
        /// This is the column/variabme name of the column for which this is a calculation or Replacement
        /// It may be set to null on creation of an empty replacement - in which case it gets
        /// set when the user chooses the column to replace
        /// </summary>
        public string ColumnName
        {
            get
            {
                return m_strColumnName;
            }

            set
            {
                m_strColumnName = value;
            }
        }

        internal bool ReplaceValue(string replace, string with)
        {
            bool ret = false;

            // If there is an expression, only its left-hand string is searched. The replacement's
            // else value is used only when there is no expression.
            if (this.SqlExpression != null)
            {
                // make sure the left hand side string isn't null
                string sLHS = this.SqlExpression.SQLXLHSString;

                if (sLHS != null)
                {
                    this.SqlExpression.SQLXLHSString = sLHS.Replace(replace, with);
                    // Reports whether the text actually changed. A Replace that finds no match
                    // returns false.
                    ret = !String.Equals(sLHS, this.SqlExpression.SQLXLHSString, StringComparison.InvariantCulture);
                }
            }
            else if (this.Replacement != null)
            {
                string elseValue = this.Replacement.ElseValue;
                if (elseValue != null)
                {
                    this.Replacement.ElseValue = elseValue.Replace(replace, with);
                    ret = !String.Equals(elseValue, this.Replacement.ElseValue, StringComparison.InvariantCulture);
                }
            }
            
            return ret;

        }

        internal void ReplaceColumn(Table table, string column)
        {
            // A calculation with no base name is left completely unchanged, including its table.
            if (!(string.IsNullOrEmpty(this.m_strBaseName)))
            {
                string oldColumn = m_strBaseName;
                m_Table = table;
                m_strBaseName = column;
                string rhs = string.Empty;
                
                if (this.SqlExpression != null)
                {
                    rhs = this.SqlExpression.RightHandSideStringOne;
                    if (rhs != null)
                    {
                        // Replace is a plain substring replace, so the old column name also
                        // matches inside longer names in the text.
                        this.SqlExpression.RightHandSideStringOne = rhs.Replace(oldColumn, column);

                    }
                }
            }         
        }

        public QMColumnInfo ColumnInfo
        {
            get
            {
                QMColumnInfo colInfo = null;

                // With no table, for example a pure calculation, this returns null.
                if (this.m_Table != null)
                {
                    colInfo = this.m_Table.GetColumnInfo(this.m_strBaseName);
                }

                return colInfo;
            }
        }

        public string ID
        {
            get
            {
                return this.m_ID;
            }
        }

        public bool IsReplacement
        {
            get
            {
                return this.m_bIsReplacement;
            }
        }

        public bool IsAggregate
        {
            get
            {
                return this.m_bIsAggregate;
            }
        }

        /// <summary>
        /// Readonly property to group query data by on a per table basis
        /// </summary>
        /// <remarks>Not used in a calculations specification.</remarks>
        public bool IsCalculation
        {
            get
            {
                // Being a calculation means having no table. An aggregate or replacement that has
                // a table is therefore not a calculation.
                return m_Table == null;
            }
        }
        #endregion

        #region Modification Methods

        /// <summary>
        /// Set the alias associated with the calculation
        /// </summary>
        /// <param name="strAlias">String representing the new alias. Must not be null
        /// or empty</param>
        public void SetAlias(string strAlias)
        {
            // Unlike the Alias setter, this assigns directly. It does no validation, calls no veto
            // handler and raises no AliasChanged event.
            m_strAlias = strAlias;
        }

        /// <summary>
        /// Make this calculation an aggregation
        /// </summary>
        /// <param name="t">Table that contains the appropriate record group associated with this
        /// aggregation</param>
        /// <param name="strColName">Column name that this aggregation belongs to</param>
        public void MakeAggregate(Table t, string strColName)
        {
            // this calc is an aggregate of a column, need to touch up existing information

            // make current calc into a calculation
            m_bIsAggregate = true;

            // keep around previous table and column names for reference
            m_BaseTable = m_Table;

            // update the current table and column names obtaining info from passed in parameters
            m_Table = t;
            m_strBaseName = strColName;
        }

        /// <summary>
        /// Make this calculation an aggregation
        /// </summary>
        public void MakeAggregate(string strFN, string strCalc)
        {
            // this calc is an aggregate of a column, need to touch up existing information

            // make current calc into a calculation
            m_bIsAggregate = true;

            // keep around previous table and column names for reference
            m_BaseTable = m_Table;

            if (m_Exp == null)
            {
                m_Exp = new SQLExpression();
                // The left-hand side holds the aggregate function name, and SQLXLHSCalc holds the
                // inner expression. The SQL property reads both in that layout.
                m_Exp.SetSQLXLHSType(LHS_TYPE.LHS_STRING, ColumnType.Unknown);
                m_Exp.SQLXLHSCalc = strCalc;
                m_Exp.SQLXLHSString = strFN;
            }
            else
            {
                m_Exp.SQLXLHSCalc = strCalc;
                m_Exp.SQLXLHSString = strFN;
            }
        }

        /// <summary>
        /// Modify the (updated) contents of an existing qureplacement associated with this calculation
        /// </summary>
        /// <param name="qr"></param>
        public void ModifyReplacement(QueryReplacement qr)
        {
            if (m_bIsReplacement == false)
            {
                throw new System.ArgumentException("This calculation is not a replacement", "qr");
            }

            m_Replacement = qr;
        }
        

        public QueryReplacement Replacement
        {
            get { return m_Replacement; }
        }


        
        /// <summary>
        /// Remove the information associated with making this column an aggregation. The resulting 
        /// calculation is one in which the database server will vertically partition all of the aggregates away.
        /// </summary>
        public void RemoveAggregation()
        {
            if (IsAggregate)
            {
                // The left-hand string must be put back from SQLXLHSCalc before m_Exp is cleared
                // for replacements below.
                if (IsCalculation || IsReplacement)
                {
                    // simply move the SQLXLHSCalc portion back into place
                    m_Exp.SQLXLHSString = m_Exp.SQLXLHSCalc;
                    m_Exp.SQLXLHSCalc = string.Empty;
                }

                m_bIsAggregate = false;
                m_Table = m_BaseTable;
                m_BaseTable = null;

                if (m_bIsReplacement)
                {
                    // A replacement generates SQL from m_Replacement, so it drops the expression
                    // that only held the aggregate.
                    m_Exp = null;
                }

                if (m_Exp != null)
                {
                    m_Exp.SetSQLXLHSType(LHS_TYPE.LHS_STRING, ColumnType.Unknown);
                }

                // Length, format and label are cleared here. That puts them at defaults if the
                // calculation is aggregated again.
                m_nLength = -1; // not sure if this is the proper thing to do, but we guarantee these will be reset if aggregated again
                m_strFormat = string.Empty;
                m_strLabel = string.Empty;

            }
        }

        #endregion

        #region Expression Building
        /// <summary>
        /// 
        /// </summary>
        public string Expression
        {
            get
            {
                string strSQL = string.Empty;

                if (IsAggregate)
                {
                    string aggregateFunctionName = m_Exp.SQLXLHSString;

                    if (IsCalculation)
                    {
                        // In an aggregate, the inner expression is stored in SQLXLHSCalc, and the
                        // left-hand string holds the function name.
                        strSQL = m_Exp.SQLXLHSCalc;
                    }
                    else if (this.IsReplacement)
                    {
                        // include the appropriate literal here including quotes if necessary (use GARRETRA string so doesn't become date literal)
                        string tableName = ((m_Table != null) ? m_Table.CodeName : "UNKNOWN_TABLE");
                        // Placeholder names keep the generated SQL well-formed even when there is
                        // no table or no column.
                        string columnName = ((m_strBaseName != null && m_strBaseName.Length > 0) ? m_strBaseName : "UNKNOWN_COLUMN");

                        var quotedTableName = string.Empty;
                        var quotedColumnName = string.Empty;

                        // Passthrough uses the model's identifier quoting; otherwise the names go
                        // through GARRETRAValidLiteral.
                        if (_qm.UseExplicitPassthrough)
                        {
                            quotedTableName = _qm.QuoteIdentifierForExplicitPassthrough(tableName);
                            quotedColumnName = _qm.QuoteIdentifierForExplicitPassthrough(columnName);
                        }
                        else
                        {
                            quotedTableName = UtilityFunctions.GARRETRAValidLiteral(tableName, false);
                            quotedColumnName = UtilityFunctions.GARRETRAValidLiteral(columnName, false);
                        }

                        string fullColumnName = quotedColumnName;
                        // tableName is never empty if m_Table is null ("UNKNOWN_TABLE" is used),
                        // so this is skipped only when the table's CodeName is empty.
                        if (!string.IsNullOrEmpty(tableName))
                        {
                            fullColumnName = String.Format("{0}.{1}", quotedTableName, quotedColumnName);
                        }

                        QMColumnInfo colInfo = null;
                        if (this.m_Table != null)
                        {
                            // Column info is looked up with the unquoted base name, not the quoted
                            // SQL identifier.
                            colInfo = this.m_Table.GetColumnInfo(columnName);
                        }
                        strSQL = m_Replacement.GenerateSQL(fullColumnName, colInfo);
                    }
                    else
                    {
                        // include the appropriate literal here including quotes if necessary (use GARRETRA string so doesn't become date literal)
                        string tableName = ((m_Table != null) ? m_Table.CodeName : "UNKNOWN_TABLE");
                        string columnName = ((m_strBaseName != null && m_strBaseName.Length > 0) ? m_strBaseName : "UNKNOWN_COLUMN");

                        var quotedTableName = string.Empty;
                        var quotedColumnName = string.Empty;

                        if (_qm.UseExplicitPassthrough)
                        {
                            quotedTableName = _qm.QuoteIdentifierForExplicitPassthrough(tableName);
                            quotedColumnName = _qm.QuoteIdentifierForExplicitPassthrough(columnName);
                        }
                        else
                        {
                            quotedTableName = UtilityFunctions.GARRETRAValidLiteral(tableName, false);
                            quotedColumnName = UtilityFunctions.GARRETRAValidLiteral(columnName, false);
                        }

                        strSQL = string.Format("{0}.{1}", quotedTableName, quotedColumnName);
                    }
                }
                else if (IsReplacement)
                {
                    // include the appropriate literal here including quotes if necessary (use GARRETRA string so doesn't become date literal)
                    string tableName = ((m_Table != null) ? m_Table.CodeName : "UNKNOWN_TABLE");
                    string columnName = ((m_strBaseName != null && m_strBaseName.Length > 0) ? m_strBaseName : "UNKNOWN_COLUMN");

                    var quotedTableName = string.Empty;
                    var quotedColumnName = string.Empty;

                    if (_qm.UseExplicitPassthrough)
                    {
                        quotedTableName = _qm.QuoteIdentifierForExplicitPassthrough(tableName);
                        quotedColumnName = _qm.QuoteIdentifierForExplicitPassthrough(columnName);
                    }
                    else
                    {
                        quotedTableName = UtilityFunctions.GARRETRAValidLiteral(tableName, false);
                        quotedColumnName = UtilityFunctions.GARRETRAValidLiteral(columnName, false);
                    }

                    string fullColumnName = quotedColumnName;
                    if (!string.IsNullOrEmpty(tableName))
                    {
                        fullColumnName = String.Format("{0}.{1}", quotedTableName, quotedColumnName); 
                    }

                    QMColumnInfo colInfo = null;
                    if (this.m_Table != null)
                    {
                        colInfo = this.m_Table.GetColumnInfo(columnName);
                    }
                    strSQL = m_Replacement.GenerateSQL(fullColumnName, colInfo);
                }
                else
                {
                    // Plain calculations need m_Exp to be non-null. Every constructor except the
                    // replacement one either requires it or copies it.
                    strSQL = m_Exp.GenerateSQL();
                }

                return strSQL;
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public string SQL
        {
            get
            {
                string strSQL = string.Empty;

                if (IsAggregate)
                {
                    string aggregateFunctionName = m_Exp.SQLXLHSString;
                    string strExpression = Expression;

                    // Handle distinct aggregates vs normal aggregates.  Distinct
                    // aggregates will cause the existence of the "distinct" keyword.
                    int position = aggregateFunctionName.IndexOf("DISTINCT");
                    // A DISTINCT found at index 0 takes the normal path and is used as the
                    // function name unchanged.
                    if (position > 0)
                    {
                        // Remove the word "DISTINCT" from the name and place it inside
                        // the parenthesis of the aggregate function.  Example: the
                        // distinct count function is named "NDISTINCT".  The name
                        // is changed to "N" ("SUM DISTINCT" to "SUM") and the
                        // expression is placed inside
                        // parenthesis and preceeded by the word "DISTINCT".
                        // Result: N(DISTINCT(expression))
                        string mainAggregateName = aggregateFunctionName.Substring(0, position).TrimEnd();
                        strSQL = String.Format("{0}(DISTINCT({1}))", mainAggregateName, strExpression);
                    }
                    else
                    {
                        // This is a regular statistic and not a distinct
                        // aggregate.
                        // Result: UserFunction(expression)
                        strSQL = String.Format("{0}({1})", aggregateFunctionName, strExpression);
                    }
                }
                else
                {
                    strSQL = Expression;
                }

                return strSQL;
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public SQLExpression SqlExpression
        {
            get
            {
                return m_Exp;
            }

            set
            {
                // Null is rejected here, so the setter can never clear the expression.
                if (value == null)
                {
                    throw new System.ArgumentException("Expression must be valid");
                }

                m_Exp = value;
            }
        }

        /// <summary>
        /// Gets the table associated with this column
        /// </summary>
        public Table table
        {
            get
            {
                return m_Table;
            }
        }
        #endregion


        #region Data Members

        private const string CALCID_TAG = "ID";     // String
        private const string ALIAS_TAG = "Alias";   // String
        private const string EXP_TAG = "Expression";// SQLExpression
        private const string AGG_TAG = "IsAggregate";// Bool'n
        private const string ISREPLACE_TAG = "IsReplacement";// Bool'n
        private const string TABLE_TAG = "TableID"; // The Table
        private const string BASETABLE_TAG = "BaseTableID";// Original base table
        private const string BASENAME_TAG = "BaseName"; // QueryDataStructures.Column (base source column)
        private const string COLNAME_TAG = "ColumnName"; // The actual physical column name to use
        private const string RECODENAME_TAG = "RecodeName"; // QueryDataStructures.Column ( the recode if any that's created the replacement)
        private const string QUERY_REPLACEMENT_TAG = "QueryReplacement";// the Query replacement if any
        private const string FORMAT_TAG = "Format"; // added as part of LD5505, serialize the format with calculation/replacement
        private const string LABEL_TAG = "Label";  // added as part of LD5505, serialize the label with calculation/replacement
        private const string LENGTH_TAG = "Length"; // added as part of US8957, serialize the length with calculation/replacement for derived columns

        private string m_strAlias;
        private SQLExpression m_Exp;
        private string m_ID;
        private bool m_bIsAggregate;
        private Table m_Table;
        private bool m_bIsReplacement;
        private QueryReplacement m_Replacement;
        private Table m_BaseTable;

        private EGQueryModel _qm;

        #endregion

        //Added mechanism for swapping original calculation with a clone thereby forcing any UI to no longer be displaying an old copy of the calculation.
        public Calculation(Calculation calc, bool bClone, EGQueryModel qm)
        {
            _qm = qm;
            if (calc.m_Exp != null)
            {
                m_Exp = new SQLExpression(calc.m_Exp);
            }
            if (calc.m_Replacement != null)
            {
                m_Replacement = new QueryReplacement(calc.m_Replacement, qm);
            }
            m_strAlias = calc.Alias;
            m_strLabel = calc.Label;
            m_strFormat = calc.Format;
            m_bIsReplacement = calc.IsReplacement;
            m_bIsAggregate = calc.m_bIsAggregate;
            m_strBaseName = calc.m_strBaseName;
            m_Table = calc.m_Table;
            m_strColumnName = calc.m_strColumnName;
            m_BaseTable = calc.m_BaseTable;
            // A clone keeps the ID so it can replace the original. A copy gets a new GUID so both
            // can live in the same model.
            if (bClone)
                m_ID = calc.m_ID;
            else
                m_ID = System.Guid.NewGuid().ToString();
            // Length is copied last through the setter, so a negative source value becomes -1.
            this.Length = calc.Length;
        }

        string m_strFormat = string.Empty;
        public Calculation(string alias, string name, SQLExpression exp, EGQueryModel qm)
        {
            _qm = qm;
            if (alias == null || alias.Length == 0)
            {
                throw new System.ArgumentException("Alias must not be null or empty", ALIAS_TAG);
            }

            if (exp == null)
            {
                // A plain calculation needs an expression, because Expression calls
                // m_Exp.GenerateSQL directly.
                throw new System.ArgumentException("Expression must be valid");
            }

            this.m_strAlias = alias;
            this.m_strColumnName = name;
            this.m_Exp = exp;
            this.m_ID = System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// No alias check here, unlike the expression constructor. The replacement and table are
        /// stored by reference.
        /// </summary>
        public Calculation(string alias, string name, QueryReplacement r, Table t, string strColName, EGQueryModel qm)
        {
            _qm = qm;
            this.m_strAlias = alias;
            this.m_strColumnName = name;
            this.m_bIsReplacement = true;
            this.m_Replacement = r;
            this.m_Table = t;
            m_strBaseName = strColName;
            this.m_ID = System.Guid.NewGuid().ToString();
        }

        internal Calculation(System.Xml.XmlNode xNode, EGQueryModel qm, double ProjectFileVersion, Version egVersion)
        {
            System.Xml.XmlNode node = xNode[CALCID_TAG];
            if (node != null)
            {
                m_ID = node.InnerText;
            }

            node = xNode[ALIAS_TAG];
            if (node != null)
            {
                m_strAlias = node.InnerText;
            }

            node = xNode[FORMAT_TAG];
            if (node != null)
            {
                m_strFormat = node.InnerText;
            }

            node = xNode[LABEL_TAG];
            if (node != null)
            {
                m_strLabel = node.InnerText;
            }

            // Load the Calculation length
            int length = -1;
            node = xNode[LENGTH_TAG];
            if (node != null)
            {
                // Convert.ToInt32 with no culture throws FormatException on text that is not a
                // number. The loaded value passes through the Length setter only at the end.
                length = System.Convert.ToInt32(node.InnerText);
            }

            node = xNode[AGG_TAG];
            if (node != null)
            {
                m_bIsAggregate = System.Convert.ToBoolean(node.InnerText, CultureInfo.InvariantCulture);
            }

            node = xNode[ISREPLACE_TAG];
            if (node != null)
            {
                m_bIsReplacement = System.Convert.ToBoolean(node.InnerText, CultureInfo.InvariantCulture);
            }

            // The replacement is read before the table nodes. Table references resolve through
            // qm.GetTable, so those tables must already be loaded.
            node = xNode[QUERY_REPLACEMENT_TAG];
            if (node != null)
            {
                m_Replacement = new QueryReplacement(
                    node,
                    ProjectFileVersion,
                    qm,
                    egVersion);
            }

            node = xNode[EXP_TAG];
            if (node != null)
            {
                m_Exp = new SQLExpression(node);
            }

            node = xNode[TABLE_TAG];
            if (node != null)
            {
                m_Table = qm.GetTable(node.InnerText);
            }

            node = xNode[BASETABLE_TAG];
            if (node != null)
            {
                m_BaseTable = qm.GetTable(node.InnerText);
            }

            node = xNode[COLNAME_TAG];
            if (node != null)
            {
                // In files of version 4.1 and earlier, ColumnName held a quoted base name. Here it
                // becomes the base name, and the column name comes from the unquoted alias
                // instead.
                if (ProjectFileVersion <= 4.1)
                {
                    // pre-4.1 noted that m_BaseName was persisted using the
					// SQL artifacts that are now gone.  The m_BaseName is being
					// weeded out at this stage.
                    m_strBaseName = UtilityFunctions.UnQuoteString(node.InnerText);

                    if (!string.IsNullOrEmpty(m_strAlias))
                    {
                        m_strColumnName = UtilityFunctions.UnQuoteString(m_strAlias);
                    }
                    else
                    {
                        m_strColumnName = qm.NextDefaultCalculationName;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(node.InnerText))
                    {
                        m_strColumnName = node.InnerText;
                    }
                    else
                    {
                        m_strColumnName = qm.NextDefaultCalculationName;
                    }

                    // Newer files may hold clashing names. Calculations, replacements and
                    // aggregates may have their column name changed here to make it unique.
                    if (this.IsCalculation || this.IsReplacement || this.IsAggregate)
                    {
                        bool newColumnNameComputed;
                        qm.CheckForUniqueCalculationName(
                             this,
                             ref m_strColumnName,
                             out newColumnNameComputed);
                    }
                }
            }
            else
            {
                // this could only occur in the omitted case of a Value column being part of this
                // calc, which isn't persisted to XML, so we are safe assigning the next default name.

                // can't check for unique now, no tables defined
                // to know if we are referencing another column.
                // We handle this during migration, it should
                // never happen for new projects.
                if (!string.IsNullOrEmpty(m_strAlias))
                {
                    m_strColumnName = UtilityFunctions.UnQuoteString(m_strAlias);
                }
                else
                { 
                    m_strColumnName = qm.NextDefaultCalculationName;
                }
            }

            // BaseName is read after ColumnName, so in old files it overrides the base name taken
            // from ColumnName.
            node = xNode[BASENAME_TAG];
            if (node != null)
            {
                m_strBaseName = UtilityFunctions.UnQuoteString(node.InnerText);
            }

            node = xNode[RECODENAME_TAG];
            if (node != null)
            {
                string strRecodeName = node.InnerText;

                // For a replacement, RecodeName overrides the base name again. RecodeName is read
                // last, so it wins over both earlier sources.
                if (m_bIsReplacement)
                {
                    // Make the base name the recode name because
                    // we are replacing that value, not the base column name.
                    m_strBaseName = strRecodeName;
                }
            }

            // Length is set late through the setter, so a stored -5 loads as -1. _qm is assigned
            // only here, so calls made earlier in this constructor must use qm.
            Length = length;
            _qm = qm;
        }

        internal void WriteSerializationString(System.Xml.XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(CALCID_TAG, m_ID);
            xWriter.WriteElementString(ALIAS_TAG, m_strAlias);
            xWriter.WriteElementString(FORMAT_TAG, m_strFormat);
            xWriter.WriteElementString(LABEL_TAG, m_strLabel);
            // Length, aggregate and replacement flags are always written, with invariant culture
            // so that loading with Convert.ToBoolean/ToInt32 round-trips. Table, column and
            // base-name elements are omitted when null or empty, and the loader then falls back to
            // defaults.
            xWriter.WriteElementString(LENGTH_TAG, m_nLength.ToString(CultureInfo.InvariantCulture));
            xWriter.WriteElementString(AGG_TAG, m_bIsAggregate.ToString(CultureInfo.InvariantCulture));
            xWriter.WriteElementString(ISREPLACE_TAG, m_bIsReplacement.ToString(CultureInfo.InvariantCulture));

            if (m_Table != null)
            {
                xWriter.WriteElementString(TABLE_TAG, m_Table.ID);
            }

            if (m_BaseTable != null)
            {
                xWriter.WriteElementString(BASETABLE_TAG, m_BaseTable.ID);
            }

            if (m_strColumnName != null && m_strColumnName.Length > 0)
            {
                xWriter.WriteElementString(COLNAME_TAG, m_strColumnName);
            }

            // RecodeName is never written. On a later load the base name comes from BaseName
            // alone.
            if (m_strBaseName != null && m_strBaseName.Length > 0)
            {
                xWriter.WriteElementString(BASENAME_TAG, m_strBaseName);
            }


            if (m_Exp != null)
            {
                xWriter.WriteStartElement(EXP_TAG);
                m_Exp.WriteSerializationString(xWriter);
                xWriter.WriteEndElement();
            }

            if (m_Replacement != null)
            {
                xWriter.WriteStartElement(QUERY_REPLACEMENT_TAG);
                m_Replacement.WriteSerializationString(xWriter);
                xWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// This method attempts to parse the fullname and locate the table and
        /// information back to the EG table and the substructure ColumnName
        /// the fullname could be something like  Demographics."If Male"n.
        /// </summary>
        /// <param name="fullname"></param>
        /// <param name="qm"></param>
        /// <param name="t"></param>
        /// <param name="colname"></param>
        /// <returns></returns>
        private bool GetTableAndColFromFullname(string fullname, EGQueryModel qm, out Table t, out string colname)
        {
            bool found = false;
            t = null;
            colname = null;

            try
            {
                // Splits at the first '.' outside quotes. For example, Demographics."If Male"n
                // gives table Demographics and column "If Male"n. A dot at index 0 or no dot gives
                // false.
                int index = UtilityFunctions.FindNoCaseOutsideQuotes(fullname, ".", 0);

                if (index > 0)
                {
                    string table = fullname.Substring(0, index).Trim();

                    // The prefix is looked up as a table alias in the query model. An unknown
                    // alias leaves t null and returns false.
                    t = qm.TableFromAlias(table);

                    if (t != null)
                    {
                        string column = fullname.Substring(index + 1).Trim();

                        //if the string ends with a 'n (to signify no case) we should drop it, since it's
                        //no longer supported in 8.x
                        if ((column.EndsWith("\"n") && column.StartsWith("\"")) ||
                            (column.EndsWith("\'n") && column.StartsWith("\'"))
                           )
                        {
                            // Only the trailing 'n' is dropped, leaving the closing quote in
                            // place. UnQuoteString is then given a string that is quoted on both
                            // ends.
                            column = column.Substring(0, column.Length - 1);
                        }

                        colname = UtilityFunctions.UnQuoteString(column);
                        found = true;
                    }
                }
            }
            catch (Exception e)
            {
                EGQueryModel._Logger.Error("Error parsing fullname",e);
                found = false;
            }

            return found;
        }

        /// <summary>
        /// This method simply deals with the fact that we used to have a special syntax for specifying where you wanted to insert
        /// replace values, and that syntax was 3.ReplaceValues.  This method detects replace values calcs, determines the variable for 
        /// each replace value, and if they are all from the same table, converts this to a proper 'query replacement' as against this
        /// funky expression impersonation.
        /// </summary>
        /// <param name="qm">The active query model we need this to get references to EG tables</param>
        internal void AttemptToConvert_3DotX_ExpressionToReplaceValues(EGQueryModel qm)
        {
            try
            {
                // Fewer than six characters cannot hold both "CASE " and " END", so such
                // expressions are left alone.
                if (this.m_Exp != null && 
                    this.m_Exp.SQLXLHSString != null && 
                    this.m_Exp.SQLXLHSString.Length > 5)
                {
                    // Detection runs on an upper-cased copy so keyword searches ignore case, but
                    // every substring is cut from the raw text (rsql) so quoted values keep their
                    // case. Both copies get the same CRLF-to-space replacement, which keeps their
                    // lengths and offsets equal; any edit that changes the length of one copy but
                    // not the other breaks every Substring below.
                    string sql = this.m_Exp.SQLXLHSString.ToUpper(CultureInfo.InvariantCulture);
                    sql = sql.Replace("\r\n", " ");

                    //This is a clue that this is our old replace calc
                    if (sql.StartsWith("CASE ") && sql.EndsWith(" END"))
                    {
                        //so I will only work with the raw (as typed/inputted string) for the string values, as
                        //they may match case sensitive in the data

                        string rsql = this.m_Exp.SQLXLHSString;
                        rsql = rsql.Replace("\r\n", " ");

                        //join all the where statements AS 'replace'
                        int start = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " WHEN ", 3);
                        // Substring(4, start + 2) starts just after "CASE" and reads past " WHEN
                        // ". When the text is "CASE WHEN ...", start is 4, so it takes characters
                        // 4 to 9, which trim to "WHEN". That is the searched-CASE form. Any other
                        // result means there is a case operand, which the format branch below
                        // handles.
                        string first = sql.Substring(4, start + 2).Trim();

                        // Searched form, for example CASE WHEN 'Male' = T.Gender THEN 'M' ... END.
                        // The value sits on the left of the operator and the variable sits between
                        // the operator and THEN.
                        if (first == "WHEN")
                        {
                            ArrayList repls = new ArrayList();

                            //we defer setting these until the end, because we do not know if they apply 
                            //until we get some distance into processing this obscure calc/replace thing
                            bool bQuoted = false;
                            // Stays null unless an ELSE follows the last WHEN; null maps to
                            // ElseType.Missing below.
                            string sElseColumn = null;

                            Table varTable = null;
                            string varName = null;
                            // The variable text exactly as written in the CASE. It is compared
                            // later with the ELSE operand to decide whether ELSE keeps the current
                            // value.
                            string varNameInCase = String.Empty;

                            //start from this point, will have to increment for each when case.
                            int offset = -1;

                            //This may look confusing, but I'm just trying to parse into smaller
                            //chunks, the expression.
                            //so example string.

                            //case Gender WHEN 'Male' THEN 'Blah' WHEN 'Female' THEN 'Boo' else Country end
                            while (start != -1)
                            {
                                //I'll use this to signify I've I parsed it and it's ready for serialization
                                bool bDone = false;
                                //to allow case range where values, 
                                //example <= 100, and < 200.
                                bool bRangeValue = false;

                                //skip past " WHEN "
                                start += 6;
                                // Every separator search uses the upper-case copy and skips quoted
                                // text, so a keyword inside a literal does not split a clause.
                                offset = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " THEN ", start);

                                if (offset != -1)
                                {
                                    //so I'm going to go for a functional decomp approach on the 'where' thing
                                    int lessThanPos = UtilityFunctions.FindNoCaseOutsideQuotes(sql, "<=", start);
                                    int greaterThanPos = UtilityFunctions.FindNoCaseOutsideQuotes(sql, ">=", start);
                                    int equalPos = UtilityFunctions.FindNoCaseOutsideQuotes(sql, "=", start);

                                    string whenValue = null;
                                    string greaterThanValue = null;
                                    string thenValue = null;

                                    //split on whatever characters I found
                                    if (lessThanPos > 0 && lessThanPos < offset)
                                    {
                                        //range value
                                        bRangeValue = true;
                                        whenValue = rsql.Substring(start, lessThanPos - start).Trim();

                                        //skip past '<='
                                        lessThanPos += 2;
                                        // "lo <= var AND var <= hi" form. The text before the
                                        // first "<=" becomes the lower value (whenValue), and the
                                        // text after the second "<=" becomes the upper value.
                                        int andPos = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " AND ", lessThanPos);

                                        //<= 100 and <= 200
                                        if (andPos > 0)
                                        {
                                            //find the position of the 2nd <=
                                            int lessThan2 = UtilityFunctions.FindNoCaseOutsideQuotes(sql, "<=", lessThanPos + 2);

                                            // If the second "<=" is past THEN, the clause is not a
                                            // two-sided range, and the whole conversion is
                                            // abandoned.
                                            if (lessThan2 < offset)
                                            {
                                                //jump to after <= and grab the '200'
                                                lessThan2 += 2;
                                                greaterThanValue = rsql.Substring(lessThan2, offset - lessThan2).Trim();

                                                //if the varname is not yet set, we get it from here first
                                                if (varTable == null || varName == null)
                                                {
                                                    varNameInCase = rsql.Substring(lessThanPos, andPos - lessThanPos).Trim();

                                                    // The variable is resolved only from the first
                                                    // clause. Later clauses are assumed to test the same
                                                    // column and are not checked. An unresolvable name
                                                    // sets bDone, which abandons the conversion.
                                                    bDone = !GetTableAndColFromFullname(varNameInCase, qm, out varTable, out varName);
                                                }
                                            }
                                            else
                                                bDone = true;
                                        }
                                        else if (varTable == null || varName == null)
                                        {
                                            varNameInCase = rsql.Substring(lessThanPos, offset - lessThanPos).Trim();

                                            //if the name has been found, then we will just assume all the rest of the conditions
                                            //are on the same 'column' and not bother to re-evaluate the splittage.
                                            bDone = !GetTableAndColFromFullname(varNameInCase, qm, out varTable, out varName);
                                        }
                                    }
                                    else if (greaterThanPos > 0 && greaterThanPos < offset)
                                    {
                                        //range value
                                        bRangeValue = true;

                                        // "value >= var" form. Only the one bound is kept
                                        // (whenValue stays null), and it is passed as the second
                                        // argument of the range Replacement.
                                        greaterThanValue = rsql.Substring(start, greaterThanPos - start).Trim();

                                        if (varTable == null || varName == null)
                                        {
                                            //skip over the '>='
                                            greaterThanPos += 2;
                                            varNameInCase = rsql.Substring(greaterThanPos, offset - greaterThanPos).Trim();

                                            bDone = !GetTableAndColFromFullname(varNameInCase, qm, out varTable, out varName);
                                        }
                                    }
                                    else if (equalPos > 0 && equalPos < offset)
                                    {
                                        // "value = var" form. The text left of "=" is the value
                                        // that gets replaced.
                                        whenValue = rsql.Substring(start, equalPos - start).Trim();

                                        //if the name has been found, then we will just assume all the rest of the conditions
                                        //are on the same 'column' and not bother to re-evaluate the splittage.
                                        if (varTable == null || varName == null)
                                        {
                                            //skip past the '='
                                            equalPos++;
                                            varNameInCase = rsql.Substring(equalPos, offset - equalPos).Trim();

                                            bDone = !GetTableAndColFromFullname(varNameInCase, qm, out varTable, out varName);
                                        }
                                    }
                                    else
                                    {
                                        bDone = true;
                                    }

                                    if (!bDone)
                                    {
                                        //this is the extraction of the 'then'
                                        if (offset > 0)
                                        {
                                            //So extract 'blah' from the above example
                                            //skip past " THEN "
                                            offset += 6;
                                            // When no further WHEN is found, start is -1 here.
                                            // That ends the loop after this clause is stored.
                                            start = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " WHEN ", offset);

                                            if (start > 0)
                                            {
                                                //so more when-thens to come
                                                thenValue = rsql.Substring(offset, start - offset).Trim();
                                            }
                                            else
                                            {
                                                // The last THEN value runs to ELSE if there is one,
                                                // or else to END. Whatever follows ELSE is kept as
                                                // the else operand.
                                                int endPos = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " END", offset);
                                                int elsePos = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " ELSE ", offset);

                                                if (elsePos > 0)
                                                {
                                                    thenValue = rsql.Substring(offset, elsePos - offset).Trim();

                                                    //skip past " ELSE "
                                                    elsePos += 6;
                                                    sElseColumn = rsql.Substring(elsePos, endPos - elsePos).Trim();
                                                }
                                                else
                                                {
                                                    thenValue = rsql.Substring(offset, endPos - offset).Trim();
                                                }
                                            }
                                        }
                                        else
                                            bDone = true;

                                        if (bDone)
                                        {
                                            repls.Clear();
                                            start = -1;
                                        }
                                        else
                                        {
                                            // The quoted flag is never reset. One quoted THEN
                                            // value marks the whole replacement as quoted.
                                            if (thenValue.StartsWith("\'") && thenValue.EndsWith("\'"))
                                            {
                                                bQuoted = true;
                                            }

                                            if (thenValue.StartsWith("\"") && thenValue.EndsWith("\""))
                                            {
                                                bQuoted = true;
                                            }

                                            //now some extra nicities are to be dealt with, which is mainly taking the quotes off the text string
                                            thenValue = thenValue.Trim('\'', '"', ' ');

                                            //whenValue can be null
                                            if (whenValue != null)
                                                whenValue = whenValue.Trim('\'', '"', ' ');

                                            if (bRangeValue)
                                            {
                                                if (greaterThanValue != null)
                                                    greaterThanValue = greaterThanValue.Trim('\'', '"', ' ');

                                                //finally construct my model object to reflect my new insight into the calculation.	
                                                repls.Add(new Replacement(whenValue, greaterThanValue, thenValue, bQuoted));
                                            }
                                            else
                                            {
                                                //finally construct my model object to reflect my new insight into the calculation.	
                                                repls.Add(new Replacement(whenValue, thenValue, bQuoted));

                                            }
                                        }
                                    }
                                }
                                else
                                    bDone = true;

                                // Any clause that cannot be parsed discards all clauses collected
                                // so far. The expression is then either converted completely or
                                // left unchanged.
                                if (bDone)
                                {
                                    repls.Clear();
                                    start = -1;
                                }

                            } // end while 'WHEN' step through

                            //so if we've got some qualifying replacement values and they all apply to the 
                            //same variable, we suspect this is a (3.1 or earlier) replace values calculation
                            //and will happily nudge it into its new rigid skin.
                            if (repls.Count > 0 )
                            {
                                QueryReplacement qr = new QueryReplacement(bQuoted);

                                qr.AddReplacements(repls);

                                if (sElseColumn == null)
                                {
                                    qr.elseType = QueryReplacement.ElseType.Missing;
                                }
                                else if (sElseColumn.ToUpper(CultureInfo.InvariantCulture) ==
                                         varNameInCase.ToUpper(CultureInfo.InvariantCulture))
                                {
                                    qr.elseType = QueryReplacement.ElseType.CurrentValue;
                                }
                                else
                                {
                                    qr.elseType = QueryReplacement.ElseType.ThisValue;
                                    qr.ElseValue = sElseColumn;
                                }

                                // The replacement, table and base name are assigned before
                                // IsReplacement is set. That way, Expression only takes the
                                // replacement path once all of its inputs exist.
                                this.m_Replacement = qr;
                                this.m_Table = varTable;
                                this.m_strBaseName = varName;
                                this.m_bIsReplacement = true;
                            }
                        }
                        //this method of replace values is based on the old imported FORMAT replace thing
                        else if (start > 4)
                        {
                            //this is now the column name
                            string column = rsql.Substring(4, start - 4).Trim();

                            Table ExternalTable;
                            string ExternalName;

                            //so supposedly the case value is a variable..
                            if (GetTableAndColFromFullname(column, qm, out ExternalTable, out ExternalName))
                            {
                                int varStart = -1;
                                // END is searched from position 0, so its first match outside
                                // quotes is used. Every value and ELSE slice below ends at that
                                // position.
                                int varEnd = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " END", 0);

                                start += 6;
                                //slightly different to the above in that in the case/format version there is never going to be a range
                                // format=value, format = value also isn't expected.
                                int offset = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " THEN ", start);

                                //test for greater than but not actually less than, in which case we parsed the wrong way and this must be
                                //an else of 'gender end' with no variable tests at all.
                                if (offset > start)
                                {
                                    Hashtable oHT = new Hashtable();
                                    string sElseValue = null;

                                    //so I'm going to go for a functional decomp approach on the 'where' thing
                                    while (start != -1)
                                    {
                                        //get the contents of the format
                                        // The WHEN text is taken untrimmed and used as the key.
                                        // Here offset + 6 steps over " THEN "; start + 6 later
                                        // steps over " WHEN ".
                                        string format = rsql.Substring(start, offset - start);

                                        //get ready for the value
                                        string value = null;

                                        //skip over the words THEN & WHEN
                                        offset += 6;
                                        start = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " WHEN ", offset);

                                        if (start == -1)
                                        {
                                            //so this is what's left, and might be the ELSE value
                                            varStart = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " ELSE ", offset);

                                            if (varStart == -1)
                                            {
                                                value = rsql.Substring(offset, varEnd - offset).Trim();
                                            }
                                            else
                                            {
                                                //becareful to remove the 'else value' from the string value
                                                value = rsql.Substring(offset, varStart - offset).Trim();

                                                //ok move past the ELSE statement
                                                varStart += 6;

                                                //apply contents to the variable, which is the ELSE value.
                                                sElseValue = rsql.Substring(varStart, varEnd - varStart).Trim();
                                            }
                                        }
                                        else
                                        {
                                            //get up to the next 'when'
                                            value = rsql.Substring(offset, start - offset).Trim();

                                            start += 6;
                                            offset = UtilityFunctions.FindNoCaseOutsideQuotes(sql, " THEN ", start);

                                            // A WHEN with no matching THEN makes this clause
                                            // invalid. The null value then clears every collected
                                            // pair.
                                            if (offset == -1)
                                                value = null;
                                        }

                                        if (value != null)
                                        {
                                            //assumes no duplicate format values, which could technically happen but would be silly
                                            try
                                            {
                                                // Hashtable.Add throws on a duplicate key. Two WHEN
                                                // texts that are identical abandon the conversion,
                                                // and the Hashtable is cleared.
                                                oHT.Add(format, value);
                                            }
                                            catch (Exception e)
                                            {
                                                //duplicate format entries abandon the conversion
                                                oHT.Clear();
                                                EGQueryModel._Logger.Error("Error trying to migrate to replace values",e);
                                                start = -1;
                                            }
                                        }
                                        else
                                        {
                                            oHT.Clear();
                                            start = -1;
                                        }
                                    }

                                    if (oHT.Count > 0)
                                    {
                                        try
                                        {
                                            //the key is the 'format' which we'll just
                                            //treat as the column if it matches the variable and otherwise we have to guess at the column.
                                            bool bQuoted = false;
                                            ArrayList repls = new ArrayList(oHT.Count);

                                            //to show/create sql compare the variable name as case insensitive
                                            foreach (string format in oHT.Keys)
                                            {
                                                string value = oHT[format] as string;

                                                if (value.StartsWith("\'") && value.EndsWith("\'"))
                                                {
                                                    bQuoted = true;
                                                }

                                                if (value.StartsWith("\"") && value.EndsWith("\""))
                                                {
                                                    bQuoted = true;
                                                }

                                                //now some extra nicities are to be dealt with, which is mainly taking the quotes off the text string
                                                value = value.Trim('\'', '"', ' ');

                                                string displayFormat = format.Trim('\'', '"', ' ');
                                                //try and split on '=' to separate the column name from the format value
                                                string[] parts = displayFormat.Split('=');

                                                if (parts.Length == 2)
                                                {
                                                    string sA = parts[0].Trim();
                                                    string sB = parts[1].Trim();

                                                    //if A matches the outer variable name, use B as the new format string
                                                    if (string.Compare(sA, column, true) == 0 ||
                                                        string.Compare(sA, ExternalName, true) == 0)
                                                    {
                                                        displayFormat = sB.Trim();
                                                    }
                                                    else if (string.Compare(sB, column, true) == 0 ||
                                                        string.Compare(sB, ExternalName, true) == 0)
                                                    {
                                                        //this will mean that the right side of the equals to regarded as the format value.
                                                        displayFormat = sA.Trim();
                                                    }
                                                }

                                                repls.Add(new Replacement(displayFormat, value, bQuoted));
                                            }

                                            QueryReplacement qr = new QueryReplacement(bQuoted);

                                            qr.AddReplacements(repls);

                                            if (sElseValue == null)
                                            {
                                                qr.elseType = QueryReplacement.ElseType.Missing;
                                            }
                                            else if (sElseValue.ToUpper(CultureInfo.InvariantCulture) ==
                                                     column.ToUpper(CultureInfo.InvariantCulture))
                                            {
                                                qr.elseType = QueryReplacement.ElseType.CurrentValue;
                                            }
                                            else
                                            {
                                                qr.elseType = QueryReplacement.ElseType.ThisValue;
                                                qr.ElseValue = sElseValue;
                                            }

                                            this.m_Replacement = qr;
                                            this.m_Table = ExternalTable;
                                            this.m_strBaseName = ExternalName;
                                            this.m_bIsReplacement = true;
                                        }
                                        catch (Exception e)
                                        {
                                            EGQueryModel._Logger.Error("Error converting to replace values", e);
                                            this.m_bIsReplacement = false;
                                            this.m_Table = null;
                                            this.m_strBaseName = null;
                                            this.m_Replacement = null;
                                        }
                                    }
                                } // supposed ELSE is a variable
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                EGQueryModel._Logger.Error("Error attempting to convert exp to replace values", e);
                this.m_bIsReplacement = false;
                this.m_Table = null;
                this.m_strBaseName = null;
                this.m_Replacement = null;
            }
        }
    }
}
