using GARRETRA.EG.DataAccess.Credentials;

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// QM_FODType means input file type
    /// </summary>
	public enum QM_FODType
	{
        /// <summary>
        /// These members take values from zero in declaration order, so reordering them changes
        /// their numbers.
        /// </summary>
        LocalComputer,
        GARRETRAServerBinder,
		OLAPCube,
		Exchange,
		OLEDB,
		ODBC,
		Project,
		Unknown
	};
}
