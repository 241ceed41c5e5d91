/*
 * Holds the query parameters read from an XML node, one QueryModelParameter for every child node
 * in document order, and hands them out as an array.
 */
using System.Xml;
using System.Collections;

namespace GARRETRA.EG.QueryModel 
{
	public class QueryModelParamList
	{ 
		private ArrayList m_lstParameters;

		public QueryModelParamList() 
		{
			m_lstParameters = new ArrayList();
		}
		public QueryModelParamList(XmlNode xNode)
		{
			int nCount = 0;
			if (xNode.ChildNodes != null)
			{
				nCount = xNode.ChildNodes.Count;
			}
			m_lstParameters = new ArrayList(nCount);
			for (int i = 0; i < nCount; i++) 
			{
				m_lstParameters.Add(new QueryModelParameter(xNode.ChildNodes[i]));
			}
		}
		public int GetParameterItemCount()
		{
			return m_lstParameters.Count;
		}
		/// <summary>
		/// Returns null, not an empty array, when the list holds no parameters.
		/// </summary>
		public QueryModelParameter[] GetParameterItems()
		{
			QueryModelParameter[] qptItems = null;
			if (m_lstParameters.Count > 0 )
			{
				qptItems = new QueryModelParameter[m_lstParameters.Count];
				for (int i = 0; i < m_lstParameters.Count; i++)
				{
					qptItems[i] = m_lstParameters[i] as QueryModelParameter;
				}
			}
			return qptItems;
		}
	}
}
