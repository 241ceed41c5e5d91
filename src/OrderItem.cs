using System;
using System.Xml;
using GARRETRA.Shared;

// ReSharper disable InconsistentNaming
namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// <see cref="OrderItem"/> - Definition of an ORDER BY column in the query select list
    /// </summary>
    public class OrderItem
    {
        #region member variables and constructors

        /// <summary>
        /// Xml tags
        /// </summary>
        private const string TABLEID_TAG = "TableID";

        /// <summary>
        /// Xml tags
        /// </summary>
        private const string SORTTYPE_TAG = "SortType";

        /// <summary>
        /// Xml tags
        /// </summary>
        private const string COLNAME_TAG = "ColumnName";

        /// <summary>
        /// Xml tags
        /// </summary>
        private const string INDEX_TAG = "SortIndex";

        /// <summary>
        /// Xml tags
        /// </summary>
        private const string EXPRESSION_TAG = "Expression";

        /// <summary>
        /// Xml tags
        /// </summary>
        private const string CALC_ID_TAG = "CalculationID";

        /// <summary>
        /// Xml tags
        /// </summary>
        private const string ORDERID_TAG = "ResultID";

        /// <summary>
        /// The order <see cref="Table"/> - not used if the order item is a calculation
        /// </summary>
        private Table m_Table;

        /// <summary>
        /// Local state for <see cref="QM_SORTTYPE"/> 
        /// </summary>
        private QM_SORTTYPE m_stType;

        /// <summary>
        /// The order <see cref="Calculation"/> - not used if the order item is a <see cref="Table"/> column
        /// </summary>
        private Calculation m_Calc = null;

        /// <summary>
        /// local state for the <see cref="OrderItem"/> unique identifier.
        /// </summary>
        private string m_ID;

        /// <summary>
        /// The local column name
        /// </summary>
        private string m_strColumnName = string.Empty;

        /// <summary>
        /// local state for the OrderItem index within the order item collections
        /// </summary>
        private int m_nIndex = -1;

        /// <summary>
        /// Containing <see cref="EGQueryModel"/>
        /// </summary>
        private EGQueryModel _qm;

        /// <summary>
        /// Create an OrderItem for the input table and column position
        /// </summary>
        /// <param name="qm">The <see cref="EGQueryModel"/> to own the new object</param>
        /// <param name="table">The <see cref="Table"/></param>
        /// <param name="colName">The column identified</param>
        /// <param name="nOrder">Local order index</param>
        /// <param name="type">As <see cref="QM_SORTTYPE"/></param>
        public OrderItem(Table table, string colName, int nOrder, QM_SORTTYPE type, EGQueryModel qm)
        {
            m_Table = table;
            m_strColumnName = colName;
            m_nIndex = nOrder;
            m_stType = type;
            // Each new item gets a fresh GUID; it is saved as ResultID and found again through
            // GetOrderItem.
            m_ID = Guid.NewGuid().ToString();
            _qm = qm;
        }

        /// <summary>
        /// Create an OrderItem for a <see cref="Calculation"/>
        /// </summary>
        /// <param name="qm">The <see cref="EGQueryModel"/> to own the new object</param>
        /// <param name="calc">The <see cref="Calculation"/></param>
        /// <param name="nOrder">Local order index</param>
        /// <param name="type">As <see cref="QM_SORTTYPE"/></param>
        public OrderItem(Calculation calc, int nOrder, QM_SORTTYPE type, EGQueryModel qm)
        {
            m_Calc = calc;
            m_nIndex = nOrder;
            m_stType = type;
            m_ID = Guid.NewGuid().ToString();
            _qm = qm;
        }

        /// <summary>
        /// Create OrderItem from Xml
        /// </summary>
        /// <param name="xNode"></param>
        /// <param name="qm"></param>
        /// <param name="dwVer"></param>
        public OrderItem(XmlNode xNode, EGQueryModel qm, double dwVer)
        {
            // Older files without ResultID get a new GUID, so the ID differs on every load.
            var node = xNode[ORDERID_TAG];
            if (node != null)
            {
                m_ID = node.InnerText;
            }
            else
            {
                m_ID = Guid.NewGuid().ToString();
            }

            node = xNode[TABLEID_TAG];
            if (node != null)
            {
                // If no table in qm has this ID, m_Table stays null, and SQL then gives an empty
                // string for a column sort.
                m_Table = qm.GetTable(node.InnerText);
            }
            else
            {
                m_Table = null;
            }

            node = xNode[SORTTYPE_TAG];
            if (node != null)
            {
                // Enum.Parse throws when the saved sort type text is not a QM_SORTTYPE name.
                m_stType = (QM_SORTTYPE)Enum.Parse(typeof(QM_SORTTYPE), node.InnerText);
            }
            else
            {
                m_stType = QM_SORTTYPE.SORTTYPE_NOTSET;
            }

            node = xNode[COLNAME_TAG];
            if (node != null)
            {
                m_strColumnName = node.InnerText;
            }

            node = xNode[INDEX_TAG];
            if (node != null)
            {
                // Convert.ToInt32 throws on text that is not a number; a missing index is -1,
                // which AddOrderItem treats as "append".
                m_nIndex = Convert.ToInt32(node.InnerText);
            }
            else
            {
                m_nIndex = -1;
            }

            // Files older than 4.0 keep the sort as an SQLExpression and are converted here into a
            // column or a Calculation.
            if (dwVer < 4.0)
            {
                var innerNode = xNode[EXPRESSION_TAG];
                if (innerNode != null)
                {
                    //create an SQLExpression from the xml
                    var xle = new SQLExpression(innerNode);

                    if (xle.SQLXLHSType == LHS_TYPE.LHS_COLUMN && m_Table != null)
                    {
                        //we have a column so we take the column name from
                        // the LHS string
                        var strCol = xle.SQLXLHSString;
                        // Only the part after the first dot is kept, so "t.col" becomes "col".
                        var nDot = strCol.IndexOf(".");
                        if (nDot >= 0)
                        {
                            strCol = strCol.Substring(nDot + 1);
                        }
                        m_strColumnName = strCol;
                    }
                    else if (xle.SQLXLHSType == LHS_TYPE.LHS_STRING || xle.SQLXLHSType == LHS_TYPE.LHS_FUNCTION)
                    {
                        //we have a string/function - create/find a calculation to use
                        m_Calc = qm.GetCalculation(xle);
                        if (m_Calc == null)
                        {
                            //we couldn't find so need to create
                            var nLen = xle.SQLXLHSString.Length > 32 ? 32 : xle.SQLXLHSString.Length;
                            var strAlias = xle.SQLXLHSString.Substring(0, nLen);
                            var strName = $"_{strAlias}";

                            //create a new calculation
                            m_Calc = new Calculation(strAlias, strName, xle, qm);
                            qm.AddCalculation(m_Calc);
                        }

                        m_strColumnName = string.Empty;
                    }
                    else
                    {
                        //we had a column but no table id
                        xle.SetSQLXLHSType(LHS_TYPE.LHS_FUNCTION, ColumnType.None);
                        xle.SQLXLHSString = m_strColumnName;

                        m_Calc = new Calculation("Function", "_function", xle, qm);
                        qm.AddCalculation(m_Calc);

                        m_strColumnName = string.Empty;
                    }
                }
            }

            // A CalculationID given by the file overrides any calculation built above.
            node = xNode[CALC_ID_TAG];
            if (node != null)
            {
                m_Calc = qm.GetCalculation(node.InnerText);
            }

            // _qm is assigned last, so nothing earlier in this constructor may read it.
            _qm = qm;
        }

        #endregion member variables and constructors

        #region Public Methods

        /// <summary>
        /// Gets or sets the <see cref="Calculation"/>
        /// </summary>
        public Calculation calculation
        {
            get => m_Calc;
            set => m_Calc = value;
        }

        /// <summary>
        /// Gets or sets the local column index
        /// </summary>
        public int Index { get => m_nIndex; set => m_nIndex = value; }

        /// <summary>
        /// Gets the unique identifier for the order item
        /// </summary>
        public string ID => m_ID;

        /// <summary>
        /// Replace the current selection with the input
        /// </summary>
        /// <param name="table"></param>
        /// <param name="column"></param>
        public void ReplaceColumn(Table table, string column)
        {
            // Only a table column can be set here; an existing calculation is kept and still takes
            // priority in SQL.
            if (table == null)
            {
                throw new ArgumentNullException("table", "table cannot be null");
            }

            if (column == null || column.Length == 0)
            {
                throw new ArgumentException("Column must be valid", "column");
            }

            m_Table = table;
            m_strColumnName = column;
        }

        /// <summary>
        /// Local property for the order column name
        /// </summary>
        public string OrderItemColumn { get => m_strColumnName; set => m_strColumnName = value; }

        /// <summary>
        /// Local property for OrderType
        /// </summary>
        public QM_SORTTYPE SortType { get => m_stType; set => m_stType = value; }

        /// <summary>
        /// Local property for the order table
        /// </summary>
        public Table SortTable { get => m_Table; set => m_Table = value; }

        /// <summary>
        /// Gets the SQL fragment for the input <see cref="OrderItem"/>
        /// </summary>
        public string SQL
        {
            get
            {
                var strSql = string.Empty;

                // A calculation, when set, takes priority over the table and column.
                if (m_Calc == null)
                {
                    //SORT ON TABLE!!!!!
                    if (m_Table != null)
                    {
                        var strCol = string.Empty;
                        var strAlias = string.Empty;


                        // Explicit passthrough uses the query model's quoting, and otherwise
                        // GARRETRAValidLiteral; the alias is quoted only when it is not empty.
                        if (_qm.UseExplicitPassthrough)
                        {
                            strCol = _qm.QuoteIdentifierForExplicitPassthrough(m_strColumnName);
                            strAlias = m_Table.Alias;
                            if (!string.IsNullOrEmpty(strAlias))
                            {
                                strAlias = _qm.QuoteIdentifierForExplicitPassthrough(strAlias);
                            }
                        }
                        else
                        {
                            strCol = UtilityFunctions.GARRETRAValidLiteral(m_strColumnName, false);
                            strAlias = m_Table.Alias;
                            if (!string.IsNullOrEmpty(strAlias))
                            {
                                strAlias = UtilityFunctions.GARRETRAValidLiteral(strAlias, false);
                            }
                        }

                        // Without an alias the column is written on its own, for example "col"
                        // rather than "a.col".
                        strSql = strCol;
                        if (!string.IsNullOrEmpty(strAlias))
                        {
                            strSql = $"{strAlias}.{strCol}";
                        }
                    }
                }
                else
                {
                    //we have a calculation so return the calculations SQL string
                    strSql = m_Calc.SQL;
                }

                return strSql;
            }
        }

        /// <summary>
        /// Gets the <see cref="QMColumnInfo"/> for the input <see cref="OrderItem"/>
        /// </summary>
        /// <returns></returns>
        public QMColumnInfo LookupColumnInfo()
        {
            QMColumnInfo qmci = null;
            if (m_Table != null && !string.IsNullOrEmpty(m_strColumnName))
            {
                qmci = m_Table.GetColumnInfo(m_strColumnName);
            }

            return qmci;
        }

        #endregion Public Methods

        #region Serialization Methods

        /// <summary>
        /// Write object state to the input <see cref="XmlTextWriter"/>
        /// </summary>
        /// <param name="xWriter"></param>
        internal void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(ORDERID_TAG, m_ID);
            if (m_Table != null)
            {
                xWriter.WriteElementString(TABLEID_TAG, m_Table.ID);
            }
            xWriter.WriteElementString(SORTTYPE_TAG, m_stType.ToString());
            // An empty column name is left out; reading back then keeps the default empty string.
            if (m_strColumnName.Length > 0)
            {
                xWriter.WriteElementString(COLNAME_TAG, m_strColumnName);
            }
            // The index is always written, including -1.
            xWriter.WriteElementString(INDEX_TAG, m_nIndex.ToString());
            if (m_Calc != null)
            {
                xWriter.WriteElementString(CALC_ID_TAG, m_Calc.ID);
            }
        }

        #endregion Serialization Methods


        /// <summary>
        /// Calculation alias changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Calc_AliasChanged(object sender, EventArgs e)
        {
            var c = sender as Calculation;
            if (c != null && ReferenceEquals(c, m_Calc))
                m_strColumnName = c.Alias;
        }
    }
}
