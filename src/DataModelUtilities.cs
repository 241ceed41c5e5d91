using System;

using GARRETRA.EG.DataAccess.Credentials;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.SDS.Model;
using GARRETRA.Shared;
using GARRETRA.EG.Options;
using log4net;

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// Every member is static; the class holds no state.
    /// </summary>
    public sealed class DataModelUtilities
    {
        const int MAX_OUTPUT_NAME_LENGTH = 32;

        /// <summary>
        /// Copies a data source model and its data to a new data source model, preserving the data exactly except any integrity constraints.
        /// </summary>
        /// <param name="sourceDataModel"></param>
        /// <param name="destinationServer"></param>
        /// <param name="lastCopiedDate">If the data source model modified date does not equal this date, the data will be copied again. DateTime.MinValue will force a copy.</param>
        /// <param name="libref"></param>
        /// <param name="member">If null, a member name will be generated. Otherwise the given name is shortened if needed and made unique.</param>
        /// <returns>True if the data source was copied again. This first happens if the Date Modified does not match the lastCopiedDate.</returns>
        public static bool CopyDataWithoutIntegrityConstraints(DataSourceManager sourceDataModel, string destinationServer, DateTime lastCopiedDate, out string libref, ref string member)
        {
            if (sourceDataModel == null)
                throw new ArgumentNullException("sourceDataModel");

            libref = "WORK";
            Library workLibrary = Library.LibraryFromLibref(destinationServer, libref);

            // A copy is made when the source was never copied (DateTime.MinValue) or its modified
            // date differs from lastCopiedDate; only an exact date match skips the copy.
            bool madeACopy = (lastCopiedDate == DateTime.MinValue || //Not copied before: go...
                lastCopiedDate != sourceDataModel.DataSourceModifiedDate); //DateModified changed: go...

            if (madeACopy)
            {
                if (member == null)
                {
                    member = DataSourceManager.GenerateUniqueMemberName(destinationServer, workLibrary.Name, "QTD", null);
                }
                else
                {
                    //If the member name is non-empty, we presume there are data steps following this step, actually using the member:
                    //We cannot make it unique in the sense letting it increment the number in the name, but we can make it really unique.
                    member = UtilityFunctions.GetValidMemberName(member, MAX_OUTPUT_NAME_LENGTH - 4);
                    member = UtilityFunctions.StripLiteralSyntax(member);

                    // The cleaned name is checked against the WORK library on the destination
                    // server, so an existing table there is never overwritten under the same name.
                    member = DataSourceManager.GenerateUniqueMemberName(destinationServer, workLibrary.Name, member, null);
                }

                // The destination model is disposed as soon as the export returns; only the libref
                // and member name outlive this call.
                using (DataSourceManager destinationDataModel = new DataSourceManager(destinationServer, workLibrary.Name, member))
                {
                    ExportOptions options = new ExportOptions();
                    // Constraints are left out so the copy holds only the data and can be written
                    // into WORK without carrying the source's integrity rules.
                    options.PreserveIntegrityConstraints = false;

                    sourceDataModel.ExportToDataSource(destinationDataModel, options);
                }
            }

            return madeACopy;
        }


        /// <summary>
        /// Returns true when the data source is one of the GARRETRA engines, that store their data in GARRETRA datasets.
        /// </summary>
        public static bool IsGarretraData(DataSourceManager dataSourceManager)
        {
            bool isGarretraData = false;
            // Only the four V9 variants count as native datasets; every other type, including new
            // ones, returns false.
            switch (dataSourceManager.DataSourceDetailedType)
            {
                case DetailedDataSourceType.V9:
                case DetailedDataSourceType.ReadOnly_V9:
                case DetailedDataSourceType.NotShared_V9:
                case DetailedDataSourceType.Shared_V9:
                    isGarretraData = true;
                    break;
            }

            return isGarretraData;
        }
    }
}
