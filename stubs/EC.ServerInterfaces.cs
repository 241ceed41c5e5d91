// Stand-in for the host server's interfaces (namespace GARRETRA.EC.ServerInterfaces): a workspace
// handle, the database engines and the server error, written from their callers in src/.
using System;

namespace GARRETRA.EC.ServerInterfaces
{
    /// <summary>
    /// The engines of src/QM_DATABASE_ENGINES.cs; Enum.TryParse reads an engine name into it.
    /// </summary>
    public enum DatabaseEngineEnum
    {
        ASTER,
        ACCESS,
        DB2,
        GREENPLUM,
        INFORMIX,
        HADOOP,
        MYSQL,
        NEOVIEW,
        NETEZZA,
        ODBC,
        OLEDB,
        ORACLE,
        SQLSVR,
        SYBASE,
        TERADATA
    }

    /// <summary>
    /// The shared workspace of a connected server.
    /// </summary>
    public class GARRETRAWorkspace
    {
        public GARRETRAWorkspace(string serverName)
        {
            ServerName = serverName;
        }

        public string ServerName { get; private set; }
    }

    public class GarretraServerNotValidException : Exception
    {
        public GarretraServerNotValidException(string message) : base(message)
        {
        }
    }
}
