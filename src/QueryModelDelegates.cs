using System;
using System.Collections.Generic;

using GARRETRA.Shared.Parameters;
using GARRETRA.EC.ServerInterfaces;

namespace GARRETRA.EG.QueryModel
{
	/// <summary>
	/// used to notify the qm that result tables are done loading.
	/// </summary>
	/// <param name="Success"></param>
	/// <param name="Log"></param>
	public delegate void QMResultTableReady( bool Success, string Log );

	/// <summary>
	/// Delegate for getting parameters so the proxyQueryModel can make
	/// parameters also.
	/// </summary>
	/// <returns>The parameters from this object.</returns>
	public delegate ParameterList ParameterListFunction();

  /// <summary>
  /// Callback signature that receives tables as a typed List of Table, like the list
  /// TableList.GetTableList2 builds from its ArrayList.
  /// </summary>
  public delegate void AssignInputDataToQueryModelTablesDelegate( List<Table> tables );
}
