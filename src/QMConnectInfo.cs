using System.Security.Principal;
using System.Runtime;
using System.Security;
using System.Security.Permissions;

using GARRETRA.Shared;
using GARRETRA.EG.DataAccess.DataModel;



namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// Placeholder for classes session requirements
    /// </summary>
    public class QMConnectInfo
    {
        public SecureString DBPassword;
        
        /// <summary>
        /// When false these details describe a library rather than a database connection.
        /// </summary>
        public bool DBConnection = true; //indicates whether this is for connection or a library
        public string DBDisplayName = string.Empty;

        public string DBEngine = string.Empty;

        public string DBServer = string.Empty;

        public string DBUser = string.Empty;

        public string DBSchema = string.Empty;

        public string DBOptions = string.Empty;

        public string DBAuthDomain = string.Empty;
    }
}
