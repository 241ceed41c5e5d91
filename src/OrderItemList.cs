using System;
using System.Collections.Generic;
using System.Xml;
using GARRETRA.Shared;

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// <see cref="OrderItemList"/> - state and behavior from the query order/sort node
    /// </summary>
    internal class OrderItemList
    {
        #region member variables and constructors

        private const string ORDERITEM_TAG = "OrderItem";

        /// <summary>
        /// The order items
        /// </summary>
        private List<OrderItem> m_lstOIs;

        /// <summary>
        /// Create an empty <see cref="OrderItemList"/>
        /// </summary>
        public OrderItemList()
        {
            this.m_lstOIs = new List<OrderItem>();
        }

        /// <summary>
        /// Create <see cref="OrderItemList"/> from serialized <see cref="XmlNode"/>
        /// </summary>
        /// <param name="xNode">Serialized node</param>
        /// <param name="qm"> </param>
        public OrderItemList(XmlNode xNode, EGQueryModel qm, double dwVer)
        {
            // Every child node is read as one OrderItem; the saved Index values are kept as they
            // are and are not renumbered.
            var c = 0;
            if (xNode.ChildNodes != null)
            {
                c = xNode.ChildNodes.Count;
            }

            this.m_lstOIs = new List<OrderItem>();
            for (var i = 0; i < c; i++)
            {
                var oi = new OrderItem(xNode.ChildNodes[i], qm, dwVer);

                this.m_lstOIs.Add(oi);
            }
        }

        #endregion member variables and constructors

        #region Internal Methods

        /// <summary>
        /// Rebuild the indexes after an order, delete
        /// </summary>
        private void resetIndexes()
        {
            // Renumber to 1..Count; for example three items become indexes 1, 2 and 3.
            for (var i = 0; i < m_lstOIs.Count; i++)
            {
                m_lstOIs[i].Index = i + 1;
            }
        }

        /// <summary>
        /// Add a new order item
        /// </summary>
        /// <param name="oi">The order item</param>
        public void AddOrderItem(OrderItem oi)
        {
            if (oi == null)
            {
                throw new ArgumentNullException(ORDERITEM_TAG, "OrderItem cannot be null");
            }

            foreach (var oj in this.m_lstOIs)
            {
                //if the new one is a column type, then check all the columns for the given table
                if (oi.OrderItemColumn.Length > 0 && oi.OrderItemColumn == oj.OrderItemColumn)
                {
                    if (oi.SortTable != null && oj.SortTable != null && oi.SortTable.CodeName == oj.SortTable.CodeName)
                    {
                        throw new ArgumentException("Column already exists as Order Item", ORDERITEM_TAG);
                    }
                }
                else if (oi.calculation != null && ReferenceEquals(oi.calculation, oj.calculation))
                {
                    //if the calculation is the same for an existing item, throw
                    throw new ArgumentException("Calculation already exists as Order Item", ORDERITEM_TAG);
                }
            }

            var nIndex = oi.Index;
            // Index -1 means append; for example, with 2 items the new item gets index 3.
            if (nIndex == -1)
            {
                nIndex = m_lstOIs.Count + 1;
                oi.Index = nIndex;
            }

            // Valid indexes run from 1 to Count + 1; an index 0 or one past the end throws.
            if ((nIndex < 1) || (nIndex > m_lstOIs.Count + 1))
            {
                throw new InvalidOperationException("Invalid Index");
            }

            // Insert at the 1-based position and then renumber everything after it.
            m_lstOIs.Insert(nIndex - 1, oi);
            resetIndexes();
        }

        /// <summary>
        /// Remove all order items
        /// </summary>
        public void ClearOrderItems()
        {
            m_lstOIs.Clear();
        }

        /// <summary>
        /// Delete the input order item
        /// </summary>
        /// <param name="oi"></param>
        public void DeleteOrderItem(OrderItem oi)
        {
            // An item not in the list is ignored and the indexes are left alone.
            if (m_lstOIs.Contains(oi))
            {
                m_lstOIs.Remove(oi);
                resetIndexes();
            }
        }

        /// <summary>
        /// Delete the order items based on the input table
        /// </summary>
        /// <param name="t"></param>
        public void DeleteOrderItems(Table t)
        {
            // Walk backwards so the removals done by DeleteOrderItem do not skip items.
            for (var i = m_lstOIs.Count - 1; i >= 0; i--)
            {
                var oi = m_lstOIs[i];
                if (ReferenceEquals(oi.SortTable, t))
                {
                    DeleteOrderItem(oi);
                }
            }
        }

        /// <summary>
        /// Delete an OrderItem based on the input calculation
        /// </summary>
        /// <param name="calc"></param>
        public void DeleteOrderItems(Calculation calc)
        {
            for (var i = m_lstOIs.Count - 1; i >= 0; i--)
            {
                var oi = m_lstOIs[i];
                if (ReferenceEquals(oi.calculation, calc))
                {
                    DeleteOrderItem(oi);
                }
            }
        }

        /// <summary>
        /// Is the input calculation referenced in an order by?
        /// </summary>
        /// <param name="calc"></param>
        /// <returns></returns>
        public bool IsCalculationUsed(Calculation calc)
        {
            // Always returns false; no order item is checked.
            return false;
        }

        public int GetCount()
        {
            return m_lstOIs.Count;
        }

        public bool IsOrderItemInList(OrderItem oi)
        {
            return m_lstOIs.Contains(oi);
        }

        public OrderItem GetOrderItem(string id)
        {
            OrderItem item = null;
            foreach (OrderItem oi in m_lstOIs)
            {
                if (oi.ID == id)
                {
                    item = oi;
                    break;
                }
            }
            return item;
        }

        /// <summary>
        /// Returns a shallow copy in an ArrayList; the items themselves are shared.
        /// </summary>
        public System.Collections.ArrayList GetOrderItems()
        {
            return new System.Collections.ArrayList(m_lstOIs);
        }

        /// <summary>
        /// Internal use only for undoing
        /// </summary>
        /// <param name="nPos"></param>
        /// <param name="oi"></param>
        internal void InternalInsertOrderItem(int nPos, OrderItem oi)
        {
            // nPos must lie in 0..Count, where Count appends at the end; duplicates are skipped and
            // the indexes are not renumbered.
            if (nPos >= 0 && nPos <= m_lstOIs.Count)
            {
                if (!m_lstOIs.Contains(oi))
                {
                    m_lstOIs.Insert(nPos, oi);
                }
            }
        }

        /// <summary>
        /// Internal use only for undoing
        /// </summary>
        /// <param name="oi"></param>
        internal void InternalRemoveOrderItem(OrderItem oi)
        {
            if (m_lstOIs.Contains(oi))
            {
                m_lstOIs.Remove(oi);
            }
        }

        /// <summary>
        /// Internal use only for undoing
        /// </summary>
        /// <param name="oi"></param>
        internal void InternalAddOrderItem(OrderItem oi)
        {
            if (!m_lstOIs.Contains(oi))
            {
                m_lstOIs.Add(oi);
            }
        }

        /// <summary>
        /// Write object state to xml
        /// </summary>
        internal void WriteSerializationString(XmlTextWriter xWriter)
        {
            if (m_lstOIs != null && m_lstOIs.Count > 0)
            {
                foreach (var oi in m_lstOIs)
                {
                    xWriter.WriteStartElement(ORDERITEM_TAG);
                    oi.WriteSerializationString(xWriter);
                    xWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Works like JoinList.CanChangeTable: the column must exist in newTable with the same
        /// ColGroup when curTable also has it. A calculation item whose SortTable is null is
        /// skipped.
        /// </summary>
        internal bool CanChangeTable(Table curTable, Table newTable)
        {
            var bOK = true;
            if (m_lstOIs.Count > 0)
            {
                foreach (var item in m_lstOIs)
                {
                    if (ReferenceEquals(item.SortTable, curTable))
                    {
                        bOK = false;
                        var colName = item.OrderItemColumn;
                        // A calculation item that points at curTable has an empty column name, so
                        // it is looked up as "".
                        var nDot = colName.IndexOf(".");
                        if (nDot >= 0)
                        {
                            colName = colName.Substring(nDot + 1);
                        }

                        var newInfo = newTable.GetColumnInfo(colName);

                        if (newInfo != null)
                        {
                            // we know we have this column in the new table so see if the type match
                            bOK = true;
                            var nColOld = ColumnType.None;
                            var oldInfo = curTable.GetColumnInfo(colName);
                            if (oldInfo != null)
                            {
                                bOK = false;
                                nColOld = oldInfo.ColGroup;
                                // check if column types match
                                if (newInfo.ColGroup == nColOld)
                                {
                                    bOK = true;
                                }
                            }
                        }
                    }
                    if (bOK == false)
                    {
                        break;
                    }
                }
            }
            return bOK;
        }

        #endregion Internal Methods
    }
}
