using System;
using GARRETRA.EG.Utilities;
using GARRETRA.EG.DataAccess.Credentials;
using GARRETRA.EG.DataAccess.DataModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Drawing;
using GARRETRA.Shared;
namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// Exposes a query result as a temporary input data source. The accessor is opened read-only in
    /// snapshot mode, and listeners are told before it closes.
    /// </summary>
    public class QueryModelResultTable : ICanBeInputData, IDisposable
    {
        private CloseAccessorHandler h;

        private DataSourceManager m_DMBridge = null;
        private DataAccessor m_DataAcc = null;
        private EGQueryModel m_QueryModel = null;
        private Guid m_ID = Guid.NewGuid();
        private string m_strMember = string.Empty;
        private string m_strLibrary = string.Empty;
        private string m_strActiveDataSource = string.Empty;

        private bool disposed = false;

        #region Constructor

        public QueryModelResultTable(DataSourceManager DmBridge, EGQueryModel parent)
        {
            // Both fields must be set before the accessor is opened. Opening calls
            // ProtectTableAccessors, which reads the query model's table list.
            m_QueryModel = parent;
            m_DMBridge = DmBridge;

            // we need to the open the table to get the column library information from DMServer
            m_DataAcc = (DataAccessor)GetOpenDataAccessor((int)JAZZ_OPENMODE.READ);
        }

        #endregion

        #region ICanBeInputData overrides

        /// <summary>
        /// Closes the accessor for this table.
        /// </summary>
        /// <returns></returns>
        public bool CloseAccessor()
        {
            bool retval = true;

            if (m_DataAcc != null)
            {
                try
                {
                    // Closing only happens when the accessor is open, so calling this twice is
                    // harmless. Failures surface as exceptions, and the method otherwise returns
                    // true.
                    if (m_DataAcc.IsOpen)
                        m_DataAcc.Close();
                }
                catch (COMException e)
                {
                    throw new QueryModelException(QueryModelExceptionType.DataModel_Error, "Error closing querymodel result table", e);
                }
            }

            return retval;
        }

        /// <summary>
        /// Checks if the input data object contains the same data as this table.
        /// Not used in QueryModelResultTable.
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public bool IsSameData(ICanBeInputData d)
        {
            return false;
        }

        /// <summary>
        /// this always returns true since the query model should be valid if added to the tree
        /// </summary>
        /// <returns></returns>
        public bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Protects the accessor. Always succeeds for the result table.
        /// </summary>
        /// <returns></returns>
        public bool ProtectAccessor()
        {
            return true;
        }

        /// <summary>
        /// Subscriptions are dropped, so this event never fires.
        /// </summary>
        public event AccessorBeingUsedHandler AccessorBeingUsed
        {
            add { }
            remove { }
        }

        /// <summary>
        /// The result table accessor is never reported as being used.
        /// </summary>
        /// <returns></returns>
        public bool IsAccessorBeingUsed()
        {
            return false;
        }

        /// <summary>
        /// Initialize
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
	        bool retval = true;
	        try 
	        {
		        // make sure the accessor is prepared to fit our new
		        // qeury result.
		        m_QueryModel.ApplyQuery();
		        // This only refreshes an accessor that already exists. The same object is kept,
		        // and it is reopened only if it had been closed.
		        if( m_DataAcc != null )
			        // now get an updated data access anyway.
			        m_DataAcc = (DataAccessor)GetOpenDataAccessor((int)JAZZ_OPENMODE.READ);
	        } 
	        catch (Exception )
	        {		
		        // Any failure, including one from ApplyQuery, is reported as false instead of
		        // being thrown.
		        retval = false;
	        }
	        return retval;
        }

        /// <summary>
        /// Gets the open data accessor.
        /// </summary>
        /// <param name="JAZZ_OPENMODE"></param>
        /// <returns></returns>
        public object GetOpenDataAccessor(int JAZZ_OPENMODE)
        {
            object retval = null;

            // With no bridge this returns null, and no accessor is created.
            if (m_DMBridge != null)
            {
                try
                {
                    if (m_DataAcc == null)
                        m_DataAcc = m_DMBridge.CreateDataAccessor();
                    if (m_DataAcc != null)
                    {
                        // An accessor that is already open is returned as is, without protecting
                        // the source tables again.
                        if (!m_DataAcc.IsOpen)
                        {
                            // have all associated accessors closed before we open the result table,
                            // or we may end up getting stale data.
                            ProtectTableAccessors();

                            // These settings must be made before Open, which reads them.
                            m_DataAcc.DataBindMode = DataBindEnum.AlwaysSnapshot;
                            // most likely we only need read access...
                            m_DataAcc.OpenMode = OpenModeEnum.Read;
                            // we're querying and the src might be a talbe which we might update
                            m_DataAcc.PreReadSqlViewOnOpen = true;

                            m_DataAcc.Open();
                        }

                        retval = m_DataAcc;
                    }
                }
                catch (COMException e)
                {
                    // make sure we extract any GARRETRA messages from the exception
                    string msg = UtilityFunctions.ExtractGARRETRAMessage(e.Message);
                    throw new QueryModelException(QueryModelExceptionType.DataModel_Error, msg, e);
                }
            }
            return retval;
        }

        public object DataModel
        {
            get { return m_DMBridge; }
        }

        public event CloseAccessorHandler AccessorClosing
        {
            // Synchronized locks on this instance, so concurrent add and remove calls cannot lose
            // a handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                h += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                h -= value;
            }

        }
        #endregion

        #region ICanBeInputData Properties

        public bool IsTemporary
        {
            get
            {
                return true;
            }
        }

        public bool IsOpen
        {
            get
            {
                bool retval = false;
                if (m_DataAcc != null)
                {
                    if (m_DataAcc.IsOpen)
                        retval = true;
                }
                return retval;
            }
        }

        /// <summary>
        /// The Libref is not applicable for the result table
        /// </summary>
        public string LibrefString
        {
            get { return null; }
        }

        public string Library
        {
            get { return m_strLibrary; }
            set { m_strLibrary = value; }
        }

        public string Member
        {
            get { return m_strMember; }
            set { m_strMember = value; }
        }

        /// <summary>
        /// The value is fixed for the instance's lifetime, since the Guid is generated once at
        /// construction.
        /// </summary>
        public string ID
        {
            get { return m_ID.ToString(); }
        }

        public string Server
        {
            get { return m_QueryModel.Server; }
        }

        /// <summary>
        /// This is always reported as locked. Values assigned here are ignored.
        /// </summary>
        public bool LockAccessor
        {
            get { return true; }
            set { }
        }

        public string ActiveDataSource
        {
            get { return m_strActiveDataSource; }
            set { m_strActiveDataSource = value; }
        }

        /// <summary>
        /// Subscriptions are dropped, so this event never fires.
        /// </summary>
        public event ProtectAccessorHandler AccessorBeingProtected
        {
            add { }
            remove { }
        }

        public string SubmitString
        {
            get { return m_DMBridge.SubmitString; }
        }

        public string LibNameClearCode
        {
            get { return string.Empty; }
        }

        public string LibNameCode
        {
            get { return string.Empty; }
        }

        public string Label
        {
            get { return m_DMBridge.TableName; }
        }

        /// <summary>
        /// Not used.
        /// </summary>
        public Bitmap BitmapSmall
        {
            get { return null; }
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
        }

        public void Dispose(bool disposing)
        {
            // Handlers are notified before the accessor closes, so they still see it open. The
            // Close call runs even if a handler throws. The field is cleared even if Close throws.
            if (m_DataAcc != null)
            {
                try
                {
                    if (m_DataAcc.IsOpen)
                    {
                        try
                        {
                            // the table accessor is closing, notify any interested parties.
                            if (h != null)
                            {
                                ICBIDEventArgs args = new ICBIDEventArgs();
                                // The Cancel value a handler sets is never read afterwards, so the
                                // close cannot be stopped.
                                args.Cancel = false;
                                // invoke the multicast delegate...
                                h(this, ref args);
                            }
                        }
                        finally
                        {
                            // close the result table accessor. we really need this closed.
                            m_DataAcc.Close();
                        }
                    }
                }
                finally
                {
                    m_DataAcc = null;
                }
            }

            // This flag only guards SuppressFinalize. The accessor cleanup above runs on every
            // call, but it does nothing once the field is null.
            if (!disposed)
            {
                if (disposing)
                    GC.SuppressFinalize(this);
                disposed = true;
            }
        }

        ~QueryModelResultTable()
        {
            Dispose(false);
        }

        private void ProtectTableAccessors()
	    {
		    // Each source table that has input data is asked to protect its accessor. Tables
		    // without input data are skipped.
		    Table[] tables = m_QueryModel.GetTableList();
		    foreach (Table t in tables)
		    {
			    ICanBeInputData inputData = t.InputData;
			    if ( inputData != null )
                    inputData.ProtectAccessor();
		    }
	    }


    }
}
