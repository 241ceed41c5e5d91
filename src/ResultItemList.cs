/*
 * Keeps the ordered result items of a query model, builds them from XML child nodes and writes
 * them back as one ResultItem element each, in list order. AddResultItem and the item's
 * OnAliasChanged event both go through CheckForUniqueAlias. That method truncates an alias to
 * AliasLengthLimit and appends a counter while the alias clashes, ignoring case, with another
 * item's CodeName. The Internal* methods insert, add or remove items without checking aliases or
 * wiring events. Lookups scan the list in order and return the first match, or null when nothing
 * matches.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using GARRETRA.Shared;
using GARRETRA.Shared.AddIns;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.SDS.Model;
using GARRETRA.EG.Options;
using System.Linq;
using GARRETRA.EG.DataAccess.Credentials;

namespace GARRETRA.EG.QueryModel
{
    internal class ResultItemList
    {
        /// <summary>
        /// Element name that WriteSerializationString puts around each item, also passed as the
        /// parameter name of the ArgumentNullException in AddResultItem.
        /// </summary>
        const string RESULT_ITEM_TAG = "ResultItem";

        private List<ResultItem> m_lstResults;

        public ResultItemList ()
        {
            m_lstResults = new List<ResultItem>();
        }

        /// <summary>
        /// Builds one ResultItem per child node, in document order. A child whose construction
        /// throws is logged, flags qm with a serialization error and adds a message to its list,
        /// and is then skipped so the remaining children still load.
        /// </summary>
        public ResultItemList(XmlNode xNode, EGQueryModel qm, Double dwVersion)
        {
            int nCount = 0;

            // With no child nodes the count stays 0 and the list ends up empty.
            if (xNode.ChildNodes != null)
            {
                nCount = xNode.ChildNodes.Count;
            }

            m_lstResults = new List<ResultItem>();

            for (int nCnt = 0; nCnt < nCount; nCnt++)
            {
                try
                {
                    ResultItem ri = new ResultItem(xNode.ChildNodes[nCnt], qm, dwVersion);
                    string strAlias = ri.Alias;
                    bool bWasConflict;

                    // Only aliases longer than the limit are checked while loading; a loaded alias
                    // at or under the limit is kept even if it clashes with another item. With a
                    // limit of 32, a 40-character alias is cut to 32 characters and numbered if
                    // that still clashes.
                    if (strAlias != null && strAlias.Length > AliasLengthLimit)
                    {
                        // If no unique alias is found the item keeps its loaded alias and is still
                        // added below.
                        if (CheckForUniqueAlias(ri, ref strAlias, out bWasConflict))
                        {
                            if (bWasConflict)
                            {
                                ri.SetAlias(strAlias);
                            }
                        }
                    }

                    // Later renames of this item are routed through
                    // ResultItemAliasChangeRequestHandler, which can rewrite or cancel them.
                    ri.OnAliasChanged += new ResultItem.AliasChangeRequestHandler(ResultItemAliasChangeRequestHandler);

                    // Only computed items forward OnCalculationAdded to the query model.
                    if (ri.IsComputed)
                    {
                        ri.OnCalculationAdded += new ResultItem.CalculationAddedHandler(qm.OnCalculationAdded);
                    }

                    m_lstResults.Add(ri);
                }
                catch (Exception ex)
                {
                    EGQueryModel._Logger.Error("Error Serializing ResultItem", ex);
                    qm.HasSerializationError = true;
                    qm.AddErrorToList(String.Format("Error Serializing ResultItem: {0}{1}", ex.Message, Environment.NewLine));
                }
            }
        }

        /// <summary>
        /// Unlike loading, every alias is checked here. An empty alias on a column item takes the
        /// column name, and any other empty alias becomes "Temp". When the suffix counter runs out
        /// the item is not added and an ArgumentException is thrown.
        /// </summary>
        public void AddResultItem(ResultItem ri)
        {
            if (ri == null)
            {
                throw new System.ArgumentNullException(RESULT_ITEM_TAG, "Result item cannot be null");
            }

            string strAlias = ri.Alias;
            bool bWasConflict;

            if (CheckForUniqueAlias(ri, ref strAlias, out bWasConflict))
            {
                if (bWasConflict)
                {
                    ri.SetAlias(strAlias);
                }
                ri.OnAliasChanged += new ResultItem.AliasChangeRequestHandler(ResultItemAliasChangeRequestHandler);
                m_lstResults.Add(ri);
            }
            else
            {
                throw new ArgumentException("Invalid alias for result item", "ri");
            }
        }

        public void Clear()
        {
            m_lstResults.Clear();
        }
        /// <summary>
        /// True as soon as one item IsAggregate; an empty list gives false.
        /// </summary>
        public bool ContainsAggregates
        {
            get
            {
                bool bRet = false;

                foreach (ResultItem it in m_lstResults)
                {
                    if (it.IsAggregate)
                    {
                        bRet = true;
                        break;
                    }
                }

                return bRet;
            }
        }

        /// <summary>
        /// Does nothing for an item not in the list. Unsubscribing means a removed item's later
        /// renames are no longer checked against this list.
        /// </summary>
        public void DeleteResultItem(ResultItem ri)
        {
            if (m_lstResults.Contains(ri))
            {
                m_lstResults.Remove(ri);
                ri.OnAliasChanged -= ResultItemAliasChangeRequestHandler;
            }
        }

        /// <summary>
        /// Walks from the end so removing the item at nCnt does not shift an item that has not yet
        /// been visited.
        /// </summary>
        public void DeleteResultItems(Table t)
        {
            for (int nCnt = m_lstResults.Count - 1; nCnt >= 0; nCnt--)
            {
                ResultItem ri = m_lstResults[nCnt];
                if (ri.table == t)
                {
                    DeleteResultItem(ri);
                }
            }
        }

        /// <summary>
        /// Same backward walk as the table overload, matching each item's calculation against calc.
        /// </summary>
        public void DeleteResultItems(Calculation calc)
        {
            for (int nCnt = m_lstResults.Count - 1; nCnt >= 0; nCnt--)
            {
                ResultItem ri = m_lstResults[nCnt];
                if (ri.calculation == calc)
                {
                    DeleteResultItem(ri);
                }
            }
        }

        public int GetCount()
        {
            return m_lstResults.Count;
        }

        /// <summary>
        /// Returns the first item whose calculation equals calc, or null.
        /// </summary>
        public ResultItem GetResultItemByCalculation(Calculation calc)
        {
            ResultItem r_ri = null;

            foreach (ResultItem ri in m_lstResults)
            {
                if (ri.calculation == calc)
                {
                    r_ri = ri;
                    break;
                }
            }

            return r_ri;
        }
        /// <summary>
        /// Compares with string ==, so the match is exact and case-sensitive.
        /// </summary>
        public ResultItem GetResultItemByColName(string strColName)
        {
            ResultItem r_ri = null;

            foreach (ResultItem ri in m_lstResults)
            {
                if (ri.ColumnName == strColName)
                {
                    r_ri = ri;
                    break;
                }
            }

            return r_ri;
        }

        /// <summary>
        /// Returns the first item whose ID equals id, or null.
        /// </summary>
        public ResultItem GetResultItem(string id)
        {
            ResultItem ri = null;

            foreach (ResultItem r in m_lstResults)
            {
                if (r.ID == id)
                {
                    ri = r;
                    break;
                }
            }

            return ri;
        }

        /// <summary>
        /// Returns a new ArrayList, so adding to or removing from it leaves this list unchanged,
        /// although the item objects are shared.
        /// </summary>
        public System.Collections.ArrayList GetResultItemList()
        {
            return new ArrayList(m_lstResults);
        }

        /// <summary>
        /// True when at least one item refers to calc; false for an empty list.
        /// </summary>
        public bool IsCalculationUsed(Calculation calc)
        {
            bool bRes = false;
            foreach (ResultItem ri in m_lstResults)
            {
                if (ri.calculation == calc)
                {
                    bRes = true;
                    break;
                }
            }

            return bRes;
        }

        public bool IsResultItemInList(ResultItem ri)
        {
            return m_lstResults.Contains(ri);
        }

        //---- Internal functions -------
        internal void InternalInsertResultItem(int nPos, ResultItem ri)
        {
            // nPos may equal Count, which appends. An out-of-range position or an item already in
            // the list is ignored without an error.
            if ((nPos >= 0) && (nPos <= m_lstResults.Count))
            {
                if (!m_lstResults.Contains(ri))
                {
                    m_lstResults.Insert(nPos, ri);
                }
            }
        }

        /// <summary>
        /// Removes without unsubscribing the alias handler.
        /// </summary>
        internal void InternalRemoveResultItem(ResultItem ri)
        {
            if (m_lstResults.Contains(ri))
            {
                m_lstResults.Remove(ri);
            }
        }

        /// <summary>
        /// Adds at the end, skipping an item already present, with no alias check or event
        /// subscription.
        /// </summary>
        internal void InternalAddResultItem(ResultItem ri)
        {
            if (!m_lstResults.Contains(ri))
            {
                m_lstResults.Add(ri);
            }
        }

        /// <summary>
        /// Writes nothing for an empty list; the XML constructor reads the elements back in the
        /// same order.
        /// </summary>
        internal void WriteSerializationString(XmlTextWriter xWriter)
        {
            if ((m_lstResults != null) && (m_lstResults.Count > 0))
            {
                foreach (ResultItem ri in m_lstResults)
                {
                    xWriter.WriteStartElement(RESULT_ITEM_TAG);
                    ri.WriteSerializationString(xWriter);
                    xWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Defaults to 32 when no options object exists, otherwise uses the configured AliasLength,
        /// read again on every access.
        /// </summary>
        internal long AliasLengthLimit
        {
            get
            {
                long lLimit = 32;

                if (EGQueryModel.m_Opts != null)
                {
                    lLimit = EGQueryModel.m_Opts.AliasLength;
                }

                return lLimit;
            }
        }

        /// <summary>
        /// Returns false as soon as a column used from curTable is missing from newTable or has a
        /// different ColGroup there; columns missing from curTable, and items bound to another
        /// table, do not block the change.
        /// </summary>
        internal bool CanChangeTable(Table curTable, Table newTable)
        {
            bool bRes = true;

            if (m_lstResults.Count > 0)
            {
                foreach (ResultItem it in m_lstResults)
                {
                    bool bPerformTest = true;
                    String strName = string.Empty;

                    // A column item uses its column name, an aggregate its ColumnInfo name and a
                    // computed item its calculation's column only when the calculation is a
                    // replacement; every other case leaves the name empty and the item passes.
                    if (it.RIType == ResultItem.ResultItemType.COLUMN)
                    {
                        strName = it.ColumnName;
                    }
                    else if (it.RIType == ResultItem.ResultItemType.AGGREGATE)
                    {
                        if (it.ColumnInfo != null)
                        {
                            strName = it.ColumnInfo.Name;
                        }
                    }
                    else if (it.RIType == ResultItem.ResultItemType.COMPUTED)
                    {
                        if (it.calculation != null)
                        {
                            if (it.calculation.IsReplacement)
                            {
                                if (it.calculation.ColumnInfo != null)
                                {
                                    strName = it.calculation.ColumnInfo.Name;
                                }
                            }
                        }
                    }

                    // Items bound to another table are skipped, while items with no table are
                    // still tested against curTable.
                    if (it.table != null)
                    {
                        if (it.table != curTable)
                        {
                            bPerformTest = false;
                        }
                    }

                    if (bPerformTest)
                    {
                        if (strName != null && strName.Length > 0)
                        {
                            // Drops a table qualifier, so "T1.AGE" is looked up as "AGE".
                            int nIndex = strName.IndexOf(".");
                            if (nIndex >= 0)
                            {
                                strName = strName.Substring(nIndex + 1);
                            }

                            QMColumnInfo cNew = newTable.GetColumnInfo(strName);
                            bRes = (cNew != null);
                            if (cNew != null)
                            {
                                QMColumnInfo cPrev = curTable.GetColumnInfo(strName);
                                // When the column exists in both tables its ColGroup must match.
                                // For example, AGE numeric in newTable but character in curTable
                                // gives false and stops the loop.
                                if (cPrev != null)
                                {
                                    bRes = false;
                                    if (cNew.ColGroup == cPrev.ColGroup)
                                    {
                                        bRes = true;
                                    }
                                }
                            }
                        }

                        if (!bRes)
                        {
                            break;
                        }
                    }
                }
            }

            return bRes;
        }

        /// <summary>
        /// Returns true with strNewAlias set to a candidate that no other item's CodeName matches
        /// ignoring case. bWasConflict is set whenever truncation or numbering changed the
        /// candidate, but not when the empty-alias fallback alone supplied it. ri is excluded from
        /// the comparison, so an item keeps its own alias.
        /// </summary>
        internal bool CheckForUniqueAlias(ResultItem ri, ref string strNewAlias, out bool bWasConflict)
        {
            bool bRes = true;
            bWasConflict = false;

            // The query is lazy and runs again on each Contains call below, so it always sees the
            // current list.
            var currentRIs = m_lstResults.Where(r => r != ri && r.CodeName.Length > 0).Select(r => r.CodeName.ToLower());

            string strTestAlias = strNewAlias;
            // An empty alias on a column item falls back to its column name, and anything still
            // empty falls back to "Temp".
            if ((strTestAlias.Length == 0) && (ri.RIType == ResultItem.ResultItemType.COLUMN))
            {
                strTestAlias = ri.ColumnName;
            }
            if (strTestAlias.Length == 0)
            {
                strTestAlias = "Temp";
            }
            if (strTestAlias.Length > AliasLengthLimit)
            {
                strTestAlias = strTestAlias.Substring(0, (int)AliasLengthLimit);
                bWasConflict = true;
            }
            int nStrAliasappendIndex = 0;
            string strOldAlias = strTestAlias;
            // Numbering starts at 1 on the base left after truncation. For example, if "Sales" and
            // "Sales1" are taken, the result is "Sales2".
            while (currentRIs.Contains(strTestAlias.ToLower()))
            {
                bWasConflict = true;
                nStrAliasappendIndex++;
                // Stops after 999999 attempts and returns false; strNewAlias still receives the
                // last candidate tried.
                if (nStrAliasappendIndex > 999999)
                {
                    bRes = false;
                    break;
                }
                else
                {
                    // Keeps base plus counter within the limit. With a limit of 32 and a
                    // 32-character base, suffix 1 shortens the base to 31; at suffix 10 it is cut
                    // again to 30, and the base never grows back.
                    if ((strOldAlias.Length + nStrAliasappendIndex.ToString().Length) > AliasLengthLimit)
                    {
                        strOldAlias = strOldAlias.Substring(0, (int)
                            (AliasLengthLimit - nStrAliasappendIndex.ToString().Length));
                    }
                }
                strTestAlias = strOldAlias + nStrAliasappendIndex.ToString();
            }
            strNewAlias = strTestAlias;
            return bRes;
        }

        /// <summary>
        /// Checks a requested rename of one item against the others, and either leaves it as asked,
        /// replaces it with a unique alias, or cancels it through ea.CancelChange.
        /// </summary>
        private void ResultItemAliasChangeRequestHandler(object sender, ResultItemEventArgs ea)
        {
            string strTestAlias = ea.strNewAlias;

            bool bWasConflict;
            bool bWasDeleted = false;

            // Clearing the alias is refused for computed and aggregate items. A plain column falls
            // back to its column name, which is then checked for uniqueness.
            if (strTestAlias.Length == 0)
            {
                ResultItem ri = sender as ResultItem;
                if (ri.IsComputed || ri.IsAggregate)
                {
                    throw new ArgumentException("You cannot change the alias of a computed column to an empty string", "NewAlias");
                }
                else
                {
                    bWasDeleted = true;
                    strTestAlias = ri.ColumnName;
                }
            }

            if (CheckForUniqueAlias(sender as ResultItem, ref strTestAlias, out bWasConflict))
            {
                ea.CancelChange = false;
                // A changed candidate is passed back to the item in place of the requested alias.
                if (bWasConflict)
                {
                    ea.strNewAlias = strTestAlias;
                }
                else
                {
                    // When the column name was unique, an empty alias is returned so the alias
                    // stays cleared instead of being set to the column name.
                    if (bWasDeleted)
                    {
                        ea.strNewAlias = string.Empty;
                    }
                }
            }
            else
            {
                ea.CancelChange = true;
            }

        }
    }
}
