using System;
using System.Collections;
using System.Xml;

using GARRETRA.Shared;
using GARRETRA.Shared.Query;

namespace GARRETRA.EG.QueryModel
{
	/// <summary>
	///this is a serialized tree node for the QueryFilterTree
	///When on, like sql, it works like "A" AND "B"
    ///if statemnt is "A" OR "B" it is serialized like A OR (A AND B)
    ///So that we can fully support all groupings on both sides
    /// </summary>
    /// <example>
    /// Input: First Name starts with "John" and Zip Code = 27616 or Zip Code = 00000
    /// Structure:
    /// Node: First Name starts with "John": m_RightAnd = {Node: Zip Code = 27616}
    /// Node: Zip Code = 27616: m_OrChild = {Node: Zip Code = 00000}
    /// ### Thus forcing a need for GROUP1
    /// </example>
	internal class QueryFilterNode
	{
        // Const XML tags
        private const string RIGHTAND_TAG = "RightAnd";
        private const string LEFTAND_TAG = "LeftAnd";
        private const string ORCHILD_TAG = "OrChild";
        private const string ORPARENT_TAG = "OrParent";
        private const string TABLEID_TAG = "TableID";
        private const string EXPRESSION_TAG = "Expression";
        private const string COLTYPE_TAG = "ColumnType";
        private const string MAXCOLLEN_TAG = "MaxColLength";
        private const string COLLABEL_TAG = "ColumnLabel";
        private const string COLNAME_TAG = "ColumnName";
        private const string COLFORMAT_TAG = "ColumnFormat";
        private const string CONTEXT_TAG = "Context";
        private const string ID_TAG = "ID";

        // Exposed data
        internal char m_Identifier = ' ';
        internal bool m_bGroup;
		internal string m_strRightAndID = String.Empty;
		internal string m_strLeftAndID = String.Empty;
		internal string m_strOrChildID = String.Empty;
		internal string m_strOrParentID = String.Empty;
		internal QueryFilterNode m_RightAnd;
		internal QueryFilterNode m_LeftAnd;
		internal QueryFilterNode m_OrChild;
		internal QueryFilterNode m_OrParent;

        // Actual data
        private Table m_Table;
        private SQLExpression m_Exp;
        private string m_strColLabel = String.Empty;
        private string m_strColName = String.Empty;
        private string m_strColFormat = String.Empty;
        private ColumnType m_colType;
		private int m_nMaxColLength;
        private string m_strContext = String.Empty;
		private Guid m_ID;

		//Varibles used in conversion process
		private Hashtable m_qfntofn = new Hashtable();
		private ArrayList m_qfnorlist = new ArrayList();

		//Public Constructor
		public QueryFilterNode(string exp, QueryFilterNode RightAnd, QueryFilterNode OrChild)
		{  
			m_ID=Guid.NewGuid();
			m_strRightAndID=RightAnd.GetSerializationID();
			m_strOrChildID=OrChild.GetSerializationID();
			m_RightAnd=RightAnd;
			m_OrChild=OrChild;
			m_Exp = new SQLExpression();
			m_Exp.SQLXLHSString = exp;
			m_Exp.SetSQLXLHSType(LHS_TYPE.LHS_STRING, ColumnType.Notset);
        }

		//Public Constructor
		public QueryFilterNode(QueryFilterNode fn)
		{
			m_ID=Guid.NewGuid();
			m_strRightAndID=fn.m_strRightAndID;
			m_strLeftAndID=fn.m_strLeftAndID;
			m_strOrChildID=fn.m_strOrChildID;
			m_strOrParentID=fn.m_strOrParentID;
			m_Table=fn.m_Table;
			m_Exp=fn.m_Exp;
			m_colType=fn.m_colType;
			m_nMaxColLength=fn.m_nMaxColLength;
			m_strColLabel=fn.m_strColLabel;
			m_strColName=fn.m_strColName;
			m_strColFormat=fn.m_strColFormat;
			m_strContext=fn.m_strContext;
			m_LeftAnd=fn.m_LeftAnd;
			m_RightAnd=fn.m_RightAnd;
			m_OrChild=fn.m_OrChild;
			m_OrParent=fn.m_OrParent;
		}

		//Public Constructor (deserialization)
		public QueryFilterNode(XmlNode xNode, EGQueryModel qm)
		{
			// ID is the only required tag. The other tags fall back to defaults: empty strings,
			// Notset, and -1 for the column length.
			XmlElement elem = xNode[ID_TAG];
			if (elem != null)
			{
				m_ID = new Guid(elem.InnerText);
			}
			else
			{
				throw new QueryModelException(QueryModelExceptionType.Serialization_Error, "Missing ID for QueryFilterNode", null);
			}

			elem = xNode[RIGHTAND_TAG];
			if (elem != null)
			{
				m_strRightAndID = elem.InnerText;
			}
			elem = xNode[LEFTAND_TAG];
			if (elem != null)
			{
				m_strLeftAndID = elem.InnerText;
			}
			elem = xNode[ORCHILD_TAG];
			if (elem != null)
			{
				m_strOrChildID = elem.InnerText;
			}
			elem = xNode[ORPARENT_TAG];
			if (elem != null)
			{
				m_strOrParentID = elem.InnerText;
			}
			elem = xNode[TABLEID_TAG];
			if (elem != null)
			{
				m_Table = qm.GetTable(elem.InnerText);
			}

			XmlNode expNode = xNode[EXPRESSION_TAG];
			if (expNode != null)
			{
				m_Exp = new SQLExpression(expNode);
			}
			else
			{
				m_Exp = new SQLExpression();
			}

			elem = xNode[COLTYPE_TAG];
			if (elem != null)
			{
				// Enum.Parse ignores case and throws on a name that is not a ColumnType member.
				m_colType = (ColumnType)Enum.Parse(typeof(ColumnType), elem.InnerText, true);
			}
			else
			{
				m_colType = ColumnType.Notset;
			}
			elem = xNode[MAXCOLLEN_TAG];
			if (elem != null)
			{
				// Convert.ToInt32 throws on text that is not an integer.
				m_nMaxColLength = Convert.ToInt32(elem.InnerText);
			}
			else
			{
				m_nMaxColLength = -1;
			}
			elem = xNode[COLLABEL_TAG];
			if (elem != null)
			{
				m_strColLabel = elem.InnerText;
			}
			elem = xNode[COLNAME_TAG];
			if (elem != null)
			{
				m_strColName = elem.InnerText;
			}
			elem = xNode[COLFORMAT_TAG];
			if (elem != null)
			{
				m_strColFormat = elem.InnerText;
			}
			elem = xNode[CONTEXT_TAG];
			if (elem != null)
			{
				m_strContext = elem.InnerText;
			}
		}

		/// <summary>
		/// Sets the internal LeftAnd Query Filter Node
		/// </summary>
		internal QueryFilterNode internalLeftAnd
		{
			set{m_LeftAnd=value;}
		}
		/// <summary>
		/// Sets the internal RightAnd Query Filter Node
		/// </summary>
		internal QueryFilterNode internalRightAnd
		{
			set{m_RightAnd=value;}
		}
		/// <summary>
		/// Sets the internal OrChild Query Filter Node
		/// </summary>
		internal QueryFilterNode internalOrChild
		{
			set{m_OrChild=value;}
		}
		/// <summary>
		/// Sets the internal OrParent Query Filter Node
		/// </summary>
		internal QueryFilterNode internalOrParent
		{
			set{m_OrParent=value;}
		}
		
		/// <summary>
		/// Any unlisted type maps to TBD, the same as Notset.
		/// </summary>
		private FilterTree.FilterDataType GetFilterDataType(ColumnType cg)
		{
            FilterTree.FilterDataType temp = FilterTree.FilterDataType.DataTypeTBD;
			switch(cg)
			{
				case ColumnType.Numeric : temp = FilterTree.FilterDataType.DataTypeNumeric; break;
				case ColumnType.Time : temp =  FilterTree.FilterDataType.DataTypeTime; break;
				case ColumnType.Date : temp =  FilterTree.FilterDataType.DataTypeDate; break;
                case ColumnType.DateTime : temp = FilterTree.FilterDataType.DataTypeDateTime; break;
				case ColumnType.Character : temp =  FilterTree.FilterDataType.DataTypeString; break;
				case ColumnType.Boolean : temp =  FilterTree.FilterDataType.DataTypeBoolean; break;
				case ColumnType.Identifier : temp =  FilterTree.FilterDataType.DataTypeIdentifier; break;
				case ColumnType.Notset : temp =  FilterTree.FilterDataType.DataTypeTBD; break;
				default : temp =  FilterTree.FilterDataType.DataTypeTBD; break;
			}
			return temp;
		}

		private string FindOperator(string strExp, out int ExpressionStart)
		{
            string op = strExp.ToUpper().Trim();
            bool bNot = op.StartsWith("NOT");

            if (bNot)
            {
                op = op.Substring(3).Trim();//drop NOT (3) Characters and continue.
            }

            string retOp = string.Empty;
            // Order matters: each longer operator must come before any shorter one it begins with
            // (">=" before ">", "=*" before "=", "<>" before "<"), because the first StartsWith match wins.
            string[] parseops = new string[]{"IS MISSING", "BETWEEN", "CONTAINS","IS NULL", "LIKE", "IN", "=*",">=","<=","<>","=",">","<"};
            foreach(string parseop in parseops )
            {
                if(op.StartsWith(parseop))
                {
                    retOp = parseop;
                    break;
                }
            }
            
            // The offset is taken in the original strExp, without regard to case, so the caller can
            // cut the right-hand side from the unchanged text. For " >= 5" the result is
            // IndexOf(">=") + 2 = 3. If no operator matched, retOp is empty, IndexOf("") is 0,
            // and the whole string becomes the right-hand side.
            ExpressionStart = strExp.IndexOf(retOp, StringComparison.OrdinalIgnoreCase) + retOp.Length;

            // A leading NOT is folded into the comparison so the editor shows a plain operator.
            // For example, NOT > becomes <=. Operators that have no opposite keep a "NOT " prefix,
            // which GetRightHandSide strips again before it picks a case.
            if (bNot)
            {
                //Change it to the opposite operator
                if (retOp == "=") { retOp = "<>"; }
                else if (retOp == ">") { retOp = "<="; }
                else if (retOp == "<") { retOp = ">="; }
                else if (retOp == "<=") { retOp = ">"; }
                else if (retOp == ">=") { retOp = "<"; }
                else { retOp = "NOT " + retOp; }
            }
            return retOp;
		}

        //
        // Time calc and the date calc are not totally implemented in eg.
        // We will implement them, which is what the preferred behavior obviously
        // would be. We will need to know if we are dealing with time or datetime
        // so that we can create a time calc/datetime calc variable. For now we will
        // just let them there as string, but that is not what they want.
        // At some point in the future, we can use this extra information to do
        // something about that.
        //
        private FilterRightHandSide GetRightHandSide(string strExp, 
            string strOp, int ndxExp, bool bAddQuotes)
        {
            // Parse the sql op to make sure the operator is what we want, regardless of
            // the column type.
            string op = strOp.ToUpper().Trim();
            if (op.StartsWith("NOT"))
            {
                op = op.Substring(3).Trim();//drop NOT (3) Characters and continue.
            }

            FilterRightHandSide rhs = 
                new FilterRightHandSide(null); // we don't want a filter node to be set.

            ArrayList rhsitems = new ArrayList();
            // Operators with no value, IS NULL and IS MISSING, keep the no-value count and add no
            // items.
            int numRHSVals = (int)FilterRightHandSide.RHSNum.rhsNoValue;

            switch (op)
            {
                // IS NULL is read the same way as IS MISSING: it has no right-hand value.
                case "IS NULL":  // backwards compatibility for v6eg, we need to set this to NULLCLAUSE 
                case "IS MISSING":
                    {
                        numRHSVals = (int)FilterRightHandSide.RHSNum.rhsNoValue;
                        break;
                    }

                case "BETWEEN":
                    {
                        numRHSVals = (int)FilterRightHandSide.RHSNum.rhsTwoValues;
                        string rhsexp = strExp.Substring(ndxExp).Trim();

                        // Upper the exp so we can find the and easily, but take
                        // the idx and split off the original expression.
                        string upRHSExp = rhsexp.ToUpper();
                        string find = "AND";
                        // BETWEEN is split at the first AND outside quotes. "1 AND 10" gives first
                        // = "1" and second = "10". A quoted value containing AND is not split.
                        int idx = UtilityFunctions.FindNoCaseOutsideQuotes(upRHSExp, find, 0);

                        string first = rhsexp.Substring(0, idx).Trim();
                        FilterRightHandSideItem item = 
                            new FilterRightHandSideItem(null);
                        item.AddQuotes = bAddQuotes;  // use the passed in bool
                        if (bAddQuotes)
                        {
                            item.SetExpression(TrimQuotes(first));
                        }
                        else
                        {
                            item.SetExpression(first);
                        }

                        string firstStandardized = 
                            first.TrimStart(new char[]{'\'','\"',' '});
                        // Leading quotes and spaces are ignored here, so both &x and '&x' count as
                        // macro variables. Quoting is turned off to keep the reference bare. Date
                        // and time columns get the date-time macro format, and numeric or
                        // identifier columns turn quoting back on.
                        if (firstStandardized.StartsWith("&"))
                        {
                            item.RightHandSideType = RHSType.rhsGARRETRAMacroStringVariable;
                            item.AddQuotes = false;
                            item.DateFormat = FilterRightHandSideItem.GARRETRADateFormat.sdfNotKnown;
                            if(m_colType == ColumnType.DateTime
                                || m_colType == ColumnType.Time
                                || m_colType == ColumnType.Date)
                            {
                                item.DateFormat = FilterRightHandSideItem.GARRETRADateFormat.sdfGARRETRADateTime;
                            }
                            else if(m_colType == ColumnType.Numeric
                                || m_colType == ColumnType.Identifier)
                            {
                                item.AddQuotes = true;
                            }
                        }
                        else
                        {
                            item.RightHandSideType = RHSType.rhsString;
                        }
                        rhsitems.Add(item);

                        // Find the second exp
                        // Start after the length of AND and the index of the find
                        string second = rhsexp.Substring(idx+find.Length).Trim();
                        FilterRightHandSideItem item2 = 
                            new FilterRightHandSideItem(null);
                        item2.AddQuotes = bAddQuotes;  // use the passed in bool
                        if (bAddQuotes)
                        {
                            item2.SetExpression(TrimQuotes(second));
                        }
                        else
                        {
                            item2.SetExpression(second);
                        }

                        string secondStandardized = 
                            second.TrimStart(new char[]{'\'','\"',' '});
                        if (secondStandardized.StartsWith("&"))
                        {
                            item2.RightHandSideType = RHSType.rhsGARRETRAMacroStringVariable;
                            // Quoting is turned off so no quote ends up directly after the macro
                            // reference.
                            item2.AddQuotes = false; // so we don't get the &text_1"
                            item2.DateFormat = FilterRightHandSideItem.GARRETRADateFormat.sdfNotKnown;
                            if(m_colType == ColumnType.DateTime
                                || m_colType == ColumnType.Time
                                || m_colType == ColumnType.Date)
                            {
                                item2.DateFormat = FilterRightHandSideItem.GARRETRADateFormat.sdfGARRETRADateTime;
                            }
                            else if(m_colType == ColumnType.Numeric
                                || m_colType == ColumnType.Identifier)
                            {
                                item2.AddQuotes = true;
                            }
                        }
                        else
                        {
                            item2.RightHandSideType = RHSType.rhsString;
                        }
                        rhsitems.Add(item2);
                        break;
                    }
                case "IN":
                    {
                        numRHSVals = (int)FilterRightHandSide.RHSNum.rhsMultipleValue;
                        string exp = strExp.Substring(ndxExp).Trim();

                        // Trim the ( and ) and spaces 
                        exp = exp.Trim(new char[]{'(',')'});
                        exp = exp.Trim();

                        // Set the next index to 0 before the loop.
                        int next = 0;
                        //
                        // Take each CSV in the exp and
                        // create a new rhsitem.
                        //
                        while (next != -1)
                        {
                            string cur = string.Empty;
                            // Commas inside quotes do not split. ('a,b','c') gives two items:
                            // 'a,b' and 'c'. When no comma remains, ndx is -1. The tail is taken
                            // as the last item, and next = -1 ends the loop.
                            int ndx = UtilityFunctions.FindNoCaseOutsideQuotes(exp ,",", next);
                            if (ndx > -1) 
                            {
                                cur = exp.Substring(next, ndx - next);
                                ndx++;//increment to drop the comma.
                            }
                            else
                            {
                                cur = exp.Substring(next);
                            }

                            // Empty segments, such as the one between two adjacent commas, produce
                            // no item.
                            if (cur.Length > 0)
                            {
                                FilterRightHandSideItem item = 
                                    new FilterRightHandSideItem(null);
                                item.AddQuotes = bAddQuotes;  // use the passed in bool
                                if (bAddQuotes)
                                {
                                    item.SetExpression(TrimQuotes(cur.Trim()));
                                }
                                else
                                {
                                    item.SetExpression(cur.Trim());
                                }

                                string curStandardized = 
                                    cur.TrimStart(new char[]{'\'','\"',' '});
                                if (curStandardized.StartsWith("&"))
                                {
                                    item.RightHandSideType = RHSType.rhsGARRETRAMacroStringVariable;
                                    item.AddQuotes = false;
                                    item.DateFormat = FilterRightHandSideItem.GARRETRADateFormat.sdfNotKnown;
                                    if(m_colType == ColumnType.DateTime
                                        || m_colType == ColumnType.Time
                                        || m_colType == ColumnType.Date)
                                    {
                                        item.DateFormat = FilterRightHandSideItem.GARRETRADateFormat.sdfGARRETRADateTime;
                                    }
                                    else if(m_colType == ColumnType.Numeric
                                        || m_colType == ColumnType.Identifier)
                                    {
                                        item.AddQuotes = true;
                                    }
                                }
                                else
                                {
                                    item.RightHandSideType = RHSType.rhsString;
                                }
                                rhsitems.Add(item);
                            }
                            // Get Ready for the next pass.
                            next = ndx;
                        }
                        break;
                    }
                default:
                    {
                        numRHSVals = (int)FilterRightHandSide.RHSNum.rhsOneValue;
                        FilterRightHandSideItem item = 
                            new FilterRightHandSideItem(null);
                        item.AddQuotes = bAddQuotes;  // use the passed in bool
                        string exp = strExp.Substring(ndxExp).Trim();
                        if (bAddQuotes)
                        {
                            item.SetExpression(TrimQuotes(exp));
                        }
                        else
                        {
                            item.SetExpression(exp);
                        }

                        string expStandardized = exp.TrimStart(new char[]{'\'','\"',' '});
                        if (expStandardized.StartsWith("&"))
                        {
                            item.RightHandSideType = RHSType.rhsGARRETRAMacroStringVariable;
                            item.AddQuotes = false;
                            item.DateFormat = FilterRightHandSideItem.GARRETRADateFormat.sdfNotKnown;
                            if(m_colType == ColumnType.DateTime
                                || m_colType == ColumnType.Time
                                || m_colType == ColumnType.Date)
                            {
                                item.DateFormat = FilterRightHandSideItem.GARRETRADateFormat.sdfGARRETRADateTime;
                            }
                            else if(m_colType == ColumnType.Numeric
                                || m_colType == ColumnType.Identifier)
                            {
                                item.AddQuotes = true;
                            }
                        }
                        else if (expStandardized.ToUpper().StartsWith("CALCULATED "))
                        {
                            item.RightHandSideType = RHSType.rhsCalculatedColumn;
                            // The value is treated as a calculated column. The expression keeps
                            // only the name, so the 11 characters of "CALCULATED " are cut off.
                            // "CALCULATED total" keeps "total".
                            item.SetExpression(expStandardized.Substring(11));
                        }
                        else
                        {
                            item.RightHandSideType = RHSType.rhsString;
                        }
                        rhsitems.Add(item);
                        break;
                    }
            }
            rhs.RightHandSideNumberOfValues = 
                (FilterRightHandSide.RHSNum) numRHSVals;
                
            foreach (FilterRightHandSideItem rhsitem in rhsitems)
            {
                rhs.AddItem(rhsitem);
            }

            return rhs;
        }
		
        private string TrimQuotes(string strExp)
		{
			string strReturn = strExp;
			//Check for the need to trim quotes from string variables
			//Double Quote Case
			if(strExp.StartsWith("\"") && strExp.EndsWith("\""))
			{
				// Doubled quotes inside the literal are unescaped after the outer pair is removed.
				// 'O''Brien' becomes O'Brien. Text without a matching pair of quotes at both ends
				// is returned unchanged.
				string strTrimmed = strExp.Substring(1, strExp.Length-2);
				strReturn = strTrimmed.Replace("\"\"", "\"");
			}
			else if(strExp.StartsWith("'") && strExp.EndsWith("'"))
			{
				string strTrimmed = strExp.Substring(1, strExp.Length-2);
				strReturn = strTrimmed.Replace("''", "'");
				
			}
            return strReturn;
		}

        private void WriteNodeToOutput(QueryFilterNode fn)
        {
            string strNodeLine = fn.m_Exp.GenerateSQL();

            if(fn.m_LeftAnd != null)
            {
                QueryFilterNode fnVar = fn.m_LeftAnd;
                if(fnVar != null)
                {
                    strNodeLine = fnVar.m_Exp.GenerateSQL();
                }
            }

            if(fn.m_RightAnd != null)
            {
                QueryFilterNode fnVar = fn.m_RightAnd;
                if(fnVar != null)
                {
                    strNodeLine = fnVar.m_Exp.GenerateSQL();
                }
            }

            if(fn.m_OrChild != null)
            {
                QueryFilterNode fnVar = fn.m_OrChild;
                if(fnVar != null)
                {
                    strNodeLine = fnVar.m_Exp.GenerateSQL();
                }
            }

            if(fn.m_OrParent != null)
            {
                QueryFilterNode fnVar = fn.m_OrParent;
                if(fnVar != null)
                {
                    strNodeLine = fnVar.m_Exp.GenerateSQL();
                }
            }
        }
       
        #region Convert to GARRETRA.Shared.* Filter (used by Render to get filter in non-serialized format)
        internal void ConvertToGARRETRAShared(FilterTree filterTree, QueryFilterTree queryTree)
        {
            try
            {
                QueryFilterNode qfnGroupParent = null;
                ArrayList lstFn = GetConvertedNodeList(queryTree);
                foreach (QueryFilterNode fn in lstFn)
                {
                    // The first node that has a right AND or an OR child becomes the root for
                    // group building. Nodes before it are plain AND items.
                    if (qfnGroupParent == null)
                    {
                        if (fn.m_RightAnd != null || fn.m_OrChild != null)
                        {
                            qfnGroupParent = fn;
                        }
                    }
                    // Group nodes are not converted here. They are built later in
                    // AddGroupsToGARRETRAShared from nodes that were already converted.
                    if (!fn.m_bGroup)
                    {
                        FilterNode converted = fn.GetConvertedFilterNode(filterTree);
                        // Every converted node is recorded, so the group and OR passes can find
                        // the FilterNode for a QueryFilterNode. Adding the same node twice would
                        // throw.
                        m_qfntofn.Add(fn, converted);
                        filterTree.AddAnd(converted);
                    }
                }

                // Groups are built only after every plain node is in the tree, because CreateGroup
                // needs the converted nodes and their sibling links.
                AddGroupsToGARRETRAShared(filterTree, qfnGroupParent);

                // Links start as AND. Only after grouping are the links after the recorded OR
                // parents switched to OR.
                foreach(QueryFilterNode orParent in m_qfnorlist)
                {
                    FilterNode orParentSel = m_qfntofn[orParent] as FilterNode;
                    if (orParentSel != null)
                    {
                        FilterLink link = orParentSel.NextSiblingLink;
                        if (link != null)
                        {
                            link.FilterLinkType = FilterLink.LinkType.OrLink;
                        }
                    }
                }
            }
            catch
            {
                // The caller reports the failure and keeps no half-converted tree.
                throw;
            }
        }

        internal void AddGroupsToGARRETRAShared(FilterTree filterTree, QueryFilterNode qfn)
        {
            if (qfn != null)
            {
                if (qfn.m_RightAnd != null)
                {
                    // The walk goes depth-first: children first, so an inner group is already in
                    // m_qfntofn when an outer group looks it up.
                    AddGroupsToGARRETRAShared(filterTree, qfn.m_RightAnd);
                }
                if (qfn.m_OrChild != null)
                {
                    AddGroupsToGARRETRAShared(filterTree, qfn.m_OrChild);
                }
                if (qfn.m_bGroup)
                {
                    FilterNode orChild = null;
                    if (qfn.m_OrChild != null)
                    {
                        orChild = m_qfntofn[qfn.m_OrChild] as FilterNode;
                    }
                    FilterNode rightAnd = null;
                    if (qfn.m_RightAnd != null)
                    {
                        rightAnd = m_qfntofn[qfn.m_RightAnd] as FilterNode;
                    }
                    // A group is created only when both its OR side and its AND side resolve to
                    // converted nodes. Otherwise the node is left without a group.
                    if (orChild != null && rightAnd != null)
                    {
                        ArrayList nodes = new ArrayList();
                        nodes.Add(orChild);
                        nodes.Add(rightAnd);

                        FilterNode groupNode = CreateGroup(filterTree, orChild, nodes);
                        if (groupNode != null)
                        {
                            m_qfntofn.Add(qfn, groupNode);
                        }
                    }
                }
            }
        }
        #endregion
        #region Serialization
        internal ArrayList GetConvertedNodeList(QueryFilterTree queryTree)
        {
            // This rewrites the tree so that every node needing parentheses is replaced by GROUP
            // nodes. The groups then become the links that point at the original node, and the
            // original is kept in the list but detached.
            ArrayList lst = new ArrayList();
            ArrayList retLst = new ArrayList();
            ArrayList remLst = new ArrayList();
            ArrayList grpLst = new ArrayList();
            Hashtable nodeGroupNodes = new Hashtable();

            GetFilterNodeList(ref retLst, queryTree);

            //Build groups as List, and remove groups from return list
            foreach (QueryFilterNode fn in retLst)
            {
                int nGroupCount = GetGroupCountNeeded(fn);    
                // A node with both an AND and an OR child needs two groups. GROUP2 joins the node
                // with its AND chain. GROUP1 joins the OR child with GROUP2.
                if (nGroupCount == 2)
                {
                    //Get First Group Node
                    string qryFtrEx1 = string.Format("GROUP{0} {1}", "2", fn.m_Exp.SQLXLHSString);
                    // The constructor reads both node arguments, so neither may be null. Every
                    // branch here passes a link that its own test proved non-null.
                    QueryFilterNode qryFtrNd1 = new QueryFilterNode(qryFtrEx1, fn.m_RightAnd, fn);
                    qryFtrNd1.m_bGroup = true;

                    //Get Secong Group Node
                    string qryFtrEx2 = string.Format("GROUP{0} {1}", "1", fn.m_Exp.SQLXLHSString);
                    QueryFilterNode qryFtrNd2 = new QueryFilterNode(qryFtrEx2, fn.m_OrChild, qryFtrNd1);
                    qryFtrNd2.m_bGroup = true;

                    //Add to hash so consecutive groups are connected
                    nodeGroupNodes.Add(fn, qryFtrNd2);
                    if (fn.m_OrChild != null)
                    {
                        lst.Add(qryFtrNd2);
                    }

                    //Add to connect and set nextAnd and OrChild
                    grpLst.Add(qryFtrNd2);
                    grpLst.Add(qryFtrNd1);
                    
                    //Remove By Hiding
                    remLst.Add(fn);

                }
                else if (nGroupCount == 1)
                {
                    // Each case that needs one group has either a right AND or an OR child, so
                    // this link is never null.
                    QueryFilterNode qryFtrNdRemaining = (fn.m_RightAnd != null) ? fn.m_RightAnd : fn.m_OrChild;

                    string qryFtrEx1 = string.Format("GROUP{0} {1}", "1", fn.m_Exp.SQLXLHSString);
                    QueryFilterNode qryFtrNd1 = new QueryFilterNode(qryFtrEx1, qryFtrNdRemaining, fn);
                    qryFtrNd1.m_bGroup = true;
                    
                    nodeGroupNodes.Add(fn, qryFtrNd1);

                    if (fn.m_OrChild != null)
                    {
                        lst.Add(qryFtrNd1);
                    }

                    //Add to connect and set nextAnd and OrChild
                    grpLst.Add(qryFtrNd1);
                    
                    //Remove By Hiding
                    remLst.Add(fn);
                }
                else if (fn.m_OrChild != null)
                {
                    lst.Add(fn);
                }
            }

            //Connect groups
            foreach (QueryFilterNode fn in grpLst)
            {
                if (fn.m_RightAnd != null)
                {
                    // Consecutive groups are chained by redirecting the group's AND link to the
                    // group that replaced the next node.
                    QueryFilterNode qryFtrNdNext = nodeGroupNodes[fn.m_RightAnd] as QueryFilterNode;
                    if (qryFtrNdNext != null)
                    {
                        fn.m_RightAnd = qryFtrNdNext;
                    }
                }
            }

            //Remove Group nodes
            for (int i = 0; i < remLst.Count; i++)
            {
                // The replaced node is cut loose from all four links and their IDs, so it no
                // longer reaches the tree through the groups. Its OR parent is cleared as well,
                // which hides the OR.
                QueryFilterNode qfn = remLst[i] as QueryFilterNode;
                qfn.m_OrChild = null;
                qfn.m_strOrChildID = string.Empty;
                qfn.m_RightAnd = null;
                qfn.m_strRightAndID = string.Empty;
                qfn.m_OrParent = null; //ideally we would keep this, but we'll
                qfn.m_strOrParentID = string.Empty;//leave it here to hide the OR
                qfn.m_LeftAnd = null;
                qfn.m_strLeftAndID = string.Empty;
            }

            //Connect group end to orChild group last nodes
            foreach (QueryFilterNode fn in retLst)
            {
                // Only the first node with any outgoing link is redirected. The loop stops there
                // whether or not a replacement was found.
                if (fn.m_RightAnd != null || fn.m_OrChild != null)
                {
                    if (fn.m_RightAnd != null)
                    {
                        QueryFilterNode qryFtrNdNext = nodeGroupNodes[fn.m_RightAnd] as QueryFilterNode;
                        if (qryFtrNdNext != null)
                        {
                            fn.m_RightAnd = qryFtrNdNext;
                        }
                        break;
                    }
                    else if (fn.m_OrChild != null)
                    {
                        QueryFilterNode qryFtrNdNext = nodeGroupNodes[fn.m_OrChild] as QueryFilterNode;
                        if (qryFtrNdNext != null)
                        {
                            fn.m_OrChild = qryFtrNdNext;
                        }
                        break;
                    }
                }
            }

            //Add groups to return array 
            retLst.AddRange(grpLst);

            //Connect Group end Or nodes with last groups
           foreach (QueryFilterNode fn in lst)
           {
                // For a plain node, the node itself is the OR parent. For a group, the node that
                // its OR link now points at is recorded instead.
                if (fn.m_OrChild != null)
                {
                    if (!fn.m_bGroup)
                        m_qfnorlist.Add(fn);
                    else
                        m_qfnorlist.Add(fn.m_OrChild);
                }
            }
            return retLst;
        }

        /// <summary>
        /// This flattens the tree in depth-first order: AND chain first, then OR child. Back links
        /// and their IDs are set on the way down, so every node's LeftAnd and OrParent match the
        /// path it was reached by.
        /// </summary>
        internal void GetFilterNodeList(ref ArrayList list, QueryFilterTree curTree)
        {
            QueryFilterNode node = this;

            // A node reached a second time is cloned, so the list never holds the same object
            // twice. Its neighbours are repointed at the clone, which has a new ID.
            if (list.Contains(node))
            {
                node = new QueryFilterNode(node);

                if (node.m_LeftAnd != null)
                {
                    node.m_LeftAnd.m_RightAnd = node;
                    node.m_LeftAnd.m_strRightAndID = node.GetSerializationID();
                }
                if (node.m_OrParent != null)
                {
                    node.m_OrParent.m_OrChild = node;
                    node.m_OrParent.m_strOrChildID = node.GetSerializationID();
                }
            }

            // A node whose left AND and OR parent are the same node, and that has nothing after
            // it, is a single condition in parentheses. The duplicate AND back link is dropped, so
            // it is counted only once as an OR child.
            if (node.m_LeftAnd != null && node.m_OrParent != null &&
                node.m_RightAnd == null && node.m_OrChild == null && 
                node.m_LeftAnd == node.m_OrParent)
            {
                //This case should only occur when a single expression is in ( )
                node.m_LeftAnd = null;
            }
            list.Add(node);
            if (node.m_RightAnd != null)
            {
                // Back links are set before recursion, so the child sees its parent when it checks
                // for the single-parenthesis case.
                node.m_RightAnd.m_LeftAnd = node;
                node.m_RightAnd.m_strLeftAndID = node.GetSerializationID();
                node.m_RightAnd.GetFilterNodeList(ref list, curTree);
            }
            if (node.m_OrChild != null)
            {
                node.m_OrChild.m_OrParent = node;
                node.m_OrChild.m_strOrParentID = node.GetSerializationID();
                node.m_OrChild.GetFilterNodeList(ref list, curTree);
            }
        }

        internal FilterNode GetConvertedFilterNode(FilterTree tree)
        {
            FilterNode selNode = null;

            /* 
             * We check for the column name and also if the column name + dot operator is
             * even inside of the expression.  If it is, we'll make it a regular node and otherwise 
             * we'll just create an expression node.
             */
            string strExpUpper = m_Exp.SQLXLHSString.ToUpper(System.Globalization.CultureInfo.InvariantCulture); // to be compat with v3.4 and 3.2

            // Split the string so we can see if the string has an OR or AND inside it.
            // This is because otherwise it will convert it to either left or right side
            // of the filter box, and we don't want that here.
            string[] sa = strExpUpper.Split(new string[]{" OR ", " AND "}, StringSplitOptions.None); 

            // A column node is built only when its table and column name are known and the
            // expression holds a single condition. Otherwise the whole text becomes an expression
            // node with type TBD.
            if (m_Table != null && m_strColName != null && m_strColName.Length > 0 && sa.Length == 1)
            {
                selNode = new FilterNode(tree, m_Table.CodeName, m_strColName, GetFilterDataType(m_colType));

                string joinedName = m_Table.CodeName + "." + m_strColName;
                string upJoined = joinedName.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                
                // The match against Table.Column ignores case. The cut uses the length of the
                // unchanged name, so for "T.AGE >= 5" with joined name "T.AGE", the text passed on
                // is " >= 5".
                if (strExpUpper.StartsWith(upJoined))
                {
                    string strRightHS = m_Exp.SQLXLHSString.Substring(joinedName.Length);

                    // Find the operator from the rhs expression next.
                    int ExpressionStart;
                    string op = FindOperator(strRightHS, out ExpressionStart);

                    selNode.OperatorString = op;
                    bool addQuotes = false;
                    selNode.RightHandSide = GetRightHandSide(strRightHS, op, ExpressionStart, addQuotes);
                }
                else
                {
                    selNode = new FilterNode(tree, 
                        m_Exp.SQLXLHSString, FilterNode.FilterType.N, FilterTree.FilterDataType.DataTypeTBD);
                }
            }
            else
            {
                selNode = new FilterNode(tree, 
                    m_Exp.SQLXLHSString, FilterNode.FilterType.N, FilterTree.FilterDataType.DataTypeTBD);
            }

            return selNode;
        }

        /// <summary>
        /// A node needs two groups when it has both a right AND and an OR child. It needs one when
        /// it sits between an AND or OR link on one side and another link on the other side.
        /// Otherwise it needs none.
        /// </summary>
        internal int GetGroupCountNeeded(QueryFilterNode node)
        {
            //Check parent of node
            int nRet = 0;
            if (node.m_RightAnd != null && node.m_OrChild != null)
            {
                nRet = 2;
            }
            else if (node.m_OrParent != null && node.m_RightAnd != null)
            {
                nRet = 1;
            }
            else if (node.m_LeftAnd != null && node.m_OrChild != null)
            {
                nRet = 1;
            }
            else if (node.m_LeftAnd != null && node.m_RightAnd != null)
            {
                nRet = 1;
            }
            else if (node.m_OrParent != null && node.m_OrChild != null)
            {
                nRet = 1;
            }
            return nRet;
        }

        internal FilterNode CreateGroup(FilterTree tree, FilterNode leftSel, ArrayList lstNodes)
        {
            // The group is built inside the group that already holds leftSel, or at the tree root
            // when leftSel is not in any group.
            FilterNode curGroupParent = leftSel.GroupParent;
            FilterNode curGroupChild = null;

            // Get the current child, either top root or a child of the group parent.
            if (curGroupParent == null)
            {
                curGroupChild = tree.TreeRoot;
            }
            else
            {
                curGroupChild = curGroupParent.ChildGroupNode;
            }
            
            // Figure out if there is a node behind the root so we can have a valid "previousNode"
            FilterNode previousNode = null;
            // The sibling chain is walked from the first child until the node before leftSel is
            // found. leftSel must be in that chain, or the walk runs off the end.
            if (leftSel != curGroupChild)
            {
                // Get the previous node in the chain
                FilterNode tempPrevious = curGroupChild;
                while (leftSel != tempPrevious.SiblingNode)
                {
                    tempPrevious = tempPrevious.SiblingNode;
                }
                previousNode = tempPrevious;
            }

            // Get the next node in the chain
            // This should return the next link that leads to a node outside the group.
            FilterNode tempNext = leftSel;
            FilterLink nextLink = null;
            // The link out of the group is the first sibling link whose node is not one of the
            // grouped nodes.
            while (tempNext.NextSiblingLink != null)
            {
                if (!lstNodes.Contains(tempNext.NextSiblingLink.Node))
                {
                    nextLink = tempNext.NextSiblingLink;
                    break;
                }
                tempNext = tempNext.SiblingNode;
            }		

            FilterNode nextNode = ((nextLink == null) ? null : nextLink.Node);
            // When nothing lies before or after the nodes, no group is built and null is returned.
            if (previousNode == null && nextNode == null)
            {
                return null;
            }
            else
            {
                return tree.CreateGroup(previousNode, nextLink, lstNodes);
            }
        }
        #endregion
        #region public members
        public QueryFilterNode AndNode
        {
            get{ return m_RightAnd;}
            set
            { 
                // Clearing unlinks the back link only if the old AND node still points back at
                // this node.
                if (value == null)
                {
                    if (m_RightAnd != null && m_RightAnd.m_LeftAnd == this)
                    {
                        m_RightAnd.m_LeftAnd = null;
                    }
                    m_RightAnd = null;
                }
                else
                {
                    // A new node is inserted between this node and the old AND node. The old
                    // node's left link moves to the new node, and the new node continues to the
                    // old one, unless they are the same node.
                    if (m_RightAnd != null)
                    {
                        m_RightAnd.m_LeftAnd = value;

                        if (value != m_RightAnd)
                        {
                            value.m_RightAnd = m_RightAnd;
                        }
                    }
                    m_RightAnd = value;
                    value.m_LeftAnd = this;
                }
            }
        }
        public QueryFilterNode OrNode
        {
            get{ return m_OrChild;}
            set 
            {
                if (value == null)
                {
                    if (m_OrChild != null && m_OrChild.m_OrParent == this)
                    {
                        m_OrChild.m_OrParent = null;
                    }
                    m_OrChild = null;
                }
                else
                {
                    QueryFilterNode newNode = value;
                    
                    // A new OR child is inserted ahead of the existing one, which becomes its OR
                    // child.
                    if (m_OrChild != null)
                    {
                        m_OrChild.m_OrParent = newNode;
                        newNode.m_OrChild = m_OrChild;
                    }
                    m_OrChild = newNode;
                    newNode.m_OrParent = this;

                    // The new OR branch shares this node's right AND, so the condition after the
                    // OR still applies to both branches.
                    if (m_RightAnd != null)
                    {
                        newNode.m_RightAnd = m_RightAnd;
                    }
                }
            }

        }
        #endregion
        #region public functions
        /// <summary>
        /// Gets the Serialization ID of the object.
        /// </summary>
        /// <returns>A string containing the serializatio ID</returns>
        public string GetSerializationID()
        {
            return m_ID.ToString();
        }
        #endregion
    }
}
