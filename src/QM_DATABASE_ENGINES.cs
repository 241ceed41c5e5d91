using System;

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// Contains a list of database engines.
    /// </summary>
    public enum QM_DATABASE_ENGINES
    {
        /// <summary>
        /// Aster
        /// </summary>
        ASTER,
        /// <summary>
        /// Access
        /// </summary>
        ACCESS,
        /// <summary>
        /// DB2
        /// </summary>
        DB2,
        /// <summary>
        /// Greenplum
        /// </summary>
        GREENPLUM,
        /// <summary>
        /// Informix
        /// </summary>
        INFORMIX,
        /// <summary>
        /// Hadoop
        /// </summary>
        HADOOP,
        /// <summary>
        /// MySQL
        /// </summary>
        MYSQL,
        /// <summary>
        /// Neoview
        /// </summary>
        NEOVIEW,
        /// <summary>
        /// Netezza
        /// </summary>
        NETEZZA,
        /// <summary>
        /// Open Database Connectivity
        /// </summary>
        ODBC,
        /// <summary>
        /// Object Linking and Embedding Database
        /// </summary>
        OLEDB,
        /// <summary>
        /// Oracle
        /// </summary>
        ORACLE,
        /// <summary>
        /// SQL Server
        /// </summary>
        SQLSVR,
        /// <summary>
        /// Sybase
        /// </summary>
        SYBASE,
        /// <summary>
        /// Teradata
        /// </summary>
        TERADATA
    }
}
