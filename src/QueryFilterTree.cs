/*
 * Rebuilds a linked filter tree from XML. A FilterRoot element names the ID of the first node, and
 * each Filter element becomes a QueryFilterNode whose links to other nodes are stored as IDs. All
 * nodes are created first and linked in a second pass, so a link may point to a node that appears
 * later in the file. The tree can then be flattened into a node list or converted to the shared
 * FilterTree form.
 */
using System;
using System.Xml;
using System.Collections;
using GARRETRA.Shared.Query;

namespace GARRETRA.EG.QueryModel
{
    internal class QueryFilterTree
    {
		#region XML Sruff
		private const string ROOT_TAG = "FilterRoot";
		private const string NODE_TAG = "Filter";
		#endregion
        public enum CHILDTYPE
        {
            CHILDTYPE_AND = 0,
            CHILDTYPE_OR = 1
        }
        private QueryFilterNode m_Root;
        internal QueryFilterNode Root
        {
            get
            {
                return m_Root;
            }
        }
        /// <summary>
        /// A missing or empty root ID with no Filter elements gives an empty tree with a null Root.
        /// A root ID that matches no node also leaves Root null, and a link whose ID matches
        /// nothing is set to null.
        /// </summary>
        public QueryFilterTree(XmlNode xNode, EGQueryModel qm)
        {
			System.Xml.XmlElement xRoot;

			xRoot = xNode[ROOT_TAG];
			string strID = string.Empty;

			if ( xRoot != null )
			{
				strID = xRoot.InnerText;
			}

			// A root element whose text is empty beside Filter elements means the saved filters
			// have lost their starting point, so loading stops here.
			if (strID.Length == 0 &&
				xRoot != null &&
				xNode.ChildNodes.Count > 1)
			{
                throw new QueryModelException(QueryModelExceptionType.Serialization_Error, "There are FilterNodes, but no Root", null);
			}

            if (strID.Length > 0)
            {
                // The capacity leaves out the FilterRoot element, and child nodes with other names
                // are skipped.
                ArrayList ar = new ArrayList(xNode.ChildNodes.Count - 1);
                for (int i = 0; i < xNode.ChildNodes.Count; i++)
                {
                    if (xNode.ChildNodes[i].Name == NODE_TAG)
                    {
                        ar.Add(new QueryFilterNode(xNode.ChildNodes[i], qm));
                    }
                }

                m_Root = FindFilterByID(strID, ar);

                foreach (QueryFilterNode fn in ar)
                {
                    if ( fn.m_strLeftAndID.Length > 0 )
                    {
                        fn.internalLeftAnd = FindFilterByID(fn.m_strLeftAndID, ar);
                    }

                    if ( fn.m_strRightAndID.Length > 0 )
                    {
                        fn.internalRightAnd = FindFilterByID(fn.m_strRightAndID, ar);
                    }

                    if ( fn.m_strOrChildID.Length > 0 )
                    {
                        fn.internalOrChild = FindFilterByID(fn.m_strOrChildID, ar);
                    }

                    if ( fn.m_strOrParentID.Length > 0 )
                    {
                        fn.internalOrParent = FindFilterByID(fn.m_strOrParentID, ar);
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk that follows the Or link before the And link. The Contains check adds
        /// each node once and keeps a node reached by two paths from being walked again.
        /// </summary>
        private void AddChildrenToList(ref ArrayList NodeList, QueryFilterNode fn)
        {
            if (NodeList == null)
            {
                throw new ArgumentNullException("NodeList", "NodeList cannot be null");
            }

            if (fn != null)
            {
                if (!NodeList.Contains(fn))
                {
                    NodeList.Add(fn);
                    AddChildrenToList(ref NodeList, fn.OrNode);
                    AddChildrenToList(ref NodeList, fn.AndNode);
                }
            }
        }

        /// <summary>
        /// Linear search on each node's serialization ID. The first match wins, and null comes back
        /// when nothing matches or the list is null.
        /// </summary>
        private QueryFilterNode FindFilterByID(string strID, ArrayList ar)
        {
            QueryFilterNode retVal = null;

            if (ar != null)
            {
                foreach (QueryFilterNode fn in ar)
                {
                    if (fn.GetSerializationID() == strID)
                    {
                        retVal = fn;
                        break;
                    }
                }
            }

            return retVal;
        }
        /// <summary>
        /// Returns an empty FilterTree when there is no root; otherwise the root node fills it in.
        /// </summary>
        public GARRETRA.Shared.Query.FilterTree Convert(EGQueryModel qm)
        {
            GARRETRA.Shared.Query.FilterTree retVal = new GARRETRA.Shared.Query.FilterTree();
            if (m_Root != null)
            {
                m_Root.ConvertToGARRETRAShared(retVal, this);
            }
            return retVal;
        }
        /// <summary>
        /// Builds a fresh list on each call, starting with the root. The list is empty when there
        /// is no root.
        /// </summary>
        public ArrayList GetNodeList()
        {
            ArrayList arTemp = new ArrayList();
            AddChildrenToList(ref arTemp, m_Root);
            return arTemp;
        }
    }
}
