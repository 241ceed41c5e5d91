/*
 * Holds the group-by part of a query: GroupItem records what one grouping refers to (a
 * calculation, a column or a result item), and GroupByCollection keeps those items in order. Both
 * read from and write to XML. The collection reads each child node as one item and wraps each item
 * in a GroupByItem element on output, while each item writes its GroupType and the IDs or names
 * needed to find its target again. A column item may keep only a table and a column name, and the
 * Base getter looks the column up on first use and caches it. The collection also updates or
 * prunes items when tables, calculations or result items in the query change.
 */
using System;
using System.Xml;
using System.Collections;

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// Ordered list of GroupItem objects. The list order is the order in which items are
    /// serialized, and positions given to AddGroupItem count from 1.
    /// </summary>
    internal class GroupByCollection : ICollection
    {
        #region Xml Tags
        private const string GROUPBYITEM_TAG = "GroupByItem";
        #endregion
        /// <summary>
        /// Backing list that every member works on. Both constructors create it, so it is never
        /// null afterwards.
        /// </summary>
        ArrayList m_lstGroupItems;
        public GroupByCollection()
        {
            m_lstGroupItems = new ArrayList();
        }
        /// <summary>
        /// Builds one GroupItem from every child node, whatever the element's name, so a node with
        /// no children gives an empty collection. dwXMLVersion is passed on so that each item can
        /// read either the older or the current format.
        /// </summary>
        public GroupByCollection(XmlNode xNode, EGQueryModel qm, double dwXMLVersion)
        {
            int cntCh = 0;
            if (xNode.ChildNodes != null)
            {
                cntCh = xNode.ChildNodes.Count;
            }

            // Capacity is preset to the child count only to avoid regrowing the list while items
            // are added.
            m_lstGroupItems = new ArrayList(cntCh);
            for (int iCtr = 0; iCtr < cntCh; iCtr++)
            {
                GroupItem gi = new GroupItem(xNode.ChildNodes[iCtr], qm, dwXMLVersion);
                m_lstGroupItems.Add(gi);
            }
        }
        /// <summary>
        /// ndx counts from 1, and a value past the end appends. With 3 items, ndx 5 adds the item
        /// as the fourth, while ndx 2 inserts it at index 1 and shifts the rest right. A null item
        /// throws ArgumentNullException, and ndx of 0 or less throws ArgumentException. An item
        /// already in the list (ArrayList.Contains, which uses Equals) is rejected instead of being
        /// added twice.
        /// </summary>
        public void AddGroupItem(GroupItem gr, int ndx)
        {
            if (gr == null)
            {
                throw new ArgumentNullException("GroupItem", "GroupItem cannot be null ");
            }
            else
            {
                if (!m_lstGroupItems.Contains(gr))
                {
                    if (ndx <= 0)
                        throw new ArgumentException("Position to add at must be > 0", "ndx");

                    if (m_lstGroupItems.Count < ndx)
                        m_lstGroupItems.Add(gr);
                    else
                        m_lstGroupItems.Insert(ndx - 1, gr);

                    return;
                }

                else
                    throw new ArgumentException("Collection already contains this group", "gr");
            }
        }
        public void ClearGroupItems()
        {
            m_lstGroupItems.Clear();
        }
        /// <summary>
        /// Returns a shallow copy. Callers can add to or remove from the copy without touching this
        /// collection, but the GroupItem objects themselves are shared.
        /// </summary>
        public ArrayList GetGroupItems()
        {
            return (ArrayList)m_lstGroupItems.Clone();
        }
        /// <summary>
        /// Returns false when the item is not present, so callers can tell whether anything was
        /// removed.
        /// </summary>
        public bool RemoveGroupItem(GroupItem gr)
        {
            bool retVal = false;

            if (m_lstGroupItems.Contains(gr))
            {
                m_lstGroupItems.Remove(gr);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Walks backwards so that removing an entry does not shift entries still to be checked.
        /// Matching uses each item's Table property, which for column items may trigger the lazy
        /// column lookup in Base.
        /// </summary>
        public void RemoveGroupItems(Table t)
        {
            for (int i = m_lstGroupItems.Count - 1; i >= 0; i--)
            {
                GroupItem gi = (GroupItem)m_lstGroupItems[i];
                if (gi.Table == t)
                {
                    m_lstGroupItems.Remove(gi);
                }
            }
        }

        public bool IsGroupInList(GroupItem gr)
        {
            return m_lstGroupItems.Contains(gr);

        }
        /// <summary>
        /// Writes one GroupByItem element per item, in list order, with the item's own fields as
        /// its children. Nothing is written for an empty list. This is the shape the XML-reading
        /// constructor expects.
        /// </summary>
        internal void WriteSerializationString(System.Xml.XmlTextWriter xWriter)
        {
            if (m_lstGroupItems != null)
            {
                if (m_lstGroupItems.Count > 0)
                {
                    foreach (GroupItem gi in m_lstGroupItems)
                    {
                        xWriter.WriteStartElement(GROUPBYITEM_TAG);
                        gi.WriteSerializationString(xWriter);
                        xWriter.WriteEndElement();
                    }

                }
            }
        }

        /// <summary>
        /// Tells whether every column grouped on curTable can be remapped to newTable. Each such
        /// item needs a column of the same name in newTable with the same ColGroup. retVal is set
        /// to false before the lookup and set back to true only on a match, and the loop stops at
        /// the first item that fails. Items on other tables, items with no column info, and an
        /// empty list all leave the result true.
        /// </summary>
        internal bool CanChangeTable(Table curTable, Table newTable)
        {
            bool retVal = true;
            if (m_lstGroupItems.Count > 0)
            {
                foreach (GroupItem gi in m_lstGroupItems)
                {
                    if (gi.Table == curTable)
                    {
                        QMColumnInfo ci = gi.ColumnInfo;
                        if (ci != null)
                        {
                            retVal = false;
                            QMColumnInfo ciNew = newTable.GetColumnInfo(ci.Name);
                            if (ciNew != null)
                            {
                                if (ciNew.ColGroup == ci.ColGroup)
                                {
                                    retVal = true;
                                }
                            }
                        }
                    }

                    if (!retVal)
                        break;
                }
            }

            return retVal;

        }
        /// <summary>
        /// Removes the first calculation item whose Base is the given calculation. The break right
        /// after Remove stops the foreach before it reads the changed list again, so at most one
        /// item is removed.
        /// </summary>
        internal void DeleteCalculation(Calculation c)
        {
            foreach (GroupItem gi in m_lstGroupItems)
            {
                if (gi.groupType == GroupItem.GroupType.CALCULATION)
                {
                    if (gi.Base is Calculation)
                    {
                        Calculation c1 = (Calculation)gi.Base;
                        if (c == c1)
                        {
                            m_lstGroupItems.Remove(gi);
                            break;
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Keeps items that grouped on a deleted result item by pointing them at what that result
        /// item was built from. Computed or aggregate result items give their calculation, and
        /// column result items give their column. SetBase also switches the item's type to match.
        /// Other result item types are left as they are, and nothing is removed from the list.
        /// </summary>
        internal void DeleteResultItem(ResultItem ri)
        {
            foreach (GroupItem gi in m_lstGroupItems)
            {
                if (gi.groupType == GroupItem.GroupType.RESULTITEM)
                {
                    if (gi.Base == ri)
                    {
                        if (ri.RIType == ResultItem.ResultItemType.COMPUTED ||
                            ri.RIType == ResultItem.ResultItemType.AGGREGATE)
                        {
                            gi.SetBase(ri.calculation);
                        }
                        else if (ri.RIType == ResultItem.ResultItemType.COLUMN)
                        {
                            gi.SetBase(ri.ColumnInfo);
                        }

                    }

                }

            }
        }
        #region ICollection Members

        /// <summary>
        /// The ICollection members pass straight through to the backing ArrayList.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            m_lstGroupItems.CopyTo(array, index);
        }

        public int Count
        {
            get
            {
                return m_lstGroupItems.Count;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return m_lstGroupItems.IsSynchronized;
            }
        }

        public object SyncRoot
        {
            get
            {
                return m_lstGroupItems.SyncRoot;
            }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Enumerates the live list, so changing the collection during a foreach over it makes the
        /// enumerator throw.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return m_lstGroupItems.GetEnumerator();
        }

        #endregion
    }

    /// <summary>
    /// One grouping term of the query. m_Type says which of three kinds of object m_Base holds.
    /// m_Table and m_strColName let a column item be stored, and found again, by table and column
    /// name.
    /// </summary>
    public class GroupItem
    {
        public enum GroupType
        {
            COLUMN = 0,
            CALCULATION = 1,
            RESULTITEM = 2
        }
        #region Xml Tags
        private const string EXPRESSION_TAG = "Expression";
        private const string GROUPTYPE_TAG = "GroupType";
        private const string CALCID_TAG = "CalculationID";
        private const string TABLEID_TAG = "TableID";
        private const string COLNAME_TAG = "Colname";
        private const string ALIAS_TAG = "Alias";
        #endregion
        /// <summary>
        /// Target of the grouping. For a column item read from XML it starts null, and Base fills
        /// it in on demand.
        /// </summary>
        private object m_Base;
        private GroupType m_Type;

        /// <summary>
        /// Table and column name of a column item. They remain when ReplaceColumn clears m_Base,
        /// and they are what gets serialized.
        /// </summary>
        private Table m_Table;
        private string m_strColName = string.Empty;

        /// <summary>
        /// Picks the type from the runtime class of the object; anything other than a Calculation,
        /// QMColumnInfo or ResultItem throws. For a column, m_Table stays null here, and
        /// serialization then reads the table and name from Base.
        /// </summary>
        public GroupItem(object BaseObject)
        {
            m_Base = BaseObject;
            if (BaseObject is Calculation)
            {
                m_Type = GroupType.CALCULATION;
            }
            else if (BaseObject is QMColumnInfo)
            {
                m_Type = GroupType.COLUMN;
            }
            else if (BaseObject is ResultItem)
            {
                m_Type = GroupType.RESULTITEM;
            }
            else
            {
                throw new ArgumentException("Illegal Base Object", "BaseObject");
            }
        }


        /// <summary>
        /// Reads one item. Files below version 4 hold a SQL expression that the query model maps
        /// back to an object. Newer files hold a GroupType element plus the IDs or names that type
        /// needs. If the expected elements are absent, the item keeps its defaults: a null base and
        /// type COLUMN, the enum's zero value.
        /// </summary>
        public GroupItem(XmlNode xNode, EGQueryModel qm, double dwXMLVersion)
        {
            if (dwXMLVersion < 4)
            {
                //Older versions serialized the GroupBy items as Xml sql Expressions
                //These are converted on the fly to the current serialization
                System.Xml.XmlNode xExp = xNode[EXPRESSION_TAG];
                if (xExp != null)
                {
                    SQLExpression sqlExp = new SQLExpression(xExp);
                    // If the expression maps to nothing, m_Base stays null and the type stays at
                    // its default.
                    m_Base = qm.GetGroupItemBase(sqlExp);
                    if (m_Base != null)
                    {
                        if (m_Base is ResultItem)
                            m_Type = GroupType.RESULTITEM;
                        else if (m_Base is QMColumnInfo)
                        {
                            // A column target also fills m_Table and m_strColName, so the item is
                            // written back in the newer form.
                            m_Type = GroupType.COLUMN;
                            m_Table = ((QMColumnInfo)m_Base).Table;
                            m_strColName = ((QMColumnInfo)m_Base).Name;
                        }
                        else if (m_Base is Calculation)
                            m_Type = GroupType.CALCULATION;
                    }
                }
            }
            else
            {
                XmlNode xGroup = xNode[GROUPTYPE_TAG];
                if (xGroup != null)
                {
                    // Parses the type name case-insensitively, in the form
                    // WriteSerializationString writes it. Text that is not a GroupType name makes
                    // Enum.Parse throw.
                    m_Type = (GroupType)Enum.Parse(typeof(GroupType), xGroup.InnerText, true);

                    switch (m_Type)
                    {
                        // Only the table and column name are stored here, and m_Base stays null
                        // until the Base getter resolves it. A column that is missing from the
                        // table therefore shows up later as a null Base, not as an error here.
                        case GroupType.COLUMN:
                            xGroup = xNode[TABLEID_TAG];
                            if (xGroup != null)
                            {

                                m_Table = qm.GetTable(xGroup.InnerText);
                            }

                            xGroup = xNode[COLNAME_TAG];
                            if (xGroup != null)
                            {
                                m_strColName = xGroup.InnerText;
                            }
                            break;
                        case GroupType.CALCULATION:
                            xGroup = xNode[CALCID_TAG];
                            if (xGroup != null)
                            {
                                m_Base = qm.GetCalculation(xGroup.InnerText);
                            }
                            break;
                        case GroupType.RESULTITEM:
                            //First check if this is a calcid


                            xGroup = xNode[CALCID_TAG];
                            if (xGroup != null)
                            {
                                // A CalculationID element marks a computed result item, matching
                                // how WriteSerializationString writes one.
                                m_Base = qm.CalculationResultItem(qm.GetCalculation(xGroup.InnerText));
                            }
                            else
                            {
                                //Get the table
                                xGroup = xNode[TABLEID_TAG];
                                string strTableID = xGroup.InnerText;

                                //Get the ColumnName
                                xGroup = xNode[COLNAME_TAG];

                                string strColName = xGroup.InnerText;

                                //Get the Alias
                                xGroup = xNode[ALIAS_TAG];
                                string strAlias = string.Empty;
                                if (xGroup != null)
                                {
                                    strAlias = xGroup.InnerText;
                                }

                                // With an alias, the alias is tried first and the column name is
                                // the fallback. Without one, the column name is tried and then
                                // also used as an alias. For example, table T, column AMT and
                                // alias Total looks for alias Total on T, then for column AMT.
                                if (strAlias.Length > 0)
                                {
                                    //Find the ResultItem by Alias
                                    m_Base = qm.GetResultItemFromAlias(strTableID, strAlias);
                                    if (m_Base == null)
                                    {
                                        //Find by column
                                        m_Base = qm.GetResultItemFromColumn(strTableID, strColName);

                                    }
                                }
                                else
                                {
                                    //Find the ResultItem by Column
                                    m_Base = qm.GetResultItemFromColumn(strTableID, strColName);
                                    if (m_Base == null)
                                    {
                                        //Find by alias
                                        m_Base = qm.GetResultItemFromAlias(strTableID, strColName);

                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the child elements of one GroupByItem; the collection writes the enclosing
        /// element. The type comes first, then the calculation ID for a calculation, the table ID
        /// and column name for a column, and for a result item either the calculation ID (computed)
        /// or the table ID, column name and alias.
        /// </summary>
        internal void WriteSerializationString(System.Xml.XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(GROUPTYPE_TAG, m_Type.ToString());
            switch (m_Type)
            {
                case GroupType.CALCULATION:
                    Calculation c = this.Base as Calculation;
                    if (c != null)
                    {
                        xWriter.WriteElementString(CALCID_TAG, c.ID);
                    }
                    break;
                case GroupType.COLUMN:
                    //Use the TableID instead of the alias so that it will work in views too
                    if (m_Table == null)
                    {
                        // With no stored table (an item built from a QMColumnInfo by the object
                        // constructor), Base returns m_Base unchanged, so the column's own table
                        // ID and name are written.
                        QMColumnInfo ci = this.Base as QMColumnInfo;
                        if (ci != null)
                        {
                            xWriter.WriteElementString(TABLEID_TAG, ci.Table.ID);
                            xWriter.WriteElementString(COLNAME_TAG, ci.Name);

                        }

                    }
                    else
                    {
                        xWriter.WriteElementString(TABLEID_TAG, m_Table.ID);
                        xWriter.WriteElementString(COLNAME_TAG, m_strColName);
                    }

                    break;
                case GroupType.RESULTITEM:
                    ResultItem ri = this.Base as ResultItem;
                    if (ri != null)
                    {
                        if (ri.IsComputed)
	    	            {
		    	            xWriter.WriteElementString(CALCID_TAG, ri.calculation.ID);
                            // Leaves the switch after the calculation ID, so no table or column
                            // elements follow. When reading, the constructor checks for
                            // CalculationID first.
                            break;
                        }
                        //Use the TableID instead of the alias so that it will work in views too
                        xWriter.WriteElementString(TABLEID_TAG, ri.table.ID);
                        xWriter.WriteElementString(COLNAME_TAG, ri.ColumnName);
                        xWriter.WriteElementString(ALIAS_TAG, ri.Alias);

                    }

                    break;

            }
        }
        /// <summary>
        /// Repoints the item and resets its type to match the new object, as the object constructor
        /// does. For a column it also stores the table and column name, so that Base, Table and
        /// serialization agree. Any other object throws and leaves the item unchanged.
        /// </summary>
        internal void SetBase(object obj)
        {
            if (obj is Calculation)
            {
                this.m_Base = obj;
                m_Type = GroupType.CALCULATION;
            }
            else if (obj is QMColumnInfo)
            {
                this.m_Base = obj;
                m_Type = GroupType.COLUMN;
                m_Table = ((QMColumnInfo)m_Base).Table;
                m_strColName = ((QMColumnInfo)m_Base).Name;
            }
            else if (obj is ResultItem)
            {
                this.m_Base = obj;
                m_Type = GroupType.RESULTITEM;
            }
            else
            {
                throw new ArgumentException("Illegal object passed in for base object", "obj");
            }

        }
        /// <summary>
        /// For a column item with no cached target, looks the column up by name on m_Table and
        /// caches it. If that lookup returns null, the next call tries again. Other types return
        /// m_Base as stored, which can be null.
        /// </summary>
        public object Base
        {
            get
            {
                if (m_Base == null && m_Type == GroupType.COLUMN && m_Table != null)
                {
                    m_Base = m_Table.GetColumnInfo(m_strColName);
                }
                return m_Base;
            }
        }
        public GroupType groupType
        {
            get
            {
                return m_Type;
            }
        }
        /// <summary>
        /// Column items go through Base so that a lazily stored column is resolved first, and
        /// result items use the result item's table. Calculations have no table, so they give null.
        /// </summary>
        public Table Table
        {
            get
            {
                Table t = null;
                if (m_Type == GroupType.COLUMN && Base != null)
                {
                    t = ((QMColumnInfo)Base).Table;
                }
                else if (m_Type == GroupType.RESULTITEM && m_Base != null)
                {
                    t = ((ResultItem)m_Base).table;
                }
                return t;
            }
        }
        /// <summary>
        /// Calculation items have no column, so they give null. Result items take the column from
        /// the ResultItem itself.
        /// </summary>
        public QMColumnInfo ColumnInfo
        {
            get
            {
                QMColumnInfo ci = null;
                if (m_Type == GroupType.COLUMN)
                {
                    ci = Base as QMColumnInfo;
                }
                else if (m_Type == GroupType.RESULTITEM)
                {
                    ci = ((ResultItem)m_Base).ColumnInfo;
                }
                return ci;
            }
        }
        /// <summary>
        /// Does nothing unless the item is a column. The cached m_Base is dropped, so Base looks
        /// up the new column.
        /// </summary>
        internal void ReplaceColumn(Table table, string column)
        {
            if (m_Type == GroupType.COLUMN)
            {
                m_Base = null;
                m_Table = table;
                m_strColName = column;
            }
        }

        /// <summary>
        /// Label shown for the item: a calculation's alias, a column's CodeName, or a result item's
        /// alias when it has one, otherwise its column name. Column items resolve through Base
        /// first.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string retVal = string.Empty;
                switch (m_Type)
                {
                    case GroupType.CALCULATION:
                        retVal = ((Calculation)m_Base).Alias;
                        break;
                    case GroupType.COLUMN:
                        retVal = ((QMColumnInfo)Base).CodeName;
                        break;
                    case GroupType.RESULTITEM:
                        ResultItem ri = m_Base as ResultItem;
                        retVal = ri.ColumnName;
                        if (ri.Alias.Length > 0)
                        {
                            retVal = ri.Alias;
                        }
                        break;
                }
                return retVal;
            }
        }
    }
}
