// Stand-in for the maker's filter-tree library (namespace GARRETRA.Shared.Query): a working
// replacement, written from its callers in src/, of the tree of filter conditions that writes the
// WHERE and HAVING clauses of the generated PROC SQL code and saves them in the project XML, and
// of the display text of distinct values. Not the maker's code.
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Xml;

using GARRETRA.EC.ServerInterfaces;

namespace GARRETRA.Shared.Query
{
    /// <summary>
    /// The kind of a column as the filter builder shows it (QMColumnInfo.FilterDataType).
    /// </summary>
    public enum FilterDataType
    {
        String,
        Numeric,
        Date,
        Time,
        DateTime,
        Label,
        GUID
    }

    /// <summary>
    /// What the text of a right-hand side item is. The older names are the same kinds: a typed
    /// value (rhsString), a calculated column named by its alias (rhsCalculatedColumn), and a
    /// macro variable reference such as &amp;x, which is what a static prompt is
    /// (rhsGARRETRAMacroStringVariable).
    /// </summary>
    public enum RHSType
    {
        EXPRESSION,
        CALCULATION,
        STATICPROMPT,
        DYNAMICPROMPT,
        rhsString = EXPRESSION,
        rhsCalculatedColumn = CALCULATION,
        rhsGARRETRAMacroStringVariable = STATICPROMPT
    }

    /// <summary>
    /// A column the filter builder can filter on. The query model calls nothing through it.
    /// </summary>
    public interface IBasicQueryColumnInfo
    {
    }

    /// <summary>
    /// The conditions of one WHERE or HAVING clause. The top-level nodes form a chain from
    /// TreeRoot: each node leads to the next through its NextSiblingLink (AND or OR). A group node
    /// holds its own chain from ChildGroupNode and is written in parentheses.
    /// </summary>
    public class FilterTree
    {
        internal const string TREE_TAG = "FilterTree";

        /// <summary>
        /// Gives the SQL text of a value: of the item rhsi of fn, or of the left-hand side of a
        /// calculation node when rhsi is null. An empty answer leaves the tree's own text.
        /// </summary>
        public delegate string GetFormattedValue(FilterNode fn, FilterRightHandSideItem rhsi);

        /// <summary>
        /// DataTypeTBD (type not known yet) is DATATYPE_INVALID; the other DataType names are the
        /// DATATYPE kinds of the same name.
        /// </summary>
        public enum FilterDataType
        {
            DATATYPE_INVALID,
            DATATYPE_CHARACTER,
            DATATYPE_NUMERIC,
            DATATYPE_DATE,
            DATATYPE_TIME,
            DATATYPE_DATETIME,
            DATATYPE_DATETIME_VAR,
            DataTypeBoolean,
            DataTypeIdentifier,
            DataTypeTBD = DATATYPE_INVALID,
            DataTypeString = DATATYPE_CHARACTER,
            DataTypeNumeric = DATATYPE_NUMERIC,
            DataTypeDate = DATATYPE_DATE,
            DataTypeTime = DATATYPE_TIME,
            DataTypeDateTime = DATATYPE_DATETIME
        }

        public enum SQLType
        {
            ESQL_QUERY
        }

        private FilterNode m_Root;

        public FilterTree()
        {
        }

        /// <summary>
        /// Reads the tree that WriteSerializationString wrote into xNode (the WhereFilters or
        /// HavingFilters element). An element without a FilterTree child gives an empty tree. Files
        /// of every version share this format.
        /// </summary>
        public FilterTree(XmlNode xNode, Version egVersion)
        {
            XmlElement xTree = xNode[TREE_TAG];
            if (xTree != null)
            {
                m_Root = ReadChain(xTree, null);
            }
        }

        public GetFormattedValue SQLCallback { get; set; }

        /// <summary>
        /// The database engine whose quoting is used under explicit pass-through; null for none.
        /// </summary>
        public DatabaseEngineEnum? Engine { get; set; }

        public FilterNode TreeRoot
        {
            get { return m_Root; }
        }

        /// <summary>
        /// Every node, depth first in chain order; group nodes only when bIncludeGroups is set.
        /// </summary>
        public ArrayList GetNodeList(bool bIncludeGroups)
        {
            ArrayList list = new ArrayList();
            CollectNodes(m_Root, list, bIncludeGroups);
            return list;
        }

        private static void CollectNodes(FilterNode head, ArrayList list, bool bIncludeGroups)
        {
            for (FilterNode node = head; node != null; node = node.SiblingNode)
            {
                if (node.TypeOfFilter == FilterNode.FilterType.GROUP)
                {
                    if (bIncludeGroups)
                    {
                        list.Add(node);
                    }
                    CollectNodes(node.ChildGroupNode, list, bIncludeGroups);
                }
                else
                {
                    list.Add(node);
                }
            }
        }

        /// <summary>
        /// Puts node at the end of the top-level chain, joined by AND (taking it first from where
        /// it stands when it is already in this tree).
        /// </summary>
        public void AddAnd(FilterNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            RemoveNode(node);
            node.SetTree(this);
            node.m_GroupParent = null;
            node.m_NextLink = null;
            if (m_Root == null)
            {
                m_Root = node;
            }
            else
            {
                LastOf(m_Root).m_NextLink = new FilterLink(node, FilterLink.LinkType.AndLink);
            }
        }

        /// <summary>
        /// Puts the run of nodes that follows previousNode (or starts its chain when previousNode
        /// is null) up to the node nextLink leads to (or to the chain's end when nextLink is null)
        /// into a new group, which takes the run's place and keeps its outer links. nodes names the
        /// grouped nodes; its first entry gives the chain when previousNode is null. Returns the
        /// group, or null when the run is empty.
        /// </summary>
        public FilterNode CreateGroup(FilterNode previousNode, FilterLink nextLink, ArrayList nodes)
        {
            FilterNode first;
            FilterNode parent;
            if (previousNode != null)
            {
                parent = previousNode.GroupParent;
                first = previousNode.SiblingNode;
            }
            else
            {
                FilterNode reference = (nodes != null && nodes.Count > 0) ? nodes[0] as FilterNode : null;
                if (reference == null && nextLink != null)
                {
                    reference = nextLink.Node;
                }
                parent = (reference == null) ? null : reference.GroupParent;
                first = HeadOf(parent);
            }
            FilterNode stop = (nextLink == null) ? null : nextLink.Node;
            if (first == null || first == stop)
            {
                return null;
            }

            FilterNode last = first;
            while (last.SiblingNode != stop)
            {
                if (last.SiblingNode == null)
                {
                    throw new ArgumentException("The next link does not follow the grouped nodes", "nextLink");
                }
                last = last.SiblingNode;
            }

            FilterNode group = new FilterNode(this);
            group.m_GroupParent = parent;
            group.m_ChildGroupNode = first;
            for (FilterNode node = first; node != stop; node = node.SiblingNode)
            {
                node.m_GroupParent = group;
            }
            group.m_NextLink = last.m_NextLink;
            last.m_NextLink = null;
            if (previousNode != null)
            {
                previousNode.m_NextLink.Node = group;
            }
            else
            {
                SetHead(parent, group);
            }
            return group;
        }

        /// <summary>
        /// Takes node (and, for a group, its nodes) out of the tree. Its next sibling takes its
        /// place behind the link that led to it, and a group left empty goes too. Returns the node,
        /// or null when it is not in this tree.
        /// </summary>
        public FilterNode RemoveNode(FilterNode node)
        {
            if (node == null || !GetNodeList(true).Contains(node))
            {
                return null;
            }
            FilterNode parent = node.GroupParent;
            FilterNode next = node.SiblingNode;
            FilterNode head = HeadOf(parent);
            if (head == node)
            {
                SetHead(parent, next);
            }
            else
            {
                FilterNode previous = head;
                while (previous.SiblingNode != node)
                {
                    previous = previous.SiblingNode;
                }
                if (next == null)
                {
                    previous.m_NextLink = null;
                }
                else
                {
                    previous.m_NextLink.Node = next;
                }
            }
            node.m_NextLink = null;
            node.m_GroupParent = null;
            if (parent != null && parent.ChildGroupNode == null)
            {
                RemoveNode(parent);
            }
            return node;
        }

        /// <summary>
        /// Removes the column nodes on the table with this alias (ignoring case).
        /// </summary>
        public void RemoveNodesUsingTable(string alias)
        {
            if (string.IsNullOrEmpty(alias))
            {
                return;
            }
            foreach (FilterNode node in GetNodeList(false))
            {
                if (node.TypeOfFilter == FilterNode.FilterType.COLUMN
                    && string.Equals(node.Table, alias, StringComparison.OrdinalIgnoreCase))
                {
                    RemoveNode(node);
                }
            }
        }

        /// <summary>
        /// Removes the nodes on the calculation with this alias or comparing with it.
        /// </summary>
        public void RemoveNodesUsingCalculation(string alias)
        {
            foreach (FilterNode node in GetNodeList(false))
            {
                if (node.UsesCalculation(alias))
                {
                    RemoveNode(node);
                }
            }
        }

        public bool IsCalculationUsed(string alias)
        {
            foreach (FilterNode node in GetNodeList(false))
            {
                if (node.UsesCalculation(alias))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the column nodes on table alias oldAlias to newAlias.
        /// </summary>
        public void ChangeTableAlias(string oldAlias, string newAlias, bool bIgnoreCase)
        {
            StringComparison comparison = bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (FilterNode node in GetNodeList(false))
            {
                if (node.TypeOfFilter == FilterNode.FilterType.COLUMN
                    && !string.IsNullOrEmpty(node.Table)
                    && string.Equals(node.Table, oldAlias, comparison))
                {
                    node.m_Table = newAlias;
                }
            }
        }

        /// <summary>
        /// Renames the calculation (ignoring case) on calculation nodes and calculation values.
        /// </summary>
        public void ChangeCalculationAlias(string oldAlias, string newAlias)
        {
            foreach (FilterNode node in GetNodeList(false))
            {
                if (node.TypeOfFilter == FilterNode.FilterType.CALCULATION && SameAlias(node.calculation, oldAlias))
                {
                    node.m_Text = newAlias;
                }
                foreach (FilterRightHandSideItem item in node.Items)
                {
                    if (item.RightHandSideType == RHSType.CALCULATION && SameAlias(item.Expression, oldAlias))
                    {
                        item.SetExpression(newAlias);
                    }
                }
            }
        }

        internal static bool SameAlias(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The condition text: the nodes joined by their links, groups in parentheses; empty for an
        /// empty tree. With bLineBreaks each top-level AND or OR starts a new line.
        /// </summary>
        public string GenSQLExpression(SQLType type, bool bLineBreaks, bool explicitPassthrough)
        {
            return ChainSQL(m_Root, explicitPassthrough, bLineBreaks);
        }

        public string GetWhereExpression(SQLType type, bool bLineBreaks, bool explicitPassthrough)
        {
            return GenSQLExpression(type, bLineBreaks, explicitPassthrough);
        }

        public string GetHavingExpression(SQLType type, bool bLineBreaks, bool explicitPassthrough)
        {
            return GenSQLExpression(type, bLineBreaks, explicitPassthrough);
        }

        /// <summary>
        /// Nodes that write no text are left out together with their link.
        /// </summary>
        internal static string ChainSQL(FilterNode head, bool explicitPassthrough, bool bLineBreaks)
        {
            StringBuilder sb = new StringBuilder();
            FilterLink.LinkType join = FilterLink.LinkType.AndLink;
            for (FilterNode node = head; node != null; node = node.SiblingNode)
            {
                string text = node.FilterString(explicitPassthrough);
                if (text.Length == 0)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    string word = (join == FilterLink.LinkType.OrLink) ? "OR " : "AND ";
                    sb.Append(bLineBreaks ? Environment.NewLine : " ").Append(word);
                }
                sb.Append(text);
                if (node.NextSiblingLink != null)
                {
                    join = node.NextSiblingLink.FilterLinkType;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the tree as a FilterTree element into the element the caller opened; an empty
        /// tree writes nothing.
        /// </summary>
        public void WriteSerializationString(XmlTextWriter xWriter)
        {
            if (m_Root != null)
            {
                xWriter.WriteStartElement(TREE_TAG);
                for (FilterNode node = m_Root; node != null; node = node.SiblingNode)
                {
                    node.WriteSerializationString(xWriter);
                }
                xWriter.WriteEndElement();
            }
        }

        private FilterNode ReadChain(XmlNode xContainer, FilterNode parent)
        {
            FilterNode head = null;
            FilterNode previous = null;
            FilterLink.LinkType previousLink = FilterLink.LinkType.AndLink;
            foreach (XmlNode xChild in xContainer.ChildNodes)
            {
                if (xChild.NodeType != XmlNodeType.Element || xChild.Name != FilterNode.NODE_TAG)
                {
                    continue;
                }
                FilterNode node = new FilterNode(xChild, this);
                node.m_GroupParent = parent;
                if (node.TypeOfFilter == FilterNode.FilterType.GROUP)
                {
                    XmlElement xGroup = xChild[FilterNode.GROUP_TAG];
                    node.m_ChildGroupNode = (xGroup == null) ? null : ReadChain(xGroup, node);
                }
                if (previous == null)
                {
                    head = node;
                }
                else
                {
                    previous.m_NextLink = new FilterLink(node, previousLink);
                }
                XmlElement xLink = xChild[FilterNode.LINK_TAG];
                previousLink = (xLink == null) ? FilterLink.LinkType.AndLink
                    : (FilterLink.LinkType)Enum.Parse(typeof(FilterLink.LinkType), xLink.InnerText, true);
                previous = node;
            }
            return head;
        }

        private FilterNode HeadOf(FilterNode group)
        {
            return (group == null) ? m_Root : group.ChildGroupNode;
        }

        private void SetHead(FilterNode group, FilterNode head)
        {
            if (group == null)
            {
                m_Root = head;
            }
            else
            {
                group.m_ChildGroupNode = head;
            }
        }

        private static FilterNode LastOf(FilterNode head)
        {
            FilterNode last = head;
            while (last.SiblingNode != null)
            {
                last = last.SiblingNode;
            }
            return last;
        }

        /// <summary>
        /// Quotes a name the way the engine quotes identifiers: backquotes for MySQL and Hadoop
        /// (Hive), brackets for SQL Server, Sybase and Access, double quotes for the others and for
        /// no engine. The quote character inside the name is doubled.
        /// </summary>
        public static string QuoteIdentifierForExplicitPassthrough(string identifier, DatabaseEngineEnum? engine)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                return identifier;
            }
            switch (engine)
            {
                case DatabaseEngineEnum.MYSQL:
                case DatabaseEngineEnum.HADOOP:
                    return "`" + identifier.Replace("`", "``") + "`";
                case DatabaseEngineEnum.SQLSVR:
                case DatabaseEngineEnum.SYBASE:
                case DatabaseEngineEnum.ACCESS:
                    return "[" + identifier.Replace("]", "]]") + "]";
                default:
                    return "\"" + identifier.Replace("\"", "\"\"") + "\"";
            }
        }
    }

    /// <summary>
    /// The link from a node to the next node of its chain.
    /// </summary>
    public class FilterLink
    {
        public enum LinkType
        {
            AndLink,
            OrLink
        }

        internal FilterLink(FilterNode node, LinkType type)
        {
            Node = node;
            FilterLinkType = type;
        }

        public FilterNode Node { get; internal set; }

        public LinkType FilterLinkType { get; set; }
    }

    /// <summary>
    /// One condition (a column, a calculation or a whole expression text, an operator and a
    /// right-hand side), or a group of conditions.
    /// </summary>
    public class FilterNode
    {
        internal const string NODE_TAG = "Node";
        internal const string GROUP_TAG = "Group";
        internal const string LINK_TAG = "Link";
        private const string TYPE_TAG = "Type";
        private const string TABLE_TAG = "Table";
        private const string COLUMN_TAG = "Column";
        private const string CALCULATION_TAG = "Calculation";
        private const string EXPRESSION_TAG = "Expression";
        private const string DATATYPE_TAG = "DataType";
        private const string OPERATOR_TAG = "Operator";
        private const string CASE_TAG = "IsCaseSensitive";
        private const string RHS_TAG = "RightHandSide";

        /// <summary>
        /// N is the older name of EXPRESSION: a condition written as text.
        /// </summary>
        public enum FilterType
        {
            COLUMN,
            CALCULATION,
            EXPRESSION,
            GROUP,
            N = EXPRESSION
        }

        private static readonly ArrayList s_NoItems = new ArrayList();

        private FilterTree m_Tree;
        private FilterType m_Type;
        private FilterTree.FilterDataType m_DataType;
        private string m_Column = string.Empty;
        internal string m_Table = string.Empty;
        internal string m_Text = string.Empty;     // calculation alias or expression text
        internal FilterNode m_GroupParent;
        internal FilterNode m_ChildGroupNode;
        internal FilterLink m_NextLink;

        /// <summary>
        /// A condition on column of the table with code name table.
        /// </summary>
        public FilterNode(FilterTree tree, string table, string column, FilterTree.FilterDataType dataType)
        {
            m_Tree = tree;
            m_Type = FilterType.COLUMN;
            m_Table = table ?? string.Empty;
            m_Column = column ?? string.Empty;
            m_DataType = dataType;
            IsCaseSensitive = true;
        }

        /// <summary>
        /// A condition on a calculation (text is its alias), a whole condition written as text
        /// (EXPRESSION), or a column without table (COLUMN, text is the column).
        /// </summary>
        public FilterNode(FilterTree tree, string text, FilterType type, FilterTree.FilterDataType dataType)
        {
            m_Tree = tree;
            m_Type = type;
            if (type == FilterType.COLUMN)
            {
                m_Column = text ?? string.Empty;
            }
            else
            {
                m_Text = text ?? string.Empty;
            }
            m_DataType = dataType;
            IsCaseSensitive = true;
        }

        /// <summary>
        /// A condition on a column outside any tree, as a recode writes it.
        /// </summary>
        public FilterNode(string table, string column, FilterDataType dataType)
            : this(null, table, column, ToSQLDataType(dataType))
        {
        }

        internal FilterNode(FilterTree tree)
        {
            m_Tree = tree;
            m_Type = FilterType.GROUP;
            IsCaseSensitive = true;
        }

        internal FilterNode(XmlNode xNode, FilterTree tree)
        {
            m_Tree = tree;
            m_Type = (FilterType)Enum.Parse(typeof(FilterType), xNode[TYPE_TAG].InnerText, true);
            m_Table = ReadText(xNode, TABLE_TAG);
            m_Column = ReadText(xNode, COLUMN_TAG);
            m_Text = ReadText(xNode, (m_Type == FilterType.CALCULATION) ? CALCULATION_TAG : EXPRESSION_TAG);
            XmlElement elem = xNode[DATATYPE_TAG];
            if (elem != null)
            {
                m_DataType = (FilterTree.FilterDataType)Enum.Parse(typeof(FilterTree.FilterDataType), elem.InnerText, true);
            }
            OperatorString = ReadText(xNode, OPERATOR_TAG);
            elem = xNode[CASE_TAG];
            IsCaseSensitive = (elem == null) || Convert.ToBoolean(elem.InnerText, CultureInfo.InvariantCulture);
            elem = xNode[RHS_TAG];
            if (elem != null)
            {
                RightHandSide = new FilterRightHandSide(elem, null, null);
            }
        }

        internal static string ReadText(XmlNode xNode, string tag)
        {
            XmlElement elem = xNode[tag];
            return (elem == null) ? string.Empty : elem.InnerText;
        }

        private static FilterTree.FilterDataType ToSQLDataType(FilterDataType dataType)
        {
            switch (dataType)
            {
                case FilterDataType.Numeric:
                    return FilterTree.FilterDataType.DATATYPE_NUMERIC;
                case FilterDataType.Date:
                    return FilterTree.FilterDataType.DATATYPE_DATE;
                case FilterDataType.Time:
                    return FilterTree.FilterDataType.DATATYPE_TIME;
                case FilterDataType.DateTime:
                    return FilterTree.FilterDataType.DATATYPE_DATETIME;
                default:
                    return FilterTree.FilterDataType.DATATYPE_CHARACTER;
            }
        }

        internal void SetTree(FilterTree tree)
        {
            m_Tree = tree;
            for (FilterNode child = m_ChildGroupNode; child != null; child = child.SiblingNode)
            {
                child.SetTree(tree);
            }
        }

        /// <summary>
        /// The table code name of a column node; empty for other nodes.
        /// </summary>
        public string Table
        {
            get { return m_Table; }
        }

        public string ColumnName
        {
            get { return m_Column; }
        }

        /// <summary>
        /// The calculation alias of a calculation node; empty for other nodes.
        /// </summary>
        public string calculation
        {
            get { return (m_Type == FilterType.CALCULATION) ? m_Text : string.Empty; }
        }

        public FilterType TypeOfFilter
        {
            get { return m_Type; }
        }

        public FilterTree.FilterDataType SQLDataType
        {
            get { return m_DataType; }
        }

        public string OperatorString { get; set; }

        public FilterRightHandSide RightHandSide { get; set; }

        /// <summary>
        /// False compares character values in upper case.
        /// </summary>
        public bool IsCaseSensitive { get; set; }

        /// <summary>
        /// Writes the condition in parentheses.
        /// </summary>
        public bool AutoSurroundQueryExpressionsInParentheses { get; set; }

        public FilterNode GroupParent
        {
            get { return m_GroupParent; }
        }

        public FilterNode ChildGroupNode
        {
            get { return m_ChildGroupNode; }
        }

        public FilterNode SiblingNode
        {
            get { return (m_NextLink == null) ? null : m_NextLink.Node; }
        }

        public FilterLink NextSiblingLink
        {
            get { return m_NextLink; }
        }

        internal ArrayList Items
        {
            get { return (RightHandSide == null) ? s_NoItems : RightHandSide.Items; }
        }

        internal bool UsesCalculation(string alias)
        {
            if (m_Type == FilterType.CALCULATION && FilterTree.SameAlias(m_Text, alias))
            {
                return true;
            }
            foreach (FilterRightHandSideItem item in Items)
            {
                if (item.RightHandSideType == RHSType.CALCULATION && FilterTree.SameAlias(item.Expression, alias))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes this a condition on another column.
        /// </summary>
        public void ReplaceColumn(string table, string column, FilterTree.FilterDataType dataType)
        {
            m_Type = FilterType.COLUMN;
            m_Table = table ?? string.Empty;
            m_Column = column ?? string.Empty;
            m_Text = string.Empty;
            m_DataType = dataType;
        }

        /// <summary>
        /// Replaces the text oldValue by newValue in the expression text and in the values.
        /// Returns whether anything changed.
        /// </summary>
        public bool ReplaceValue(string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(oldValue))
            {
                return false;
            }
            bool changed = false;
            if (m_Type == FilterType.EXPRESSION && m_Text.Contains(oldValue))
            {
                m_Text = m_Text.Replace(oldValue, newValue);
                changed = true;
            }
            foreach (FilterRightHandSideItem item in Items)
            {
                if (item.Expression.Contains(oldValue))
                {
                    item.SetExpression(item.Expression.Replace(oldValue, newValue));
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// The SQL text of this condition, or of this group in parentheses; empty when there is
        /// nothing to write.
        /// </summary>
        public string FilterString(bool explicitPassthrough)
        {
            if (m_Type == FilterType.GROUP)
            {
                string inner = FilterTree.ChainSQL(m_ChildGroupNode, explicitPassthrough, false);
                return (inner.Length == 0) ? inner : "(" + inner + ")";
            }
            string text = ConditionSQL(explicitPassthrough);
            if (AutoSurroundQueryExpressionsInParentheses && text.Length > 0)
            {
                text = "(" + text + ")";
            }
            return text;
        }

        private string ConditionSQL(bool explicitPassthrough)
        {
            string op = (OperatorString ?? string.Empty).Trim();
            string upOp = op.ToUpperInvariant();
            if (upOp.StartsWith("NOT IS "))
            {
                // "NOT IS MISSING", as the older filters write a negated IS, is "IS NOT MISSING".
                op = "IS NOT " + op.Substring(7).Trim();
                upOp = op.ToUpperInvariant();
            }

            string lhs;
            switch (m_Type)
            {
                case FilterType.EXPRESSION:
                    lhs = m_Text;
                    break;
                case FilterType.CALCULATION:
                    lhs = Callback(null);
                    if (string.IsNullOrEmpty(lhs))
                    {
                        lhs = "CALCULATED " + Identifier(m_Text, explicitPassthrough);
                    }
                    break;
                default:
                    lhs = Identifier(m_Column, explicitPassthrough);
                    if (m_Table.Length > 0)
                    {
                        lhs = Identifier(m_Table, explicitPassthrough) + "." + lhs;
                    }
                    break;
            }
            if (op.Length == 0)
            {
                return lhs;
            }

            ArrayList items = Items;
            FilterRightHandSide.RHSNum num = (RightHandSide == null)
                ? FilterRightHandSide.RHSNum.rhsNoValue : RightHandSide.RightHandSideNumberOfValues;
            if (items.Count == 0 || num == FilterRightHandSide.RHSNum.rhsNoValue || upOp.StartsWith("IS "))
            {
                return lhs + " " + op;
            }

            bool upcase = !IsCaseSensitive && IsCharacter && m_Type != FilterType.EXPRESSION;
            string upFunction = explicitPassthrough ? "UPPER" : "UPCASE";
            string[] values = new string[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                values[i] = ValueSQL((FilterRightHandSideItem)items[i], explicitPassthrough);
                if (upcase)
                {
                    values[i] = string.Format("{0}({1})", upFunction, values[i]);
                }
            }
            if (upcase)
            {
                lhs = string.Format("{0}({1})", upFunction, lhs);
            }

            string rhs;
            if (upOp.EndsWith("IN") || num == FilterRightHandSide.RHSNum.rhsMultipleValue)
            {
                rhs = "(" + string.Join(", ", values) + ")";
            }
            else if ((upOp.EndsWith("BETWEEN") || num == FilterRightHandSide.RHSNum.rhsTwoValues) && values.Length > 1)
            {
                rhs = values[0] + " AND " + values[1];
            }
            else
            {
                rhs = values[0];
            }
            return lhs + " " + op + " " + rhs;
        }

        /// <summary>
        /// The tree's callback text for the item, else the item's own text; a character value is
        /// quoted when the item asks for quotes (double quotes for a macro variable or prompt, so
        /// that it resolves).
        /// </summary>
        private string ValueSQL(FilterRightHandSideItem item, bool explicitPassthrough)
        {
            string value = Callback(item);
            if (string.IsNullOrEmpty(value))
            {
                value = (item.RightHandSideType == RHSType.CALCULATION)
                    ? "CALCULATED " + Identifier(item.Expression, explicitPassthrough)
                    : item.Expression;
            }
            if (item.AddQuotes && IsCharacter && item.RightHandSideType != RHSType.CALCULATION)
            {
                char quote = (item.RightHandSideType == RHSType.EXPRESSION) ? '\'' : '"';
                value = UtilityFunctions.QuoteString(value, quote);
            }
            return value;
        }

        private string Callback(FilterRightHandSideItem item)
        {
            return (m_Tree == null || m_Tree.SQLCallback == null) ? null : m_Tree.SQLCallback(this, item);
        }

        /// <summary>
        /// Character columns, and calculations and expressions of no known type (a character
        /// calculation's filter is DATATYPE_INVALID).
        /// </summary>
        private bool IsCharacter
        {
            get
            {
                return m_DataType == FilterTree.FilterDataType.DATATYPE_CHARACTER
                    || m_DataType == FilterTree.FilterDataType.DATATYPE_INVALID;
            }
        }

        private string Identifier(string name, bool explicitPassthrough)
        {
            if (explicitPassthrough)
            {
                return FilterTree.QuoteIdentifierForExplicitPassthrough(name, (m_Tree == null) ? null : m_Tree.Engine);
            }
            return UtilityFunctions.GARRETRAValidLiteral(name);
        }

        internal void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteStartElement(NODE_TAG);
            xWriter.WriteElementString(TYPE_TAG, m_Type.ToString());
            if (m_NextLink != null)
            {
                xWriter.WriteElementString(LINK_TAG, m_NextLink.FilterLinkType.ToString());
            }
            if (m_Type == FilterType.GROUP)
            {
                xWriter.WriteStartElement(GROUP_TAG);
                for (FilterNode child = m_ChildGroupNode; child != null; child = child.SiblingNode)
                {
                    child.WriteSerializationString(xWriter);
                }
                xWriter.WriteEndElement();
            }
            else
            {
                if (m_Type == FilterType.COLUMN)
                {
                    xWriter.WriteElementString(TABLE_TAG, m_Table);
                    xWriter.WriteElementString(COLUMN_TAG, m_Column);
                }
                else
                {
                    xWriter.WriteElementString((m_Type == FilterType.CALCULATION) ? CALCULATION_TAG : EXPRESSION_TAG, m_Text);
                }
                xWriter.WriteElementString(DATATYPE_TAG, m_DataType.ToString());
                xWriter.WriteElementString(OPERATOR_TAG, OperatorString ?? string.Empty);
                xWriter.WriteElementString(CASE_TAG, IsCaseSensitive.ToString(CultureInfo.InvariantCulture));
                if (RightHandSide != null)
                {
                    xWriter.WriteStartElement(RHS_TAG);
                    RightHandSide.WriteSerializationString(xWriter);
                    xWriter.WriteEndElement();
                }
            }
            xWriter.WriteEndElement();
        }
    }

    /// <summary>
    /// The values a condition compares with: none, one, two (BETWEEN) or many (IN).
    /// </summary>
    public class FilterRightHandSide
    {
        private const string NUMBER_TAG = "NumberOfValues";
        internal const string ITEM_TAG = "Item";

        public enum RHSNum
        {
            rhsNoValue,
            rhsOneValue,
            rhsTwoValues,
            rhsMultipleValue
        }

        private ArrayList m_Items = new ArrayList();

        /// <summary>
        /// A right-hand side with one value and no items yet; it becomes node's right-hand side
        /// when node is not null.
        /// </summary>
        public FilterRightHandSide(FilterNode node)
        {
            RightHandSideNumberOfValues = RHSNum.rhsOneValue;
            if (node != null)
            {
                node.RightHandSide = this;
            }
        }

        /// <summary>
        /// Reads what WriteSerializationString wrote into xNode; it becomes node's right-hand side
        /// when node is not null. Files of every version share this format.
        /// </summary>
        public FilterRightHandSide(XmlNode xNode, FilterNode node, Version egVersion)
            : this(node)
        {
            XmlElement elem = xNode[NUMBER_TAG];
            if (elem != null)
            {
                RightHandSideNumberOfValues = (RHSNum)Enum.Parse(typeof(RHSNum), elem.InnerText, true);
            }
            foreach (XmlNode xChild in xNode.ChildNodes)
            {
                if (xChild.NodeType == XmlNodeType.Element && xChild.Name == ITEM_TAG)
                {
                    m_Items.Add(new FilterRightHandSideItem(xChild));
                }
            }
        }

        public RHSNum RightHandSideNumberOfValues { get; set; }

        internal ArrayList Items
        {
            get { return m_Items; }
        }

        public void AddItem(FilterRightHandSideItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            m_Items.Add(item);
        }

        /// <summary>
        /// Writes the count and the items into the element the caller opened.
        /// </summary>
        public void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(NUMBER_TAG, RightHandSideNumberOfValues.ToString());
            foreach (FilterRightHandSideItem item in m_Items)
            {
                item.WriteSerializationString(xWriter);
            }
        }
    }

    /// <summary>
    /// One value of a right-hand side: its text and how to write it.
    /// </summary>
    public class FilterRightHandSideItem
    {
        private const string TYPE_TAG = "Type";
        private const string QUOTES_TAG = "AddQuotes";
        private const string DATEFORMAT_TAG = "DateFormat";
        private const string EXPRESSION_TAG = "Expression";
        private const string CALCULATION_TAG = "Calculation";

        /// <summary>
        /// How a date value is given: not known (display text such as 15MAR2024), or as a GARRETRA
        /// date, time or datetime number (sdfGARRETRADateTime, also called GARRETRA).
        /// </summary>
        public enum GARRETRADateFormat
        {
            sdfNotKnown,
            sdfGARRETRADateTime,
            GARRETRA = sdfGARRETRADateTime
        }

        private string m_Expression = string.Empty;

        /// <summary>
        /// An empty value written as typed text; it is added to rhs when rhs is not null.
        /// </summary>
        public FilterRightHandSideItem(FilterRightHandSide rhs)
        {
            RightHandSideType = RHSType.EXPRESSION;
            DateFormat = GARRETRADateFormat.sdfNotKnown;
            if (rhs != null)
            {
                rhs.AddItem(this);
            }
        }

        internal FilterRightHandSideItem(XmlNode xNode)
            : this((FilterRightHandSide)null)
        {
            RightHandSideType = (RHSType)Enum.Parse(typeof(RHSType), xNode[TYPE_TAG].InnerText, true);
            XmlElement elem = xNode[QUOTES_TAG];
            AddQuotes = (elem != null) && Convert.ToBoolean(elem.InnerText, CultureInfo.InvariantCulture);
            elem = xNode[DATEFORMAT_TAG];
            if (elem != null)
            {
                DateFormat = (GARRETRADateFormat)Enum.Parse(typeof(GARRETRADateFormat), elem.InnerText, true);
            }
            SetExpression(FilterNode.ReadText(xNode, (RightHandSideType == RHSType.CALCULATION) ? CALCULATION_TAG : EXPRESSION_TAG));
        }

        /// <summary>
        /// Whether a character value is written in quotes (Expression holds it without them).
        /// </summary>
        public bool AddQuotes { get; set; }

        public RHSType RightHandSideType { get; set; }

        public GARRETRADateFormat DateFormat { get; set; }

        /// <summary>
        /// The value's text; the alias for a calculation.
        /// </summary>
        public string Expression
        {
            get { return m_Expression; }
        }

        public void SetExpression(string expression)
        {
            m_Expression = expression ?? string.Empty;
        }

        /// <summary>
        /// A calculation's alias goes in a Calculation element, as the calculation nodes' does.
        /// </summary>
        internal void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteStartElement(FilterRightHandSide.ITEM_TAG);
            xWriter.WriteElementString(TYPE_TAG, RightHandSideType.ToString());
            xWriter.WriteElementString(QUOTES_TAG, AddQuotes.ToString(CultureInfo.InvariantCulture));
            xWriter.WriteElementString(DATEFORMAT_TAG, DateFormat.ToString());
            xWriter.WriteElementString((RightHandSideType == RHSType.CALCULATION) ? CALCULATION_TAG : EXPRESSION_TAG, m_Expression);
            xWriter.WriteEndElement();
        }
    }

    /// <summary>
    /// The display text of a date, time or datetime value. GARRETRA dates count days from
    /// 1 January 1960, datetimes seconds from that midnight, times seconds from midnight.
    /// </summary>
    public class FilterValueDate
    {
        public enum InputFormat
        {
            GARRETRA,
            DATE,
            TIME
        }

        private readonly double m_Value;
        private readonly InputFormat m_Format;
        private readonly ColumnType m_Type;

        /// <summary>
        /// value is a GARRETRA date for InputFormat.DATE, a time for TIME, and for GARRETRA the
        /// GARRETRA value of type (a date for Date, otherwise seconds).
        /// </summary>
        public FilterValueDate(double value, InputFormat format, ColumnType type)
        {
            m_Value = value;
            m_Format = format;
            m_Type = type;
        }

        /// <summary>
        /// DATE9. (15MAR2024), DATETIME (15MAR2024:10:30:00) or TIME (10:30:00) form, by the
        /// column type, or by the input format when the type is none of these; "." for a missing
        /// value.
        /// </summary>
        public string ToStringForDisplay()
        {
            if (double.IsNaN(m_Value) || double.IsInfinity(m_Value))
            {
                return ".";
            }
            bool inDays = m_Format == InputFormat.DATE || (m_Format == InputFormat.GARRETRA && m_Type == ColumnType.Date);
            double seconds = Math.Floor(inDays ? m_Value * 86400 : m_Value);
            ColumnType shown = m_Type;
            if (shown != ColumnType.Date && shown != ColumnType.Time && shown != ColumnType.DateTime)
            {
                shown = (m_Format == InputFormat.DATE) ? ColumnType.Date
                    : (m_Format == InputFormat.TIME) ? ColumnType.Time : ColumnType.DateTime;
            }
            if (shown == ColumnType.Time)
            {
                return UtilityFunctions.TimeText(seconds);
            }
            try
            {
                return (shown == ColumnType.Date) ? UtilityFunctions.DateText(seconds / 86400) : UtilityFunctions.DateTimeText(seconds);
            }
            catch (ArgumentOutOfRangeException)
            {
                return m_Value.ToString("R", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// The display text of a number (Numeric or Double column).
    /// </summary>
    public class FilterValueNumeric
    {
        private readonly double m_Value;

        public FilterValueNumeric(double value, ColumnType type)
        {
            m_Value = value;
        }

        /// <summary>
        /// The shortest text that reads back as the same number (invariant culture); "." for a
        /// missing value.
        /// </summary>
        public string ToStringForDisplay()
        {
            return double.IsNaN(m_Value) ? "." : m_Value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
