using System;
using System.Text;
using System.Xml;
using System.Collections;
using GARRETRA.Shared;
using GARRETRA.EG.SDS.Model;
using GARRETRA.EG.DataAccess.DataModel;

namespace GARRETRA.EG.QueryModel
{
	#region
	// TABLE LIST CLASS
	// This class manages the list of tables that have been added to the query. It performs validation on the
	// tables as they are added, ensuring that the aliases are not reserved names, not duplicated in the list
	// that a valid DataObject exists for the table.
	#endregion
	
	
	
	internal class TableList : IEnumerable
	{
		#region
		//	INTERNAL VARIABLES AND CONSTANTS
		#endregion
	
		private const string TABLE_TAG = "Table";
		/// <summary>
		/// Holds only Table objects; the foreach loops and casts throughout this class rely on
		/// that.
		/// </summary>
		private ArrayList m_lstTables;
		
	
		#region
		//	CONSTRUCTOR
		#endregion


		// Public Constructor.
		public TableList() 
		{ 
			m_lstTables = new ArrayList();
		}

		// Standard constructor for use when we are
		// deserializing a query. Takes the list of XML tags
		// that denote tables in a query definition and 
		// builds a table list object.
		public TableList(XmlNode xNode, EGQueryModel qm)
		{
			int NumSubNodes = 0;
			XmlNode xTemp;
			Table t;
			
			// Create the array list.
			if (xNode.ChildNodes != null)
				NumSubNodes = xNode.ChildNodes.Count;
				
			// Each child node becomes one Table, in document order, so reading back keeps the
			// serialized order.
			m_lstTables = new ArrayList(NumSubNodes);
				
			for (int i=0; i<NumSubNodes; i++)
			{
				xTemp = xNode.ChildNodes[i];
				t = new Table(xTemp, qm);
				m_lstTables.Add(t);

				// Hook up the delegate for handling the tables alias changing.
				t.AliasChanged +=new Table.AliasChangedHandler(qm.OnTableAliasChanged);
			}
		}

		#region
		// METHODS PERTINENT TO TABLE MANAGEMENT
		#endregion
		
		
		private void SetTableAlias( Table pTable )
		{
      DataSourceManager dsm = pTable.dataSourceManager;

      //Make an assumption here that InputData always has a display name
      string alias = dsm.DisplayName;
      if( alias == null || alias.Length == 0 )
      {
        alias = dsm.TableName;
      }

      //Check the alias
      if( alias.Length > 32 )
        alias = alias.Substring( 0 , 31 );

			string strTempAlias = string.Empty;

			// Start by changing T1, T2... until we find a new
			// alias that is valid.
			int iCount = 1;
			// Start at t1; with an empty list the loop body never runs, so the first table always
			// gets t1.
			string NewAlias = string.Format("t{0}", iCount);
			bool NewAliasFound = true;

			while(NewAliasFound)
			{
				bool TempAliasIsUsed = false;
				foreach(Table t in m_lstTables)
				{
					NewAlias = string.Format("t{0}", iCount);

					// Case-insensitive, so an existing T1 also blocks t1.
					if (string.Compare(t.Alias, NewAlias, true) == 0)
					{
						TempAliasIsUsed = true;
						break;
					}
				}

				// After 5000 tries t5000 is taken even if it is in use; the suffix loop below then
				// makes it unique.
				if (TempAliasIsUsed == false || iCount == 5000)
				{
					strTempAlias = NewAlias;
					NewAliasFound = false;
				}
				iCount++;
			}

			if (strTempAlias.Length == 0)
				throw new InvalidOperationException("Unable to generate a valid table alias");

			if (strTempAlias.Length > 31)
				strTempAlias = strTempAlias.Substring(0,30);

			string strStub = strTempAlias;

			int Index = 0;
			// Appends 1, 2, ... to the stub while the name is taken, e.g. t5000 becomes t50001;
			// gives up once the name exceeds 32 characters.
			while(ListContainsAlias(strTempAlias) && strTempAlias.Length <= 32)
			{
        strTempAlias = string.Format("{0}{1}", strStub, (++Index).ToString());
			}

			if (strTempAlias.Length > 32)
				throw new InvalidOperationException("Unable to generate a valid table alias");

			pTable.ChangeTableAlias(strTempAlias);
		}
		
		private bool ListContainsAlias(string alias)
		{
			string strTempVal = alias.ToUpper();
			
			bool bRet = false;
			foreach( Table t in m_lstTables )
			{
				string tableAlias = t.Alias.ToUpper();
				if (tableAlias.Equals(strTempVal))
				{
					bRet = true;
					break;
				}
			}

			return bRet;
		}

		#region
		//	METHODS PERTINENT TO TABLE MANAGEMENT
		#endregion
		public Table AddTable( ICanBeInputData id )
		{
			if (id == null) 
			{
				throw new ArgumentNullException("id", "InputData cannot be null");
			} 
			

      Table t = new Table( id );

      //Assign the table alias
      SetTableAlias( t );

			m_lstTables.Add( t );

			return t;
		}
		
		// Check to see if the new alias is OK, i.e., not already being used as an alias
		// by any other table in the query.
		public bool CanUseAlias(Table t, string strNewAlias)
		{
			// Case-insensitive; the table itself is skipped, so it may keep its current alias.
			bool bCanUseAlias = true;
			
			foreach(Table tTemp in m_lstTables)
			{
				if (tTemp != t)
				{
					string strTempDisplayName = tTemp.Alias.ToLower();
					string strTempAlias = strNewAlias.ToLower();
					
					if (strTempDisplayName == strTempAlias)
					{
						bCanUseAlias = false;
						break;
					}
				}
			}
			
			return bCanUseAlias;
		}

		public void CloseAllTables( bool DeAssign)
		{
			// default to close all only, not with close and reset GARRETRA session
			CloseAllTables(DeAssign, false);
		}

		public void CloseAllTables( bool DeAssign, bool closeAndResetConnection)
		{
			foreach(Table t  in m_lstTables)
			{				
				t.Close(DeAssign, closeAndResetConnection);
			}
		}

		public void DeleteTable(Table pTable)
		{
  		if (m_lstTables.Contains(pTable)) 
  		{
  			m_lstTables.Remove(pTable);
  		}
		}

		public int GetTableCount()
		{
			return m_lstTables.Count;
		}

		public ArrayList GetTableList()
		{
			// Shallow copy: callers can add or remove entries without touching this list, but the
			// Table objects are shared.
			return (ArrayList)m_lstTables.Clone();
		}

		public System.Collections.Generic.List<Table> GetTableList2()
		{
			System.Collections.Generic.List<Table> retVal = new System.Collections.Generic.List<Table>();
			foreach ( Table o in m_lstTables )
			{
				retVal.Add( o );
			}
			return retVal;
		}

		public bool IsTableInQuery(Table t)
		{
			bool bRet = false;

			foreach(Table tTemp in m_lstTables)
			{
				// A null table never matches, so the result is false.
				if (t != null)
				{
					// Matches by ID rather than by reference.
					if (tTemp.ID == t.ID)
					{
						bRet = true;
						break;
					}
				}
			}

			return bRet;
		}
		public Table GetTable(string id)
		{
			Table rTable = null;
			foreach(Table t in m_lstTables)
			{
				if (t.ID == id)
				{
					rTable = t;
					break;
                }
			}
			return rTable;
		}

		public int GetTableIndex(Table t)
		{
			int iRet = -1;
			
			if (m_lstTables != null)
			{
				for(int i=0; i<m_lstTables.Count; i++)
				{
					Table hTable = m_lstTables[i] as Table;
					
					// Reference equality; returns -1 when the table is absent.
					if (t == hTable)
					{
						iRet = i;
						break;
					}
				}
			}

			return iRet;
		}
		
		public Table GetTable(string strTable, string strColumn)
		{
			Table tRet = null;
			
			if (m_lstTables != null)
			{
				if (m_lstTables.Count > 0)
				{
					foreach(Table tTable in m_lstTables)
					{
						// Name or alias, case-insensitive, and the table must also have the
						// column; the first such table wins.
						if (tTable.TableName.ToLower() == strTable.ToLower() ||
							tTable.Alias.ToLower() == strTable.ToLower())
						{
							QMColumnInfo qmColumnInfo = tTable.GetColumnInfo(strColumn);
							
							if (qmColumnInfo != null)
							{
								tRet = tTable;
								break;
							}
						}
					}
				}
			}
			
			return tRet;
		}

		#region 
		//	METHODS PERTINENT TO SERIALIZATION
		#endregion
		
		internal void WriteSerializationString(XmlTextWriter xWriter)
		{
			if (m_lstTables != null)
			{
				if (m_lstTables.Count > 0)
				{
					foreach(Table t in m_lstTables)
					{
						// One Table element per table, the same shape the deserializing
						// constructor reads back as child nodes.
						xWriter.WriteStartElement(TableList.TABLE_TAG);
						t.WriteSerializationString(xWriter);
						xWriter.WriteEndElement();
					}
				}
			}
		}
		
		
		#region 
		// Methods used for table manipulation before execution within GARRETRA
		#endregion

		internal string AssignLibCode
		{
			get
			{
				StringBuilder sbTemp = new StringBuilder();
				foreach(Table t in m_lstTables)
				{
					string tempSubmitString = t.SubmitString;
					// Tables with no submit code add nothing, not even a blank line.
					if (tempSubmitString != null && tempSubmitString.Length > 0)
					{
						sbTemp.AppendFormat("{0}{1}", tempSubmitString, Environment.NewLine);
					}
				}

				if (sbTemp.Length > 0)
					return sbTemp.ToString();
				else
					return string.Empty;
			}
		}

		// Get the SQL to be submitted to de-assign already assigned librefs.
		internal string UnAssignLibCode
		{
			get
			{
				StringBuilder sbTemp = new StringBuilder();
				foreach(Table t in m_lstTables)
				{
					// Unlike AssignLibCode, every table adds a line, even when its end code is
					// empty.
					sbTemp.AppendFormat("{0}{1}", t.EndSubmitString, Environment.NewLine);
				}
				
				return sbTemp.ToString();
			}
		}
		
		#region
		internal bool ValidateTables()
		{
			bool bRet = true;
			System.Exception outExc = null;;

			foreach(Table t in m_lstTables)
			{
				// Stops at the first invalid table; the exception it reports is discarded.
				if (t.IsValid(out outExc) == false)
				{
					bRet = false;
					break;
				}
			}
					
			return bRet;
		}
		#endregion

		// This allows for the use of an index item on the table list
		// to return, by index, the values for that item in the enumerator.
		public object this[object index]
		{
			get	
			{ 
				object o = null;
				
				try
				{
					// Numeric strings are accepted; a non-numeric string is reported as an
					// out-of-range index.
					int iIndex = Convert.ToInt32(index);

					if (iIndex < 0 || iIndex > m_lstTables.Count - 1)
					{
						throw new ArgumentOutOfRangeException("Index");
					}
					
					o = m_lstTables[iIndex];
				}
				catch(FormatException)
				{
					throw new ArgumentOutOfRangeException("Index");
				}
				
				return o;
			}
		}
		public IEnumerator GetEnumerator()
		{
			return m_lstTables.GetEnumerator();
		}
	}
}
