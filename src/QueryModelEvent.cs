/*
 * Carries query-model notifications and failures. QueryModelEventArgs names the event type plus an
 * optional table or result item. Callers may add an old alias, a filter type, a result-table log
 * or any ad-hoc object after construction. QueryModelException pairs an exception type with
 * optional extra data and wraps an inner exception.
 */
using System;
using GARRETRA.EG.DataAccess.DataModel;

namespace GARRETRA.EG.QueryModel
{
    public class QueryModelEventArgs : EventArgs
    {
        private QUERYMODEL_EVENT_TYPE m_EventType;
        public QUERYMODEL_EVENT_TYPE EventType
        {
            get { return m_EventType; }
        }
        private Table m_Table;
        public Table table
        {
            get
            {
                return m_Table;
            }
        }
        private ResultItem m_Result;
        public ResultItem result
        {
            get
            {
                return m_Result;
            }
        }
        private string m_strOldAlias = string.Empty;

        /// <summary>
        /// Each constructor fills at most one subject: a table, a result or neither, and the others
        /// stay null. Every constructor resets obj to null and the filter type to FT_NONE.
        /// </summary>
        public QueryModelEventArgs(Table table, QUERYMODEL_EVENT_TYPE t)
        {
            m_Table = table;
            m_EventType = t;
            m_obj = null;
            m_FilterType = QM_FILTERTYPE.FT_NONE;
        }
        public QueryModelEventArgs(QUERYMODEL_EVENT_TYPE t)
        {
            m_EventType = t;
            m_Table = null;
            m_obj = null;
            m_FilterType = QM_FILTERTYPE.FT_NONE;
        }
        public QueryModelEventArgs(ResultItem result, QUERYMODEL_EVENT_TYPE t)
        {
            m_Result = result;
            m_EventType = t;
            m_obj = null;
            m_FilterType = QM_FILTERTYPE.FT_NONE;
        }
        /// <summary>
        /// Starts as an empty string rather than null, unlike ResultTableLog, which stays null
        /// until set.
        /// </summary>
        public string OldAlias
        {
            get { return m_strOldAlias; }
            set { m_strOldAlias = value; }
        }
        //for passing ad-hoc data
        private Object m_obj;
        public Object obj
        {
            get { return m_obj; }
            set { m_obj = value; }
        }

        private QM_FILTERTYPE m_FilterType;
        public QM_FILTERTYPE FilterType
        {
            get { return m_FilterType; }
            set { m_FilterType = value; }
        }
        private String m_Log;
        public string ResultTableLog
        {
            get { return m_Log; }
            set { m_Log = value; }
        }
    }
 
    public class QueryModelException : Exception
    {
        private QueryModelExceptionType m_Type;
        public QueryModelExceptionType Type
        {
            get { return m_Type; }
        }
        private Object m_Data = null;
        public Object ExceptionData
        {
            get { return m_Data; }
            set { m_Data = value; }
        }
        /// <summary>
        /// The only constructor takes a type, a message and an inner exception, which may be null;
        /// ExceptionData stays null unless it is set.
        /// </summary>
        public QueryModelException(QueryModelExceptionType t, string strMsg, Exception innerE)
            : base(strMsg, innerE)
        {
            m_Type = t;
        }
    }
}
