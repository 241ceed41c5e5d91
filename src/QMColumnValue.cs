/*
 * Holds the display, formatted and raw string forms of one column value on top of the column
 * description inherited from QMColumnInfo; each property reads and writes its own field with no
 * conversion between the three forms.
 */
using System;
using System.Runtime;
using System.Security.Permissions;
using System.Security.Principal;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.Shared;

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// placeholder class for reference mechanism
    /// </summary>
    public class QMColumnValue : QMColumnInfo
    {
        public QMColumnValue()
        {
        }

        public String DisplayValue
        {
            get { return m_strDisplayString; }
            set { m_strDisplayString = value; }
        }

        public String FormattedValue
        {
            get { return m_strFormattedString; }
            set { m_strFormattedString = value; }
        }

        public String RawValue
        {
            get { return m_strRawString; }
            set { m_strRawString = value; }
        }

        /// <summary>
        /// Starting each field at empty means a getter returns empty rather than null until a
        /// setter runs, though a setter can still store null.
        /// </summary>
        private String m_strDisplayString = string.Empty;
        private String m_strFormattedString = string.Empty;
        private String m_strRawString = string.Empty;
    }
}
