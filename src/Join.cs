/*
 * Describes one join between two tables of the query: the left and right tables with a column on
 * each, the comparison operator, the join type and an optional extra filter. These are read from
 * and written to XML child elements. Tables are stored by ID and looked up through the query model
 * on load. Setting JoinType also sets the displayed join name and raises OnJoinTypeChanged.
 * Description combines the name, tables, columns, operator text and filter into one line of text.
 */
using System;
using System.Text;
using System.Xml;

namespace GARRETRA.EG.QueryModel
{
    public class Join
    {
        /// <summary>
        /// Raised by the JoinType setter after the join name is updated, on every set, even when
        /// the value does not change.
        /// </summary>
        public delegate void JoinTypeChangeHandler(object sender, EventArgs ea);
        public event JoinTypeChangeHandler OnJoinTypeChanged;
        #region Xml Tags
        private const string LCOLNAME_TAG = "LeftColumnName";
        private const string RCOLNAME_TAG = "RightColumnName";
        private const string JOINNAME_TAG = "JoinName";
        private const string JOINOP_TAG = "JoinOperator";
        private const string JOINTYPE_TAG = "JoinType";
        private const string LEFTTABLE_TAG = "LeftTableID";
        private const string RIGHTTABLE_TAG = "RightTableID";
        private const string JOINFILTER_TAG = "JoinFilter";
        #endregion
        private QM_JOINOP m_joOperator;
        private QM_JOINTYPE m_jtJoinType;
        private string m_strJoinFilter = string.Empty;

        private Table m_LeftTable;
        private string m_strLColName = string.Empty;

        private Table m_RightTable;
        private string m_strRColName = string.Empty;

        /// <summary>
        /// Text label such as "LEFT JOIN". It is not serialized; it is rebuilt from the join type
        /// on load, and Name can override it.
        /// </summary>
        private string m_strJoinName = string.Empty;

        public Join()
        {
        }

        /// <summary>
        /// Each missing element falls back to a default: a null table, an empty column name or
        /// filter, or the UNKNOWN operator and type. Tables are found by ID through qm.GetTable.
        /// Enum text is parsed case-insensitively, and text that is not a member name throws.
        /// </summary>
        public Join(XmlNode xNode, EGQueryModel qm)
        {
            //Get the Left Table
            System.Xml.XmlElement xElement = xNode[LEFTTABLE_TAG];

            if (xElement != null)
            {
                m_LeftTable = qm.GetTable(xElement.InnerText);
            }
            else
            {
                m_LeftTable = null;
            }

            //Get the Left Column Name
            xElement = xNode[LCOLNAME_TAG];

            if (xElement != null)
            {
                m_strLColName = xElement.InnerText;
            }
            else
            {
                m_strLColName = string.Empty;
            }

            //Get the Right Table
            xElement = xNode[RIGHTTABLE_TAG];

            if (xElement != null)
            {
                m_RightTable = qm.GetTable(xElement.InnerText);
            }
            else
            {
                m_RightTable = null;
            }

            //Get the Right ColumnName
            xElement = xNode[RCOLNAME_TAG];

            if (xElement != null)
            {
                m_strRColName = xElement.InnerText;
            }
            else
            {
                m_strRColName = string.Empty;
            }

            //Get the Join Operator
            xElement = xNode[JOINOP_TAG];

            if (xElement != null)
            {

                m_joOperator = (QM_JOINOP)Enum.Parse(typeof(QM_JOINOP), xElement.InnerText, true);

            }
            else
            {
                m_joOperator = QM_JOINOP.JOINOP_UNKNOWN;
            }


            //Get the Join Type
            xElement = xNode[JOINTYPE_TAG];

            if (xElement != null)
            {
                // Assigned through the property, not the field, so that m_strJoinName is derived
                // from the type. No handler can be attached yet during construction, so the event
                // has no effect here.
                this.JoinType = (QM_JOINTYPE)Enum.Parse(typeof(QM_JOINTYPE), xElement.InnerText, true);
            }
            else
            {
                this.JoinType = QM_JOINTYPE.JT_UNKNOWN;
            }

            //Get the Join Filter
            xElement = xNode[JOINFILTER_TAG];

            if (xElement != null)
            {
                m_strJoinFilter = xElement.InnerText;
            }
            else
            {
                m_strJoinFilter = string.Empty;
            }
        }

        /// <summary>
        /// Writes the join's fields as sibling elements. The ID element is left out for a null
        /// table, and the constructor reads that back as a null table. The join name is not
        /// written.
        /// </summary>
        internal void WriteSerializationString(System.Xml.XmlTextWriter xWriter)
        {
            if (m_LeftTable != null)
            {
                xWriter.WriteElementString(LEFTTABLE_TAG, m_LeftTable.ID);
            }
            xWriter.WriteElementString(LCOLNAME_TAG, m_strLColName);

            if (m_RightTable != null)
            {
                xWriter.WriteElementString(RIGHTTABLE_TAG, m_RightTable.ID);
            }

            xWriter.WriteElementString(RCOLNAME_TAG, m_strRColName);

            xWriter.WriteElementString(JOINOP_TAG, m_joOperator.ToString());
            xWriter.WriteElementString(JOINTYPE_TAG, m_jtJoinType.ToString());

            xWriter.WriteElementString(JOINFILTER_TAG, m_strJoinFilter);
        }

        /// <summary>
        /// True only when both tables are set and each table resolves its column name to a column.
        /// </summary>
        public bool IsValid
        {
            get
            {
                bool retVal = false;
                if (m_LeftTable != null &&
                    m_RightTable != null &&
                    m_LeftTable.GetColumnInfo(m_strLColName) != null &&
                    m_RightTable.GetColumnInfo(m_strRColName) != null)
                    retVal = true;
                return retVal;
            }
        }
        /// <summary>
        /// Cross and natural joins carry no column condition. Every other type, including UNION and
        /// UNKNOWN, counts as conditional.
        /// </summary>
        public bool IsConditionalJoin
        {
            get
            {
                return (m_jtJoinType == QM_JOINTYPE.JT_CROSS ||
                    m_jtJoinType == QM_JOINTYPE.JT_NATURAL_FULL ||
                    m_jtJoinType == QM_JOINTYPE.JT_NATURAL_INNER ||
                    m_jtJoinType == QM_JOINTYPE.JT_NATURAL_OUTERLEFT ||
                    m_jtJoinType == QM_JOINTYPE.JT_NATURAL_OUTERRIGHT) ? false : true;
            }

        }
        /// <summary>
        /// Moves the left side to another table and column. A null table or an empty column throws
        /// and leaves the join as it was.
        /// </summary>
        public void ReplaceLeftColumn(Table table, string column)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table", "table cannot be null");
            }

            if (column == null || column.Length == 0)
            {
                throw new ArgumentException("Column must be valid", "column");
            }

            m_LeftTable = table;
            m_strLColName = column;
        }
        /// <summary>
        /// Same checks as ReplaceLeftColumn, applied to the right side.
        /// </summary>
        public void ReplaceRightColumn(Table table, string column)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table", "table cannot be null");
            }

            if (column == null || column.Length == 0)
            {
                throw new ArgumentException("Column must be valid", "column");
            }

            m_RightTable = table;
            m_strRColName = column;
        }
        /// <summary>
        /// Replaces every occurrence of the text in the filter, matching case-sensitively. Tables,
        /// columns and the operator are not touched.
        /// </summary>
        public void ReplaceValue(string replace, string with)
        {
            m_strJoinFilter = m_strJoinFilter.Replace(replace, with);
        }
        /// <summary>
        /// Sets the type without updating the join name or raising OnJoinTypeChanged, unlike the
        /// JoinType setter.
        /// </summary>
        internal void setJoinType(QM_JOINTYPE jt)
        {
            m_jtJoinType = jt;
        }

        public string LeftColName
        {
            get
            {
                return m_strLColName;
            }
            set
            {
                m_strLColName = value;
            }
        }
        public string RightColName
        {
            get
            {
                return m_strRColName;
            }
            set
            {
                m_strRColName = value;
            }
        }

        public string Filter
        {
            get
            {
                return m_strJoinFilter;
            }
            set
            {
                m_strJoinFilter = value;
            }
        }

        /// <summary>
        /// SQL-like symbol for the operator. UNKNOWN, or any other value not listed, gives an empty
        /// string.
        /// </summary>
        public string OperatorText
        {
            get
            {
                string retVal = string.Empty;
                switch (m_joOperator)
                {
                    case QM_JOINOP.JOINOP_EQUAL:
                        retVal = "=";
                        break;
                    case QM_JOINOP.JOINOP_NOTEQUAL:
                        retVal = "^=";
                        break;
                    case QM_JOINOP.JOINOP_GT:
                        retVal = ">";
                        break;
                    case QM_JOINOP.JOINOP_LT:
                        retVal = "<";
                        break;
                    case QM_JOINOP.JOINOP_GTE:
                        retVal = ">=";
                        break;
                    case QM_JOINOP.JOINOP_LTE:
                        retVal = "<=";
                        break;
                    case QM_JOINOP.JOINOP_SOUNDS:
                        retVal = "=*";
                        break;
                    case QM_JOINOP.JOINOP_CONTAINS:
                        retVal = "C";
                        break;

                }

                return retVal;
            }
        }

        /// <summary>
        /// Both tables must be set, since their names and CodeNames are read. Example: an inner
        /// join from table a, column id, to table b, column id, with operator EQUAL and filter
        /// x&gt;1 gives "INNER JOIN: a.id = b.id AND (x&gt;1)". A cross join of a and b gives
        /// "CROSS JOIN: a, b".
        /// </summary>
        public string Description
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                string strLeft = this.LeftTable.TableName;
                string strRight = this.RightTable.TableName;

                if (m_strJoinName.Length > 0)
                {
                    sb.AppendFormat("{0}: ", m_strJoinName);
                }

                if (IsConditionalJoin)
                {
                    sb.AppendFormat("{0}.{1} {2} {3}.{4}", m_LeftTable.CodeName, m_strLColName, OperatorText, m_RightTable.CodeName, m_strRColName);
                    if (string.IsNullOrEmpty(m_strJoinFilter) == false)
                    {
                        sb.AppendFormat(" AND ({0})", m_strJoinFilter);
                    }
                }
                else
                {
                    //Unconditional join
                    sb.AppendFormat("{0}, {1}", m_LeftTable.CodeName, m_RightTable.CodeName);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Setting Name overrides the label taken from JoinType until the type is set again.
        /// </summary>
        public string Name
        {
            get
            {
                return m_strJoinName;
            }
            set
            {
                m_strJoinName = value;
            }
        }
        public QM_JOINOP JoinOperator
        {
            get
            {
                return m_joOperator;
            }
            set
            {
                m_joOperator = value;

            }
        }
        /// <summary>
        /// Each listed type gets a fixed label; a value not listed keeps the previous label.
        /// </summary>
        public QM_JOINTYPE JoinType
        {
            get
            {
                return m_jtJoinType;
            }
            set
            {
                m_jtJoinType = value;
                switch (m_jtJoinType)
                {
                    case QM_JOINTYPE.JT_INNER:
                        m_strJoinName = "INNER JOIN";
                        break;
                    case QM_JOINTYPE.JT_OUTERLEFT:
                        m_strJoinName = "LEFT JOIN";

                        break;
                    case QM_JOINTYPE.JT_OUTERRIGHT:
                        m_strJoinName = "RIGHT JOIN";
                        break;
                    case QM_JOINTYPE.JT_FULL:
                        m_strJoinName = "FULL JOIN";
                        break;
                    case QM_JOINTYPE.JT_UNION:
                        m_strJoinName = "UNION";
                        break;
                    case QM_JOINTYPE.JT_CROSS:
                        m_strJoinName = "CROSS JOIN";
                        break;
                    case QM_JOINTYPE.JT_NATURAL_FULL:
                        m_strJoinName = "NATURAL FULL JOIN";
                        break;
                    case QM_JOINTYPE.JT_NATURAL_INNER:
                        m_strJoinName = "NATURAL INNER JOIN";
                        break;
                    case QM_JOINTYPE.JT_NATURAL_OUTERLEFT:
                        m_strJoinName = "NATURAL LEFT JOIN";
                        break;
                    case QM_JOINTYPE.JT_NATURAL_OUTERRIGHT:
                        m_strJoinName = "NATURAL RIGHT JOIN";
                        break;
                    case QM_JOINTYPE.JT_UNKNOWN:
                        m_strJoinName = "UNKNOWN";
                        break;
                }

                if (OnJoinTypeChanged != null)
                {
                    OnJoinTypeChanged(this, new System.EventArgs());
                }
            }
        }

        public Table LeftTable
        {
            get
            {
                return m_LeftTable;
            }
            set
            {
                m_LeftTable = value;
            }
        }
        public Table RightTable
        {
            get
            {
                return m_RightTable;
            }
            set
            {
                m_RightTable = value;
            }
        }
        /// <summary>
        /// Same text as Description, so it also needs both tables set.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }
    }
}
