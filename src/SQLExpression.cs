/*
 * Represents one condition as a left side, an operator and a right side, and renders it as query
 * text in GenerateProcSQL; GenerateSQL wraps any failure in a QueryModelException.
 * WriteSerializationString saves all ten fields as named child elements, and the XmlNode
 * constructor reads them back, defaulting each one that is missing. The left and right kinds
 * chosen through SetSQLXLHSType and SetSQLXRHSType decide which string fields are emitted and how
 * they are quoted. Equals and GetHashCode treat two expressions as equal when their kinds and
 * operator match and their left and right strings match ignoring case.
 */
using System;
using System.Xml;
using System.Text;
using GARRETRA.Shared;
using GARRETRA.EG.DataAccess.DataModel;
using System.Linq;

namespace GARRETRA.EG.QueryModel
{
    public class SQLExpression
    {
        /// <summary>
        /// The element names used by both WriteSerializationString and the XmlNode constructor;
        /// renaming one makes previously saved expressions load with the default for that field.
        /// </summary>
        private const string LHS_TYPE_TAG = "LHS_TYPE";
        private const string LHS_DMCOLGROUP_TAG = "LHS_DMCOLGROUP";
        private const string RHS_TYPE_TAG = "RHS_TYPE";
        private const string RHS_DMCOLGROUP_TAG = "RHS_DMCOLGROUP";
        private const string INFORMAT_TAG = "InFormat";
        private const string LHSSTRING_TAG = "LHS_String";
        private const string LHSCALC_TAG = "LHS_Calc";
        private const string OP_TYPE_TAG = "OutputType";
        private const string RHSSTRINGONE_TAG = "RHS_StringOne";
        private const string RHSSTRINGTWO_TAG = "RHS_StringTwo";

        private LHS_TYPE m_lhsType;
        /// <summary>
        /// Only Numeric changes output, by leaving constants unquoted inside input().
        /// </summary>
        private ColumnType m_lhsColType;
        private RHS_TYPE m_rhsType;
        private ColumnType m_rhsColType;
        private OP_TYPE m_opType;
        /// <summary>
        /// Format used to read constant right sides through input(); an empty value makes constants
        /// go out as typed.
        /// </summary>
        private string m_strColumnInFormat = string.Empty;
        private string m_strLHSString = string.Empty;
        /// <summary>
        /// Argument text placed in parentheses after a function left side; it is ignored for other
        /// left kinds.
        /// </summary>
        private string m_strLHSCalc = string.Empty;
        private string m_strRHSStringOne = string.Empty;
        /// <summary>
        /// Used only as the upper bound of BETWEEN.
        /// </summary>
        private string m_strRHSStringTwo = string.Empty;

        //---------------- Constructors -----------------------
        public SQLExpression()
        {
        }

        /// <summary>
        /// Overwrites all ten fields of this instance with those of exp, the same set the copy
        /// constructor takes.
        /// </summary>
        public void CopyFrom(SQLExpression exp)
        {
            m_lhsColType = exp.m_lhsColType;
            m_lhsType = exp.m_lhsType;
            m_opType = exp.m_opType;
            m_rhsColType = exp.m_rhsColType;
            m_rhsType = exp.m_rhsType;
            m_strColumnInFormat = exp.m_strColumnInFormat;
            m_strLHSCalc = exp.m_strLHSCalc;
            m_strLHSString = exp.m_strLHSString;
            m_strRHSStringOne = exp.m_strRHSStringOne;
            m_strRHSStringTwo = exp.m_strRHSStringTwo;
        }
        /// <summary>
        /// Copies all ten fields; the strings are immutable, so the copy shares no changeable state
        /// with exp.
        /// </summary>
        public SQLExpression(SQLExpression exp)
        {
            m_lhsColType = exp.m_lhsColType;
            m_lhsType = exp.m_lhsType;
            m_opType = exp.m_opType;
            m_rhsColType = exp.m_rhsColType;
            m_rhsType = exp.m_rhsType;
            m_strColumnInFormat = exp.m_strColumnInFormat;
            m_strLHSCalc = exp.m_strLHSCalc;
            m_strLHSString = exp.m_strLHSString;
            m_strRHSStringOne = exp.m_strRHSStringOne;
            m_strRHSStringTwo = exp.m_strRHSStringTwo;
        }

        /// <summary>
        /// Each element is looked up by name, so element order does not matter. The three kind
        /// enums parse case-sensitively while the column groups ignore case, and a name that does
        /// not parse makes Enum.Parse throw.
        /// </summary>
        public SQLExpression(XmlNode xNode)
        {
            // The indexer returns the first child element with that name, or null when there is
            // none.
            XmlElement el = xNode[LHS_TYPE_TAG];
            if (el != null)
            {
                m_lhsType = (LHS_TYPE)Enum.Parse(typeof(LHS_TYPE), el.InnerText);
            }
            else
            {
                // Without the element the left kind is unknown, and GenerateProcSQL then throws
                // until a kind is set.
                m_lhsType = LHS_TYPE.LHS_UNKNOWN;
            }

            el = xNode[LHS_DMCOLGROUP_TAG];
            if (el != null)
            {
                m_lhsColType = (ColumnType)Enum.Parse(typeof(ColumnType), el.InnerText, true);
            }
            else
            {
                m_lhsColType = ColumnType.Character;
            }

            el = xNode[RHS_TYPE_TAG];
            if (el != null)
            {
                m_rhsType = (RHS_TYPE)Enum.Parse(typeof(RHS_TYPE), el.InnerText);
            }
            else
            {
                m_rhsType = RHS_TYPE.RHS_UNKNOWN;
            }

            el = xNode[RHS_DMCOLGROUP_TAG];
            if (el != null)
            {
                m_rhsColType = (ColumnType)Enum.Parse(typeof(ColumnType), el.InnerText, true);
            }
            else
            {
                m_rhsColType = ColumnType.Character;
            }

            el = xNode[OP_TYPE_TAG];
            if (el != null)
            {
                m_opType = (OP_TYPE)Enum.Parse(typeof(OP_TYPE), el.InnerText);
            }
            else
            {
                m_opType = OP_TYPE.OPTYPE_NOTSET;
            }

            el = xNode[INFORMAT_TAG];
            if (el != null)
            {
                m_strColumnInFormat = el.InnerText;
            }
            else
            {
                m_strColumnInFormat = string.Empty;
            }

            el = xNode[LHSSTRING_TAG];
            if (el != null)
            {
                m_strLHSString = el.InnerText;
            }
            else
            {
                m_strLHSString = string.Empty;
            }

            el = xNode[LHSCALC_TAG];
            if (el != null)
            {
                m_strLHSCalc = el.InnerText;
            }
            else
            {
                m_strLHSCalc = string.Empty;
            }

            el = xNode[RHSSTRINGONE_TAG];
            if (el != null)
            {
                m_strRHSStringOne = el.InnerText;
            }
            else
            {
                m_strRHSStringOne = string.Empty;
            }

            el = xNode[RHSSTRINGTWO_TAG];
            if (el != null)
            {
                m_strRHSStringTwo = el.InnerText;
            }
            else
            {
                m_strRHSStringTwo = string.Empty;
            }

            // With both right-hand strings empty, the operator is reset, so a saved condition that
            // has no value never carries an operator; IS NULL and IS MISSING take no value and stay.
            if (((m_strRHSStringOne == null) || (m_strRHSStringOne.Length == 0)) &&
                m_opType != OP_TYPE.OPTYPE_ISNULL && m_opType != OP_TYPE.OPTYPE_ISMISSING)
            {
                if ((m_strRHSStringTwo == null) || (m_strRHSStringTwo.Length == 0))
                {
                    m_opType = OP_TYPE.OPTYPE_NOTSET;
                }
            }
        }

        public string RightHandSideStringOne
        {
            get { return m_strRHSStringOne; }
            set { m_strRHSStringOne = value; }
        }

        public string RightHandSideStringTwo
        {
            get { return m_strRHSStringTwo; }
            set { m_strRHSStringTwo = value; }
        }

        /// <summary>
        /// Read-only; the right kind is changed only through SetSQLXRHSType together with its
        /// column type.
        /// </summary>
        public RHS_TYPE SQLXRHSType
        {
            get { return m_rhsType; }
        }

        public OP_TYPE OperationType
        {
            get { return m_opType; }
            set { m_opType = value; }
        }

        /// <summary>
        /// Builds the left side first, then appends the operator and right side unless the left
        /// side is a plain string. For example, a column left side "CLASS.AGE", operator GT and
        /// constant "12" with no in-format give the escaped table and column joined by a dot,
        /// followed by " &gt; 12".
        /// </summary>
        public string GenerateProcSQL()
        {
            StringBuilder s = new StringBuilder();
            bool bPreLHSAppended = false;

            switch (m_lhsType)
            {
                case LHS_TYPE.LHS_STRING:
                    // A string left side produces only the left side text; no operator or
                    // right-hand side is appended to it.
                    bPreLHSAppended = true;
                    s.Append(m_strLHSString);
                    break;
                // With arguments this gives "name(args)"; without arguments the name alone. Either
                // way the operator and right side follow.
                case LHS_TYPE.LHS_FUNCTION:
                    if (!string.IsNullOrEmpty(m_strLHSCalc))
                    {
                        s.AppendFormat("{0}({1})", m_strLHSString, m_strLHSCalc);
                        break;
                    }
                
                    s.Append(m_strLHSString);
                    break;
                    
                case LHS_TYPE.LHS_COLUMN:
                    // A column left side, "table.column" or a bare column, is followed by the
                    // operator and the right-hand side.
                    int nIndex = m_strLHSString.IndexOf(".");
                    // Table and column are escaped separately so the dot stays a separator; a name
                    // without a dot is escaped whole.
                    if (nIndex >= 0)
                    {
                        string strTableName = m_strLHSString.Substring(0, nIndex);
                        string strColumnName = m_strLHSString.Substring(nIndex + 1);
                        s.AppendFormat("{0}.{1}", UtilityFunctions.GARRETRAValidLiteral(strTableName, false),
                            UtilityFunctions.GARRETRAValidLiteral(strColumnName, false));
                    }
                    else
                    {
                        s.Append(UtilityFunctions.GARRETRAValidLiteral(m_strLHSString, false));
                    }
                    break;
                   
                case LHS_TYPE.LHS_UNKNOWN:                 
                    // GenerateSQL turns this into a QueryModelException with this exception as the
                    // inner one.
                    throw new InvalidOperationException("LHS_TYPE not set");
                // Any other left kind adds no text, but the operator and right side are still
                // appended.
                default:
                    break;
            }

            if (bPreLHSAppended == false)
            {
                switch (m_rhsType)
                {
                    // An unknown right kind emits no operator, so the result is the left side
                    // alone.
                    case RHS_TYPE.RHS_UNKNOWN:
                        break;
                    case RHS_TYPE.RHS_COLUMN:
                        s.Append(this.GetOpTypeString());

                        // A column right side must be qualified as "table.column"; a bare name
                        // throws.
                        int nIndex = m_strRHSStringOne.IndexOf('.');

                        if (nIndex >= 0)
                        {
                            string strTableName = m_strRHSStringOne.Substring(0, nIndex);
                            string strColumnName = m_strRHSStringOne.Substring(nIndex + 1);
                            s.AppendFormat("{0}.{1}", UtilityFunctions.GARRETRAValidLiteral(strTableName, false),
                                UtilityFunctions.GARRETRAValidLiteral(strColumnName, false));
                            // For BETWEEN the two column references are joined with AND.
                            if (m_opType == OP_TYPE.OPTYPE_BETWEEN)
                            {
                                nIndex = m_strRHSStringTwo.IndexOf('.');

                                if (nIndex >= 0)
                                {
                                    strTableName = m_strRHSStringTwo.Substring(0, nIndex);
                                    strColumnName = m_strRHSStringTwo.Substring(nIndex + 1);
                                    s.AppendFormat(" AND {0}.{1}", UtilityFunctions.GARRETRAValidLiteral(strTableName, false),
                                        UtilityFunctions.GARRETRAValidLiteral(strColumnName, false));
                                }
                                else
                                {
                                    throw new InvalidOperationException("Invalid second argument for Between operator");
                                }
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("Invalid Right Hand Side string");
                        }
                        break;
                    case RHS_TYPE.RHS_CONSTANT:
                        s.Append(this.GetOpTypeString());
                        // IS NULL and IS MISSING take no value, so only the operator is emitted.
                        if (m_opType != OP_TYPE.OPTYPE_ISMISSING && m_opType != OP_TYPE.OPTYPE_ISNULL)
                        {
                            string strInFormat = m_strColumnInFormat;
                            // With an in-format the constant is read through input(value, format).
                            // For a character column with format "$10." and value O"Brien this
                            // gives input("O""Brien", $10.).
                            if (strInFormat.Length > 0)
                            {
                                string strTmp = m_strRHSStringOne;

                                // Non-numeric constants are wrapped in double quotes before
                                // input(), with an embedded quote doubled.
                                if (m_lhsColType != ColumnType.Numeric)
                                {
                                    strTmp = "\"" + strTmp.Replace("\"", "\"\"") + "\"";
                                }
                                // if the constant type does not match the input format, then we don't want to change the format so we
                                // had better make it match for input to work.. A known case is that we have a numeric constant, but
                                // the LHS is say formatted as a character.  That format cannot be used to read numeric input data
                                // we can however use numeric reading on the character variable without a problem.. In doing so
                                // we need to kill the format character since we are no longer returning a string
                                else if (strInFormat[0] == '$')
                                {
                                    // The changed format also applies to the BETWEEN second value,
                                    // but the stored format is kept.
                                    strInFormat = strInFormat.Substring(1);
                                }

                                s.AppendFormat("input({0}, {1})", strTmp, strInFormat);
                            }
                            else
                            {
                                // With no in-format the constant is emitted verbatim, so any
                                // quoting has to be in the stored string already.
                                s.Append(m_strRHSStringOne);
                            }

                            // The second bound goes through the same quoting as the first and uses
                            // the in-format as already adjusted above.
                            if (m_opType == OP_TYPE.OPTYPE_BETWEEN)
                            {
                                if (strInFormat.Length > 0)
                                {

                                    string strTmp = m_strRHSStringTwo;

                                    if (m_lhsColType != ColumnType.Numeric)
                                    {
                                        strTmp = "\"" + strTmp.Replace("\"", "\"\"") + "\"";
                                    }

                                    s.AppendFormat(" AND input({0}, {1})", strTmp, strInFormat);
                                }
                                else
                                {
                                    s.AppendFormat(" AND {0}", m_strRHSStringTwo);
                                }
                            }
                        }
                        break;
                    case RHS_TYPE.RHS_FUNCTION:
                        // A function right side is appended verbatim after the operator, with no
                        // escaping.
                        s.Append(this.GetOpTypeString());
                        s.Append(m_strRHSStringOne);
                        break;
                    default:
                        break;
                }
            }

            return s.ToString();
        }
        /// <summary>
        /// Each operator is padded with spaces. OPTYPE_NOTSET and any value not listed return an
        /// empty string, so left and right sides would run together.
        /// </summary>
        private string GetOpTypeString()
        {
            string strOp = string.Empty;
            switch (m_opType)
            {
                case OP_TYPE.OPTYPE_EQUAL:
                    strOp = " = ";
                    break;
                case OP_TYPE.OPTYPE_LT:
                    strOp = " < ";
                    break;
                case OP_TYPE.OPTYPE_LTE:
                    strOp = " <= ";
                    break;
                case OP_TYPE.OPTYPE_GT:
                    strOp = " > ";
                    break;
                case OP_TYPE.OPTYPE_GTE:
                    strOp = " >= ";
                    break;
                case OP_TYPE.OPTYPE_BETWEEN:
                    strOp = " BETWEEN ";
                    break;
                case OP_TYPE.OPTYPE_ISNULL:
                    strOp = " IS NULL ";
                    break;
                case OP_TYPE.OPTYPE_ISMISSING:
                    strOp = " IS MISSING ";
                    break;
                case OP_TYPE.OPTYPE_CONTAINS:
                    strOp = " CONTAINS ";
                    break;
                case OP_TYPE.OPTYPE_SOUNDSLIKE:
                    strOp = " =* ";
                    break;
                case OP_TYPE.OPTYPE_LIKE:
                    strOp = " LIKE ";
                    break;
                default:
                    break;
            }

            return strOp;
        }

        /// <summary>
        /// Writes enum names with ToString, which the XmlNode constructor parses back. Element
        /// order does not matter when reading, since lookups are by name.
        /// </summary>
        internal void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(LHS_TYPE_TAG, m_lhsType.ToString());
            xWriter.WriteElementString(LHS_DMCOLGROUP_TAG, m_lhsColType.ToString());
            xWriter.WriteElementString(RHS_TYPE_TAG, m_rhsType.ToString());
            xWriter.WriteElementString(RHS_DMCOLGROUP_TAG, m_rhsColType.ToString());
            xWriter.WriteElementString(INFORMAT_TAG, m_strColumnInFormat);
            xWriter.WriteElementString(LHSSTRING_TAG, m_strLHSString);
            xWriter.WriteElementString(LHSCALC_TAG, m_strLHSCalc);
            xWriter.WriteElementString(OP_TYPE_TAG, m_opType.ToString());
            xWriter.WriteElementString(RHSSTRINGONE_TAG, m_strRHSStringOne);
            xWriter.WriteElementString(RHSSTRINGTWO_TAG, m_strRHSStringTwo);
        }

        /// <summary>
        /// Every exception from GenerateProcSQL is rethrown as a QueryModelException of type
        /// External_Error, keeping the original as the inner exception.
        /// </summary>
        public string GenerateSQL()
        {
            string strSQL = string.Empty;

            try
            {
                strSQL = GenerateProcSQL();
            }
            catch (Exception ex)
            {
                throw new QueryModelException(QueryModelExceptionType.External_Error, "Error Generating ProcSQL code", ex);
            }

            return strSQL;
        }

        /// <summary>
        /// Sets the left kind and column type together; the column type decides whether constants
        /// are quoted inside input().
        /// </summary>
        public void SetSQLXLHSType(LHS_TYPE LHSType, ColumnType ColType)
        {
            m_lhsType = LHSType;
            m_lhsColType = ColType;
        }

        public void SetSQLXRHSType(RHS_TYPE RHSType, ColumnType ColType)
        {
            m_rhsType = RHSType;
            m_rhsColType = ColType;
        }

        /// <summary>
        /// Write-only; the format is read back only through serialization and SQL generation.
        /// </summary>
        public string SQLXColumnInformat
        {
            set { m_strColumnInFormat = value; }
        }

        public ColumnType SQLXLHSColumnType
        {
            get { return m_lhsColType; }
        }

        public string SQLXLHSString
        {
            get { return m_strLHSString; }
            set { m_strLHSString = value; }
        }

        public string SQLXLHSCalc
        {
            get { return m_strLHSCalc; }
            set { m_strLHSCalc = value; }
        }

        public LHS_TYPE SQLXLHSType
        {
            get { return m_lhsType; }
        }

        /// <summary>
        /// Compares the left kind, left string, right kind, both right strings and the operator,
        /// with strings lowercased first. Column types, the left calc and the in-format are not
        /// compared, so two expressions that differ only in those are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var bRet = false;
            var SQExp = obj as SQLExpression;

            if (SQExp != null
                && SQExp.SQLXLHSType.Equals(SQLXLHSType)
                && SQExp.SQLXLHSString.ToLower().Equals(SQLXLHSString.ToLower())
                && SQExp.SQLXRHSType.Equals(SQLXRHSType)
                && SQExp.RightHandSideStringOne.ToLower().Equals(RightHandSideStringOne.ToLower())
                && SQExp.m_strRHSStringTwo.ToLower().Equals(m_strRHSStringTwo.ToLower())
                && SQExp.OperationType.Equals(OperationType))
            {
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// Hashes the parts that Equals compares, so two instances that are Equals hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // Lowercases the same strings Equals lowercases, so "Age" and "AGE" give the same
            // hash.
            return HashCode.Combine(SQLXLHSType, SQLXLHSString.ToLower(), SQLXRHSType,
                RightHandSideStringOne.ToLower(), m_strRHSStringTwo.ToLower(), OperationType);
        }
    }
}
