using System;
using System.Collections;
using System.Xml;
using GARRETRA.Shared;

#pragma warning disable IDE1006

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// <see cref="JoinList"/> - a set of joins that define the query and possibly a list Join Operators (SQL, Conditional).
    /// </summary>
    internal class JoinList : ICollection
    {
        #region member variables and constructors
        /// <summary>
        /// The XML tag name
        /// </summary>
        private const string JOINITEM_TAG = "Join";

        /// <summary>
        /// The joins
        /// </summary>
        private ArrayList m_lstJoins;

        /// <summary>
        /// Is this a list of union joins?
        /// </summary>
        private bool m_bIsUnion;

        /// <summary>
        /// Containing <see cref="EGQueryModel"/>
        /// </summary>
        private EGQueryModel m_queryModel;

        /// <summary>
        /// Created JoinGroup linked to the provided <see cref="EGQueryModel"/>
        /// </summary>
        /// <param name="queryModel"></param>
        public JoinList(EGQueryModel queryModel)
        {
            // Starts empty and not a union list; IsUnion only turns true once AddJoin receives a
            // join whose type is JT_UNION.
            this.m_lstJoins = new ArrayList();
            this.m_bIsUnion = false;
            this.m_queryModel = queryModel;
        }

        /// <summary>
        /// Create JoinGroup from XmlNode
        /// </summary>
        /// <param name="xNode">The <see cref="XmlNode"/> to deserialize from</param>
        /// <param name="qm"> The owning <see cref="EGQueryModel"/> </param>
        public JoinList(XmlNode xNode, EGQueryModel qm)
        {
            // Every child node of xNode is read as one Join, in document order, so the list order
            // matches the saved order.
            this.m_queryModel = qm;
            int c = 0;
            // A node with no children gives an empty list rather than an error.
            if (xNode.ChildNodes != null)
            {
                c = xNode.ChildNodes.Count;
            }
            // Joins loaded here are hooked to JoinTypeChanged and set the union flag, as in AddJoin.
            m_lstJoins = new ArrayList(c);
            for (int i = 0; i < c; i++)
            {
                Join join = new Join(xNode.ChildNodes[i], qm);

                this.m_lstJoins.Add(join);
                join.OnJoinTypeChanged += new Join.JoinTypeChangeHandler(JoinTypeChanged);
                m_bIsUnion = m_bIsUnion || join.JoinType == QM_JOINTYPE.JT_UNION;
            }
        }

        #endregion member variables and constructors

        #region Internal Routines

        /// <summary>
        /// Gets the SQL string for the <see cref="QM_JOINOP"/>
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        private string GetOpString(QM_JOINOP op)
        {
            string str = string.Empty;

            // An operator with no case here maps to an empty string, so the condition would have
            // no operator between the two sides.
            switch (op)
            {
                case QM_JOINOP.JOINOP_EQUAL:
                    str = " = ";
                    break;
                case QM_JOINOP.JOINOP_CONTAINS:
                    str = " CONTAINS ";
                    break;
                case QM_JOINOP.JOINOP_GT:
                    str = " > ";
                    break;
                case QM_JOINOP.JOINOP_GTE:
                    str = " >= ";
                    break;
                case QM_JOINOP.JOINOP_LT:
                    str = " < ";
                    break;
                case QM_JOINOP.JOINOP_LTE:
                    str = " <= ";
                    break;
                case QM_JOINOP.JOINOP_NOTEQUAL:
                    // Not-equal is written as "^=" rather than "<>"; every operator string carries
                    // its own surrounding spaces.
                    str = " ^= ";
                    break;
                case QM_JOINOP.JOINOP_SOUNDS:
                    // Sounds-like is written as "=*".
                    str = " =* ";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Add a join to the internal join list
        /// </summary>
        /// <param name="join"></param>
        public void AddJoin(Join join)
        {
            if (join == null)
            {
                // The parameter name given to the exception is the XML tag constant, not the
                // argument name.
                throw new ArgumentNullException(JOINITEM_TAG, "Join cannot be null");
            }
            this.m_lstJoins.Add(join);
            // Subscribe so that a later change of this join's type is copied to the other joins
            // between the same two tables.
            join.OnJoinTypeChanged += new Join.JoinTypeChangeHandler(JoinTypeChanged);
            // The union flag only ever goes from false to true; deleting the last union join does
            // not clear it.
            if (m_bIsUnion == false && join.JoinType == QM_JOINTYPE.JT_UNION)
            {
                m_bIsUnion = true;
            }
            //need to go through the list and see if there are any existing joins
            // for the tables involved. If there are, need to change the type
            // to match the what we are adding as well.
            //not doing this can result in multiple tables added in from clause.
            foreach (Join existingJoin in this.m_lstJoins)
            {
                // Matching is by reference on the same left and right tables, in that direction
                // only; a join with the two tables swapped is not aligned.
                if (!ReferenceEquals(join, existingJoin) && ReferenceEquals(existingJoin.LeftTable, join.LeftTable) &&
                    ReferenceEquals(existingJoin.RightTable, join.RightTable))
                {
                    // The new join's type wins over the types already in the list, so the tables
                    // are not pulled into the FROM clause more than once.
                    existingJoin.JoinType = join.JoinType;
                }
            }
        }

        /// <summary>
        /// Delete the given join from the join list
        /// </summary>
        /// <param name="join"></param>
        /// <returns></returns>
        public bool DeleteJoin(Join join)
        {
            var bRet = false;
            // A join that is not in the list is ignored and returns false, and its handler is left
            // untouched.
            if (m_lstJoins.Contains(join))
            {
                m_lstJoins.Remove(join);
                // Unsubscribing with a new delegate instance works because delegate equality
                // compares the target and the method.
                join.OnJoinTypeChanged -= new Join.JoinTypeChangeHandler(JoinTypeChanged);
                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Deletes any joins for the input table
        /// </summary>
        /// <param name="t"></param>
        public void DeleteJoins(Table t)
        {
            // Walk backwards so removing an item does not shift the indexes still to be visited.
            for (var i = this.m_lstJoins.Count - 1; i >= 0; i--)
            {
                var join = (Join)this.m_lstJoins[i];
                if (ReferenceEquals(join.LeftTable, t) || ReferenceEquals(join.RightTable, t))
                {
                    DeleteJoin(join);
                }
            }
        }

        /// <summary>
        /// Get the condition string for the given join
        /// </summary>
        /// <param name="join"></param>
        /// <param name="bQuote"></param>
        /// <param name="useExplicit"></param>
        /// <returns></returns>
        public string GetConditionString(Join join, bool bQuote, bool useExplicit)
        {
            // A join that is not conditional gives an empty string.
            var str = string.Empty;

            if (join.IsConditionalJoin)
            {
                var strOp = GetOpString(join.JoinOperator);
                var strLeft = string.Empty;
                var strRight = string.Empty;
                var strTable = string.Empty;
                var column = string.Empty;
                var strCond = string.Empty;

                // The alias is preferred over the table name; this assumes Alias is never null,
                // because Length is read directly.
                if (join.LeftTable.Alias.Length > 0)
                {
                    strTable = join.LeftTable.Alias;
                }
                else
                {
                    strTable = join.LeftTable.TableName;
                }

                if (bQuote)
                {
                    // bQuote applies GARRETRAValidLiteral to the table and the column separately,
                    // before any explicit-passthrough quoting.
                    strTable = UtilityFunctions.GARRETRAValidLiteral(strTable);
                }

                column = join.LeftColName;

                if (bQuote)
                {
                    column = UtilityFunctions.GARRETRAValidLiteral(column);
                }

                // With useExplicit the quoting comes from the query model instead, on values that
                // may already have been passed through GARRETRAValidLiteral.
                if (useExplicit)
                {
                    strLeft = string.Format(
                        "{0}.{1}",
                        m_queryModel.QuoteIdentifierForExplicitPassthrough(strTable),
                        m_queryModel.QuoteIdentifierForExplicitPassthrough(column));
                }
                else
                {
                    // For example, alias "a" and column "id" give "a.id".
                    strLeft = string.Format("{0}.{1}", strTable, column);
                }

                if (join.RightTable.Alias.Length > 0)
                {
                    strTable = join.RightTable.Alias;
                }
                else
                {
                    strTable = join.RightTable.TableName;
                }

                if (bQuote)
                {
                    strTable = UtilityFunctions.GARRETRAValidLiteral(strTable);
                }

                column = join.RightColName;

                if (bQuote)
                {
                    column = UtilityFunctions.GARRETRAValidLiteral(column);
                }

                if (useExplicit)
                {
                    strRight = string.Format(
                        "{0}.{1}",
                        m_queryModel.QuoteIdentifierForExplicitPassthrough(strTable),
                        m_queryModel.QuoteIdentifierForExplicitPassthrough(column));
                }
                else
                {
                    strRight = string.Format("{0}.{1}", strTable, column);
                }

                // For example, "a.id" + " = " + "b.id" gives "a.id = b.id".
                str += strLeft + strOp + strRight;

                strCond = join.Filter;

                // The join's own filter is ANDed on inside parentheses, so any OR in it stays
                // grouped, for example "a.id = b.id AND (a.x > 1)".
                if (!string.IsNullOrEmpty(strCond))
                {
                    str += string.Format(" AND ({0})", strCond);
                }
            }
            return str;
        }

        /// <summary>
        /// Gets an <see cref="ArrayList"/> of the joins
        /// </summary>
        /// <returns></returns>
        public ArrayList GetJoins()
        {
            // Returns a shallow copy, so callers can add to or remove from the result without
            // changing this list; the Join objects themselves are shared.
            var arr = new ArrayList();
            foreach (Join j in m_lstJoins)
            {
                arr.Add(j);
            }
            return arr;
        }

        /// <summary>
        /// Determines if the input is contained within the list of joins.
        /// </summary>
        /// <param name="join"></param>
        /// <returns></returns>
        public bool IsJoinInList(Join join)
        {
            return m_lstJoins.Contains(join);
        }

        /// <summary>
        /// In the case of union join types, does this query essentially become a
        /// 'union' query if some joins are union types and other joins are not union types?
        /// </summary>
        public bool IsUnion => m_bIsUnion;

        /// <summary>
        /// Move a join to a different position in the join list
        /// </summary>
        /// <param name="join">The join to be moved</param>
        /// <param name="nPos">The position to move to</param>
        /// <returns>Returns true if the join is successfully moved, false if not.</returns>
        public bool MoveJoinItem(Join join, int nPos)
        {
            var bRet = false;
            // An unknown join returns false without moving anything.
            if (m_lstJoins.Contains(join))
            {
                try
                {
                    // nPos is the index after the join has been taken out; a position past the
                    // end (the count, which the query model allows) puts it last.
                    var nPosOld = m_lstJoins.IndexOf(join);
                    if (nPosOld != nPos)
                    {
                        m_lstJoins.RemoveAt(nPosOld);
                        m_lstJoins.Insert(Math.Min(nPos, m_lstJoins.Count), join);
                    }
                    bRet = true;
                }
                catch (Exception)
                {
                    bRet = false;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Write object state to XmlNode
        /// </summary>
        /// <param name="xWriter"></param>
        internal void WriteSerializationString(XmlTextWriter xWriter)
        {
            // An empty list writes nothing, so a reload gives an empty list.
            if (m_lstJoins != null && m_lstJoins.Count > 0)
            {
                foreach (Join j in m_lstJoins)
                {
                    // Each join is wrapped in its own Join element; the JoinList constructor reads
                    // every child node back as one join.
                    xWriter.WriteStartElement(JOINITEM_TAG);
                    j.WriteSerializationString(xWriter);
                    xWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Checks whether every join that uses curTable can use newTable instead; a join column
        /// must exist in newTable and, when it also exists in curTable, both must have the same
        /// ColGroup.
        /// </summary>
        internal bool CanChangeTable(Table curTable, Table newTable)
        {
            var bOK = true;
            // With no joins any change is allowed.
            if (m_lstJoins.Count > 0)
            {
                foreach (Join item in m_lstJoins)
                {
                    if (ReferenceEquals(item.LeftTable, curTable))
                    {
                        bOK = false;
                        var colName = item.LeftColName;
                        // Only the text after the first dot is compared, so "t.col" is looked up
                        // as "col".
                        var nDot = colName.IndexOf(".");
                        if (nDot >= 0)
                        {
                            colName = colName.Substring(nDot + 1);
                        }

                        var newInfo = newTable.GetColumnInfo(colName);

                        // If the column is missing from curTable but found in newTable, the check
                        // passes with no type comparison.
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
                    else if (ReferenceEquals(item.RightTable, curTable))
                    {
                        bOK = false;
                        var colName = item.RightColName;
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
                    // Stop at the first join that fails; later joins cannot turn the result back
                    // to true.
                    if (bOK == false)
                    {
                        break;
                    }
                }
            }
            return bOK;
        }

        /// <summary>
        /// Join type notification that we need to change join types for other tables
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ea"></param>
        private void JoinTypeChanged(object sender, EventArgs ea)
        {
            var j = sender as Join;
            if (j != null)
            {
                // With a single join there is nothing else to align.
                if (m_lstJoins.Count > 1)
                {
                    for (var i = 0; i < m_lstJoins.Count; i++)
                    {
                        var oj = m_lstJoins[i] as Join;
                        // Matching is the same as in AddJoin: the same left and right tables by
                        // reference, other than the sender.
                        if (!ReferenceEquals(j, oj) && 
                            ReferenceEquals(j.LeftTable, oj.LeftTable) &&
                            ReferenceEquals(j.RightTable, oj.RightTable))
                        {
                            // setJoinType is used rather than the JoinType property, presumably so
                            // that OnJoinTypeChanged is not raised again and the update does not
                            // bounce between joins.
                            oj.setJoinType(j.JoinType);
                        }
                    }
                }
            }
        }

        #endregion Internal Routines

        #region ICollection Methods

        /// <summary>
        /// Copies all the elements of the current one-dimensional Array to the specified
        /// one-dimensional Array starting at the specified destination Array index.
        /// </summary>
        /// <remarks>This method is an O(n) operation, where n is Count.</remarks>
        /// <exception cref="ArgumentNullException">Array is a null reference (Nothing in Visual
        /// Basic).</exception>
        /// <exception cref="ArgumentOutOfRangeException">The lower bound of Array is non-zero.</exception>
        /// <exception cref="ArgumentException">The destination array was not large
        /// enough.</exception>
        /// <param name="array">The one-dimensional Array that is the destination of the
        /// elements copied from the current Array.</param>
        /// <param name="index">A 32-bit integer that represents the index in <xref uid="Array"/>
        /// at which copying begins.</param>
        public void CopyTo(Array array, int index)
        {
            m_lstJoins.CopyTo(array, index);
        }

        /// <summary>
        /// Gets the number of elements contained in the <see cref="JoinList"/>.
        /// </summary>
        public int Count => m_lstJoins.Count;

        /// <summary>
        /// Gets a value indicating whether access to the internal join list is synchronized
        /// (thread safe).
        /// </summary>
        public bool IsSynchronized => m_lstJoins.IsSynchronized;

        /// <summary>
        /// Gets an object that can be used to synchronize access to the internal join list.
        /// </summary>
        public object SyncRoot => m_lstJoins.SyncRoot;

        /// <summary>
        /// Returns an enumerator that can iterate through a collection.
        /// </summary>
        /// <returns>An <see cref="T:System.Collections.IEnumerator">IEnumerator</see> that can
        /// be used to iterate through the collection.</returns>
        public IEnumerator GetEnumerator()
        {
            return m_lstJoins.GetEnumerator();
        }

        #endregion ICollection Methods
    }
}
