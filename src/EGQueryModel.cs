/*
 * Holds one visual query (input tables, joins, result items, calculations, WHERE and HAVING filter
 * trees, group and order items, output settings) and turns it into PROC SQL submit text. The XML
 * constructor restores the parts in the order they depend on each other: scalar settings, tables,
 * joins, calculations, then filters, result items, groups and orders; WriteSerializationString
 * writes the same element names back. The submit and validate methods first call
 * InitializeInputTables and InitializeConnectInfo, then join the outputs of small clause builders
 * (select, from, where, group by, having, order by, using) and wrap them with drop code, titles,
 * connect/disconnect statements and QUIT. Two settings change every builder: the static options
 * object m_Opts, and the explicit passthrough flags, which switch identifier quoting and move the
 * select into CONNECTION TO or EXECUTE blocks aimed at con1. Table and calculation events call
 * back into this class so that filter text follows alias changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Security;

using System.Configuration;
using System.Globalization;
using GARRETRA.EC.Utilities.Misc;

using log4net;

using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.DataAccess.Credentials;
using GARRETRA.EG.SDS.Model;
using GARRETRA.EG.Options;
using GARRETRA.EC.ServerInterfaces;
using GARRETRA.Shared;
using GARRETRA.Shared.Query;
using GARRETRA.Shared.AddIns;
using GARRETRA.Shared.Parameters;

namespace GARRETRA.EG.QueryModel
{

	/// <summary>
	/// Each instance is one query; its QueryModelID comes from a static counter, and its options
	/// come from the static m_Opts, which all instances share.
	/// </summary>
	public class EGQueryModel
	{
		#region Fields

		#region Private Const Fields

		/// <summary>
		/// AddTable throws Too_Many_Tables once the query already has this many tables.
		/// </summary>
		public const int MAX_TABLES = 256;
		/// <summary>
		/// Width handed to FormatGarretraCode for every clause; the width of the clause keyword is
		/// taken off it, so that wrapped lines and their indent stay within 120 columns.
		/// </summary>
		public const int MAX_LINELENGTH = 120;

		/// <summary>
		/// First word of every submit string; the INOBS/OUTOBS options or NOEXEC follow it, before
		/// the semicolon.
		/// </summary>
		private const string PROC_SQL = "PROC SQL";
		private const string VALIDATE = "VALIDATE";
		/// <summary>
		/// The validate methods add this after PROC SQL, so the statement is checked but not run.
		/// </summary>
		private const string NOEXEC = "NOEXEC";
		private const string SQL_IP_TRACE_ON = "SQL_IP_TRACE=(NOTE, SOURCE);";
		private const string SQL_IP_TRACE_OFF = "SQL_IP_TRACE=(NONE);";
		/// <summary>
		/// Last text of every submit string built here.
		/// </summary>
		private const string END_QUERY = "QUIT;";
		/// <summary>
		/// Fallback output library. GetLibrefString and GetOutputLibname compare the upper-cased
		/// library name with it to pick the WORK path.
		/// </summary>
		private const string WORK = "WORK";

		#endregion

		#region Private Static Fields

		/// <summary>
		/// Static, so setting Options on any instance changes it for all of them. Most builders
		/// test it for null and then use defaults: 25 preview rows, no valid-name conversion, empty
		/// titles, the work library.
		/// </summary>
		internal static EGOptions m_Opts = null;

		#endregion

		#region tags

		/// <summary>
		/// Element names in the project XML. The XML constructor reads these names and
		/// WriteSerializationString writes them, so renaming one stops files written earlier from
		/// loading that value.
		/// </summary>
		private const string QUERYMODEL_TAG = "QueryModel";
		private const string INOBS_TAG = "InObs";
		private const string NUMINOBS_TAG = "InObsValue";
		private const string OUTOBS_TAG = "OutObs";
		private const string NUMOUTOBS_TAG = "OutObsValue";
		private const string OUTPUTLIBLOC_TAG = "OutputLibrary";
		private const string OUTPUTMEMLOC_TAG = "OutputMember";
		private const string OUTPUT_TYPE_TAG = "OutputType";
		private const string TITLEGLOBAL_TAG = "TitleGlobal";
		private const string TITLE_TAG = "Title";
		private const string FOOTNOTEGLOBAL_TAG = "FootnoteGlobal";
		private const string FOOTNOTE_TAG = "Footnote";
		private const string AUTOGENGROUPBY_TAG = "AutoGenGroupBy";
		private const string AUTOGENGROUPBYINCCOMP_TAG = "AutoGenGroupByIncComp";
		private const string SERVER_TAG = "Server";
		private const string WHERE_FILTERS_TAG = "WhereFilters";
		private const string HAVING_FILTERS_TAG = "HavingFilters";
		private const string ORDER_ITEMS_TAG = "OrderItems";
		private const string JOIN_ITEMS_TAG = "JoinItems";
		private const string GROUP_ITEMS_TAG = "GroupItems";
		private const string RESULT_ITEMS_TAG = "ResultItems";
		private const string ALLOWDUPS_TAG = "AllowDuplicates";
		private const string TABLES_TAG = "InputTables";
		private const string PARAMETERS_TAB = "Parameters";
		private const string CALCULATION_TAG = "Calculation";
		private const string CALCULATIONS_TAG = "Calculations";
		private const string OUTPUTLABEL_TAG = "OutputLabel";
		private const string OUTPUTOPTIONS_TAG = "OutputOptions";
		private const string GROUP_STYLE_TAG = "GroupingStyle";
		private const string RETRIEVEALLDISTINCTVALUES_TAG = "RetrieveAllDistinctValues";
		private const string USEEXPLICITPASSTHROUGH_TAG = "UseExplicitPassthrough";
		private const string USEEXPLICITAUTHDOMAIN_TAG = "UseExplicitAuthDomain";
		private const string EXPLICITPASSTHROUGHDBNAME_TAG = "ExplicitPassthroughDBName";
		private const string EXPLICITPASSTHROUGHDBUSER_TAG = "ExplicitPassthroughDBUser";
		private const string EXPLICITPASSTHROUGHDBAUTHDOMAIN_TAG = "ExplicitPassthroughAuthDomain";
		private const string EXPLICITPASSTHROUGHDBPASSWORD_TAG = "ExplicitPassthroughDBPassword";
		private const string EXPLICITPASSTHROUGHDBOPTIONS_TAG = "ExplicitPassthroughDBOptions";
		/// <summary>
		/// Written on every save, so a file once flagged as migrated keeps the flag when it is
		/// loaded again.
		/// </summary>
		private const string MIGRATED_FROM_EG41 = "MigratedFromEG41";
		private const string EXPLICIT_ENGINE_TAG = "ExplicitEngine";
		private const string USEEXPLICITANDEXECUTE_TAG = "UseExplicitAndExecute";
		private const string KEEP_RESULTS_IN_DATABASE_IF_POSSIBLE_TAG = "KeepResultsInDatabaseIfPossible";
		#endregion

		#region Private Nonstatic Fields

		/// <summary>
		/// Both trees get GetFormattedFilterValue as SQLCallback and the explicit engine. Each
		/// constructor sets these again after it replaces a tree.
		/// </summary>
		private FilterTree m_whereFilterTree = null;
		private FilterTree m_havingFilterTree = null;

		private TableList m_tableList = null;
		private JoinList m_joinList = null;
		private GroupByCollection m_groupByCollection = null;
		private OrderItemList m_orderItemList = null;
		private ResultItemList m_resultItemList = null;

		/// <summary>
		/// Connection settings for explicit passthrough. GetConnectionStatement reads them into the
		/// CONNECT TO statement, and UpdateConnectInfo fills in the empty ones from the first
		/// table's database properties.
		/// </summary>
		private string m_strDBName = "";
		private string m_strDBOptions = "";
		private string m_strDBAuthDomain = "";
		/// <summary>
		/// Kept as a SecureString. It is encrypted when written to XML and turned into plain text
		/// only inside GetConnectionStatement.
		/// </summary>
		private SecureString m_strDBPassword = new SecureString();
		private string m_strDBUser = "";

		/// <summary>
		/// Empty until the first table is added. It goes back to empty when the last table is
		/// deleted; the Server setter also clears the output library and closes the table
		/// accessors.
		/// </summary>
		private string m_strServer = String.Empty;
		/// <summary>
		/// The row limits are written as INOBS/OUTOBS only when the matching flag is on and the
		/// count is zero or more, and never for view output.
		/// </summary>
		private bool m_bLimitInObs = false;
		private int m_nInObs = 1;
		private bool m_bLimitOutObs = false;
		private int m_nOutObs = 1;
		/// <summary>
		/// An empty value means no library has been chosen yet; the LibraryName getter fills it on
		/// first use through DetermineOutputLibraryName.
		/// </summary>
		private string m_strLibraryName = String.Empty;
		private string m_strOutputName = String.Empty;
		private string m_strOPLabel = String.Empty;
		private string m_strOPOptions = String.Empty;
		private bool m_bAllowDupRows = true;
		/// <summary>
		/// QUERY_OP_GLOBAL means "use the options' output type"; OPType resolves it to a concrete
		/// type each time it is read.
		/// </summary>
		private QUERY_OP_TYPE m_queryOpType = QUERY_OP_TYPE.QUERY_OP_GLOBAL;
		/// <summary>
		/// Use and allow are separate: GetUseExplicitPassthrough needs both to be true, but the
		/// identifier quoting helpers look only at UseExplicitPassthrough.
		/// </summary>
		private bool m_bUseExplicitPassthrough = false;
		private bool m_bAllowExplicitPassthrough = false;
		/// <summary>
		/// Set by InitializeInputTables and cleared by CloseAllTableAccessors and SetTargetServer.
		/// It decides whether a new or changed table is resolved on the server at once or only gets
		/// a TargetServer for later.
		/// </summary>
		private bool m_bTablesInited = false;
		/// <summary>
		/// Set only after UpdateConnectInfo succeeds on the first table, so InitializeConnectInfo
		/// keeps retrying until then. Nothing in this class clears it.
		/// </summary>
		private bool m_bConnectInfoInited = false;
		private bool m_bTitleGlobal = true;
		private bool m_bFootnoteGlobal = true;
		private string m_strTitle = String.Empty;
		private string m_strFootnote = String.Empty;
		private string m_strRTMember = string.Empty;
		private string m_strRTSubmit = string.Empty;
		private string m_strRTValidate = string.Empty;
		/// <summary>
		/// With auto group-by on, GROUP BY is generated only when the query has aggregates (see
		/// GetGroupByString). AutoGroupComputed decides whether computed columns without aggregates
		/// join the ALL_COLUMNS list.
		/// </summary>
		private bool m_bAutoGenerateGroupBy = true;
		private bool m_bAutoGroupComputed = true;
		private bool m_bRetrieveAllDistinctValues = false;
		private bool m_bUseAuthDomain = true;
		/// <summary>
		/// Created only when loading project files older than version 4; otherwise it stays null.
		/// </summary>
		private QueryModelParamList m_queryModelParamList = null;
		private List<Calculation> m_calculations = new List<Calculation>();
		private QUERY_GROUP_STYLE m_queryGroupStyle = QUERY_GROUP_STYLE.ALL_COLUMNS;
		/// <summary>
		/// Collects one line per part that failed to load; SerializationErrors exposes the text.
		/// </summary>
		private StringBuilder m_sbSerializationErrors = new StringBuilder();
		private bool m_bHasSerializationError = false;
		/// <summary>
		/// Set by each GetSubmitString call and read later by GetSelectStatement(bool) to decide on
		/// a USING clause, so its value lasts until the next GetSubmitString call.
		/// </summary>
		private bool m_bForceTable = false;
		private bool m_bMigratedFromEG41 = false;
		/// <summary>
		/// Post-increment of the static counter, so the first model gets ID 1, the next 2, and so
		/// on.
		/// </summary>
		private int m_queryModelID = nextQueryModelID++;
		/// <summary>
		/// Null when no engine is known. It goes to both filter trees and to
		/// QuoteIdentifierForExplicitPassthrough.
		/// </summary>
		private DatabaseEngineEnum? m_explicitEngine = null;
		/// <summary>
		/// Recomputed by each DetermineIfKeepResultsInDatabase call and written to XML.
		/// </summary>
		private bool m_bUseExplicitAndExecute = false;
		/// <summary>
		/// New models start with true. A loaded file that lacks the tag takes the
		/// UseExplicitAndExecute value instead.
		/// </summary>
		private bool m_bKeepResultsInDatabaseIfPossible = true;

		#endregion

		#region Public Fields

		/// <summary>
		/// IsPromptInParameterList calls this to get the current parameters; while it is null, no
		/// prompt counts as a parameter.
		/// </summary>
		public ParameterListFunction ParameterListCallback;

		#endregion

		#region Internal Static Fields

		internal static readonly ILog _Logger = LogManager.GetLogger(typeof(EGQueryModel));

		#endregion

		#region Private Static Fields

		/// <summary>
		/// Shared counter behind QueryModelID.
		/// </summary>
		private static int nextQueryModelID = 1;
		/// <summary>
		/// Static, so UsePasswordTags applies to all instances at once.
		/// </summary>
		private static bool m_bUsePasswordTags = true;

		#endregion
		#endregion

		#region Constructors

		public EGQueryModel()
		{
			// Both filter trees call back into this model through GetFormattedFilterValue to turn
			// calculation references and date values into SQL text.
			m_whereFilterTree = new FilterTree();
			m_whereFilterTree.SQLCallback = new FilterTree.GetFormattedValue(GetFormattedFilterValue);
			m_havingFilterTree = new FilterTree();
			m_havingFilterTree.SQLCallback = new FilterTree.GetFormattedValue(GetFormattedFilterValue);

			m_tableList = new TableList();
			// JoinList is given a reference back to this model.
			m_joinList = new JoinList(this);

			m_groupByCollection = new GroupByCollection();
			m_orderItemList = new OrderItemList();
			m_resultItemList = new ResultItemList();

            // The "AutoGroupComputed" app setting is compared with "true" ignoring case: "TRUE"
            // sets true, any other value present sets false, and a missing setting keeps the
            // default true.
            String strOption = ConfigurationManager.AppSettings["AutoGroupComputed"];
            if (strOption != null)
            {
                AutoGroupComputed = (string.Compare(strOption, "true", true) == 0) ? true : false;
            }
        }

		/// <summary>
		/// Constructs a query model from a XmlNode 
		/// </summary>
		/// <param name="xNode"></param>
		public EGQueryModel(XmlNode xNode, double ProjectFileVersion, AssignInputDataToQueryModelTablesDelegate AssignInputData, Version egVersion)
		{
			// The node must have a QueryModel child, or Serialization_Error is thrown. Bad scalar
			// values (Convert, Enum.Parse) are not caught and leave the constructor as exceptions.
			// A failing collection is logged, recorded in the serialization errors, flags
			// HasSerializationError and is replaced by an empty one, so the model still loads.
			XmlNode xQueryModel = xNode[QUERYMODEL_TAG];
			if (xQueryModel == null)
				throw new QueryModelException(QueryModelExceptionType.Serialization_Error, "QueryModel section missing from project file", null);

			// handle query exported from EG4.1
			XmlElement xElement = null;
			// A saved flag wins. Without it, a project version of exactly 4.1 marks the query as
			// migrated; any other version leaves it false.
			xElement = xQueryModel[MIGRATED_FROM_EG41];
            if (xElement != null)
            {
                m_bMigratedFromEG41 = Convert.ToBoolean(xElement.InnerText);
            }
            else if (ProjectFileVersion == 4.1)
            {
                m_bMigratedFromEG41 = true;
            }

            // Read before KeepResultsInDatabaseIfPossible, because that setting falls back to this
            // value when its own tag is missing.
            xElement = xQueryModel[USEEXPLICITANDEXECUTE_TAG];
            if (xElement != null)
            {
                m_bUseExplicitAndExecute = Convert.ToBoolean(xElement.InnerText);
            }

            xElement = xQueryModel[KEEP_RESULTS_IN_DATABASE_IF_POSSIBLE_TAG];
            if (xElement != null)
            {
                m_bKeepResultsInDatabaseIfPossible = Convert.ToBoolean(xElement.InnerText);
            }
            else
            {
                // Older files without the tag keep results in the database only if use-and-execute
                // was saved as true, while a new model defaults to true.
                m_bKeepResultsInDatabaseIfPossible = m_bUseExplicitAndExecute;
            }

            xElement = xQueryModel[INOBS_TAG];
			if (xElement != null)
			{
				m_bLimitInObs = Convert.ToBoolean(xElement.InnerText);
			}
			else
			{
				m_bLimitInObs = false;
			}

			// A missing count falls back to 1, the same value a new model starts with.
			xElement = xQueryModel[NUMINOBS_TAG];
			if (xElement != null)
			{
				m_nInObs = Convert.ToInt32(xElement.InnerText);
			}
			else
			{
				m_nInObs = 1;
			}

			xElement = xQueryModel[OUTOBS_TAG];
			if (xElement != null)
			{
				m_bLimitOutObs = Convert.ToBoolean(xElement.InnerText);
			}
			else
			{
				m_bLimitOutObs = false;
			}

			xElement = xQueryModel[NUMOUTOBS_TAG];
			if (xElement != null)
			{
				m_nOutObs = Convert.ToInt32(xElement.InnerText);
			}
			else
			{
				m_nOutObs = 1;
			}

			// A missing library leaves the name empty, so LibraryName chooses one on first use.
			xElement = xQueryModel[OUTPUTLIBLOC_TAG];
			if (xElement != null)
			{
				m_strLibraryName = xElement.InnerText;
			}
			else
			{
				m_strLibraryName = string.Empty;
			}

			xElement = xQueryModel[OUTPUTMEMLOC_TAG];
			if (xElement != null)
			{
				m_strOutputName = xElement.InnerText;
			}
			else
			{
				m_strOutputName = string.Empty;
			}

			// Titles and footnotes default to the global ones from the options.
			xElement = xQueryModel[TITLEGLOBAL_TAG];
			if (xElement != null)
			{
				m_bTitleGlobal = Convert.ToBoolean(xElement.InnerText);
			}
			else
			{
				m_bTitleGlobal = true;
			}

			xElement = xQueryModel[TITLE_TAG];
			if (xElement != null)
			{
				m_strTitle = xElement.InnerText;
			}
			else
			{
				m_strTitle = string.Empty;
			}

			xElement = xQueryModel[FOOTNOTEGLOBAL_TAG];
			if (xElement != null)
			{
				m_bFootnoteGlobal = Convert.ToBoolean(xElement.InnerText);
			}
			else
			{
				m_bFootnoteGlobal = true;
			}

			xElement = xQueryModel[FOOTNOTE_TAG];
			if (xElement != null)
			{
				m_strFootnote = xElement.InnerText;
			}
			else
			{
				m_strFootnote = string.Empty;
			}

			// A missing tag in files older than 4.2 turns auto group-by off; in newer files the
			// field keeps its default of true.
			xElement = xQueryModel[AUTOGENGROUPBY_TAG];
			if (xElement != null)
			{
				m_bAutoGenerateGroupBy = Convert.ToBoolean(xElement.InnerText);
			}
			else if (ProjectFileVersion < 4.2)
			{
				m_bAutoGenerateGroupBy = false;
			}

			// Same version rule as auto group-by: files older than 4.2 without the tag get false.
			xElement = xQueryModel[AUTOGENGROUPBYINCCOMP_TAG];
            if (xElement != null)
            {
                m_bAutoGroupComputed = Convert.ToBoolean(xElement.InnerText);
            }
            else if (ProjectFileVersion < 4.2)
            {
                m_bAutoGroupComputed = false;
            }

            // A missing tag leaves the default of false for every file version.
            xElement = xQueryModel[RETRIEVEALLDISTINCTVALUES_TAG];
			if (xElement != null)
			{
				m_bRetrieveAllDistinctValues = Convert.ToBoolean(xElement.InnerText);
			}
			else if (ProjectFileVersion < 4.2)
			{
				m_bRetrieveAllDistinctValues = false;
			}

			// A saved true turns on both use and allow; a saved false leaves allow as it is.
			xElement = xQueryModel[USEEXPLICITPASSTHROUGH_TAG];
			if (xElement != null)
			{
				// Note that allow must be true if use is true, but allow can be
				// true even if use is false.
				UseExplicitPassthrough = Convert.ToBoolean(xElement.InnerText);
                if (UseExplicitPassthrough)
                {
                    AllowExplicitPassthrough = UseExplicitPassthrough;
                }
			}

			// The remaining passthrough settings are set only when their tags exist, so missing
			// ones keep their initial empty values.
			xElement = xQueryModel[USEEXPLICITAUTHDOMAIN_TAG];
			if (xElement != null)
			{
				UseExplicitAuthDomain = Convert.ToBoolean(xElement.InnerText);
			}

			xElement = xQueryModel[EXPLICITPASSTHROUGHDBNAME_TAG];
			if (xElement != null)
			{
				ExplicitPassthroughDBName = xElement.InnerText;
			}

			xElement = xQueryModel[EXPLICITPASSTHROUGHDBAUTHDOMAIN_TAG];
			if (xElement != null)
			{
				ExplicitPassthroughDBAuthDomain = xElement.InnerText;
			}

			xElement = xQueryModel[EXPLICITPASSTHROUGHDBUSER_TAG];
			if (xElement != null)
			{
				ExplicitPassthroughDBUser = xElement.InnerText;
			}

			xElement = xQueryModel[EXPLICITPASSTHROUGHDBPASSWORD_TAG];
            if (xElement != null)
            {
                string sencrypted = xElement.InnerText;
                // Only text of length 1 to 2999 is decrypted; empty or longer text gives an empty
                // password. A missing tag keeps the initial empty SecureString.
                if (sencrypted.Length > 0 && sencrypted.Length < 3000)
                {
                    ExplicitPassthroughDBPassword = GARRETRAEncryption.Decrypt(sencrypted, GARRETRAEncoding.URLEncoded);
                }
                else
                {
                    ExplicitPassthroughDBPassword = new SecureString();
                }
            }

			xElement = xQueryModel[EXPLICITPASSTHROUGHDBOPTIONS_TAG];
			if (xElement != null)
			{
				ExplicitPassthroughDBOptions = xElement.InnerText;
			}

			xElement = xQueryModel[SERVER_TAG];
			if (xElement != null)
			{
				m_strServer = xElement.InnerText;
			}
			else
			{
				// A missing Server element leaves the empty string that a new model starts with.
				m_strServer = string.Empty;
			}

			xElement = xQueryModel[OUTPUTLABEL_TAG];
			if (xElement != null)
			{
				m_strOPLabel = xElement.InnerText;
			}
			else
			{
				// migrate EG v3 projects
				if ((m_strLibraryName != null && m_strLibraryName.Length > 0) &&
					(m_strOutputName != null && m_strOutputName.Length > 0)
					)
				{
					// Builds the label as LIBRARY.MEMBER; for example library "MYLIB" and member
					// "RESULT" give "MYLIB.RESULT". If either part is empty the label stays empty.
					m_strOPLabel = m_strLibraryName + "." + m_strOutputName;
				}
				else
				{
					m_strOPLabel = string.Empty;
				}
			}

			xElement = xQueryModel[OUTPUTOPTIONS_TAG];
			if (xElement != null)
			{
				m_strOPOptions = xElement.InnerText;
			}

			// Duplicates are allowed unless the file says otherwise; false adds DISTINCT to the
			// first SELECT line.
			xElement = xQueryModel[ALLOWDUPS_TAG];
			if (xElement != null)
				m_bAllowDupRows = Convert.ToBoolean(xElement.InnerText);
			else
				m_bAllowDupRows = true;

			// Enum.Parse here is case-sensitive. It matches the names that QUERY_OP_TYPE.ToString
			// writes, and an unknown name throws out of the constructor.
			xElement = xQueryModel[OUTPUT_TYPE_TAG];
			if (xElement != null)
				m_queryOpType = (QUERY_OP_TYPE)Enum.Parse(typeof(QUERY_OP_TYPE), xElement.InnerText);
			else
				m_queryOpType = QUERY_OP_TYPE.QUERY_OP_GLOBAL;

			XmlNode xTables = xQueryModel[TABLES_TAG];
			if (xTables != null)
			{
				try
				{
					// The table list is read first, since joins, calculations and the other items
					// refer to these tables.
					m_tableList = new TableList(xTables, this);
				}
				catch (Exception ex)
				{
					// On failure the list is replaced by an empty one, so joins and items that
					// name these tables may then fail too and be recorded on their own.
					_Logger.Error("Error Serializing Table List", ex);
					m_bHasSerializationError = true;
					m_sbSerializationErrors.AppendFormat("Error Serialization Table List: {0}{1}", ex.Message, Environment.NewLine);

					// so we do not loose
					m_tableList = new TableList();
				}
			}
			else
			{
				m_tableList = new TableList();
			}

			// this allows the subclasses model serialization(s) to attach their own Input Objects
			if (AssignInputData != null)
			{
				// Runs after the tables exist and before joins, calculations and result items are
				// read.
				AssignInputData(m_tableList.GetTableList2());
			}

			XmlNode xJoins = xQueryModel[JOIN_ITEMS_TAG];
			if (xJoins != null)
			{
				try
				{
					m_joinList = new JoinList(xJoins, this);
				}
				catch (Exception ex)
				{
					_Logger.Error("Error Serializing Join List", ex);
					m_bHasSerializationError = true;
					m_sbSerializationErrors.AppendFormat("Error Serializing Join List: {0}{1}", ex.Message, Environment.NewLine);

					// A failed join list becomes an empty list that still belongs to this model.
					m_joinList = new JoinList(this);
				}
			}
			else
			{
				m_joinList = new JoinList(this);
			}

			// Calculations need to be serialized before trying to
			// deserialize result items
			m_calculations = new List<Calculation>();
			XmlNode xCalculations = xQueryModel[CALCULATIONS_TAG];
			if (xCalculations != null)
			{
				// Each saved calculation is read on its own: a failing one is logged and skipped,
				// and the rest still load.
				foreach (XmlNode xCalculation in xCalculations.ChildNodes)
				{
					try
					{
						Calculation calc = new Calculation(xCalculation, this, ProjectFileVersion, egVersion);
						// FixName is false, so saved column names are kept as they are. Adding
						// still attaches the alias-change handlers.
						AddCalculation(calc, false);
					}
					catch (Exception ex)
					{
						_Logger.Error("Error Serializing Calculation", ex);
						m_bHasSerializationError = true;
						m_sbSerializationErrors.AppendFormat("Error Serializing Calculation: {0}{1}", ex.Message, Environment.NewLine);
					}
				}
			}

            // If a calculation alias was renamed, carry the new alias into the matching
            // result item so both stay in sync.
			XmlNode xResultItems = xQueryModel[RESULT_ITEMS_TAG];

			// Runs only for files newer than 4.1 that were not migrated. It edits the ResultItems
			// XML in place before the real result item list is built from that same XML further
			// down.
			if (xResultItems != null && (ProjectFileVersion > 4.1) && !m_bMigratedFromEG41 )
			{
				try
				{
					// A temporary list, used only to pair each calculation with its result item;
					// the model's own list is built later.
					ResultItemList tempList = new ResultItemList(xResultItems, this, ProjectFileVersion);
					foreach (Calculation calc in m_calculations)
					{
						// The XML is rewritten only when the aliases differ, the calculation's
						// alias is not the default "<FUNCTION>_OF_<base>", and the item alias is
						// not the base name. For example, calculation alias "Total" against item
						// alias "SUM_OF_Sales" gets the Alias node set to "Total".
						ResultItem item = tempList.GetResultItemByCalculation(calc);
						if ((item != null)
							 && (item.Alias != calc.Alias)
							 && HasCalculationAliasBeenRenamed(calc, item)
							 && (item.Alias != calc.BaseName))  // for local columns, the result item will have the base name, not the 'Cx' style name
						{
							string calcId = calc.ID;

							// XPath to the Alias child of the ResultItem whose CalcID element
							// equals this calculation's ID.
							string nodeStr = string.Format("ResultItem[CalcID='{0}']/Alias", calcId);
							XmlNode node = xResultItems.SelectSingleNode(nodeStr);
							node.InnerText = calc.Alias;
						}
					}
				}
				catch (System.Xml.XPath.XPathException ex)
				{
					// Only XPath errors are caught here; any other exception from building the
					// temporary list leaves the constructor.
					_Logger.Error("Error trying to fix result item alias: {0}", ex);
				}
			}

			// Parsed before the filter trees are built, so both trees can be given the engine
			// straight away.
			xElement = xQueryModel[EXPLICIT_ENGINE_TAG];
			if (xElement != null)
			{
				m_explicitEngine = ParseDatabaseEngineString(xElement.InnerText);
			}

			// Files newer than version 3 hold FilterTree XML; version 3 and older hold the old
			// QueryFilterTree form, which is converted.
			XmlNode xWhereTree = xQueryModel[WHERE_FILTERS_TAG];
			if (xWhereTree != null)
			{
				if (ProjectFileVersion > 3)
				{
					try
					{
						// Before parsing, calculation aliases stored in the filter XML are
						// replaced with the matching result item aliases.
						CheckCalculationAliasInFilter(xQueryModel, xWhereTree, ProjectFileVersion);
						m_whereFilterTree = new FilterTree(xWhereTree, egVersion);
					}
					catch (Exception ex)
					{
						_Logger.Error("Error Serializing Where Tree", ex);
						m_bHasSerializationError = true;
						m_sbSerializationErrors.AppendFormat("Error Serializing Where Tree: {0}{1}",
								ex.Message, Environment.NewLine);
						m_whereFilterTree = new FilterTree();
					}
				}
				else
				{
					// old custom logic
					try
					{
						// The old tree is read with this model as context and then converted into
						// a FilterTree.
						QueryFilterTree oldFilter = new QueryFilterTree(xWhereTree, this);
						m_whereFilterTree = oldFilter.Convert(this);
					}
					catch (Exception ex)
					{
						_Logger.Error("Error Migrating Where Tree", ex);
						m_bHasSerializationError = true;
						m_sbSerializationErrors.AppendFormat("Error Migrating Where Tree: {0}{1}",
								ex.Message, Environment.NewLine);
						m_whereFilterTree = new FilterTree();
					}

				}
			}
			else
			{
				m_whereFilterTree = new FilterTree();
			}
			// Set again here, because a tree just read from XML or replaced after an error has no
			// callback or engine yet.
			m_whereFilterTree.SQLCallback = new FilterTree.GetFormattedValue(GetFormattedFilterValue);
			m_whereFilterTree.Engine = m_explicitEngine;

			XmlNode xHavingTree = xQueryModel[HAVING_FILTERS_TAG];
			// The HAVING tree is read only when its first child exists and has text; otherwise an
			// empty tree is used.
			if (xHavingTree != null && xHavingTree.ChildNodes[0] != null && xHavingTree.ChildNodes[0].InnerText.Length > 0)
			{
				if (ProjectFileVersion > 3)
				{
					try
					{
						CheckCalculationAliasInFilter(xQueryModel, xHavingTree, ProjectFileVersion);
						m_havingFilterTree = new FilterTree(xHavingTree, egVersion);
					}
					catch (Exception ex)
					{
						_Logger.Error("Error Serializing HavingTree", ex);
						m_bHasSerializationError = true;
						m_sbSerializationErrors.AppendFormat("Error Serializing HavingTree: {0}{1}",
								ex.Message, Environment.NewLine);

						m_havingFilterTree = new FilterTree();
					}

				}
				else
				{
					// old custom logic
					try
					{
						QueryFilterTree oldFilter = new QueryFilterTree(xHavingTree, this);
						m_havingFilterTree = oldFilter.Convert(this);
					}
					catch (Exception ex)
					{
						_Logger.Error("Error Migrating HavingTree", ex);
						m_bHasSerializationError = true;
						m_sbSerializationErrors.AppendFormat("Error Migrating HavingTree: {0}{1}",
								ex.Message, Environment.NewLine);

						m_havingFilterTree = new FilterTree();
					}

				}
			}
			else
			{
				m_havingFilterTree = new FilterTree();
			}
			m_havingFilterTree.SQLCallback = new FilterTree.GetFormattedValue(GetFormattedFilterValue);
			m_havingFilterTree.Engine = m_explicitEngine;

			// Built after the filters, from the XML that may have been patched above.
			if (xResultItems != null)
			{
				try
				{
					m_resultItemList = new ResultItemList(xResultItems, this, ProjectFileVersion);
				}
				catch (Exception ex)
				{
					_Logger.Error("Error Serializing ResultItem List", ex);
					m_bHasSerializationError = true;
					m_sbSerializationErrors.AppendFormat("Error Serializing ResultItem List: {0}{1}", ex.Message, Environment.NewLine);

					// pop at least an empty Result Item List so we do not fail later on
					m_resultItemList = new ResultItemList();
				}
			}
			else
			{
				m_resultItemList = new ResultItemList();
			}

			// Read after the result items and calculations exist, since group items are resolved
			// against them.
			XmlNode xGroupItems = xQueryModel[GROUP_ITEMS_TAG];
			if (xGroupItems != null)
			{
				try
				{
					// Resolve Group By Columns and resolve computed columns
					m_groupByCollection = new GroupByCollection(xGroupItems, this, ProjectFileVersion);
				}
				catch (Exception ex)
				{
					_Logger.Error("Error Serializing Group List", ex);
					m_bHasSerializationError = true;
					m_sbSerializationErrors.AppendFormat("Error Serializing Group List: {0}{1}", ex.Message, Environment.NewLine);

					// pop at least an empty Group List so we do not fail later on
					m_groupByCollection = new GroupByCollection();
				}
			}
			else
			{
				m_groupByCollection = new GroupByCollection();
			}

			// group style
			xElement = xQueryModel[GROUP_STYLE_TAG];
			if (xElement != null)
			{
				// The saved style is parsed ignoring case.
				m_queryGroupStyle = (QUERY_GROUP_STYLE)Enum.Parse(typeof(QUERY_GROUP_STYLE), xElement.InnerText, true);

				// if migrating from EG 4.1 and query style is ALL_COLUMNS, remove any auto-added groups, change to SELECT_ITEMS
				if ( (ProjectFileVersion < 4.2) && (m_queryGroupStyle == QUERY_GROUP_STYLE.ALL_COLUMNS) )
				{
					// Old ALL_COLUMNS queries become SELECTED_ITEMS. HasAggregateInList can be
					// used here because result items and the HAVING tree are already loaded, and
					// with no aggregates the automatic group items are dropped.
					m_queryGroupStyle = QUERY_GROUP_STYLE.SELECTED_ITEMS;

					if ( !HasAggregateInList) 
					{
						m_groupByCollection.ClearGroupItems();
					}
				}

			}
			else if (ProjectFileVersion < 4.2 && m_bAutoGenerateGroupBy == false)
			{
				// With no saved style, an old file with auto group-by off gets SELECTED_ITEMS;
				// every other case keeps ALL_COLUMNS.
				m_queryGroupStyle = QUERY_GROUP_STYLE.SELECTED_ITEMS;
			}

			XmlNode xOrderItems = xQueryModel[ORDER_ITEMS_TAG];
			if (xOrderItems != null)
			{
				try
				{
					// Order items are read last among the item lists, after tables, calculations
					// and result items.
					m_orderItemList = new OrderItemList(xOrderItems, this, ProjectFileVersion);
				}
				catch (Exception ex)
				{
					_Logger.Error("Error Serializing OrderItem List", ex);
					m_bHasSerializationError = true;
					m_sbSerializationErrors.AppendFormat("Error Serializing OrderItem List: {0}{1}", ex.Message, Environment.NewLine);
					// pop at least an empty Order Item List so we do not fail later on
					m_orderItemList = new OrderItemList();
				}
			}
			else
			{
				m_orderItemList = new OrderItemList();
			}

            // Only project files older than version 4 carry this parameter list; for newer files
            // OldParameterList stays null.
            if (ProjectFileVersion < 4)
            {
                // this is old EG v3 prompts that we are migrating.  
                XmlNode xNodeParameters = xQueryModel[PARAMETERS_TAB];
                if (xNodeParameters != null)
                {
                    try
                    {
                        m_queryModelParamList = new QueryModelParamList(xNodeParameters);
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error("Error Serializing Parameter List", ex);
                        m_bHasSerializationError = true;
                        m_sbSerializationErrors.AppendFormat("Error Serializing Old Parameter List: {0}{1}", ex.Message, Environment.NewLine);
                        m_queryModelParamList = new QueryModelParamList();
                    }
                }
                else
                {
                    m_queryModelParamList = new QueryModelParamList();
                }
            }

            // Applied last, so the app setting overrides the AutoGroupComputed value saved in the
            // file.
            string strOption = ConfigurationManager.AppSettings["AutoGroupComputed"];
            if (strOption != null)
            {
                AutoGroupComputed = (string.Compare(strOption, "true", true) == 0) ? true : false;
            }
        }

        /// <summary>
        /// Returns false only when the calculation's alias equals
        /// "&lt;Function&gt;_OF_&lt;BaseName&gt;", ignoring case. For example, function "SUM" and
        /// base "Sales" give false for alias "sum_of_sales" and true for "Total".
        /// </summary>
        private bool HasCalculationAliasBeenRenamed(Calculation calc, ResultItem item)
        {
            bool bRenamed = true;

            string strFN = item.Function;

            if (calc.Alias.ToUpperInvariant() == string.Format("{0}_OF_{1}", strFN, calc.BaseName).ToUpperInvariant())
            {
                bRenamed = false;
            }
            return bRenamed;
        }

        private bool CalcNameIsDefault(string name, Calculation calc)
        {
            return false;
        }

        /// <summary>
        /// Path from the filter XML to the result item: the text of each Calculation element, then
        /// the Calculations child with that Alias, then its ID, then the ResultItems child with
        /// that CalcID, then its Alias. A non-empty result item alias replaces the filter's text.
        /// Any exception is logged and swallowed, so the nodes not yet reached keep their text.
        /// </summary>
        private void CheckCalculationAliasInFilter(XmlNode xQueryModel, XmlNode checkCalcAliasInThisNode, double ProjectFileVersion)
        {
            try
            {
                XmlNode xCalculations = xQueryModel[CALCULATIONS_TAG];
                XmlNode xResultItems = xQueryModel[RESULT_ITEMS_TAG];

                // Selects Calculation elements nested at least two levels below the filter node.
                XmlNodeList calcAliasNodes = checkCalcAliasInThisNode.SelectNodes("descendant::*//Calculation");

                for ( int i = 0, n = calcAliasNodes.Count; i < n; i++ ) 
                {
                    // Example: alias O'Brien becomes O', "'", 'Brien, so the expression below
                    // reads concat('O', "'", 'Brien', ''). The trailing '' gives concat the two
                    // arguments it needs even when there is no apostrophe.
                    string calcAlias = calcAliasNodes[i].InnerText;

                    // An apostrophe ends an XPath literal, so it is joined in with concat.
                    calcAlias = calcAlias.Replace("'", "', \"'\", '");

                    // Get a reference to the calculation in payload of filter footprint with Alias.
                    string nodeStr = String.Format("child::*[Alias=concat('{0}', '')]", calcAlias);
                    // With no Calculations element, xCalculations is null; the exception from this
                    // call is caught below, and the filter is left as it is.
                    XmlNode xCalculation = xCalculations.SelectSingleNode(nodeStr);

                    if (xCalculation != null)
                    {
                        // With reference to Calc, get ID
                        XmlNode xId = xCalculation["ID"];

                        if (xId != null)
                        {
                            // Find Calc ID in viable ResultItems nodes
                            string calcIdStr = xId.InnerText;
                            // CalcID is matched by exact text.
                            nodeStr = String.Format("child::*[CalcID='{0}']", calcIdStr);
                            XmlNode xResultItem = xResultItems.SelectSingleNode(nodeStr);

                            // If item found in ResultItems
                            if (xResultItem != null)
                            {
                                // look for alias.
                                XmlNode xAlias = xResultItem["Alias"];

                                if ((xAlias != null))
                                {
                                    XmlNode xItemAlias = null;

                                    xItemAlias = xResultItem["Alias"];

                                    // If node exists, and has content
                                    if (xItemAlias != null)
                                    {
                                        string itemAlias = xItemAlias.InnerText;

                                        // If non-null or empty
                                        if (!string.IsNullOrEmpty(itemAlias))
                                        {
                                            // Use the result item alias in the filter.
                                            calcAliasNodes[i].InnerText = itemAlias;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch ( Exception ex ) 
            {
                _Logger.Error("Error looking up alias for a calculation used in a filter", ex);
            }
        }

		/// <summary>
		/// Conveting to FilterTree's FilterDataType
		/// </summary>
		/// <param name="cg"></param>
		/// <returns></returns>
		public static FilterTree.FilterDataType ConvertColGroupToFilterType(GARRETRA.Shared.ColumnType cg)
		{
			// Any column type not listed here, such as UNKNOWN, maps to DATATYPE_INVALID.
			FilterTree.FilterDataType newType = FilterTree.FilterDataType.DATATYPE_INVALID;

			switch (cg)
			{
				case ColumnType.CATEGORICAL:
					newType = FilterTree.FilterDataType.DATATYPE_CHARACTER;
					break;
				case ColumnType.DATETIME:
					newType = FilterTree.FilterDataType.DATATYPE_DATETIME;
					break;
				case ColumnType.GARRETRA:
					newType = FilterTree.FilterDataType.DATATYPE_DATETIME_VAR;
					break;
				case ColumnType.NUMERIC:
					newType = FilterTree.FilterDataType.DATATYPE_NUMERIC;
					break;
				case ColumnType.DATE:
					newType = FilterTree.FilterDataType.DATATYPE_DATE;
					break;
				case ColumnType.TIME:
					newType = FilterTree.FilterDataType.DATATYPE_TIME;
					break;
			}
			return newType;
		}

		public static bool UsePasswordTags
		{
			get { return m_bUsePasswordTags; }
			set { m_bUsePasswordTags = value; }
		}

		#endregion


		private void ResolvePromptFilter()
		{
		}

		#region Methods
		#region Calculations

		/// <summary>
		/// With FixName, a ColumnName clash with another calculation (ignoring case) gets a number
		/// added by CheckForUniqueCalculationName, for example "Calc" becoming "Calc1". If no free
		/// name is found within the limit, the original name is kept.
		/// </summary>
		private void AddCalculation(Calculation calc, bool FixName)
		{
			// First, if we are supposed to check the name, check a new calculation against
			// existing calculations and rename it on a conflict
			if (FixName)
			{
				bool bWasConflict = false;

				string strWantedName = calc.ColumnName;
				if (CheckForUniqueCalculationName(calc, ref strWantedName, out bWasConflict))
				{
					if (bWasConflict)
					{
						calc.ColumnName = strWantedName;
					}
				}
			}
			// Every add also attaches both alias handlers; DeleteCalculation detaches them.
			m_calculations.Add(calc);
			// AliasChanged passes renames into the filter trees; BeforeAliasChanged lets this
			// model refuse an alias that another calculation already uses.
			calc.AliasChanged += new EventHandler(calc_AliasChanged);
			calc.BeforeAliasChanged += new Calculation.BeforeCalculationAliasChangedHandler(calc_BeforeAliasChanged);
		}

		/// <summary>
		/// Appends the text exactly as given, with no newline added, and leaves
		/// HasSerializationError unchanged.
		/// </summary>
		internal void AddErrorToList(string strError)
		{
			m_sbSerializationErrors.Append(strError);
		}

		/// <summary>
		/// for new queries, add original input columns as results
		/// </summary>
		/// <param name="t"></param>
		private void AddResultItems(Table t)
		{
			// One result item for each column that has column info, carrying the column's format
			// name and label. The handler lets calculations raised by an item be registered in
			// this model. AddTable calls this only when QueryAutoAddColumnsToResultSet is on.
			for (int i = 0; i < t.ColumnCount; i++)
			{
				QMColumnInfo ci = t.GetColumnInfo(i);
				if (ci != null)
				{
					string format = string.Empty;

					if (ci.HasFormat)
					{
						format = ci.Format.Name;
					}

					ResultItem result = new ResultItem(t, ci.Name, format, this);
					result.Label = ci.Label;

					m_resultItemList.AddResultItem(result);
					result.OnCalculationAdded += new ResultItem.CalculationAddedHandler(OnCalculationAdded);
				}
			}
		}


		/// <summary>
		/// Convenience method to get a result item from a calculation
		/// since a calculation always has a result item as well.
		/// </summary>
		/// <param name="calc"></param>
		/// <returns></returns>
		internal ResultItem CalculationResultItem(Calculation calc)
		{
			// Null when no result item holds this calculation.
			return m_resultItemList.GetResultItemByCalculation(calc);
		}
		#endregion
		#region Filter Code


		/// <summary>
		/// Checks if a query filter list will still be valid if a table in a query
		/// is changed to use a new InputData.
		/// </summary>
		/// <param name="tableToChange">the table in the query</param>
		/// <param name="NewTable">new Table that will replace the existing table</param>
		/// <returns></returns>
		private bool CheckFilterListsCanChangeTable(Table tableToChange, Table NewTable)
		{
			// WHERE and HAVING nodes are checked together.
			ArrayList whereNodes = m_whereFilterTree.GetNodeList(false);
			ArrayList havingNodes = m_havingFilterTree.GetNodeList(false);

			whereNodes.AddRange(havingNodes);

			bool bCanChange = true;

			foreach (FilterNode fn in whereNodes)
			{
				bool bIsTable = false;

				string strTable = fn.Table;
				string strColumn = fn.ColumnName;

				if (
						(strTable != null) &&
						(strTable.Length > 0) &&
						(strColumn != null) &&
						(strColumn.Length > 0)
					)
				{
					// A node belongs to the table being changed when its table name equals the
					// table's CodeName, ignoring case; nodes with no table or no column are
					// skipped.
					if (String.Compare(strTable, tableToChange.CodeName, true) == 0)
					{
						bIsTable = true;
					}
				}

				if (bIsTable)
				{
					// A replacement table with no columns cannot be checked, so the node is let
					// through.
					if (NewTable.GetColumnInfoList().Length == 0)
					{
						// we don't have any input for the table, so don't make a change
						continue;
					}
					else
					{
						// so we have input    Check for column name validity
						bCanChange = false;
						string columnName = strColumn;

						// Only the part after the first dot is looked up; for example "t1.AGE" is
						// checked as "AGE".
						int nPos = columnName.IndexOf(".");
						if (nPos >= 0)
						{
							columnName = columnName.Substring(nPos + 1);
						}

						// The column must exist in the new table. If it also exists in the old
						// table, its column group must match too; a column the old table does not
						// have passes once the new table has it.
						QMColumnInfo newCI = NewTable.GetColumnInfo(columnName);
						if (newCI != null)
						{
							bCanChange = true;

							GARRETRA.Shared.ColumnType colGroup = ColumnType.UNKNOWN;
							QMColumnInfo origCI = tableToChange.GetColumnInfo(columnName);

							if (origCI != null)
							{
								bCanChange = false;

								colGroup = origCI.ColGroup;

								if (newCI.ColGroup == colGroup)
								{
									bCanChange = true;
								}
							}
						}
					}
					if (!bCanChange)
					{
						// Stops at the first node that fails; the result is then false.
						break;
					}
				}
			}

			return bCanChange;
		}

		#endregion

		private string DetermineWorkLibraryName()
		{
			// Resolves the WORK libref to its library name on the current server. Any failure is
			// logged at debug level and "WORK" itself is returned.
			string libName = WORK;
			try
			{
				Library lib = Library.LibraryFromLibref(m_strServer, WORK);

				libName = lib.Name;
			}
			catch (Exception ex)
			{
				_Logger.Debug("There was a problem in GARRETRA.EG.QueryModel.EGQueryModel.DetermineWorkLibraryName trying to determine the work library name: ", ex);
			}

			return libName;
		}

		/// <summary>
		/// returns the name of the GARRETRA library that will be used 
		/// for output Datasets, Views or Reports.  This value is assigned
		/// by this function if the library name has never been set.
		/// </summary>
		/// <returns></returns>
		private string DetermineOutputLibraryName()
		{
			// With no configured library list, or no server, the work library is used. Otherwise
			// the first available libref from the comma-separated list, for example "MYLIB,WORK",
			// gives the library name.
			string libName = WORK;

			string libLocs = string.Empty;
			if (m_Opts != null)
			{
				libLocs = m_Opts.OutputDataLibraryList;
			}
			if (libLocs == string.Empty || m_strServer == string.Empty)
			{
				libName = DetermineWorkLibraryName();
				return libName;
			}
			string libRef = WORK;
			libName = libRef;
			// Note: server must be connected before calling this method

			string[] locs = libLocs.Split(',');

			if (locs != null && locs.GetLength(0) > 0)
			{
				try
				{
					libRef = Library.FindFirstLibref(m_strServer, locs, true);
					Library lib = Library.LibraryFromLibref(m_strServer, libRef);

					libRef = lib.Libref;
					libName = lib.Name;
				}
				catch (SDSException se)
				{
					// Errors that say the configured libraries are missing are rethrown, so a
					// caller such as LibraryName gets the exception and the stored library name
					// stays empty.
					eErrorCodes errorCode = se.ErrorCode;
					if (errorCode == eErrorCodes.ERROR_LIBREF_NOT_ASSIGNED ||
						errorCode == eErrorCodes.ERROR_NO_LIB ||
						errorCode == eErrorCodes.ERROR_LIB_NOT_FOUND)
					{
						// specified locations are not available, let the caller handle it
						throw;
					}
					// Other SDS errors are logged and give "WORK".
					_Logger.Warn(se.Message, se);
					libRef = WORK;
					return libRef;

				}
				catch (Exception e)
				{
					// Any other exception is logged and falls back to the work library name.
					_Logger.Warn(e.Message, e);
					libName = DetermineWorkLibraryName();
					return libName;

				}
			}

			return libName;
		}



		/// <summary>
		/// Every join keyword is preceded by CRLF, so each join starts on its own line when
		/// FormatGarretraCode re-indents the FROM clause. E.g. JT_OUTERLEFT gives "\r\n LEFT JOIN
		/// ". Unknown types give a plain JOIN.
		/// </summary>
		private string FormatJoinType(QM_JOINTYPE lJoinType)
		{
			string strRet = string.Empty;
			switch (lJoinType)
			{
				case QM_JOINTYPE.JT_INNER:
					{
						strRet = " INNER JOIN ";
						break;
					}
				case QM_JOINTYPE.JT_OUTERLEFT:
					{
						strRet = " LEFT JOIN ";
						break;
					}
				case QM_JOINTYPE.JT_OUTERRIGHT:
					{
						strRet = " RIGHT JOIN ";
						break;
					}
				case QM_JOINTYPE.JT_FULL:
					{
						strRet = " FULL JOIN ";
						break;
					}
				case QM_JOINTYPE.JT_CROSS:
					{
						strRet = " CROSS JOIN ";
						break;
					}
				case QM_JOINTYPE.JT_NATURAL_FULL:
					{
						strRet = " NATURAL FULL JOIN ";
						break;
					}
				case QM_JOINTYPE.JT_NATURAL_INNER:
					{
						strRet = " NATURAL JOIN ";
						break;
					}
				case QM_JOINTYPE.JT_NATURAL_OUTERLEFT:
					{
						strRet = " NATURAL LEFT JOIN ";
						break;
					}
				case QM_JOINTYPE.JT_NATURAL_OUTERRIGHT:
					{
						strRet = " NATURAL RIGHT JOIN ";
						break;
					}
				case QM_JOINTYPE.JT_UNION:
					{
						strRet = " UNION ";
						break;
					}
				default:
					{
						strRet = " JOIN ";
						break;
					}
			}

			return "\r\n" + strRet;
		}

		private string FormatTableRef(Table t, bool bUseLibref, bool keepResultsInDatabase)
		{
			StringBuilder table = new StringBuilder();

			// Libref form: LibRef, then dataset options in parentheses, then the alias; for
			// example LibRef "MYLIB.CLASS", options "obs=10" and alias "t1" give
			// "MYLIB.CLASS(obs=10) t1".
			if (bUseLibref)
			{
				table.Append(t.LibRef);
				if (t.Options.Length > 0)
				{
					table.AppendFormat("({0})", t.Options);
				}
				if (t.Alias.Length > 0)
				{
					// A reserved alias is written quoted in single quotes followed by n, so it is
					// not taken as the reserved word.
					bool isReservedAlias = IsAliasReserved(t.Alias);

					if (!isReservedAlias)
					{
						table.AppendFormat(" {0}", UtilityFunctions.GARRETRAValidLiteral(t.Alias, false));
					}
					else
					{
						table.AppendFormat(" {0}n", UtilityFunctions.QuoteString(t.Alias, '\''));
					}
				}
			}
			else
			{
				// Passthrough form: quoted schema (when the table includes one), then quoted
				// member and alias, with no dataset options. This branch checks only
				// UseExplicitPassthrough.
				if (UseExplicitPassthrough)
				{
					if (t.IncludeSchema)
					{
						table.Append(QuoteIdentifierForExplicitPassthrough(t.Schema));
						table.Append(".");
					}
					table.Append(QuoteIdentifierForExplicitPassthrough(t.Member));

					if (t.Alias.Length > 0)
					{
						table.AppendFormat(" {0}", QuoteIdentifierForExplicitPassthrough(t.Alias));
					}
				}
				else
				{
					// Member form without libref, used for the native select when passthrough is
					// off.
					table.Append(t.Member);
					if (t.Alias.Length > 0)
					{
						bool isReservedAlias = IsAliasReserved(t.Alias);

						if (!isReservedAlias)
						{
							table.AppendFormat(" {0}", UtilityFunctions.GARRETRAValidLiteral(t.Alias, false));
						}
						else
						{
							table.AppendFormat(" {0}n", UtilityFunctions.QuoteString(t.Alias, '\''));
						}
					}
				}
			}

			return table.ToString();
		}

		private bool IsAliasReserved(String alias)
		{
			bool bIsReserved = false;
			// Upper-cased with the current culture and compared exactly with the enum names, so
			// only upper-case enum names can match.
			alias = alias.ToUpper();

			foreach (string v in Enum.GetNames(typeof(QM_RESERVED_ALIAS_NAMES)))
			{
				if (v == alias)
				{
					bIsReserved = true;
					break;
				}
			}

			return bIsReserved;
		}
		#region Filtre Code

		/// <summary>
		/// Formats the value of a filter node, resolving calculations and
		/// date values.
		/// 
		/// This is a required callback for the FilterTree serialization.
		/// </summary>
		/// <param name="fn">The filter node that from which we will grab the value.</param>
		/// <param name="rhsi">The right hand side item of the filter, or null.</param>
		/// <returns>Parsed expression depending on the type being caluclated.</returns>
		public string GetFormattedFilterValue(FilterNode fn, FilterRightHandSideItem rhsi)
		{
			string strFormattedValue = String.Empty;

			// With no right-hand side, only CALCULATION nodes produce text (the calculation SQL);
			// any other node gives an empty string.
			if (rhsi == null)
			{
				if (fn.TypeOfFilter == FilterNode.FilterType.CALCULATION)
				{
					bool bConvertColValuesToGARRETRA = false;

					// This option decides whether calculation references are written as valid
					// names of at most 32 characters.
					if (m_Opts != null)
						bConvertColValuesToGARRETRA = m_Opts.QueryAutoColumnValuesToGARRETRAValues;

					strFormattedValue = GetCalcSQL(fn.calculation, bConvertColValuesToGARRETRA);
				}
			}
			else
			{
				// The raw expression is the default result for right-hand side types not handled
				// below.
				strFormattedValue = rhsi.Expression;

				if (rhsi.RightHandSideType == RHSType.CALCULATION)
				{
					bool bConvertColValuesToGARRETRA = false;

					if (m_Opts != null)
						bConvertColValuesToGARRETRA = m_Opts.QueryAutoColumnValuesToGARRETRAValues;

					// For a calculation right-hand side, the expression is an alias, which
					// GetCalcSQL resolves.
					strFormattedValue = GetCalcSQL(rhsi.Expression, bConvertColValuesToGARRETRA);
				}
				// if this is an expression or a prompt, we need to handle any date handling
				else if (rhsi.RightHandSideType == RHSType.EXPRESSION || rhsi.RightHandSideType == RHSType.STATICPROMPT || rhsi.RightHandSideType == RHSType.DYNAMICPROMPT )
				{
					// Expressions and prompts compared with DATE, DATETIME or TIME columns go
					// through GetGARRETRADateValue; numeric and character columns keep the text as
					// it is.
					if (
						fn.SQLDataType == FilterTree.FilterDataType.DATATYPE_DATE ||
						fn.SQLDataType == FilterTree.FilterDataType.DATATYPE_DATETIME ||
						fn.SQLDataType == FilterTree.FilterDataType.DATATYPE_TIME
						)
					{
						// Selects the numeric branch of GetGARRETRADateValue when the value is
						// given in the GARRETRA date format.
						bool bNumeric = (rhsi.DateFormat == FilterRightHandSideItem.GARRETRADateFormat.GARRETRA) ? true : false;

						String date = rhsi.Expression;
						String tablename = fn.Table;
						String columnname = fn.ColumnName;

						// -11840 if date, parse as date, etc...
						strFormattedValue = GetGARRETRADateValue( bNumeric, date, tablename, columnname, rhsi.RightHandSideType == RHSType.DYNAMICPROMPT);
					}
				}
			}

			return strFormattedValue;

		}

		public bool IsPromptInParameterList( string prompt )
		{
			bool bIs = false;
			ParameterList list = null;

			if (ParameterListCallback != null)
			{
				list = ParameterListCallback();
			}
			if (list != null)
			{
				// Trims every double quote at either end, then one leading &, and compares with
				// parameter names ignoring case; for example "\"&Region\"" is checked as "Region".
				string name = prompt.Trim(new char[] { '\"' });

				// if query prompt contains a leading &, remove it before comparing.
				if ( name.StartsWith("&") ) 
				{
					name = name.Substring(1);
				}

				List<ParameterWrapper> parameters = list.ParametersCollection;

				if (parameters != null && parameters.Count > 0)
				{
					foreach (ParameterWrapper wrap in parameters)
					{
						if (String.Compare(wrap.Name, name, true) == 0)
						{									
							bIs = true;
							break;
						}
					}
				}
			}
			return bIs;

		}

		/// <summary>
		/// Takes a date string and turns it into a valid GARRETRA date value string.
		/// If it cannot turn it into a valid GARRETRA date, then just return the original
		/// date string
		/// </summary>
		/// <returns>either a valid GARRETRA date string value, or the original passed in date</returns>
		public string GetGARRETRADateValue( bool bNumeric, String date, String tablename, String columnname, bool prompt )
		{
			String returnString = date;

			// With several tables, the table is found by exact, case-sensitive CodeName. With one
			// table, that table is used whatever name the node gives.
			Table[] tables = GetTableList();
			Table t = null;

			if (tables.Length > 1)
			{
				foreach (Table t2 in tables)
				{
					if (t2.CodeName == tablename)
					{
						t = t2;
						break;
					}
				}
			}
			else if (tables.Length == 1)
			{
				t = tables[0];
			}

			QMColumnInfo ci = null;
			if (t != null)
			{
				ci = t.GetColumnInfo(columnname);
			}

			if (!bNumeric)
			{
				if (ci != null)
				{
					// Character form: the column info turns the date text into a query value.
					returnString = ci.MakeQueryValue(date);

					// A prompt not in the parameter list is returned as it is.
					if (prompt && !string.IsNullOrEmpty(returnString))
					{
						if (!IsPromptInParameterList(returnString))
						{
							return returnString;
						}
						else  
						{
							string quote = "\"";
							bool bStartsWithQuote = returnString.StartsWith(quote, true, CultureInfo.InvariantCulture);
							// DATETIME and DATE columns use the date subcategory to choose the d
							// or dt suffix; any other column group, such as TIME, gets t.
							if (ci.ColGroup == ColumnType.DATETIME || ci.ColGroup == ColumnType.DATE)
							{
								if (UtilityFunctions.EGDATEFORMATCAT.DATE == ci.GetDateSubCategory())
								{
									bool bEndsWithQuoteD = returnString.EndsWith(quote + "d", true, CultureInfo.InvariantCulture);
									if ( !bStartsWithQuote || !bEndsWithQuoteD)
									{ 
										// Example: a prompt value &StartDate on a DATE-category
										// column becomes "&StartDate"d. The start and end checks
										// ignore case, so text already ending in "D is left alone.
										returnString = string.Format("{1}{0}{1}d", returnString, quote);
									}
								}
								else
								{
									bool bEndsWithQuoteDT = returnString.EndsWith(quote + "dt", true, CultureInfo.InvariantCulture);
									if ( !bStartsWithQuote || !bEndsWithQuoteDT) 
									{ 
										returnString = string.Format("{1}{0}{1}dt", returnString, quote);
									}
								}
							}
							else
							{
								bool bEndsWithQuoteT = returnString.EndsWith(quote + "t", true, CultureInfo.InvariantCulture);
								if ( !bStartsWithQuote || !bEndsWithQuoteT) 
								{ 
									returnString = string.Format("{1}{0}{1}t", returnString, quote);
								}
							}
						}
					}
				}
			}
			else    // numeric
			{
				if (ci != null)
				{
					// Numeric form: the raw value's ToString is used; a null raw value keeps the
					// original text.
					object returnObject = ci.MakeRawValue(date);

					if (returnObject != null)
					{
						returnString = returnObject.ToString();
					}
				}
			}

			return returnString;
		}
		private string GetCalcSQL(string calcAlias, bool ConvertColumnValuesToGARRETRAValues)
		{
			string calcSQL = string.Empty;

			Calculation calc = null;

			// The alias is matched ignoring case, using the first calculation found; an unknown
			// alias gives an empty string.
			foreach (Calculation c2 in m_calculations)
			{
				if (c2.Alias.ToUpperInvariant() == calcAlias.ToUpperInvariant())
				{
					calc = c2;
					break;
				}
			}

			if (calc != null)
			{
				// A calculation not shown as a result item, or whose SQL is just table.column, is
				// written inline as "(sql)". Otherwise the result item's alias is referenced.
				if (IsCalculationResultItem(calc))
				{
					// Check to see if the calculation is a dependant on a column (and
					// that we don't have a cycle...
					if (!IsCalculationColumnName(calc))
					{
						// make it look like a calculation
						bool bReferenceCalculation = !GetUseExplicitPassthrough();
						ResultItem item = m_resultItemList.GetResultItemByCalculation(calc);
						string itemAlias = string.Empty;
						if (item != null)
						{
							itemAlias = item.Alias;
						}
						if (ConvertColumnValuesToGARRETRAValues)
						{
							if (bReferenceCalculation)
							{
								// Valid-name form, at most 32 characters; for example alias
								// "Total" gives "(CALCULATED Total)".
								calcSQL = string.Format("(CALCULATED {0})", UtilityFunctions.GetValidGARRETRAName(itemAlias, 32));
							}
							else
							{
								calcSQL = string.Format("{0}", UtilityFunctions.GetValidGARRETRAName(itemAlias, 32));
							}
						}
						else
						{
							if (bReferenceCalculation)
							{
								if (UseExplicitPassthrough)
								{
									calcSQL = string.Format("(CALCULATED {0})", QuoteIdentifierForExplicitPassthrough(itemAlias));
								}
								else
								{
									calcSQL = string.Format("(CALCULATED {0})", UtilityFunctions.GARRETRAValidLiteral(itemAlias));
								}
							}
							else
							{
								if (UseExplicitPassthrough)
								{
									calcSQL = string.Format("{0}", QuoteIdentifierForExplicitPassthrough(itemAlias));
								}
								else
								{
									calcSQL = string.Format("{0}", UtilityFunctions.GARRETRAValidLiteral(itemAlias));
								}
							}
						}
					}
					else
					{ // IsCalculationColumnName
						// A calculation that only names a table column is written inline, so its
						// SQL is used directly rather than through CALCULATED.
						calcSQL = string.Format("({0})", calc.SQL);
					}
				}
				else
				{
					calcSQL = string.Format("({0})", calc.SQL);
				}
			}

			return calcSQL;
		}

		internal Calculation GetCalculation(SQLExpression exp)
		{
			Calculation calc = null;

			// First calculation whose SqlExpression equals the given one; null when none does.
			foreach (Calculation calc2 in m_calculations)
			{
				if (calc2.SqlExpression.Equals(exp))
				{
					calc = calc2;
					break;
				}
			}

			return calc;
		}
		#endregion

		private string GetDropCode(bool forceTable)
		{
			// if are going to create a dataset or force dataset table submit, then we need to drop it.
			if (QUERY_OP_TYPE.QUERY_OP_REPORT != OPType || forceTable)
			{
				return string.Format("%_eg_conditional_dropds({0});", GetLibrefString(true, false)); // mask special characters
			}

			// if this is a report, no drop
			return string.Empty;
		}

		/// <summary>
		/// Determine above all else if each join is an INNER join.  If everything is and 
		/// INNER join, then we can move the join clause to the where clause
		/// </summary>
		/// <returns></returns>
		private bool CanOptimizeInnerJoin()
		{
			ArrayList joinList = m_joinList.GetJoins();

			int innerJoinCount = 0;
			foreach (Join j in joinList)
			{
				if (j.JoinType == QM_JOINTYPE.JT_INNER)
				{
					innerJoinCount++;
				}
			}

			// Needs at least two joins, all of them INNER. Two inner joins give true; two inner
			// joins and one left join give false; a single inner join or no joins give false.
			if (innerJoinCount == joinList.Count && innerJoinCount >= 2)
			{
				return true;
			}
			return false;
		}

		private string GetJoinWhereClause()
		{
			// All join conditions are joined with AND inside one pair of parentheses; for example
			// conditions A and B give "(A AND B)", and an empty join list gives "".
			ArrayList joinList = m_joinList.GetJoins();

			StringBuilder joinWhere = new StringBuilder();
			
			int cnt = 0;

			// OcnetSPEC-28076 Adding parenthesis
			if (joinList.Count > 0) joinWhere.Append("(");

			foreach (Join j in joinList)
			{
				string joinCondition = m_joinList.GetConditionString(j, true, UseExplicitPassthrough);

				if (cnt >= 1 && cnt <= joinList.Count)
				{
					joinWhere.AppendFormat(" AND {0}", joinCondition);
				}
				else
				{
					joinWhere.Append(joinCondition);
				}
				cnt++;
			}

			// OcnetSPEC-28076 Adding parenthesis
			if (joinList.Count > 0) joinWhere.Append(")");

			return joinWhere.ToString(); 
		}

		private string GetTitleClause()
		{
			StringBuilder sb = new StringBuilder();
			string title = string.Empty;

			// Without options the title text stays empty, and only the "TITLE;" reset is written.
			if (m_Opts != null)
			{
				title = (TitleGlobal) ? m_Opts.TaskDefaultTitle : Title;
			}

			// Always starts with a bare TITLE statement, which clears earlier titles.
			sb.Append("TITLE;");
			sb.Append(Environment.NewLine);
			if (title != null && title.Length > 0)
			{
				string[] split = { "\r\n" };
				string[] titleArray = title.Split(split, StringSplitOptions.None);
				// Up to ten lines split on CRLF. Empty lines are skipped but still use up their
				// number; for example "A\r\n\r\nB" gives TITLE1 "A" and TITLE3 "B".
				for (int i = 0; i < titleArray.Length && i < 10; i++)
				{
					if( string.IsNullOrEmpty( titleArray[i] ) ) 
					{
						continue;
					}
					string titleStr = UtilityFunctions.QuoteString(titleArray[i]);

					sb.AppendFormat("TITLE{0} {1};", i + 1, titleStr);
					sb.Append(Environment.NewLine);
				}
			}

			return sb.ToString();
		}

		private string GetFootnoteClause()
		{
			StringBuilder sb = new StringBuilder();
			string footnote = string.Empty;

			if (m_Opts != null)
			{
				footnote = (FootnoteGlobal) ? m_Opts.TaskDefaultFootnote : Footnote;
			}

			// A bare FOOTNOTE statement always comes first, to clear earlier footnotes.
			sb.Append("FOOTNOTE;");
			sb.Append(Environment.NewLine);
			if (footnote != null && footnote.Length > 0)
			{
				string[] split = { "\r\n" };
				string[] footnoteArray = footnote.Split(split, StringSplitOptions.None);

				// Same rules as titles: at most ten lines, empty lines skipped, numbering kept.
				for (int i = 0; i < footnoteArray.Length && i < 10; i++)
				{
					if (string.IsNullOrEmpty(footnoteArray[i]))
					{
						continue;
					}

					string footStr = UtilityFunctions.QuoteString(footnoteArray[i]);
					sb.AppendFormat("FOOTNOTE{0} {1};", i + 1, footStr);
					sb.Append(Environment.NewLine);
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// only go through the normal where constructs unless we are
		/// joining using the WHERE clause getting performance benefit
		/// </summary>
		/// <returns></returns>
		private string GetWhereClause()
		{
			StringBuilder whereClause = new StringBuilder();

			ArrayList whereNodeList = m_whereFilterTree.GetNodeList(false);

			// This setting is read from EGOptions.Instance rather than m_Opts, and marks every
			// WHERE node to put parentheses around itself.
			if ( GARRETRA.EG.Options.EGOptions.Instance.AutoSurroundQueryExpressionsInParentheses )
			{
				for ( int i = 0; i < whereNodeList.Count; i++ ) 
				{
					FilterNode node = whereNodeList[i] as FilterNode;

					node.AutoSurroundQueryExpressionsInParentheses = true;
				}
			}

			bool bOptimizeInnerJoin = CanOptimizeInnerJoin();

			// if each table is an inner join
			if (bOptimizeInnerJoin)
			{
				// Join conditions come first when the joins are moved into WHERE.
				string joinWhere = GetJoinWhereClause();
				whereClause.Append(joinWhere);

				string fullFilterString = m_whereFilterTree.GenSQLExpression(FilterTree.SQLType.ESQL_QUERY, false, UseExplicitPassthrough);
				if (!string.IsNullOrEmpty(fullFilterString))
				{
					whereClause.Append(" AND ");
					int nCount = 0;

					if ( whereNodeList != null ) 
					{
						nCount = whereNodeList.Count; 
					}

					// With more than one node the filter text is put in parentheses, so that an OR
					// inside it does not bind across the AND; for example "(a.x=b.x) AND (f1 OR
					// f2)".
					if (nCount > 1)
					{
						whereClause.AppendFormat("({0})", fullFilterString);
					}
					else
					{
						whereClause.Append(fullFilterString);
					}
				}
			}
			else
			{
				string fullFilterString = m_whereFilterTree.GenSQLExpression(FilterTree.SQLType.ESQL_QUERY, false, UseExplicitPassthrough);
				if (!string.IsNullOrEmpty(fullFilterString))
				{
					whereClause.Append(fullFilterString);
				}
			}
			string str = whereClause.ToString();

			if (str.Length > 0)
			{
				// The keyword, indented six spaces, comes first, and long text is wrapped to the
				// line width.
				str = FormatGarretraCode("      WHERE", str, MAX_LINELENGTH);
			}

			return str;
		}

		private string GetHavingClause()
		{
			// Only the HAVING tree is used; nothing related to joins is added.
			string str = m_havingFilterTree.GenSQLExpression(FilterTree.SQLType.ESQL_QUERY, false, UseExplicitPassthrough);

			if (str.Length > 0)
			{
				str = FormatGarretraCode("      HAVING", str, MAX_LINELENGTH);
			}

			return str;
		}
		private string GetFromClauseOptional(bool bUseLibref, bool keepResultsInDatabase)
		{
			StringBuilder fromClause = new StringBuilder();

			// Used only when every join is INNER and there are at least two joins; in every other
			// case the clause stays empty, so GetFromClause falls back to JOIN syntax.
			ArrayList noJoinTablesList = m_tableList.GetTableList();

			ArrayList joinList = m_joinList.GetJoins();
			ArrayList tableList = new ArrayList();

			int innerJoinCount = 0;
			foreach (Join j in joinList)
			{
				// Collects each table in any join once, in the order first seen, and takes it off
				// the list of tables without joins.
				Table right = j.RightTable;
				Table left = j.LeftTable;

				if (left != null)
				{
					if (!tableList.Contains(left))
					{
						tableList.Add(left);
					}
					int nIndex = noJoinTablesList.IndexOf(left);
					if (nIndex >= 0)
					{
						noJoinTablesList.RemoveAt(nIndex);
					}
				}
				if (right != null)
				{
					if (!tableList.Contains(right))
					{
						tableList.Add(right);
					}
					int nIndex = noJoinTablesList.IndexOf(right);
					if (nIndex >= 0)
					{
						noJoinTablesList.RemoveAt(nIndex);
					}
				}
				if (j.JoinType == QM_JOINTYPE.JT_INNER)
				{
					innerJoinCount++;
				}
			}

			if (innerJoinCount == joinList.Count && innerJoinCount >= 2)
			{
				int nCnt = 1;
				StringBuilder sb = new StringBuilder();

				// Joined tables are separated by ", ", then the tables without joins follow after
				// a comma; for example joins A-B and B-C plus table D give "A, B, C,D".
				foreach (Table t in tableList)
				{
					if (nCnt > 1 && nCnt <= tableList.Count)
					{
						sb.Append(" ");
					}

					sb.Append(FormatTableRef(t, bUseLibref, keepResultsInDatabase));

					if (nCnt++ < tableList.Count)
					{
						sb.Append(",");
					}
				}

				if (noJoinTablesList.Count > 0)
				{
					sb.Append(",");
					for (int i = 0; i < noJoinTablesList.Count; i++)
					{
						sb.Append(FormatTableRef((Table)noJoinTablesList[i], bUseLibref, keepResultsInDatabase));

						if (i < noJoinTablesList.Count - 1)
						{
							sb.Append(",");
						}
					}
				}

				fromClause.Append(sb.ToString());
			}

			string str = fromClause.ToString();

			if (str.Length > 0)
			{
				str = FormatGarretraCode("      FROM", str, MAX_LINELENGTH);
			}

			return str;
		}
		/// <summary>
		/// Builds input Table list from Table List and Join list.
		/// </summary>
		/// <returns></returns>
		private string GetFromClause(bool bUseLibref, bool keepResultsInDatabase)
		{
			// if we can, we want to use the WHERE optimizer for performance
			if (CanOptimizeInnerJoin())
			{
				// An empty result from the comma form falls through to the JOIN form below.
				string fromClauseOptional = GetFromClauseOptional(bUseLibref, keepResultsInDatabase);
				if (fromClauseOptional != null && fromClauseOptional.Length > 0)
				{
					return fromClauseOptional;
				}
			}

			StringBuilder fromClause = new StringBuilder();

			ArrayList tableList = m_tableList.GetTableList();
			ArrayList joinList = m_joinList.GetJoins();

			// Reorders the joins so that joins between the same pair of tables (in either
			// direction) sit next to each other. Example: [A-B, B-C, A-B2] becomes [A-B, A-B2,
			// B-C].
			ArrayList bigList = new ArrayList();

			foreach (Join newJoin in joinList)
			{
				Table right = newJoin.RightTable;
				Table left = newJoin.LeftTable;
				bool bFoundInTable = false;

				int nLastIndex = -1;
				int ndx = 0;
				while (ndx < bigList.Count)
				{
					int currentNdx = ndx;

					Join listJoin = ((Join)bigList[ndx++]);

					Table bigRight = listJoin.RightTable;
					Table bigLeft = listJoin.LeftTable;

					if (
						(right == bigRight && left == bigLeft) ||
						(right == bigLeft && left == bigRight)
						)
					{
						if (newJoin != listJoin)
						{
							nLastIndex = currentNdx;
							bFoundInTable = true;
						}
					}
					else if (bFoundInTable)
					{
						// The search stops after the first run of matching joins, and the new join
						// goes in after the last of them.
						break;      // no reason to continue the lookup
					}
				}

				if (!bFoundInTable)
				{
					bigList.Add(newJoin);
				}
				else
				{
					bigList.Insert(nLastIndex + 1, newJoin);
				}
			}
			// bigTables[i] lists the tables already inside the text bigJoins[i]; both lists are
			// kept in the same order, index for index.
			ArrayList bigTables = new ArrayList();
			StringCollection bigJoins = new StringCollection();

			foreach (Join j in bigList)
			{
				Table right = j.RightTable;
				Table left = j.LeftTable;
				QM_JOINTYPE joinType = j.JoinType;

				string condition = m_joinList.GetConditionString(j, true, UseExplicitPassthrough);

				int joinsLeftNdx = -1;
				int joinsRightNdx = -1;
				// Finds which groups already hold the left and right table; the last match wins.
				for (int i = 0; i < bigTables.Count; i++)
				{
					if (((ArrayList)bigTables[i]).Contains(left))
					{
						joinsLeftNdx = i;
					}
					if (((ArrayList)bigTables[i]).Contains(right))
					{
						joinsRightNdx = i;
					}
				}

				// Four cases: neither table is in a group (start one), both are in the same group
				// (add the condition), one is in a group (extend it), or they are in two groups
				// (merge them).
				if (joinsLeftNdx == joinsRightNdx && joinsRightNdx == -1)
				{
					// neither tables in question currently exist
					// in a join statement already
					StringBuilder joinStr = new StringBuilder();
					// New group text, for example "a INNER JOIN b ON (a.id=b.id)"; the ON part is
					// left out when the condition is empty.
					joinStr.Append(FormatTableRef(left, bUseLibref, keepResultsInDatabase));
					joinStr.Append(FormatJoinType(joinType));
					joinStr.Append(FormatTableRef(right, bUseLibref, keepResultsInDatabase));
					if (!string.IsNullOrEmpty(condition))
					{
						joinStr.AppendFormat(" ON ({0})", condition);
					}

					ArrayList tempList = new ArrayList(2);
					tempList.Add(left);
					tempList.Add(right);

					bigTables.Add(tempList);
					bigJoins.Add(joinStr.ToString());
				}
				else if (joinsLeftNdx == joinsRightNdx && joinsRightNdx != -1)
				{
					// both tables exist in a join on this join - problem
					// we would want to just add condition string for this condition

					string joinString = bigJoins[joinsLeftNdx];
					// The join type is ignored here; the condition is added with AND, for example
					// "... ON (a.x=b.x) AND (a.y=b.y)".
					string newJoinString = string.Format("{0} AND ({1})", joinString, condition);

					bigJoins.RemoveAt(joinsLeftNdx);
					bigJoins.Insert(joinsLeftNdx, newJoinString);
				}
				else if (joinsLeftNdx == -1 || joinsRightNdx == -1)
				{
					// one of the tables exist in an existing join, but not the other
					bool isLeftTableBetter = (joinsLeftNdx == -1);
					// When the left table is the new one, the text becomes "left JOIN (existing
					// group)"; otherwise it becomes "existing group JOIN right". For example, a
					// new table c joined to group "a JOIN b" gives "c JOIN (a JOIN b) ON (...)".
					int tablesNdx = (isLeftTableBetter) ? joinsRightNdx : joinsLeftNdx;
					int bigJoinsNdx = tablesNdx;
					int joinStringNdx = tablesNdx;

					string currentJoin = bigJoins[joinStringNdx];

					StringBuilder newJoinStr = new StringBuilder();
					if (isLeftTableBetter)
					{
						newJoinStr.Append(FormatTableRef(left, bUseLibref, keepResultsInDatabase));
					}
					else
					{
						newJoinStr.Append(currentJoin);
					}

					newJoinStr.Append(FormatJoinType(joinType));
					if (isLeftTableBetter)
					{
						newJoinStr.AppendFormat("({0})", currentJoin);
					}
					else
					{
						newJoinStr.Append(FormatTableRef(right, bUseLibref, keepResultsInDatabase));
					}
					if (!string.IsNullOrEmpty(condition))
					{
						newJoinStr.AppendFormat(" ON ({0})", condition);
					}

					// fix the bigTables, by removing and try appending
					ArrayList list1 = (ArrayList)bigTables[bigJoinsNdx];
					// The new table is added to the group's list. Removing and inserting the same
					// list at the same index leaves its position unchanged.
					if (isLeftTableBetter)
					{
						list1.Add(left);
					}
					else
					{
						list1.Add(right);
					}
					bigTables.RemoveAt(bigJoinsNdx);
					bigTables.Insert(bigJoinsNdx, list1);

					bigJoins.RemoveAt(joinStringNdx);
					bigJoins.Insert(joinStringNdx, newJoinStr.ToString());
				}
				else // both tables exist in a join currently
				{
					// need to join these two

					int bigJoinsNdx1 = joinsLeftNdx;
					// Merge: the text becomes "group1 JOIN (group2) ON (cond)", the right group's
					// tables are added to the left group, and the right group is removed from both
					// lists.
					int bigJoinsNdx2 = joinsRightNdx;

					// should be same as joins string ndx
					int joinStringNdx1 = joinsLeftNdx;
					int joinStringNdx2 = joinsRightNdx;

					string str1 = bigJoins[joinStringNdx1];
					string str2 = bigJoins[joinStringNdx2];

					StringBuilder newJoinStr = new StringBuilder();
					newJoinStr.Append(str1);
					newJoinStr.Append(FormatJoinType(joinType));
					newJoinStr.AppendFormat("({0})", str2);
					if (!string.IsNullOrEmpty(condition))
					{
						newJoinStr.AppendFormat(" ON ({0})", condition);
					}

					ArrayList list1 = (ArrayList)bigTables[bigJoinsNdx1];
					ArrayList list2 = (ArrayList)bigTables[bigJoinsNdx2];

					list1.AddRange(list2);

					bigTables.RemoveAt(bigJoinsNdx1);
					bigTables.Insert(bigJoinsNdx1, list1);

					bigJoins[joinStringNdx1] = newJoinStr.ToString();

					bigTables.RemoveAt(bigJoinsNdx2);
					bigJoins.RemoveAt(joinStringNdx2);
				}

				// Every table used in a join leaves tableList, so only tables without joins are
				// left to add after the groups.
				int tableListNdxLeft = tableList.IndexOf(left);
				if (tableListNdxLeft >= 0)
				{
					tableList.RemoveAt(tableListNdxLeft);
				}

				int tableListNdxRight = tableList.IndexOf(right);
				if (tableListNdxRight >= 0)
				{
					tableList.RemoveAt(tableListNdxRight);
				}
			}

			// Groups are separated by commas, followed by the tables without joins, also
			// comma-separated.
			for (int i = 0; i < bigJoins.Count; i++)
			{
				fromClause.Append(bigJoins[i]);
				if (i < bigJoins.Count - 1)
				{
					fromClause.Append(",");
				}
			}

			if (bigJoins.Count > 0 && tableList.Count > 0)
			{
				fromClause.Append(",");
			}

			for (int i = 0; i < tableList.Count; i++)
			{
				fromClause.Append(FormatTableRef((Table)tableList[i], bUseLibref, keepResultsInDatabase));
				if (i < tableList.Count - 1)
				{
					fromClause.Append(",");
				}
			}

			string str = fromClause.ToString();

			if (str.Length > 0)
			{
				str = FormatGarretraCode("      FROM", str, MAX_LINELENGTH);
			}

			return str;
		}


		/// <summary>
		/// To be used with Subqueries
		/// </summary>
		/// <param name="bUseLibref"></param>
		/// <param name="correlatedTableList"></param>
		/// <returns></returns>
		private string GetFromClauseForSubqueries(bool bUseLibref, List<Table> correlatedTableList, bool keepResultsInDatabase)
		{
			// if we can, we want to use the WHERE optimizer for performance
			if (CanOptimizeInnerJoin())
			{
				// The comma form is used here too, after the correlated tables are removed from
				// its text.
				string fromClauseOptional = GetFromClauseOptional(bUseLibref, keepResultsInDatabase);

				fromClauseOptional = RemoveCorrelatedTableReferences(fromClauseOptional, correlatedTableList);

				if (fromClauseOptional != null && fromClauseOptional.Length > 0)
				{
					return fromClauseOptional;
				}
			}

			StringBuilder fromClause = new StringBuilder();

			ArrayList tableList = m_tableList.GetTableList();
			ArrayList joinList = m_joinList.GetJoins();

			ArrayList bigList = new ArrayList();

			// Groups joins between the same two tables together, in the same way as GetFromClause.
			foreach (Join newJoin in joinList)
			{
				Table right = newJoin.RightTable;
				Table left = newJoin.LeftTable;
				bool bFoundInTable = false;

				int nLastIndex = -1;
				int ndx = 0;
				while (ndx < bigList.Count)
				{
					int currentNdx = ndx;

					Join listJoin = ((Join)bigList[ndx++]);

					Table bigRight = listJoin.RightTable;
					Table bigLeft = listJoin.LeftTable;

					if (
						(right == bigRight && left == bigLeft) ||
						(right == bigLeft && left == bigRight)
						)
					{
						if (newJoin != listJoin)
						{
							nLastIndex = currentNdx;
							bFoundInTable = true;
						}
					}
					else if (bFoundInTable)
					{
						break;      // no reason to continue the lookup
					}
				}

				if (!bFoundInTable)
				{
					bigList.Add(newJoin);
				}
				else
				{
					bigList.Insert(nLastIndex + 1, newJoin);
				}
			}
			ArrayList bigTables = new ArrayList();
			StringCollection bigJoins = new StringCollection();

			// Builds the join groups with the same four cases as GetFromClause.
			foreach (Join j in bigList)
			{
				Table right = j.RightTable;
				Table left = j.LeftTable;
				QM_JOINTYPE joinType = j.JoinType;

				string condition = m_joinList.GetConditionString(j, true, UseExplicitPassthrough);

				int joinsLeftNdx = -1;
				int joinsRightNdx = -1;
				for (int i = 0; i < bigTables.Count; i++)
				{
					if (((ArrayList)bigTables[i]).Contains(left))
					{
						joinsLeftNdx = i;
					}
					if (((ArrayList)bigTables[i]).Contains(right))
					{
						joinsRightNdx = i;
					}
				}

				if (joinsLeftNdx == joinsRightNdx && joinsRightNdx == -1)
				{
					// neither tables in question currently exist
					// in a join statement already
					StringBuilder joinStr = new StringBuilder();
					joinStr.Append(FormatTableRef(left, bUseLibref, keepResultsInDatabase));
					joinStr.Append(FormatJoinType(joinType));
					joinStr.Append(FormatTableRef(right, bUseLibref, keepResultsInDatabase));
					if (!string.IsNullOrEmpty(condition))
					{
						joinStr.AppendFormat(" ON ({0})", condition);
					}

					ArrayList tempList = new ArrayList(2);
					tempList.Add(left);
					tempList.Add(right);

					bigTables.Add(tempList);
					bigJoins.Add(joinStr.ToString());
				}
				else if (joinsLeftNdx == joinsRightNdx && joinsRightNdx != -1)
				{
					// both tables exist in a join on this join - problem
					// we would want to just add condition string for this condition

					string joinString = bigJoins[joinsLeftNdx];
					string newJoinString = string.Format("{0} AND ({1})", joinString, condition);

					bigJoins.RemoveAt(joinsLeftNdx);
					bigJoins.Insert(joinsLeftNdx, newJoinString);
				}
				else if (joinsLeftNdx == -1 || joinsRightNdx == -1)
				{
					// one of the tables exist in an existing join, but not the other
					bool isLeftTableBetter = (joinsLeftNdx == -1);
					int tablesNdx = (isLeftTableBetter) ? joinsRightNdx : joinsLeftNdx;
					int bigJoinsNdx = tablesNdx;
					int joinStringNdx = tablesNdx;

					string currentJoin = bigJoins[joinStringNdx];

					StringBuilder newJoinStr = new StringBuilder();
					if (isLeftTableBetter)
					{
						newJoinStr.Append(FormatTableRef(left, bUseLibref, keepResultsInDatabase));
					}
					else
					{
						newJoinStr.Append(currentJoin);
					}

					newJoinStr.Append(FormatJoinType(joinType));
					if (isLeftTableBetter)
					{
						newJoinStr.AppendFormat("({0})", currentJoin);
					}
					else
					{
						newJoinStr.Append(FormatTableRef(right, bUseLibref, keepResultsInDatabase));
					}
					if (!string.IsNullOrEmpty(condition))
					{
						newJoinStr.AppendFormat(" ON ({0})", condition);
					}

					// fix the bigTables, by removing and try appending
					ArrayList list1 = (ArrayList)bigTables[bigJoinsNdx];
					if (isLeftTableBetter)
					{
						list1.Add(left);
					}
					else
					{
						list1.Add(right);
					}
					bigTables.RemoveAt(bigJoinsNdx);
					bigTables.Insert(bigJoinsNdx, list1);

					bigJoins.RemoveAt(joinStringNdx);
					bigJoins.Insert(joinStringNdx, newJoinStr.ToString());
				}
				else // both tables exist in a join currently
				{
					// need to join these two

					int bigJoinsNdx1 = joinsLeftNdx;
					int bigJoinsNdx2 = joinsRightNdx;

					// should be same as joins string ndx
					int joinStringNdx1 = joinsLeftNdx;
					int joinStringNdx2 = joinsRightNdx;

					string str1 = bigJoins[joinStringNdx1];
					string str2 = bigJoins[joinStringNdx2];

					StringBuilder newJoinStr = new StringBuilder();
					newJoinStr.Append(str1);
					newJoinStr.Append(FormatJoinType(joinType));
					newJoinStr.AppendFormat("({0})", str2);
					if (!string.IsNullOrEmpty(condition))
					{
						newJoinStr.AppendFormat(" ON ({0})", condition);
					}

					ArrayList list1 = (ArrayList)bigTables[bigJoinsNdx1];
					ArrayList list2 = (ArrayList)bigTables[bigJoinsNdx2];

					list1.AddRange(list2);

					bigTables.RemoveAt(bigJoinsNdx1);
					bigTables.Insert(bigJoinsNdx1, list1);

					bigJoins[joinStringNdx1] = newJoinStr.ToString();

					bigTables.RemoveAt(bigJoinsNdx2);
					bigJoins.RemoveAt(joinStringNdx2);
				}

				int tableListNdxLeft = tableList.IndexOf(left);
				if (tableListNdxLeft >= 0)
				{
					tableList.RemoveAt(tableListNdxLeft);
				}

				int tableListNdxRight = tableList.IndexOf(right);
				if (tableListNdxRight >= 0)
				{
					tableList.RemoveAt(tableListNdxRight);
				}
			}

			for (int i = 0; i < bigJoins.Count; i++)
			{
				fromClause.Append(bigJoins[i]);
				if (i < bigJoins.Count - 1)
				{
					fromClause.Append(",");
				}
			}

			if (bigJoins.Count > 0 && tableList.Count > 0)
			{
				fromClause.Append(",");
			}

			// Tables without joins are written as in GetFromClause, except for the case handled
			// below.
			for (int i = 0; i < tableList.Count; i++)
			{
				Table table = tableList[i] as Table;
				string tableRef = FormatTableRef(table, bUseLibref, keepResultsInDatabase);

				// When the formatted reference is nothing but the alias, the table's original
				// library and member are written before it, for example "MYLIB.CLASS t1".
				if (tableRef.Trim() == table.Alias)
				{
					tableRef = string.Format("{0}.{1} {2}", table.InputTableOriginalLibrary, table.InputTableOriginalMember, table.Alias);
				}

				fromClause.Append(tableRef);
				if (i < tableList.Count - 1)
				{
					fromClause.Append(",");
				}
			}

			string str = fromClause.ToString();

			if (str.Length > 0)
			{
				str = FormatGarretraCode("      FROM", str, MAX_LINELENGTH);
			}

			return str;
		}

		private string RemoveCorrelatedTableReferences(string strFrom, List<Table> correlatedTableList)
		{
			// Removes every exact "InputTableName Alias" text; commas are left behind. For
			// example, removing "MYLIB.B t2" from "MYLIB.A t1, MYLIB.B t2" leaves "MYLIB.A t1, ".
			string strRetVal = strFrom;

			for (int i = 0; i < correlatedTableList.Count; i++)
			{
				string strTableAndAlias = string.Format("{0} {1}", correlatedTableList[i].InputTableName, correlatedTableList[i].Alias );
				strRetVal = strRetVal.Replace(strTableAndAlias, "");
			}

			return strRetVal;
		}

		private string GetGroupByClause()
		{
			// The option decides whether calculation references in GROUP BY use valid names.
			bool bUseValidGARRETRAName = false;

			if (m_Opts != null)
				bUseValidGARRETRAName = m_Opts.QueryAutoColumnValuesToGARRETRAValues;

			string str = GetGroupByClause(bUseValidGARRETRAName);
			return str;

		}

		private string GetGroupByClause(bool bUseValidGARRETRAName)
		{
			// Returns an empty string when there is nothing to group by.
			string str = GetGroupByString(bUseValidGARRETRAName);
			if (str.Length > 0)
			{
				str = FormatGarretraCode("      GROUP BY", str, MAX_LINELENGTH);
			}
			return str;
		}

		private string FormatGarretraCode(string strToken, string strCodeIn, int maxLineLength)
		{
			return FormatGarretraCode(strToken, strCodeIn, maxLineLength, false);
		}

		private string FormatGarretraCode(string strToken, string strCodeIn, int maxLineLength, bool bInverseIndent)
		{

			StringBuilder strbResult = new StringBuilder();

			if (!string.IsNullOrEmpty(strCodeIn))
			{
				// The first line gets the keyword and a space. Later lines are indented by spaces
				// as wide as the keyword, plus three more with bInverseIndent. Example: "
				// WHERE" is 11 characters, so with width 120 the code is wrapped to 109 characters
				// and continuation lines start with 11 spaces.
				int nTokenLength = strToken.Length;

				string strLeadingSpaces = string.Empty;
				string strExtraIndent = bInverseIndent ? "   " : string.Empty;

				for (int i = 0; i < nTokenLength; i++)
				{
					strLeadingSpaces += " ";
				}

				int newLength = maxLineLength - (strLeadingSpaces.Length) - strExtraIndent.Length;

				// CleanupGarretraCode does the wrapping; this method only adds the prefix and the
				// indent.
				string strOutputCode = UtilityFunctions.CleanupGarretraCode(strCodeIn, newLength);

				string[] strArray = strOutputCode.Split('\n');

				if (strArray.Length > 0)
				{
					string lineOfCode = strArray[0];

					if (lineOfCode.Length > 0)
					{
						// A trailing carriage return is cut from the first line before the keyword
						// is added.
						if (lineOfCode[lineOfCode.Length - 1] == '\r')
						{
							lineOfCode = lineOfCode.Substring(0, lineOfCode.Length - 1);
						}
					}

					if (string.IsNullOrEmpty(strToken))
					{
						strbResult.Append(lineOfCode);
					}
					else
					{
						strbResult.AppendFormat("{0} {1}", strToken, lineOfCode);
					}

					for (int i = 1; i < strArray.Length; i++)
					{
						lineOfCode = strArray[i];
						// After the first line, only lines that end in a carriage return are
						// copied. Each one starts a new line with the indent, so continuation
						// lines must come from the cleanup step with CRLF endings.
						if (lineOfCode.Length > 0)
						{
							if (lineOfCode[lineOfCode.Length - 1] == '\r')
							{
								strbResult.AppendLine();
								lineOfCode = lineOfCode.Substring(0, lineOfCode.Length - 1);

								strbResult.AppendFormat("{0}{1}{2}", strLeadingSpaces, strExtraIndent, lineOfCode);
							}
						}
					}
				}
			}

			return strbResult.ToString();
		}

		internal object GetGroupItemBase(SQLExpression sql)
		{
			object itemBase = null;

			// if this is not a column name, look for a calculation that's expression 
			// is the same as this object
			bool bLookForCalculation = !(sql.SQLXLHSType == LHS_TYPE.LHS_COLUMN);

			// An expression that is not a column is matched to a computed result item with an
			// equal expression. A column is matched to a non-computed item whose InputName equals
			// the LHS text, case-sensitively.
			ArrayList arResults = m_resultItemList.GetResultItemList();

			foreach (ResultItem r in arResults)
			{
				if (r.IsComputed && bLookForCalculation)
				{
					if (!r.calculation.SqlExpression.Equals(sql))
					{
						continue;
					}
					else
					{
						itemBase = r;
						break;
					}
				}
				else if (!r.IsComputed  &&
						 !bLookForCalculation &&
						 sql.SQLXLHSString == r.InputName)
				{
					itemBase = r;
					break;
				}
			}

			// if we have not found the object, look at all the calculations (since we
			// may have not auto-added them to the result set, look for all possible
			// objects that we made need to group by.

			if (itemBase == null)
			{
				// Fallback over every table column and calculation: first a calculation with an
				// equal expression, then a column whose CodeName matches ignoring case. The result
				// may be a ResultItem, a Calculation, a QMColumnInfo or null.
				ArrayList arInputItems = GetAllInputItems();

				foreach (object inputItem in arInputItems)
				{
					Calculation calc = inputItem as Calculation;
					if (calc != null && calc.SqlExpression.Equals(sql))
					{
						itemBase = calc;
						break;
					}
				}

				if (itemBase == null)
				{
					foreach (object inputItem in arInputItems)
					{
						QMColumnInfo ci = inputItem as QMColumnInfo;
						if (ci == null)
						{
							continue;
						}
						if (ci.CodeName.ToLower() == sql.SQLXLHSString.ToLower())
						{
							itemBase = ci;
							break;
						}
					}
				}
			}

			return itemBase;
		}

		private string GetOBSCode()
		{
			StringBuilder obsCode = new StringBuilder();

			QUERY_OP_TYPE opType = OPType;
			// View output never gets row limits. Other types get each enabled limit with a leading
			// space; for example, an enabled input limit of 100 gives " INOBS=100".
			switch (opType)
			{
				case QUERY_OP_TYPE.QUERY_OP_VIEW:
					{
						break;
					}
				default:
					{
						if (m_bLimitInObs && m_nInObs >= 0)
						{
							obsCode.AppendFormat(" INOBS={0}", m_nInObs);
						}
						if (m_bLimitOutObs && m_nOutObs >= 0)
						{
							obsCode.AppendFormat(" OUTOBS={0}", m_nOutObs);
						}
						break;
					}
			}

			return obsCode.ToString();
		}

		private string GetOrderByClause()
		{
			bool bUseValidGARRETRAName = false;

			if (m_Opts != null)
				bUseValidGARRETRAName = m_Opts.QueryAutoColumnValuesToGARRETRAValues;

			string str = GetOrderByClause(bUseValidGARRETRAName);
			return str;

		}

		private string GetOrderByClause(bool bUseValidGARRETRAName)
		{
			StringBuilder sb = new StringBuilder();
			// Items are joined with ",\r\n " so that FormatGarretraCode puts each on its own
			// indented line; DESC is added only for descending items.
			ArrayList al = m_orderItemList.GetOrderItems();

			for (int i = 0; i < al.Count; i++)
			{
				OrderItem item = (OrderItem)al[i];

				string skn = string.Empty;


				if (item.SortType == QM_SORTTYPE.SORTTYPE_DESCENDING)
				{
					skn = " DESC";
				}

				string str = string.Empty;

				if (item.calculation != null)
				{
					// A calculation item is referenced by its result item's alias, as a valid
					// name, a passthrough-quoted name or a literal. With no result item, the
					// calculation SQL is written inline in parentheses.
					ResultItem res = m_resultItemList.GetResultItemByCalculation(item.calculation);

					if (res != null)
					{
						if (bUseValidGARRETRAName)
						{
							str = UtilityFunctions.GetValidGARRETRAName(res.Alias, 32);
						}
						else
						{
							if (UseExplicitPassthrough)
							{
								str = QuoteIdentifierForExplicitPassthrough(res.Alias);
							}
							else
							{
								str = UtilityFunctions.GARRETRAValidLiteral(res.Alias);
							}
						}
					}
					else
					{
						str = string.Format("({0})", item.SQL);
					}
				}
				else
				{
					// Column items use their SQL text, for example "t1.Age".
					str = item.SQL;
				}

				if (i < al.Count - 1)
				{
					sb.Append(str + skn + ",\r\n ");
				}
				else
				{
					sb.Append(str + skn);
				}
			}

			string strOnly = sb.ToString();

			if (strOnly.Length > 0)
			{
				strOnly = FormatGarretraCode("      ORDER BY", strOnly, MAX_LINELENGTH);
			}
			return strOnly;

		}

		private string GetOutputClause(string strLibref, QUERY_OP_TYPE opType, bool keepResultsInDatabase)
		{
			if (strLibref == null || strLibref.Length == 0)
			{
				// An empty libref is replaced by GetLibrefString, which may throw when no output
				// name is set.
				strLibref = GetLibrefString(keepResultsInDatabase);
			}
			string strOption = string.Empty;

			// build option string if this is a view or a dataset
			if (opType == QUERY_OP_TYPE.QUERY_OP_DATASET || opType == QUERY_OP_TYPE.QUERY_OP_VIEW)
			{
				// Label and options are built only for dataset and view output, and only when
				// results are not kept in the database. For example, label "My data" and options
				// "compress=yes" give label=<quoted label> compress=yes.
				if (m_strOPLabel.Length > 0 || m_strOPOptions.Length > 0)
				{
                    // Bug 25639 - if keeping results, don't append label
                    if (!keepResultsInDatabase)
                    {
                        if ( m_strOPLabel.Length > 0 ) 
                        {
                            strOption += string.Format("label={0}", UtilityFunctions.QuoteString(m_strOPLabel));
                        }
                        if ( m_strOPOptions.Length > 0 ) 
                        { 
                            if (m_strOPLabel.Length > 0) { strOption += " "; }
                            strOption += m_strOPOptions;
                        }
                    }
                }
			}

			string strRet = string.Empty;
			switch (opType)
			{
				case QUERY_OP_TYPE.QUERY_OP_VIEW:
					{
						string strIndent = "   CREATE";
						if (strOption.Length == 0)
						{
                            if (!keepResultsInDatabase)
                            {
                                // Example: "   CREATE VIEW MYLIB.RESULT AS ", wrapped by
                                // FormatGarretraCode.
                                strRet = "VIEW " + strLibref + " AS ";
                            }
                            else
                            {
                                // When results are kept in the database, GetLibrefString(true)
                                // gives the member name only, without the libref.
                                strRet = "VIEW " + GetLibrefString(true) + " AS ";
                            }
						}
						else
						{
							strRet = string.Format("VIEW {0}({1}) AS ", strLibref, strOption);
						}
						if (strRet.Length > 0)
						{
							strRet = FormatGarretraCode(strIndent, strRet, MAX_LINELENGTH);
						}
						break;
					}
				// Report output has no CREATE clause; the select output itself is the report.
				case QUERY_OP_TYPE.QUERY_OP_REPORT:
					{
						strRet = string.Empty;
						break;
					}
				case QUERY_OP_TYPE.QUERY_OP_DATASET:
					{
						string strIndent = "   CREATE";
						if (strOption.Length == 0)
						{
                            if (!keepResultsInDatabase)
                            {
                                strRet = "TABLE " + strLibref + " AS ";
                            }
                            else
                            {
                                strRet = "TABLE " + GetLibrefString(true) + " AS ";
                            }
						}
						else
						{
							strRet = string.Format("TABLE {0}({1}) AS ", strLibref, strOption);
						}
						if (strRet.Length > 0)
						{
							strRet = FormatGarretraCode(strIndent, strRet, MAX_LINELENGTH);
						}
						break;
					}
			}
			return strRet;
		}

		public ResultItem GetResultItemFromCalculation(Calculation calc)
		{
			ResultItem riValue = null;

			ArrayList results = m_resultItemList.GetResultItemList();
			foreach (ResultItem ri in results)
			{
				// Matches computed result items by calculation ID.
				if (ri.IsComputed && ri.calculation.ID == calc.ID)
				{
					riValue = ri;
					break;
				}
			}

			return riValue;
		}

		public ResultItem GetResultItemFromColumn(string tableid, string colname)
		{
			ResultItem riValue = null;

			ArrayList results = m_resultItemList.GetResultItemList();
			foreach (ResultItem ri in results)
			{
				// Matches non-computed items by table ID and column name, case-sensitively.
				if (!ri.IsComputed && ri.table.ID == tableid && ri.ColumnName == colname)
				{
					riValue = ri;
					break;
				}
			}

			return riValue;
		}

		public ResultItem GetResultItemFromAlias(string tableid, string alias)
		{
			ResultItem riValue = null;

			ArrayList results = m_resultItemList.GetResultItemList();
			foreach (ResultItem ri in results)
			{
				// Matches non-computed items by table ID and alias, case-sensitively.
				if (!ri.IsComputed && ri.table.ID == tableid && ri.Alias == alias)
				{
					riValue = ri;
					break;
				}
			}

			return riValue;
		}

		/// <summary>
		/// Connects the named server; connection failures are ignored.
		/// </summary>
		internal static void ConnectToGARRETRAWorkspace(string strServer)
		{
			// An empty server name throws before any lookup.
			if (String.IsNullOrEmpty(strServer))
			{
				throw new ArgumentException("Server not value", "strServer");
			}

			try
			{
				SDS.Model.Server server = (SDS.Model.Server)Broker.Instance.Root.Servers[strServer];
				server.Connect(true);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// This method just gets a workspace object, note that the server object
		/// must be connected first!
		/// </summary>
		/// <param name="strServer"></param>
		internal static GARRETRAWorkspace GetGARRETRAWorkspace(string strServer)
		{
			// Returns null when the server lookup or GetSharedWorkspace fails; the server must
			// already be connected.
			if (String.IsNullOrEmpty(strServer))
			{
				throw new ArgumentException("Server not value", "strServer");
			}
			GARRETRAWorkspace wspc;
			try
			{
				SDS.Model.Server server = (SDS.Model.Server)Broker.Instance.Root.Servers[strServer];
				wspc = server.GetSharedWorkspace();
			}
			catch (Exception)
			{
				wspc = null;
			}

			return wspc;
		}
		public string GetSelectClause(bool bIsExplicit, bool bUseValidGARRETRAName, bool bUseTableRef)
		{
			// In explicit mode no FORMAT, LENGTH or LABEL attributes are written, since the select
			// runs in the database.
			bool bAddAttributes = bIsExplicit ? false : true;
			bool bAddLabels = bIsExplicit ? false : true;
			bool bAsAllowed = true;

			StringBuilder selectClause = new StringBuilder();

			ArrayList results = m_resultItemList.GetResultItemList();

			if (results.Count == 0)
			{
				selectClause.Append("   SELECT");
				if (!m_bAllowDupRows)
				{
					if (bAsAllowed)
					{
						selectClause.Append(" DISTINCT");
					}
				}
				selectClause.Append(" /* MISSING COLUMNS */");
			}
			else
			{

				for (int i = 0; i < results.Count; i++)
				{
					ResultItem result = (ResultItem)results[i];

					string strLabel = result.Label;
					if (strLabel != null && strLabel.Length > 0)
					{
						if (bUseValidGARRETRAName)
						{
							strLabel = UtilityFunctions.GetValidGARRETRAName(strLabel, 32);
						}
					}

					string strAs = result.Alias;
					if (strAs != null && strAs.Length > 0)
					{
						if (bUseValidGARRETRAName)
						{
							// With valid-name conversion, the alias is turned into a basic
							// variable name of at most 32 characters.
							strAs = UtilityFunctions.GetValidBasicGARRETRAVariableName(result.Alias, 32);
						}
					}

					string strSingleTerm = result.SQL;

					if (strAs == null || strAs.Length == 0)
					{
						if (result.RIType == ResultItem.ResultItemType.COLUMN)
						{
							if (strSingleTerm != null && strSingleTerm.Length > 0)
							{
								string strColName = strSingleTerm;

								// A column with no alias whose name after the dot changes under
								// valid-name conversion gets the converted name as its alias, so
								// the output column has a valid name.
								int nIndexPeriod = strSingleTerm.IndexOf('.');

								if (nIndexPeriod >= 0)
								{
									strColName = strSingleTerm.Substring(nIndexPeriod + 1);
									string strColNameStrip = UtilityFunctions.GetValidBasicGARRETRAVariableName(strColName, 32);

									if (bUseValidGARRETRAName)
									{
										if (strColNameStrip != strColName)
										{
											strAs = strColNameStrip;
										}
									}
								}
							}
						}
					}

					// set attributes for aggregates - SASSERVER-4345
					if (result.RIType == ResultItem.ResultItemType.AGGREGATE)
					{
						// Aggregates build their text here in this order: FORMAT, LENGTH, LABEL,
						// AS; other types go through MakeGarretraResultRef below.
						if (result.Format.Length > 0)
						{
							strSingleTerm += string.Format(" FORMAT={0}", result.Format);
						}
						if (result.Length > 0)
						{
							strSingleTerm += string.Format(" LENGTH={0}", result.Length);
						}
						if (strLabel != null && strLabel.Length > 0)
						{
							string labelstrip = result.Label;
							if (bUseValidGARRETRAName)
							{
								labelstrip = UtilityFunctions.GetValidGARRETRAName(result.Label, 32);
							}
							strSingleTerm += string.Format(" LABEL={0}", UtilityFunctions.QuoteString(labelstrip));
						}
						if (strAs != null && strAs.Length > 0)
						{
							// An alias starting with & is written unchanged, the same convention
							// prompts use.
							if (result.Alias.StartsWith("&"))
							{
								strSingleTerm += string.Format(" AS {0}", result.Alias);
							}
							else if (bUseValidGARRETRAName)
							{
								strSingleTerm += string.Format(" AS {0}", UtilityFunctions.GetValidGARRETRAName(result.Alias, 32));
							}
							else
							{
								if (UseExplicitPassthrough)
								{
									strSingleTerm += string.Format(" AS {0}", QuoteIdentifierForExplicitPassthrough(result.Alias));
								}
								else
								{
									strSingleTerm += string.Format(" AS {0}", UtilityFunctions.GARRETRAValidLiteral(result.Alias));
								}
							}
						}

						if (strSingleTerm.Length > 0)
						{
							// The first item starts with "   SELECT" (plus DISTINCT when
							// duplicates are not allowed); later items are indented nine spaces.
							string strSelectIn = (i == 0) ? "   SELECT" : "         ";
							if (i == 0 && !m_bAllowDupRows)
							{
								if (bAsAllowed)
								{
									strSelectIn += " DISTINCT";
								}
							}

							string output = string.Empty;
							if ( result.IsComputed ) 
							{
								output += string.Format("/* {0} */\r\n", result.Alias);
							}
							output += strSingleTerm;

							strSingleTerm = FormatGarretraCode(strSelectIn, output, MAX_LINELENGTH, true);
							if (strSingleTerm.Length > 0 && i != 0)
							{
								selectClause.AppendLine();
							}
							selectClause.Append(strSingleTerm);
						}
					}
					else
					{
						// Null means no LABEL attribute, an empty string means LABEL='' (clearing
						// an inherited label), and text means LABEL="...".
						if (strLabel != null)
						{
							if (strLabel.Length > 0)
							{
								if (result.ColumnInfo != null)
								{
									// A column label is written only when it differs from the
									// source column's label and was changed by the user; either
									// check can drop it.
									if (result.ColumnInfo.Label == result.Label)
									{
										strLabel = null;
									}

									if (!result.LabelModified)
									{
										strLabel = null;
									}
								}
							}
							else if (!result.IsComputed && result.ColumnInfo != null)
							{
								if (result.ColumnInfo.Label.Length > 0)
								{
									// SCR 9846 - empty string tells the SQL statement to remove a label
									strLabel = string.Empty;
								}
								else if (result.ColumnInfo.Label.Length == 0)
								{
									// no reason to have a label if there is none
									strLabel = null;
								}
							}
							else
							{
								// Computed items with an empty label, and columns without column
								// info, get no LABEL attribute.
								strLabel = null;
							}
						}

						if (result.RIType != ResultItem.ResultItemType.AGGREGATE)
						{
							// In explicit mode the format is null and the length 0, so
							// MakeGarretraResultRef leaves both out.
							strSingleTerm = MakeGarretraResultRef(result.RIType, strSingleTerm, (bAsAllowed) ? strAs : null,
								(bAddAttributes) ? result.Format : null, (bAddAttributes) ? result.Length : 0, (bAddLabels) ? strLabel : null);
						}

						if (strSingleTerm.Length > 0)
						{
							string strSelectIn = (i == 0) ? "   SELECT" : "         ";
							if (i == 0 && !m_bAllowDupRows)
							{
								if (bAsAllowed)
								{
									strSelectIn += " DISTINCT";
								}
							}

							string output = string.Empty;
							if ( result.IsComputed ) 
							{
								output += string.Format("/* {0} */\r\n", result.Alias);
							}
							output += strSingleTerm;
							strSingleTerm = FormatGarretraCode(strSelectIn, output, MAX_LINELENGTH, true);
							if (strSingleTerm.Length > 0 && i != 0)
							{
								selectClause.AppendLine();
							}
							selectClause.Append(strSingleTerm);
						}
					}

					// Items are separated by ", ", placed after each item except the last.
					if (i < results.Count - 1)
					{
						selectClause.Append(", ");
					}
				}
			}

			return selectClause.ToString();
		}

        public string GetExecuteFieldList()
        {
            StringBuilder columnList = new StringBuilder();

            ArrayList results = m_resultItemList.GetResultItemList();

            for (int i = 0; i < results.Count; i++)
            {
                ResultItem result = (ResultItem)results[i];

                // Each result CodeName in double quotes, separated by ",\r\n\t"; for example
                // "\"Age\",\r\n\t\"Name\"". GetSubmitString uses this for the TERADATA form.
                columnList.Append("\"");
                columnList.Append(result.CodeName);
                columnList.Append("\"");
                if (i < results.Count - 1)
                {
                    columnList.Append(",\r\n\t");
                }
            }

            return columnList.ToString();
        }

        /// <summary>
        /// Titles and footnotes are written only for report output, or for global output when the
        /// options choose the HTML result set (a report). A blank line follows the titles only when
        /// there are no footnotes.
        /// </summary>
        private string GetBeforeProcStatement()
		{
			StringBuilder strbBeforeProc = new StringBuilder();

			bool bBuildTitlesNFootnotes = false;
			// Global output shows titles only when the options choose the HTML result set; with no
			// options it shows none.
			if (m_queryOpType == QUERY_OP_TYPE.QUERY_OP_GLOBAL)
			{
				if (m_Opts != null && m_Opts.QueryOutputType == QueryOutputResultSet.QueryHTMLResultSet)
				{
					bBuildTitlesNFootnotes = true;
				}
			}
			else if (m_queryOpType == QUERY_OP_TYPE.QUERY_OP_REPORT)
			{
				bBuildTitlesNFootnotes = true;
			}
			if (bBuildTitlesNFootnotes)
			{
				string title = GetTitleClause();
				string footnote = GetFootnoteClause();

				if (title.Length > 0)
				{
					strbBeforeProc.Append(title);
					if (footnote.Length == 0)
					{
						strbBeforeProc.Append(System.Environment.NewLine);
					}
				}

				if (footnote.Length > 0)
				{
					strbBeforeProc.Append(footnote);
					strbBeforeProc.Append(System.Environment.NewLine);
				}
			}

			return strbBeforeProc.ToString();
		}

		/// <summary>
		/// True only when both use and allow are set. It controls the connect/disconnect
		/// statements, the explicit select form, CALCULATED references and keeping results in the
		/// database.
		/// </summary>
		private bool GetUseExplicitPassthrough()
		{
            // allow must be true if use is true
			return m_bUseExplicitPassthrough && m_bAllowExplicitPassthrough;
		}

		private string GetConnectionStatement()
		{
			StringBuilder strbPassThroughStatement = new StringBuilder();

			bool bConnected = GetUseExplicitPassthrough();
			if (bConnected)
			{
				// The connection is named con1, the name used by CONNECTION TO, EXECUTE and
				// DISCONNECT elsewhere in this class. Example: name "ODBC", options "dsn=x" and
				// auth domain "AD1" give "CONNECT TO ODBC as con1" then "(dsn=x authdomain=AD1);".
				strbPassThroughStatement.AppendFormat("   CONNECT TO {0} as {1}",
					m_strDBName, "con1");
				strbPassThroughStatement.AppendLine();
				strbPassThroughStatement.AppendFormat("    ({0}", m_strDBOptions);
				
				// With an auth domain, no user or password is written; an empty domain adds
				// nothing.
				if (m_bUseAuthDomain)
				{
					if ((m_strDBAuthDomain != null) && (m_strDBAuthDomain != ""))
						strbPassThroughStatement.AppendFormat(" authdomain={0}", m_strDBAuthDomain);
				}
				else
				{
					if ((m_strDBUser != null) && (m_strDBUser != ""))
						strbPassThroughStatement.AppendFormat(" user=\"{0}\"", m_strDBUser);

					if (!m_strDBPassword.IsNullOrEmpty())
						strbPassThroughStatement.AppendFormat(" password=\"{0}\"", m_strDBPassword.ToManagedString());
				}
				strbPassThroughStatement.Append(");");
			}

			string str = strbPassThroughStatement.ToString();

			return str;

		}

		private string GetDisconnectStatement()
		{
			StringBuilder strbPassThroughStatement = new StringBuilder();

			bool bConnected = GetUseExplicitPassthrough();
			if (bConnected)
			{
				// Closes the con1 connection opened by GetConnectionStatement; empty when
				// passthrough is off.
				strbPassThroughStatement.AppendFormat("   DISCONNECT FROM con1;");
			}

			string str = strbPassThroughStatement.ToString();

			return str;

		}

		private string GetSelectStatement(bool keepResultsInDatabase)
		{
			bool bExplicitPassthrough = GetUseExplicitPassthrough();
			bool bIncludeUsingOnLib = false;

			// USING is added only for view output not forced to a table; m_bForceTable comes from
			// the last GetSubmitString call.
			if (!m_bForceTable)
			{
				bIncludeUsingOnLib = (OPType == QUERY_OP_TYPE.QUERY_OP_VIEW) ? true : false;
			}

			bool bUseValidGARRETRAName = false;
			if (m_Opts != null)
			{
				bUseValidGARRETRAName = m_Opts.QueryAutoColumnValuesToGARRETRAValues;
			}

			string str = GetSelectStatement(bIncludeUsingOnLib, bUseValidGARRETRAName, bExplicitPassthrough, keepResultsInDatabase);

			return str;
		}

		private string GetSelectStatement(bool bIncludeUsing,
			bool bUseValidGARRETRAName, bool bExplicitPassthrough, bool keepResultsInDatabase)
		{

			StringBuilder strbSelectStatement = new StringBuilder();

			#region Explicit Passthrough
			if (bExplicitPassthrough)
			{
				strbSelectStatement.Append(GetExplicitSelectStatement(bUseValidGARRETRAName, keepResultsInDatabase));

                // The in-database form has no semicolon here, because GetSubmitString puts it
                // inside EXECUTE ( ... ) by con1.
                if (!keepResultsInDatabase)
                {
                    strbSelectStatement.Append(";");
                }

                return strbSelectStatement.ToString();
			}
			#endregion

			string strSCStatement = GetLibrefSelectStatement(bUseValidGARRETRAName);
			// The libref form of FROM, for the non-passthrough path.
			string strFCStatement = GetFromClause(true, keepResultsInDatabase);
			string strUSStatement = string.Empty;

			if (bIncludeUsing)
				strUSStatement = GetUsingClause();

			string strWCStatement = GetWhereClause();
			string strHCStatement = string.Empty;

			string strGBClause = GetGroupByClause();

			// HAVING is dropped when GROUP BY is empty while auto group-by is on. For example,
			// with auto group-by and no aggregates, HAVING filters are not written.
			if (strGBClause.Length > 0 || !AutoGenerateGroupBy)
			{
				strHCStatement = GetHavingClause();
			}

			string strOBStatement = GetOrderByClause(bUseValidGARRETRAName);

			if (strSCStatement.Length > 0)
			{
				strbSelectStatement.Append(strSCStatement);
			}
			if (strFCStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strFCStatement);
			}
			if (strWCStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strWCStatement);
			}
			if (strGBClause.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strGBClause);
			}
			if (strHCStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strHCStatement);
			}
			if (strOBStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strOBStatement);
			}
			// Clause order: SELECT, FROM, WHERE, GROUP BY, HAVING, ORDER BY, USING, then the
			// semicolon.
			if (strUSStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strUSStatement);
			}

			strbSelectStatement.Append(";");

			string str = strbSelectStatement.ToString();

			return str;
		}

		/// <summary>
		/// To be used for subqueries
		/// </summary>
		/// <returns></returns>
		public string GetSelectStatementForSubquery(List<Table> correlatedTableList)
		{
			StringBuilder strbSelectStatement = new StringBuilder();

			bool bExplicitPassthrough = GetUseExplicitPassthrough();
			// Unlike GetSelectStatement, m_bForceTable is not checked, so view output always gets
			// USING.
			bool bIncludeUsingOnLib = (OPType == QUERY_OP_TYPE.QUERY_OP_VIEW) ? true : false;

			bool bUseValidGARRETRAName = false;
			if (m_Opts != null)
			{
				bUseValidGARRETRAName = m_Opts.QueryAutoColumnValuesToGARRETRAValues;
			}

            // Also updates m_bUseExplicitAndExecute.
            bool bKeepResultsInDatabase = DetermineIfKeepResultsInDatabase();

			#region Explicit Passthrough
			if (bExplicitPassthrough)
			{
				// Passthrough subqueries get only the inner native select, with no CONNECTION TO
				// wrapper.
				strbSelectStatement.Append(GetInnerSelectStatement(bUseValidGARRETRAName, bKeepResultsInDatabase));

				return strbSelectStatement.ToString();
			}
			#endregion

			string strSCStatement = GetLibrefSelectStatement(bUseValidGARRETRAName);
			// Tables correlated with the outer query are left out of this FROM.
			string strFCStatement = GetFromClauseForSubqueries(true, correlatedTableList, bKeepResultsInDatabase);
			string strUSStatement = string.Empty;

			if (bIncludeUsingOnLib)
				strUSStatement = GetUsingClause();

			string strWCStatement = GetWhereClause();
			string strHCStatement = string.Empty;

			string strGBClause = GetGroupByClause();

			if (strGBClause.Length > 0 || !AutoGenerateGroupBy)
			{
				strHCStatement = GetHavingClause();
			}

			string strOBStatement = GetOrderByClause(bUseValidGARRETRAName);

			if (strSCStatement.Length > 0)
			{
				strbSelectStatement.Append(strSCStatement);
			}
			if (strFCStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strFCStatement);
			}
			if (strWCStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strWCStatement);
			}
			if (strGBClause.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strGBClause);
			}
			if (strHCStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strHCStatement);
			}
			if (strOBStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strOBStatement);
			}
			if (strUSStatement.Length > 0)
			{
				strbSelectStatement.AppendLine();
				strbSelectStatement.Append(strUSStatement);
			}

			// No trailing semicolon, since the text is placed inside another statement.
			string str = strbSelectStatement.ToString();

			return str;
		}

		private string GetLibrefSelectStatement(bool bUseValidGARRETRAName)
		{
			// Not explicit, so attributes and labels are written.
			return GetSelectClause(false, bUseValidGARRETRAName, true);
		}

		private string GetExplicitSelectStatement(bool bUseValidGARRETRAName, bool keepResultsInDatabase)
		{

			StringBuilder strbStatement = new StringBuilder();

            // Not kept: "SELECT * FROM CONNECTION TO con1 ( inner select )". Kept: a CRLF and the
            // inner select only, which GetSubmitString wraps in EXECUTE.
            if (!keepResultsInDatabase)
            {
                strbStatement.Append("   SELECT *");
                strbStatement.AppendLine();
                strbStatement.Append("      FROM CONNECTION TO con1 (");
                strbStatement.AppendLine();
            }

			string innerSelectStatement = GetInnerSelectStatement(bUseValidGARRETRAName, keepResultsInDatabase);

			if (!keepResultsInDatabase)
			{
				if (innerSelectStatement.Length > 0)
				{
					strbStatement.Append(innerSelectStatement);
				}
				strbStatement.Append(")");
			}
			else
			{
				strbStatement.Append("\r\n");
				strbStatement.Append(innerSelectStatement);
			}

			string str = strbStatement.ToString();

			return str;

		}

		private string GetInnerSelectStatement(bool bUseValidGARRETRAName, bool keepResultsInDatabase)
		{
			StringBuilder strbStatement = new StringBuilder();

			// Native form: explicit select without attributes or name conversion, FROM with member
			// names instead of librefs, and ORDER BY with valid names.
			string strSCStatement = GetSelectClause(true, false, true);
			string strFCStatement = GetFromClause(false, keepResultsInDatabase);
			string strWCStatement = GetWhereClause();
			string strOBStatement = GetOrderByClause(true);
			string strHCStatement = string.Empty;

			string strGBClause = GetGroupByClause(bUseValidGARRETRAName);

			if (strGBClause.Length > 0 || !AutoGenerateGroupBy)
			{
				strHCStatement = GetHavingClause();
			}

			if (strSCStatement.Length > 0)
			{
				// Each clause gets three more spaces of indent, so the inner text sits inside the
				// outer statement.
				strbStatement.AppendFormat("   {0}", strSCStatement);
			}

			if (strFCStatement.Length > 0)
			{
				strbStatement.AppendLine();
				strbStatement.AppendFormat("   {0}", strFCStatement);
			}
			if (strWCStatement.Length > 0)
			{
				strbStatement.AppendLine();
				strbStatement.AppendFormat("   {0}", strWCStatement);
			}
			if (strGBClause.Length > 0)
			{
				strbStatement.AppendLine();
				strbStatement.AppendFormat("   {0}", strGBClause);
			}
			if (strHCStatement.Length > 0)
			{
				strbStatement.AppendLine();
				strbStatement.AppendFormat("   {0}", strHCStatement);
			}
			if (strOBStatement.Length > 0)
			{
				strbStatement.AppendLine();
				strbStatement.AppendFormat("   {0}", strOBStatement);
			}

			string str = strbStatement.ToString();

			return str;
		}
		private Table GetTableFromColumnName(ref string strColumn)
		{
			Table tableOut = null;
			// Splits at the first dot outside quotes; a dot at position 0 is ignored. Example:
			// "t1.Age" sets strColumn to "Age" and looks up a table for alias "t1" and column
			// "Age". Without a dot the result is null and strColumn is unchanged.
			int nPeriodPos = UtilityFunctions.FindNoCaseOutsideQuotes(strColumn, ".", 0);

			if (nPeriodPos > 0)
			{
				string strTableAlias = strColumn.Substring(0, nPeriodPos).Trim();
				string strColName = strColumn.Substring(nPeriodPos + 1).Trim();

				strColumn = strColName;
				tableOut = m_tableList.GetTable(strTableAlias, strColName);
			}

			return tableOut;
		}
        private string GetUsingClause()
        {
            StringBuilder strbUsing = new StringBuilder();

            // Only view output gets USING; the tables' using clauses are joined with commas.
            if (OPType == QUERY_OP_TYPE.QUERY_OP_VIEW)
            {
                ArrayList alTables = m_tableList.GetTableList();
                foreach (Table t in alTables)
                {
                    string strUsing = t.UsingClause;
                    if (strUsing != null && strUsing.Length > 0)
                    {
                        if (strbUsing.Length > 0)
                        {
                            strbUsing.Append(",");
                        }
                        strbUsing.Append(strUsing);
                    }
                }
            }

            string strUsingClause = strbUsing.ToString();
            if (strUsingClause.Length > 0)
            {
                strUsingClause = FormatGarretraCode("      USING", strUsingClause, MAX_LINELENGTH);
            }

            return strUsingClause;
        }

        public static DatabaseEngineEnum? ParseDatabaseEngineString(string engine)
        {
            // Null for null, empty or unrecognized text. Enum.TryParse is case-sensitive here and
            // also accepts numeric text.
            DatabaseEngineEnum? result = null;
            DatabaseEngineEnum parsed;
            if
            (
                !String.IsNullOrEmpty(engine)
                &&
                Enum.TryParse<DatabaseEngineEnum>(engine, out parsed)
            )
            {
                result = parsed;
            }

            return result;
        }

        public void UpdateConnectInfo(Table t)
		{
			bool isExchange = false;
			QMConnectInfo qminfo = t.GetDatabaseProperties();
            if ( qminfo != null )
            {
                isExchange = qminfo.DBConnection;
            }

            // The setter also passes the engine to both filter trees.
            ExplicitEngine = ParseDatabaseEngineString(qminfo?.DBEngine);

            if (isExchange)
            {
                // use the external database engine name
                if (isExchange && qminfo.DBEngine != "" && qminfo.DBEngine != "META")
                {
                    if (ExplicitPassthroughDBName == null || ExplicitPassthroughDBName == "")
                    {
                        ExplicitPassthroughDBName = qminfo.DBEngine;
                    }
                }
				// A non-null auth domain from the table always replaces the current one.
				if ( qminfo.DBAuthDomain != null )
				{
					ExplicitPassthroughDBAuthDomain = qminfo.DBAuthDomain;
				}

                // Password and user are taken only when the model has none.
                if (qminfo.DBPassword != null && ExplicitPassthroughDBPassword.IsNullOrEmpty())
                {
                    ExplicitPassthroughDBPassword = qminfo.DBPassword;
                }


                if (qminfo.DBUser != null)
                {
                    if (ExplicitPassthroughDBUser == null || ExplicitPassthroughDBUser == "")
                    {
                        ExplicitPassthroughDBUser = qminfo.DBUser;
                    }
                }

                // take the driver options, leaving out any schema option
                if (ExplicitPassthroughDBOptions == null || ExplicitPassthroughDBOptions == "")
                {
                    if (qminfo.DBOptions != null)
                    {
                        // One match per option: a token with a single-quoted value, a token with a
                        // double-quoted value, or a plain token. Example: "user=a path='x y'
                        // schema=dbo" gives "user=a", "path='x y'", "schema=dbo", and the kept
                        // text is "user=a path='x y'".
                        string pattern = "[^ ]+?'[^']*'|[^ ]+?\"[^\"]*\"|[^ ]+";
                        string databaseDriverInformation = string.Empty;

                        Regex r = new Regex(pattern);
                        MatchCollection mc = null;
                        mc = r.Matches(qminfo.DBOptions);

                        if (mc.Count > 0)
                        {
                            bool isASpace = false;
                            foreach (Group mg in mc)
                            {
                                // Each option is one match (a quoted value may hold spaces).
                                // Matches starting with "schema" (any case) are left out and the
                                // rest are joined with single spaces. E.g. options "schema=dbo"
                                // alone contribute nothing.
                                if (!mg.Value.StartsWith("schema", true, System.Globalization.CultureInfo.InvariantCulture))
                                {
                                    if (isASpace) { databaseDriverInformation += " "; }
                                    databaseDriverInformation += mg.Value;
                                    isASpace = true;
                                }
                            }
                            if (string.IsNullOrEmpty(ExplicitPassthroughDBOptions))
                            {
                                ExplicitPassthroughDBOptions = databaseDriverInformation;
                            }
                            else
                            {
                                ExplicitPassthroughDBOptions += " ";
                                ExplicitPassthroughDBOptions += databaseDriverInformation;
                            }
                        }
                    }
                }                    
            }

			// A table without a database connection turns allow off, so GetUseExplicitPassthrough
			// becomes false even if UseExplicitPassthrough is still true.
			AllowExplicitPassthrough = isExchange;
		}

		public void InitializeConnectInfo()
		{
			if (!m_bConnectInfoInited)
			{
				// Uses only the first table. An empty table list does nothing, and the flag stays
				// false so a later call tries again.
				ArrayList tableList = m_tableList.GetTableList();
				if (tableList.Count > 0)
				{
					try
					{
						Table t = tableList[0] as Table;

						if (!string.IsNullOrEmpty(t.TargetServer))
						{
							t.SetLibraryAndMemberOnTargetServer(this.Server);
						}

						UpdateConnectInfo(t);

						m_bConnectInfoInited = true;
					}
					catch
					{
					}

				}
			}
		}

		public void InitializeInputTables()
		{
			if (!m_bTablesInited)
			{
				StringBuilder strbOut = new StringBuilder();
				ArrayList tableList = m_tableList.GetTableList();
				foreach (Table t in tableList)
				{
					try
					{
						// Server_Not_Valid messages are collected so every table is tried, then
						// they are thrown together; any other QueryModelException is rethrown at
						// once.
						t.SetLibraryAndMemberOnTargetServer(m_strServer);
					}
					catch (QueryModelException e)
					{
						if (e.Type == QueryModelExceptionType.Server_Not_Valid)
						{
							strbOut.AppendFormat("{0}{1}", e.Message, Environment.NewLine);
						}
						else
						{
							throw;
						}
					}
				}
				if (strbOut.Length != 0)
				{
					throw new QueryModelException(QueryModelExceptionType.Server_Not_Valid, strbOut.ToString(), null);
				}

				// Set only when every table resolved.
				m_bTablesInited = true;
			}

		}
		private void InternalDeleteTable(Table table)
		{
			// Does nothing for a table that is not in this query.
			if (m_tableList.IsTableInQuery(table))
			{
				// first delete OrderItems, ResultItems, JoinList, GroupList, and Filter references
				// to the table.

				// remove calculations that use this table
				for (int i = m_calculations.Count - 1; i >= 0; i--)
				{
					// Walks backwards because DeleteCalculation removes items from m_calculations
					// during the loop.
					Calculation c = m_calculations[i];
					if (c.table == table)
					{
						DeleteCalculation(c);
					}
				}

				m_groupByCollection.RemoveGroupItems(table);
				m_orderItemList.DeleteOrderItems(table);
				m_resultItemList.DeleteResultItems(table);
				m_whereFilterTree.RemoveNodesUsingTable(table.CodeName);
				m_havingFilterTree.RemoveNodesUsingTable(table.CodeName);
				m_joinList.DeleteJoins(table);

				// make sure to remove group items if there are no longer any 
				// aggregates in the list
				if (!m_resultItemList.ContainsAggregates)
				{
					// Group items are cleared when no aggregates remain in the result items.
					m_groupByCollection.ClearGroupItems();
				}

				m_tableList.DeleteTable(table);
				// Removing a newly created delegate works because delegates compare equal by
				// target and method.
				table.AliasChanged -= new Table.AliasChangedHandler(OnTableAliasChanged);

				if (m_tableList.GetTableCount() == 0)
				{
					// The last table leaving clears the server, so the next first table sets it
					// again.
					m_strServer = string.Empty;
				}
			}
		}
		#endregion
		#region Private Properties
		private int PreviewInObs
		{
			get
			{
				// Preview row counts come from the options, or 25 without options.
				if (m_Opts != null)
					return m_Opts.RowInputCount;

				return 25;
			}
		}
		private int PreviewOutObs
		{
			get
			{
				if (m_Opts != null)
					return m_Opts.RowDisplayCount;

				return 25;
			}
		}
		#endregion
		#region Garretra Generation
		private string MakeGarretraResultRef(ResultItem.ResultItemType lType, string strExpr, string strAlias,
			string strFormat, int nLength, string strLabel)
		{
			StringBuilder strbTerm = new StringBuilder();
			// The column text is split at the first dot into table ID and column, and each part is
			// quoted for passthrough or made a valid literal; an empty table part leaves the
			// column alone.
			if (lType == ResultItem.ResultItemType.COLUMN)
			{
				string tableID = string.Empty;
				string columnName = strExpr;
				int nIndex = strExpr.IndexOf('.');
				if (nIndex >= 0)
				{
					tableID = strExpr.Substring(0, nIndex);
					columnName = strExpr.Substring(nIndex + 1);
				}

				if (UseExplicitPassthrough)
				{
					tableID = QuoteIdentifierForExplicitPassthrough(tableID);
				}
				else
				{
					tableID = UtilityFunctions.GARRETRAValidLiteral(tableID, false);
				}

				if (UseExplicitPassthrough)
				{
					columnName = QuoteIdentifierForExplicitPassthrough(columnName);
				}
				else
				{
					columnName = UtilityFunctions.GARRETRAValidLiteral(columnName, false);
				}

				if (string.IsNullOrEmpty(tableID))
				{
					strbTerm.Append(columnName);
				}
				else
				{
					strbTerm.AppendFormat("{0}.{1}", tableID, columnName);
				}
			}
			else if (lType == ResultItem.ResultItemType.COMPUTED)
			{
				// Computed items are wrapped in parentheses.
				strbTerm.AppendFormat("({0})", strExpr);
			}
			// Attributes follow in this order: FORMAT, LENGTH (only when above 0), LABEL. Example:
			// "t1.Age", length 8, alias "Years" give "t1.Age LENGTH=8 AS Years".
			if (strFormat != null && strFormat.Length > 0)
			{
				strbTerm.AppendFormat(" FORMAT={0}", strFormat);
			}
			if (nLength > 0)
			{
				strbTerm.AppendFormat(" LENGTH={0}", nLength.ToString());
			}

			if (strLabel != null)
			{
				if (strLabel.Length > 0)
				{
					strbTerm.AppendFormat(" LABEL={0}", UtilityFunctions.QuoteString(strLabel));
				}
				else
				{
					// An empty, non-null label writes LABEL='', which clears the label.
					strbTerm.Append(" LABEL=''");
				}
			}

			if (strAlias != null && strAlias.Length > 0)
			{
				if (strAlias.StartsWith("&"))
				{
					strbTerm.AppendFormat(" AS {0}", strAlias);
				}
				else if (UseExplicitPassthrough)
				{
					// Passthrough aliases are written without the AS keyword.
					strbTerm.AppendFormat(" {0}", QuoteIdentifierForExplicitPassthrough(strAlias));
				}
				else
				{
					strbTerm.AppendFormat(" AS {0}", UtilityFunctions.GARRETRAValidLiteral(strAlias, false));
				}
			}

			string strOut = strbTerm.ToString();

			return strOut;

		}

		#endregion
		#region Misc

		internal Table TableFromAlias(string strAlias)
		{
			Table theTable = null;
			ArrayList al = m_tableList.GetTableList();
			foreach (Table t in al)
			{
				// Compared lower-cased; the first match wins, and null means none.
				if (t.Alias.ToLower() == strAlias.ToLower())
				{
					theTable = t;
					break;
				}
			}
			return theTable;
		}

        public string QuoteIdentifierForExplicitPassthrough(string identifier)
        {
            // Without UseExplicitPassthrough the identifier comes back unchanged; otherwise the
            // engine-specific quoting of FilterTree is applied (the engine may be null).
            if (UseExplicitPassthrough)
            {
                identifier = GARRETRA.Shared.Query.FilterTree.QuoteIdentifierForExplicitPassthrough(identifier, m_explicitEngine);
            }
            return identifier;
        }

        #endregion

        #region Public SQL Methods

        public string HeterogeneousJoinMessage
        {
            get { return Strings.HeterogeneousJoinMessage; }
        }

        public bool QueryContainsHeterogeneousJoin()
        {
            bool heterogeneousFlag = false;
            string strPrevEngine = string.Empty;

            for (int i = 0; i < m_tableList.GetTableCount(); i++)
            {
                Table tabletemp = m_tableList[i] as Table;
                QMConnectInfo QMTableConnectInfo = tabletemp.GetDatabaseProperties();
                string engine = QMTableConnectInfo.DBEngine;
                // Engines V6 to V9 count as "BASE"; any other engine is compared as reported.
                // Example: V8 and V9 give false, V9 and ODBC give true, and zero or one table
                // gives false.
                if (engine.ToUpper() == "V6" || engine.ToUpper() == "V7" || engine.ToUpper() == "V8" || engine.ToUpper() == "V9")
                    engine = "BASE";
                else
                    _Logger.Debug("Unhandled garretra engine detected in GARRETRA.EG.QueryModel.EGQueryModel.QueryContainsHeterogeneousJoin");
                if (i > 0 && strPrevEngine != engine)
                {
                    heterogeneousFlag = true;
                    break;
                }
                else
                    strPrevEngine = engine;
            }
            return heterogeneousFlag;
        }

        public bool AllowDuplicateRows
        {
            get { return m_bAllowDupRows; }
            set { m_bAllowDupRows = value; }
        }

        public bool CanBeView()
        {
            bool bCanView = true;
            ArrayList al = m_tableList.GetTableList();
            foreach (Table t in al)
            {
                // Tables without InputData are not checked.
                if (t.InputData != null && !t.CanBeUsedInView())
                {
                    bCanView = false;
                    break;
                }
            }
            return bCanView;
        }

        public QUERY_OP_TYPE GlobalOutputStyle
        {
            get
            {
                // The same mapping OPType uses for global output: HTML gives report, View gives
                // view, anything else or no options gives dataset.
                QUERY_OP_TYPE global = QUERY_OP_TYPE.QUERY_OP_DATASET;
                if (m_Opts != null)
                {
                    if (m_Opts.QueryOutputType == QueryOutputResultSet.QueryHTMLResultSet)
                    {
                        global = QUERY_OP_TYPE.QUERY_OP_REPORT;
                    }
                    if (m_Opts.QueryOutputType == QueryOutputResultSet.QueryView)
                    {
                        global = QUERY_OP_TYPE.QUERY_OP_VIEW;
                    }
                }
                return global;
            }
        }

        /// <summary>
        /// parses member name and returns a user proof name
        /// </summary>
        /// <param name="strMember"></param>
        /// <returns></returns>
        private string PrepareOutputName(string strMember)
        {
            string strNewOutputName = string.Empty;

            string strTempOutputName = strMember;
            if (!string.IsNullOrEmpty(strTempOutputName))
            {
                // The name is upper-cased, made a valid member name of at most 32 characters, and
                // stripped of literal syntax. An empty result becomes "RESULT_n", with n a random
                // number from 0 to 9998 seeded by the current millisecond.
                strTempOutputName = strTempOutputName.ToUpper();

                strNewOutputName = UtilityFunctions.StripLiteralSyntax(UtilityFunctions.GetValidMemberName(strTempOutputName, 32));
            }

            if (string.IsNullOrEmpty(strNewOutputName))
            {
                System.Random random = new System.Random(System.DateTime.Now.Millisecond);
                strNewOutputName = string.Format("{0}_{1}", "RESULT", random.Next(9999));
            }

            return strNewOutputName;
        }

        private string CreateNewOutputDataName(string libraryName, string strDefault, string strExisting)
        {
            string strNewOutputName = strDefault;
            string strTempOutputName = string.Empty;

            // An existing name is preferred over the default; either one is cleaned, then made
            // unique within the library by DataSourceManager.
            if (!string.IsNullOrEmpty(strExisting))
            {
                strTempOutputName = PrepareOutputName(strExisting);
            }

            // When sourced from something like a persisted query, use its name but apply cleaning and uniquing
            else
            {
                strTempOutputName = PrepareOutputName(strDefault);
            }

            // Note that server must be connected first before this functioned is called
            string libRef = Library.LibrefFromName(m_strServer, libraryName);

            Library lib = Library.LibraryFromLibref(m_strServer, libRef);

            strNewOutputName = DataSourceManager.GenerateUniqueMemberName(m_strServer, lib, strTempOutputName, null);

            return strNewOutputName;
        }

        public void GenerateNewOutputDataName(string strDefault, string strExisting, IList<ISASTaskDataDescriptor> listExcludedData)
        {
            // Throws Server_Not_Set before any name work.
            if (string.IsNullOrEmpty(m_strServer))
            {
                throw new QueryModelException(QueryModelExceptionType.Server_Not_Set, Strings.InvalidServer, null);
            }

            string newLibraryName = string.Empty;

            // Report output is written to the work library; other types use LibraryName, which may
            // choose the library now.
            if (OPType == QUERY_OP_TYPE.QUERY_OP_REPORT)
            {
                newLibraryName = DetermineWorkLibraryName();
            }
            else
            {
                newLibraryName = LibraryName;
            }

            if (listExcludedData == null)
            {
                m_strOutputName = CreateNewOutputDataName(newLibraryName, strDefault, strExisting);
            }
            else
            {
                int iMaxDataCount = 10;
                int iDataCount = 0;
                bool bIsBadName = true;

                m_strOutputName = CreateNewOutputDataName(newLibraryName, strDefault, strExisting);

                // At most ten checks against the excluded data. On a clash the next name is the
                // default plus the attempt number; for example "QUERY" clashing becomes "QUERY1",
                // then "QUERY2".
                while (bIsBadName && iDataCount++ < iMaxDataCount)
                {
                    ISASTaskDataDescriptor newdd = GARRETRATaskDataDescriptor.CreateLibraryNameDataDescriptor(m_strServer, newLibraryName, m_strOutputName, string.Empty);

                    bIsBadName = false;
                    foreach (ISASTaskDataDescriptor data in listExcludedData)
                    {
                        if (newdd.IsSameData(data.Server, data.LibraryName, data.Member))
                        {
                            bIsBadName = true;

                            string sNewOutputName = string.Format("{0}{1}", strDefault, iDataCount);
                            string strTempOutputName = PrepareOutputName(sNewOutputName);
                            m_strOutputName = DataSourceManager.GenerateUniqueMemberName(m_strServer, newLibraryName, strTempOutputName, null);
                            break;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Generates a name with no existing name and no exclusions.
        /// </summary>
        public void GenerateNewOutputDataName(string strRoot) { GenerateNewOutputDataName(strRoot, null, null); }

        public bool InObsEnabled
        {
            get { return m_bLimitInObs; }
            set { m_bLimitInObs = value; }
        }

        public bool IsNewLocationAcceptable(Table tableToChange, ICanBeInputData id)
        {
            // Both arguments are required, and the table must be in the query, or
            // ArgumentException is thrown.
            if (tableToChange == null)
                throw new ArgumentNullException("tableToChange");

            if (id == null)
                throw new ArgumentNullException("New InputData");

            bool bIsAcceptable = false;
            if (m_tableList.IsTableInQuery(tableToChange))
            {
                // The checks run in order (filters, result items, order items, group items, joins)
                // and stop at the first that fails.
                Table NewTable = new Table(id);

                // 1. CHECK IF ALL FILTER LISTS WILL BE OK TO USING NEW TABLE
                bIsAcceptable = CheckFilterListsCanChangeTable(tableToChange, NewTable);

                if (bIsAcceptable)
                    bIsAcceptable = m_resultItemList.CanChangeTable(tableToChange, NewTable);

                if (bIsAcceptable)
                    bIsAcceptable = m_orderItemList.CanChangeTable(tableToChange, NewTable);

                if (bIsAcceptable)
                    bIsAcceptable = m_groupByCollection.CanChangeTable(tableToChange, NewTable);

                if (bIsAcceptable)
                    bIsAcceptable = m_joinList.CanChangeTable(tableToChange, NewTable);
            }
            else
            {
                throw new ArgumentException("The table to change is not in this query", "tableToChange");
            }
            return bIsAcceptable;
        }

        #region Properties

        public int QueryModelID
        {
            get { return m_queryModelID; }
        }

        /// <summary>
        /// gets output libname based on the server name
        /// </summary>
        public string LibraryName
        {
            get
            {
                // Filled on first read; it may throw when the configured output libraries are
                // missing. It is kept until the Server setter clears it or SetOutputLocation sets
                // a new one.
                if (m_strLibraryName == null || m_strLibraryName.Length == 0)
                {
                    m_strLibraryName = DetermineOutputLibraryName();
                }

                return m_strLibraryName;
            }
        }

        public DatabaseEngineEnum? ExplicitEngine
        {
            get { return m_explicitEngine; }
            // Private: only UpdateConnectInfo sets it, and both filter trees are kept in step.
            private set
            {
                m_explicitEngine = value;
                
                if (WhereTree != null)
                {
                    WhereTree.Engine = m_explicitEngine;
                }

                if (HavingTree != null)
                {
                    HavingTree.Engine = m_explicitEngine;
                }
            }
        }

        public int NumInObs
        {
            get { return m_nInObs; }
            set { m_nInObs = value; }
        }

        public int NumOutObs
        {
            get { return m_nOutObs; }
            set { m_nOutObs = value; }
        }

        public EGOptions Options
        {
            get { return m_Opts; }
            set
            {
                // Static: all instances see the new options.
                m_Opts = value;
                if (m_Opts != null)
                {
                    // Set static variables in ResultItem class.
                    ResultItem.AutoApplySummaryFormats = m_Opts.QueryAutoApplySummaryFormats;

                    // check for view capabilities
                    if (m_Opts.QueryOutputType == QueryOutputResultSet.QueryView && !CanBeView() && m_queryOpType == QUERY_OP_TYPE.QUERY_OP_GLOBAL)
                    {
                        m_queryOpType = QUERY_OP_TYPE.QUERY_OP_DATASET;
                        throw new QueryModelException(QueryModelExceptionType.Cant_Be_View,
                            "This query cannot be set to have output type as view, one or more of the input tables will not be valid with a view", null);
                    }
                }
            }
        }

        public QUERY_OP_TYPE OPType
        {
            get
            {
                QUERY_OP_TYPE opReturn = m_queryOpType;

                // Without options a global type is returned as QUERY_OP_GLOBAL. With options it
                // becomes REPORT for HTML, VIEW for View, or DATASET otherwise.
                if (m_Opts != null && opReturn == QUERY_OP_TYPE.QUERY_OP_GLOBAL)
                {
                    opReturn = QUERY_OP_TYPE.QUERY_OP_DATASET;
                    switch (m_Opts.QueryOutputType)
                    {
                        case QueryOutputResultSet.QueryHTMLResultSet:
                            opReturn = QUERY_OP_TYPE.QUERY_OP_REPORT;
                            break;
                        case QueryOutputResultSet.QueryView:
                            opReturn = QUERY_OP_TYPE.QUERY_OP_VIEW;
                            break;
                    }
                }

                return opReturn;
            }
        }

        public string Title
        {
            get { return m_strTitle; }
            set { m_strTitle = value; }
        }

        public string Footnote
        {
            get { return m_strFootnote; }
            set { m_strFootnote = value; }
        }

        public bool TitleGlobal
        {
            get { return m_bTitleGlobal; }
            set { m_bTitleGlobal = value; }
        }

        public bool FootnoteGlobal
        {
            get { return m_bFootnoteGlobal; }
            set { m_bFootnoteGlobal = value; }
        }

        public bool AutoGenerateGroupBy
        {
            get { return m_bAutoGenerateGroupBy; }
            set { m_bAutoGenerateGroupBy = value; }
        }

        public bool AutoGroupComputed
        {
            get { return m_bAutoGroupComputed; }
            set { m_bAutoGroupComputed = value; }
        }

        public bool RetrieveAllDistinctValues
        {
            get { return m_bRetrieveAllDistinctValues; }
            set { m_bRetrieveAllDistinctValues = value; }
        }

        public bool AllowExplicitPassthrough
        {
            get { return m_bAllowExplicitPassthrough; }
            set { m_bAllowExplicitPassthrough = value; }
        }

        public bool UseExplicitPassthrough
        {
            get { return m_bUseExplicitPassthrough; }
            set { m_bUseExplicitPassthrough = value; }
        }

        // Only use the explicit and execute if enabled and the results will end up in the database
        public bool KeepResultsInDatabaseIfPossible
        {
            get { return m_bKeepResultsInDatabaseIfPossible; }
            set { m_bKeepResultsInDatabaseIfPossible = value; }
        }

        public bool DetermineIfKeepResultsInDatabase()
        {
            bool keepResultsInDatabase = false;

            // True only when all of these hold: the flag is on, both passthrough flags are set,
            // the database is not OLEDB or ODBC, the output library engine is not V7 to V9, every
            // input table is in the output libref (ignoring case), and the first table has a
            // database connection.
            if (KeepResultsInDatabaseIfPossible)
            {
                // If we are using explicit passthrough, the library can't be an OLEDB or ODBC library
                if (GetUseExplicitPassthrough() && (m_strDBName != "OLEDB" && m_strDBName != "ODBC"))
                {
                    // the library cannot be a garretra 7, 8, or 9 library
                    try
                    {
                        Library lib = Library.GetLibrary(Server, LibraryName);
                        string libEngine = lib.AssignEngine;
                        keepResultsInDatabase = ((libEngine != "V9") && (libEngine != "V8") && (libEngine != "V7"));
                    }
                    catch (GARRETRA.Shared.Exceptions.ObjectNotFoundException e)
                    {
                        string sMessage = String.Format("Library {0} on server {1} was not found.", LibraryName, Server);
                        // A missing library is logged at info level and leaves the result false;
                        // other exceptions leave the method.
                        _Logger.Info(sMessage, e);
                    }

                    if (keepResultsInDatabase)
                    {
                        // All input tables must be in the destination library
                        string outputLibrary = GetOutputLibname();
                        Table[] tables = GetTableList();
                        for (int i = 0; i < tables.Length && keepResultsInDatabase; ++i)
                        {
                            Table table = tables[i];
                            string tableLibrary = table.Library;
                            // Any table in a different library makes the result false and ends the
                            // loop.
                            keepResultsInDatabase = tableLibrary.Equals(outputLibrary, StringComparison.InvariantCultureIgnoreCase);
                        }

                        // If the connection isn't ready, too bad
                        if (keepResultsInDatabase && tables.Length > 0)
                        {
                            QMConnectInfo QMTableConnectInfo = tables[0].GetDatabaseProperties();
                            keepResultsInDatabase = QMTableConnectInfo.DBConnection;
                        }
                    }
                }
            }

            // Leaves m_bUseExplicitAndExecute true only when the flag is on and the result is
            // true.
            m_bUseExplicitAndExecute = m_bKeepResultsInDatabaseIfPossible;
            if (m_bUseExplicitAndExecute && !keepResultsInDatabase)
            {
                m_bUseExplicitAndExecute = false;
            }

            return keepResultsInDatabase;
        }

        public bool UseExplicitAuthDomain
        {
            get { return m_bUseAuthDomain; }
            set { m_bUseAuthDomain = value; }
        }

        public string ExplicitPassthroughDBAuthDomain
        {
            get { return m_strDBAuthDomain; }
            set { m_strDBAuthDomain = value; }
        }

        public string ExplicitPassthroughDBOptions
        {
            get { return m_strDBOptions; }
            set { m_strDBOptions = value; }
        }

        public string ExplicitPassthroughDBName
        {
            get { return m_strDBName; }
            set { m_strDBName = value; }
        }

        public string ExplicitPassthroughDBUser
        {
            get { return m_strDBUser; }
            set { m_strDBUser = value; }
        }

        public SecureString ExplicitPassthroughDBPassword
        {
            get { return m_strDBPassword; }
            set { m_strDBPassword = value; }
        }

        public bool OutObsEnabled
        {
            get { return m_bLimitOutObs; }
            set { m_bLimitOutObs = value; }
        }

        public string OutputLabel
        {
            get
            {
                // Without an explicit label, a set output name gives "libref.member" with
                // name-literal quotes removed; for example member 'my data'n in libref MYLIB gives
                // "MYLIB.my data".
                string strOutputLabel = m_strOPLabel;
                if (m_strOPLabel == null || m_strOPLabel.Length == 0)
                {
                    if (!String.IsNullOrEmpty(m_strOutputName))
                    {
                        strOutputLabel = String.Format("{0}.{1}", GetOutputLibname(), GetOutputMember(false));
                    }
                }

                return strOutputLabel;
            }
            set { m_strOPLabel = value; }
        }

        public string OutputOptions
        {
            get { return m_strOPOptions; }
            set { m_strOPOptions = value; }
        }

        public string OutputName
        {
            get { return m_strOutputName; }
        }

        public QUERY_OP_TYPE OutputType
        {
            get { return m_queryOpType; }
            set
            {
                // The previous type is restored before throwing, so a refused view leaves the
                // query unchanged.
                QUERY_OP_TYPE qRestoreValue = m_queryOpType;
                m_queryOpType = value;

                if (OPType == QUERY_OP_TYPE.QUERY_OP_VIEW && !CanBeView())
                {
                    m_queryOpType = qRestoreValue;
                    throw new QueryModelException(QueryModelExceptionType.Cant_Be_View,
                        "This query cannot be set to have output type as view, one or more of the input tables will not be valid with a view", null);
                }
            }
        }

        public void SetOutputLocation(string strLibrary, string strMember)
        {
            // The comparison ignores case; an unchanged location is not verified again.
            if (strLibrary.ToUpper() != m_strLibraryName.ToUpper() || strMember.ToUpper() != m_strOutputName.ToUpper())
            {
                if (!VerifyOutputLocation(strLibrary, strMember))
                {
                    throw new QueryModelException(QueryModelExceptionType.Illegal_Output_Location,
                        "Cannot use input table as output Location", null);
                }

                m_strLibraryName = strLibrary;
                m_strOutputName = strMember;
            }
        }

        public bool VerifyOutputLocation(string strLibrary, string strMember)
        {
            // Empty parts are refused, as is any library and member matching an input table,
            // ignoring case.
            if (string.IsNullOrEmpty(strLibrary) || string.IsNullOrEmpty(strMember))
            {
                return false;
            }

            bool retVal = true;
            ArrayList list = m_tableList.GetTableList();
            foreach (Table t in list)
            {
                if (string.Compare(strLibrary, t.Library, true) == 0 && string.Compare(t.Member, strMember, true) == 0)
                {
                    retVal = false;
                    break;
                }
            }
            return retVal;
        }

        public bool MigratedFrom41
        {
            get { return m_bMigratedFromEG41; }
        }
        #endregion

        #region Filter Methods
        public FilterNode CreateNewFilter(FilterTree tree, QMColumnInfo ci)
        {
            if (tree == null)
                throw new ArgumentNullException("tree");
            if (ci == null)
                throw new ArgumentNullException("ci");

            // The column's table must be in this query; the node is keyed by the table's CodeName
            // and the column name.
            Table t = ci.Table;
            if (!m_tableList.IsTableInQuery(t))
                throw new ArgumentException("ColumnInformation is from a table that is not in the query", "ColumnInfo");
            FilterTree.FilterDataType newType = EGQueryModel.ConvertColGroupToFilterType(ci.ColGroup);

            FilterNode fn = new FilterNode(tree, t.CodeName, ci.Name, newType);

            return fn;
        }

        public FilterNode CreateNewFilter(FilterTree tree, Calculation calc)
        {
            if (tree == null)
                throw new ArgumentNullException("tree");
            if (calc == null)
                throw new ArgumentNullException("calc");
            if (!m_calculations.Contains(calc))
                throw new ArgumentException("You must pass in a calculation that is in the Query", "calculation");

            // Character calculations get DATATYPE_INVALID; all others are treated as numeric.
            FilterTree.FilterDataType newType = FilterTree.FilterDataType.DATATYPE_NUMERIC;
            if (calc.IsCharacter)
            {
                newType = FilterTree.FilterDataType.DATATYPE_INVALID;
            }

            FilterNode fn = new FilterNode(tree, calc.Alias, FilterNode.FilterType.CALCULATION, newType);

            return fn;
        }

        public FilterNode DeleteHavingFilter(FilterNode filter)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("FilterNode", "Filter to delete cannot be null");
            }
            FilterNode fn = m_havingFilterTree.RemoveNode(filter);

            return fn;
        }

        public FilterNode DeleteWhereFilter(FilterNode filter)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("FilterNode", "Filter to delete cannot be null");
            }

            FilterNode fn = m_whereFilterTree.RemoveNode(filter);

            return fn;
        }

        public string GetFilterString(bool bWhere)
        {
            string strFilter = string.Empty;

            if (bWhere)
            {
                // Returns only the expression text, without the WHERE or HAVING keyword.
                strFilter = m_whereFilterTree.GetWhereExpression(FilterTree.SQLType.ESQL_QUERY, false, UseExplicitPassthrough);
            }
            else
            {
                strFilter = m_havingFilterTree.GetHavingExpression(FilterTree.SQLType.ESQL_QUERY, false, UseExplicitPassthrough);
            }

            return strFilter;
        }

        public FilterTree HavingTree
        {
            get { return m_havingFilterTree; }
        }

        public FilterTree WhereTree
        {
            get { return m_whereFilterTree; }
            set { m_whereFilterTree = value; }
        }
        #endregion

        #region Table Methods
        /// <summary>
        /// Adds a table to a query.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Table AddTable(ICanBeInputData id)
        {
            // Refuses the table once the limit is reached.
            if (m_tableList.GetTableCount() >= EGQueryModel.MAX_TABLES)
            {
                throw new QueryModelException(QueryModelExceptionType.Too_Many_Tables,
                    "You have reached the max number of tables for a query", null);
            }

            // For view output, a table from another server or a data source that is not Normal is
            // refused.
            if (OPType == QUERY_OP_TYPE.QUERY_OP_VIEW)
            {
                if (m_tableList.GetTableCount() > 0 && id.Server != m_strServer)
                {
                    throw new QueryModelException(QueryModelExceptionType.Cant_Be_View,
                        "This table cannot be added since the query output type is view", null);
                }

                DataSourceManager dsm = id.DataModel as DataSourceManager;
                if (dsm != null && dsm.DataSourceType != DataSourceType.Normal)
                {
                    throw new QueryModelException(QueryModelExceptionType.Cant_Be_View,
                        "This table cannot be added since the query output type is view", null);
                }
            }

            Table t = m_tableList.AddTable(id);

            // is this the first table added to a query?
            if (m_tableList.GetTableCount() == 1)
            {
                // The first table sets the server: its own server, or the default server name. If
                // a server was already set, the Server setter is used, which clears the library
                // and closes accessors when the name changes.
                if (id.Server != null && id.Server.Length > 0)
                {
                    m_strServer = id.Server;
                }
                else
                {
                    string strServer = SDS.Model.Server.DefaultServerName;
                    if (this.m_strServer != null && m_strServer.Length > 0)
                    {
                        Server = strServer;
                    }
                    else
                    {
                        m_strServer = strServer;
                    }

                }
            }

            // After initialization the table is resolved on the server at once; before it, the
            // table only records the target server for InitializeInputTables.
            if (m_bTablesInited)
            {
                t.SetLibraryAndMemberOnTargetServer(m_strServer);
            }
            else
            {
                t.TargetServer = m_strServer;
            }

            // Adds every column of the table as a result item when the option is on.
            if (m_Opts != null && m_Opts.QueryAutoAddColumnsToResultSet)
            {
                AddResultItems(t);
            }

            // Filters follow later alias changes of this table through OnTableAliasChanged.
            t.AliasChanged += new Table.AliasChangedHandler(OnTableAliasChanged);

            return t;
        }

        public void CloseAllTableAccessors()
        {
            CloseAllTableAccessors(false);
        }

        public void CloseAllTableAccessors(bool closeAndResetConnection)
        {
            // Clearing the flag makes the next submit resolve the tables again.
            m_tableList.CloseAllTables(true, closeAndResetConnection);
            m_bTablesInited = false;
        }

        public bool TablesInited
        {
            get { return m_bTablesInited; }
        }

        public void DeleteTable(Table t)
        {
            InternalDeleteTable(t);
        }

        public Table GetTable(string ID)
        {
            return m_tableList.GetTable(ID);
        }

        public int GetTableCount()
        {
            return m_tableList.GetTableCount();
        }

        public Table[] GetTableList()
        {
            // Returns null, not an empty array, when there are no tables.
            Table[] returnTables = null;

            if (m_tableList.GetTableCount() > 0)
            {
                ArrayList list = m_tableList.GetTableList();
                returnTables = new Table[list.Count];
                list.CopyTo(returnTables);
            }
            return returnTables;
        }

        public void ChangeTableAlias(Table table, string strNewAlias)
        {
            // The table must be in the query, the alias at most 32 characters and not used by
            // another table; otherwise ArgumentException is thrown.
            if (!m_tableList.IsTableInQuery(table))
            {
                throw new System.ArgumentException("Table not in query", "Table");
            }

            if (strNewAlias.Length > 32)
            {
                throw new System.ArgumentException("Alias length too long", "Alias");
            }

            if (!m_tableList.CanUseAlias(table, strNewAlias))
            {
                throw new System.ArgumentException("Alias already used", "Alias");
            }

            // will trigger event to check that we can use this alias
            table.ChangeTableAlias(strNewAlias);
        }

        public void ChangeQueryTableInputData(Table table, ICanBeInputData newInputData)
        {
            // A table that is not found gives an index that the overload below ignores.
            int nNdx = m_tableList.GetTableIndex(table);
            ChangeQueryTableInputData(nNdx, newInputData);
        }

        public void ChangeQueryTableInputData(int index, ICanBeInputData newInputData)
        {
            Table[] tables = GetTableList();

            // An index out of range, or a query without tables, changes nothing. Connection info
            // is refreshed only when the table has a target server.
            if (tables != null && index >= 0 && index < tables.Length)
            {
                Table table = tables[index];

                if (table != null)
                {
                    // The table is resolved at once or later, under the same rule as in AddTable.
                    table.DataID = newInputData.ID;
                    table.InputData = newInputData;
                    if (m_bTablesInited)
                    {
                        table.SetLibraryAndMemberOnTargetServer(m_strServer);
                    }
                    else
                    {
                        table.TargetServer = m_strServer;
                    }
                    if (!string.IsNullOrEmpty(table.TargetServer))
                    {
                        UpdateConnectInfo(table);
                    }
                }
            }
        }

        /// <summary>
        /// Change ALL tables in a query that point to the replaceIPD object to reference the new input data object
        /// </summary>
        /// <param name="replaceIPD"></param>
        /// <param name="newInputData"></param>
        public void ChangeQueryTableInputData(ICanBeInputData replaceIPD, ICanBeInputData newInputData)
        {
            Table[] tables = GetTableList();

            // A table matches through IsSameData when it has input data, and by DataID when it has
            // none.
            for (int i = 0; tables != null && i < tables.Length; ++i)
            {
                if (tables[i].InputData != null)
                {
                    if (tables[i].InputData.IsSameData(replaceIPD))
                    {
                        tables[i].DataID = newInputData.ID;
                        tables[i].InputData = newInputData;
                        if (m_bTablesInited)
                        {
                            tables[i].SetLibraryAndMemberOnTargetServer(m_strServer);
                        }
                        else
                        {
                            tables[i].TargetServer = m_strServer;
                        }
                    }
                }
                else if (tables[i].DataID == replaceIPD.ID)
                {
                    tables[i].DataID = newInputData.ID;
                    tables[i].InputData = newInputData;
                    if (m_bTablesInited)
                    {
                        tables[i].SetLibraryAndMemberOnTargetServer(m_strServer);
                    }
                    else
                    {
                        tables[i].TargetServer = m_strServer;
                    }
                }
            }

            // Connection info is refreshed from the first table only.
            if (tables.Length > 0 && !string.IsNullOrEmpty(tables[0].TargetServer))
                UpdateConnectInfo(tables[0]);
        }

        /// <summary>
        /// replaces the input data of the table with the given data id.
        /// </summary>
        /// <param name="currentInputData">data id of the item to be replaced</param>
        /// <param name="newInputData">new item that will be used for references</param>
        public void ChangeQueryTableInputData(string currentInputData, ICanBeInputData newInputData)
        {
            int replaceNdx = -1;
            Table[] tables = GetTableList();
            if (tables != null)
            {
                // The first table whose DataID equals the given text is replaced; a null
                // newInputData replaces nothing.
                for (int i = 0; i < tables.Length && replaceNdx == -1; ++i)
                {
                    Table t = tables[i];

                    if (t != null)
                    {
                        if (!string.IsNullOrEmpty(t.DataID) && t.DataID.Equals(currentInputData))
                        {
                            replaceNdx = i;
                        }
                    }
                }
            }

            if (replaceNdx != -1 && newInputData != null)
            {
                ChangeQueryTableInputData(replaceNdx, newInputData);
            }
        }

        #endregion

        public void InitTablesBeforeRun()
        {
            foreach (Table t in m_tableList)
            {
                // Only tables marked IsExchange are resolved again.
                if (t.IsExchange)
                {
                    t.SetLibraryAndMemberOnTargetServer(m_strServer);
                }
            }
        }

        public string LibrefAssignCode
        {
            get
            {
                string strAssigns = m_tableList.AssignLibCode;

                return strAssigns;
            }
        }

        public string LibrefUnassignCode
        {
            get
            {
                string strAssigns = m_tableList.UnAssignLibCode;

                return strAssigns;
            }
        }

        #region Submitting Methods

        public string GetPreviewSubmitString()
        {
            // May throw Server_Not_Valid when tables cannot be resolved.
            InitializeInputTables();
            InitializeConnectInfo();

            string strBeforeProc = GetBeforeProcStatement();
            string strPassThroughPrologStatement = GetConnectionStatement();
            string strPassThroughEpilogStatement = GetDisconnectStatement();

            // Preview always limits rows: the option counts, or INOBS=25 OUTOBS=25 without
            // options.
            string strObs = string.Format(" INOBS={0} OUTOBS={1}",
                PreviewInObs, PreviewOutObs);

            // Preview rows come back for display, so the select is never the in-database form.
            bool keepResultsInDatabase = DetermineIfKeepResultsInDatabase();
            // The call above still updates m_bUseExplicitAndExecute.
            string strSelectStatement = GetSelectStatement(false);

            StringBuilder strbSubmit = new StringBuilder();
            // No drop or CREATE clause: the preview just returns rows. Layout: librefs, titles,
            // PROC SQL with limits, connect, select, disconnect, QUIT.
            string strAssignStatement = m_tableList.AssignLibCode;

            if (strAssignStatement.Length > 0)
            {
                strbSubmit.AppendFormat("{0}{1}",
                    strAssignStatement,
                    Environment.NewLine);
            }
            strbSubmit.Append(strBeforeProc);
            strbSubmit.AppendFormat("{0}{1};", PROC_SQL, strObs);

            if (strPassThroughPrologStatement.Length > 0)
            {
                strbSubmit.AppendLine();
                strbSubmit.Append(strPassThroughPrologStatement);
                strbSubmit.AppendLine();
            }
            if (strSelectStatement.Length > 0)
            {
                strbSubmit.AppendLine();
                strbSubmit.Append(strSelectStatement);
            }
            if (strPassThroughEpilogStatement.Length > 0)
            {
                strbSubmit.AppendLine();
                strbSubmit.AppendLine();
                strbSubmit.Append(strPassThroughEpilogStatement);
            }
            strbSubmit.AppendLine();
            strbSubmit.Append(END_QUERY);

            string str = strbSubmit.ToString();

            return str;
        }

        public string GetSubmitString(bool forceTable)
        {
            // Kept for GetSelectStatement, which reads it while building USING.
            m_bForceTable = forceTable;

            InitializeInputTables();
            InitializeConnectInfo();

            // Order of the output: drop code and a blank line, titles, PROC SQL with row limits,
            // connect, CREATE clause, select, disconnect, QUIT.
            string strDropStatement = GetDropCode(forceTable);
            string strObsClause = GetOBSCode();
            string strOutputStatement;
            string strBeforeProc = GetBeforeProcStatement();
            string strPassThroughPrologStatement = GetConnectionStatement();
            string strPassThroughEpilogStatement = GetDisconnectStatement();
            // The in-database forms run inside EXECUTE ( ... ) by con1.
            string strExecuteClause = "EXECUTE (\r\n";
            string strPostExecuteClause = ") by con1;";

            bool keepResultsInDatabase = DetermineIfKeepResultsInDatabase();
            if (forceTable)
            {
                // A forced table always uses the TABLE form, whatever the output type.
                strOutputStatement = GetOutputClause(GetLibrefString(keepResultsInDatabase), QUERY_OP_TYPE.QUERY_OP_DATASET, keepResultsInDatabase);
            }
            else
            {
                strOutputStatement = GetOutputClause(GetLibrefString(keepResultsInDatabase), OPType, keepResultsInDatabase);
            }
            string strSelectStatement = GetSelectStatement(keepResultsInDatabase);

            // Specialization:  SASSERVER-4333, DB2 and TERADATA need their own
            // statement forms when creating the table in the database
            if (keepResultsInDatabase)
            {
                // DB2: the first EXECUTE creates the table from the select WITH NO DATA, and the
                // second runs INSERT INTO the same table from the select.
                if (m_strDBName == "DB2")
                {
                    // single term is "CREATE TABLE TableName AS", we need to just have the table name the same
                    string insertWithDataTerm = strOutputStatement.Replace("CREATE TABLE", "INSERT INTO");

                    // Drops the last three characters of the rewritten clause, where
                    // GetOutputClause placed the AS keyword.
                    insertWithDataTerm = insertWithDataTerm.Substring(0, insertWithDataTerm.Length - 3);
                    StringBuilder sb = new StringBuilder();
                    sb.Append(strExecuteClause);
                    sb.Append(strOutputStatement);
                    sb.Append("(");
                    sb.Append(strSelectStatement);
                    sb.Append(") WITH NO DATA;\r\n");
                    sb.Append(strPostExecuteClause);
                    sb.Append("\r\n\r\n");
                    sb.Append(strExecuteClause);
                    sb.Append(insertWithDataTerm);
                    sb.Append("(");
                    sb.Append(strSelectStatement);
                    sb.Append(");\r\n");
                    sb.Append(strPostExecuteClause);

                    strSelectStatement = sb.ToString();
                }
                else if (m_strDBName == "TERADATA")
                {
                    // single term is "CREATE TABLE TableName AS", we need to need to add
                    // the list of fields from the result
                    string fieldList = GetExecuteFieldList();

                    // TERADATA: CREATE TABLE with the quoted field list from GetExecuteFieldList,
                    // then AS (select) WITH DATA, then a separate EXECUTE (COMMIT;).
                    StringBuilder sb = new StringBuilder();
                    sb.Append(strExecuteClause);
                    sb.Append(strOutputStatement.Substring(0, strOutputStatement.Length - 3));
                    sb.Append("\r\n\t(");
                    sb.Append(fieldList);
                    sb.Append(")\r\nAS (");
                    sb.Append(strSelectStatement);
                    sb.Append(") WITH DATA;\r\n");
                    sb.Append(strPostExecuteClause);
                    sb.Append("\r\nEXECUTE (COMMIT;) by con1;");

                    strSelectStatement = sb.ToString();
                }
                else
                {
                    // Other databases: EXECUTE (, then the CREATE clause and the select, then ) by
                    // con1;.
                    strSelectStatement = string.Format("{0}{1}{2}{3}", strExecuteClause, strOutputStatement, 
                        strSelectStatement, strPostExecuteClause);
                }
            }

            StringBuilder strbSubmitString = new StringBuilder();
            strbSubmitString.AppendFormat("{0}{1}{1}", strDropStatement, Environment.NewLine);
            strbSubmitString.Append(strBeforeProc);
            strbSubmitString.AppendFormat("{0}{1};", PROC_SQL, strObsClause);
            if (strPassThroughPrologStatement.Length > 0)
            {
                strbSubmitString.AppendLine();
                strbSubmitString.Append(strPassThroughPrologStatement);
                strbSubmitString.AppendLine();
            }
            // In the database form the CREATE clause is already inside EXECUTE, so it is not
            // written again.
            if (strOutputStatement.Length > 0 && !keepResultsInDatabase)
            {
                strbSubmitString.AppendLine();
                strbSubmitString.Append(strOutputStatement);
            }
            if (strSelectStatement.Length > 0)
            {
                strbSubmitString.AppendLine();
                strbSubmitString.Append(strSelectStatement);
            }
            if (strPassThroughEpilogStatement.Length > 0)
            {
                strbSubmitString.AppendLine();
                strbSubmitString.AppendLine();
                strbSubmitString.Append(strPassThroughEpilogStatement);
            }
            strbSubmitString.AppendLine();
            strbSubmitString.Append(END_QUERY);
            return strbSubmitString.ToString();
        }

        public string GetValidateSubmitString()
        {
            InitializeInputTables();
            InitializeConnectInfo();

            bool bUseValidGARRETRAName = false;

            if (m_Opts != null)
                bUseValidGARRETRAName = m_Opts.QueryAutoColumnValuesToGARRETRAValues;

            bool keepResultsInDatabase = DetermineIfKeepResultsInDatabase();
            // Passthrough is off here, so the libref form is checked; USING is left out.
            string sql = GetSelectStatement(false, bUseValidGARRETRAName, false, keepResultsInDatabase);

            StringBuilder strbOut = new StringBuilder();

            // Just NOEXEC, the select and QUIT: no titles, drop code or connection.
            strbOut.AppendFormat("{0} {1};", PROC_SQL, NOEXEC);
            if (sql.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(sql);
            }
            strbOut.AppendLine();
            strbOut.Append(END_QUERY);

            return strbOut.ToString();
        }
        public string GetValidateExpressionString(string expression)
        {
            InitializeInputTables();
            InitializeConnectInfo();

            // Wraps the expression as "(expression) AS CALCULATION" under a SELECT keyword.
            string strSelect = string.Format("({0}) AS CALCULATION", expression);

            if (strSelect.Length > 0)
            {
                strSelect = FormatGarretraCode("   SELECT", strSelect, MAX_LINELENGTH);
            }

            bool keepResults = DetermineIfKeepResultsInDatabase();
            string strFrom = GetFromClause(true, keepResults);


            StringBuilder strbOut = new StringBuilder();

            strbOut.AppendFormat("{0} {1};", PROC_SQL, NOEXEC);
            if (strSelect.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(strSelect);
            }
            if (strFrom.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(strFrom);
                // The semicolon is added only when a FROM clause exists.
                strbOut.Append(";");
            }
            strbOut.AppendLine();
            strbOut.Append(END_QUERY);

            return strbOut.ToString();
        }

        public string GetValidateSubmitString(string columns, string filter, string sort, bool having)
        {
            InitializeInputTables();
            InitializeConnectInfo();

            bool bUseValidGARRETRAName = false;

            if (m_Opts != null)
                bUseValidGARRETRAName = m_Opts.QueryAutoColumnValuesToGARRETRAValues;

            string strWhere = string.Empty;
            if (!string.IsNullOrEmpty(filter))
            {
                // The filter becomes WHERE after FROM, or HAVING after GROUP BY.
                string fType = having ? "      HAVING" : "      WHERE";

                if (filter.Length > 0)
                {
                    strWhere = FormatGarretraCode(fType, filter, MAX_LINELENGTH);
                }
            }

            string strOrderBy = string.Empty;
            if (!string.IsNullOrEmpty(sort))
            {
                strOrderBy = FormatGarretraCode("      ORDER BY", sort, MAX_LINELENGTH);
            }


            string strSelect = string.Empty;

            // Empty columns fall back to the model's own select list.
            if (string.IsNullOrEmpty(columns))
            {
                strSelect = GetLibrefSelectStatement(bUseValidGARRETRAName);
            }
            else
            {
                strSelect = FormatGarretraCode("   SELECT", columns, MAX_LINELENGTH);
            }
            // Unlike the other validate string, this one includes connect and disconnect.
            string connect = GetConnectionStatement();
            string disconnect = GetDisconnectStatement();
            bool keepResults = DetermineIfKeepResultsInDatabase();
            string strFrom = GetFromClause(true, keepResults);
            string strGroupBy = GetGroupByClause();

            if (strGroupBy == null)
            {
                strGroupBy = string.Empty;
            }

            StringBuilder strbOut = new StringBuilder();

            strbOut.AppendFormat("{0} {1};", PROC_SQL, NOEXEC);
            if (connect.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(connect);
                strbOut.AppendLine();
            }
            if (strSelect.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(strSelect);
            }
            if (strFrom.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(strFrom);
            }
            if (!having && strWhere.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(strWhere);
            }
            if (strGroupBy.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(strGroupBy);
            }
            if (having && strWhere.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(strWhere);
            }
            if (strOrderBy.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.Append(strOrderBy);
            }

            strbOut.Append(";");
            if (disconnect.Length > 0)
            {
                strbOut.AppendLine();
                strbOut.AppendLine();
                strbOut.Append(disconnect);
            }
            strbOut.AppendLine();
            strbOut.Append(END_QUERY);

            return strbOut.ToString();
        }
        #endregion
        #region Miscelleneous Methods
        public ArrayList GetAllInputItems()
        {
            // All columns of all tables come first, then the calculations; GetGroupItemBase takes
            // the first match in this order.
            ArrayList inputs = new ArrayList();
            if (m_tableList.GetTableCount() > 0)
            {
                ArrayList tables = m_tableList.GetTableList();
                foreach (Table t in tables)
                {
                    for (int j = 0; j < t.ColumnCount; j++)
                    {
                        inputs.Add(t.GetColumnInfo(j));
                    }
                }
            }

            foreach (Calculation c in m_calculations)
            {
                inputs.Add(c);
            }
            return inputs;
        }

        public string GetLibrefString(bool checkForExecute)
        {
            String returnString = string.Empty;
            // Returns the name without masking.
            returnString = this.GetLibrefString(false, checkForExecute);

            return returnString;
        }

        public string GetLibrefString(bool maskSpecialCharacters, bool checkForExecute)
        {
            string returnString = string.Empty;

            // Empty when there is no server or no table; throws Not_Set when no output name is
            // set.
            if (m_strServer.Length != 0 && m_tableList.GetTableCount() > 0)
            {
                if (m_strOutputName.Length == 0)
                    throw new QueryModelException(QueryModelExceptionType.Not_Set, "OutputName has not been set", null);

                // Reading LibraryName may choose and store the library now.
                m_strLibraryName = LibraryName;

                string libref = string.Empty;
                if (m_strLibraryName.ToUpper() != WORK)
                {
                    // Normal use resolves the libref. checkForExecute returns only the member
                    // name, for use inside the database.
                    if (!checkForExecute)
                    {
                        libref = DetermineOutputLibref();
                    }
                    else if (m_strOutputName.EndsWith("\"n", StringComparison.Ordinal))
                    {
                        // inside the database the name keeps its quotes but drops the n suffix
                        returnString = m_strOutputName.Substring(0, m_strOutputName.Length - 1);
                    }
                    else
                    {
                        returnString = m_strOutputName;
                    }
                }
                else
                {
                    // The WORK path always gives libref.member, even with checkForExecute.
                    Library lib = Library.LibraryFromLibref(m_strServer, WORK);

                    libref = Library.LibrefFromName(m_strServer, lib.Name);
                }

                if (!string.IsNullOrEmpty(libref))
                {
                    // Example: libref "MYLIB" and member "RESULT" give "MYLIB.RESULT"; masking
                    // applies only to the member part.
                    if (maskSpecialCharacters)
                    {
                        returnString = string.Format("{0}.{1}", libref, UtilityFunctions.MaskGARRETRAValidExtendedLiteral(m_strOutputName));
                    }
                    else
                    {
                        returnString = string.Format("{0}.{1}", libref, m_strOutputName );
                    }
                }
            }
            return returnString;
        }

        private string DetermineOutputLibref()
        {
            string libref = string.Empty;
            try
            {
                // The stored name is first taken as a library name.
                libref = Library.LibrefFromName(m_strServer, this.m_strLibraryName);
            }
            catch (GARRETRA.Shared.Exceptions.ObjectNotFoundException ex)
            {
                string sMessage = String.Format("Library not found: m_strLibraryName {0}, m_strServer {1}", this.m_strLibraryName, this.m_strServer);

                _Logger.Error(sMessage, ex);
                
                // the stored name may actually be a libref, so look it up that way
                try
                {
                    Library lib = Library.LibraryFromLibref(m_strServer, this.m_strLibraryName);

                    if (lib != null)
                    {
                        _Logger.DebugFormat("Found library {0} that uses libref {1}", lib.Name, lib.Libref);
                        libref = lib.Libref;
                        // When the stored text was a libref, the library's real name replaces it.
                        m_strLibraryName = lib.Name;
                    }
                }
                catch (GARRETRA.Shared.Exceptions.ObjectNotFoundException)
                {
                    // handled below
                }

                // With no libref found either way, the original not-found exception is rethrown.
                if (string.IsNullOrEmpty(libref))
                {
                    throw;
                }
            }

            return libref;
        }

        /// <summary>
        /// used when returning the real library name information for output
        /// </summary>
        /// <returns></returns>
        public string GetOutputLibname()
        {
            // The same libref rules as GetLibrefString, without the member.
            string outLibRef = string.Empty;

            if (m_strServer.Length != 0 && m_tableList.GetTableCount() > 0)
            {
                if (m_strOutputName.Length == 0)
                    throw new QueryModelException(QueryModelExceptionType.Not_Set, "OutputName has not been set", null);

                this.m_strLibraryName = LibraryName;

                if (m_strLibraryName.ToUpper() != WORK)
                {
                    outLibRef = DetermineOutputLibref();
                }
                else
                {
                    Library lib = Library.LibraryFromLibref(m_strServer, WORK);

                    outLibRef = Library.LibrefFromName(m_strServer, lib.Name);
                }
            }
            return outLibRef;
        }

        public string GetOutputMember(bool includeQuotes)
        {
            string realMemberName = m_strOutputName;

            if (m_strOutputName.Length == 0)
                throw new QueryModelException(QueryModelExceptionType.Not_Set, "OutputName has not been set", null);

            if (!includeQuotes)
            {
                // Without quotes, a name literal is unwrapped; for example 'my data'n gives "my
                // data". It must start with a quote and end with a quote followed by n.
                if (m_strOutputName.StartsWith("'") || m_strOutputName.StartsWith("\""))
                {
                    if (m_strOutputName.EndsWith("'n") || m_strOutputName.EndsWith("\"n"))
                    {
                        realMemberName = m_strOutputName.Substring(1, m_strOutputName.Length - 3);
                    }
                }
            }

            return realMemberName;
        }

        public DataSourceManager GetPreviewDataset(Table input)
        {
            DataSourceManager dsm = null;

            bool keepResultsInDatabase = DetermineIfKeepResultsInDatabase();
            // Also updates m_bUseExplicitAndExecute as a side effect. The rows come back, so the
            // select is never the in-database form, and it keeps its trailing semicolon.
            string strSQL = GetSelectStatement(false).Trim();

            // The trimmed select and the input table's server go into a decoder, and the
            // DataSourceManager is built from it.
            DNADecoder decoder = new DNADecoder(DNADecoder.eTypes.TaskData, "Query", 1);

            decoder.SetProperty(DNADecoder.eProperties.Server, input.Server);
            decoder.SetProperty(DNADecoder.eProperties.SASSQLString, strSQL);

            dsm = new DataSourceManager(decoder);

            return dsm;
        }

        public bool HasSerializationError
        {
            get { return m_bHasSerializationError; }
            internal set { m_bHasSerializationError = value; }
        }

        public bool IsValid
        {
            get
            {
                bool bValid = false;
                // Needs at least one result item and one table, and all tables must validate.
                if (m_resultItemList.GetCount() > 0 && m_tableList != null && m_tableList.GetTableCount() > 0 && m_tableList.ValidateTables())
                {
                    bValid = true;
                }

                return bValid;
            }
        }

        public void SetTargetServer(string strServer)
        {
            // The Server setter clears the library and closes accessors if the name changed;
            // initialization is then forced again, which may throw Server_Not_Valid.
            Server = strServer;
            this.m_bTablesInited = false;
            InitializeInputTables();
            InitializeConnectInfo();

        }

        public bool Validate(out Exception error)
        {
            bool isValid = true;
            error = null;

            // With no tables the result is true; otherwise the first table that fails sets the
            // error.
            if (m_tableList != null)
            {
                int nTableCount = m_tableList.GetTableCount();
                if (nTableCount > 0)
                {
                    ArrayList alTables = m_tableList.GetTableList();
                    if (alTables != null)
                    {

                        foreach (Table t in alTables)
                        {
                            if (!t.IsValid(out error))
                            {
                                isValid = false;
                                break;
                            }
                        }
                    }
                }
            }
            return isValid;
        }

        public bool ReplaceWhereFilterColumn(string tablename, string columnname, QMColumnInfo cinfo, bool ignoreCase)
        {
            bool ret = false;

            // Example: table "t1" and column "Age" give the value text "t1.Age"; an empty table
            // name gives just "Age".
            string strTblName = string.Format("{0}.{1}", tablename, columnname);
            // handle dataitems
            if (strTblName.StartsWith("."))
            {
                strTblName = columnname;
            }
            string newStr = cinfo.CodeName;

            ArrayList nodes = m_whereFilterTree.GetNodeList(false);
            foreach (FilterNode fn in nodes)
            {
                if (string.Compare(tablename, fn.Table, ignoreCase) == 0 && string.Compare(columnname, fn.ColumnName, ignoreCase) == 0)
                {
                    FilterTree.FilterDataType oldDataType = fn.SQLDataType;

                    // The column changes but the node keeps its old data type.
                    fn.ReplaceColumn(cinfo.Table.CodeName, cinfo.Name, oldDataType);
                }
                // Every node's value text has the old reference replaced by the new CodeName,
                // whether or not the node's column matched.
                fn.ReplaceValue(strTblName, newStr);

                ret = true;
            }

            return ret;
        }

        public bool ReplaceHavingFilterColumn(string tablename, string columnname, QMColumnInfo cinfo, bool ignoreCase)
        {
            bool ret = false;

            string strTblName = string.Format("{0}.{1}", tablename, columnname);
            // handle dataitems
            if (strTblName.StartsWith("."))
            {
                strTblName = columnname;
            }
            string newStr = cinfo.CodeName;

            ArrayList nodes = m_havingFilterTree.GetNodeList(false);
            foreach (FilterNode fn in nodes)
            {
                if (string.Compare(tablename, fn.Table, ignoreCase) == 0 && string.Compare(columnname, fn.ColumnName, ignoreCase) == 0)
                {
                    fn.ReplaceColumn(cinfo.Table.CodeName, cinfo.Name, fn.SQLDataType);
                }
                fn.ReplaceValue(strTblName, newStr);

                ret = true;
            }

            return ret;
        }

        public bool ReplaceJoinColumn(string tablename, string columnname, QMColumnInfo cinfo, bool ignoreCase)
        {
            bool ret = false;
            ArrayList joins = m_joinList.GetJoins();
            foreach (Join j in joins)
            {
                string lefttablename = string.Empty;
                if (j.LeftTable != null)
                {
                    lefttablename = j.LeftTable.CodeName;
                }
                string righttablename = string.Empty;
                if (j.RightTable != null)
                {
                    righttablename = j.RightTable.CodeName;
                }
                // Left and right sides are checked separately, so one join can have both sides
                // replaced.
                if (string.Compare(lefttablename, tablename, ignoreCase) == 0 && string.Compare(j.LeftColName, columnname, ignoreCase) == 0)
                {
                    j.ReplaceLeftColumn(cinfo.Table, cinfo.Name);
                    ret = true;
                }
                if (string.Compare(righttablename, tablename, ignoreCase) == 0 && string.Compare(j.RightColName, columnname, ignoreCase) == 0)
                {
                    j.ReplaceRightColumn(cinfo.Table, cinfo.Name);
                    ret = true;
                }

                string strTblName = string.Format("{0}.{1}", tablename, columnname);
                // handle dataitems
                if (strTblName.StartsWith("."))
                {
                    strTblName = columnname;
                }
                string newStr = cinfo.CodeName;

                // Condition text referring to the old column is rewritten in every join.
                j.ReplaceValue(strTblName, newStr);
            }
            return ret;
        }

        public OrderItem FindCalculationOrderItem(string strAlias)
        {
            ArrayList orderItems = m_orderItemList.GetOrderItems();
            foreach (OrderItem item in orderItems)
            {
                // only interesting if this order item is a calculation
                if (item.calculation != null)
                {
                    // Matches the alias ignoring case and returns the first order item found.
                    if (string.Compare(strAlias, item.calculation.Alias, true) == 0)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        public bool ReplaceOrderItemColumn(string codename, QMColumnInfo cinfo, bool ignoreCase)
        {
            bool ret = false;
            ArrayList orders = m_orderItemList.GetOrderItems();
            foreach (OrderItem o in orders)
            {
                // only interesting if this order item is a column
                if (o.calculation == null)
                {
                    // Only column order items whose SQL equals the code name are changed.
                    string strExp = o.SQL;

                    if (string.Compare(codename, strExp, ignoreCase) == 0)
                    {
                        o.ReplaceColumn(cinfo.Table, cinfo.Name);
                        ret = true;
                    }
                }
            }
            return ret;
        }

        public bool ReplaceResultItemColumn(string codename, QMColumnInfo cinfo, bool ignoreCase)
        {
            bool ret = false;
            ArrayList results = m_resultItemList.GetResultItemList();
            foreach (ResultItem r in results)
            {
                // Columns are matched by SQL, aggregates by InputName, and computed items are left
                // alone.
                if (r.RIType == ResultItem.ResultItemType.COLUMN)
                {
                    string strExp = r.SQL;

                    if (string.Compare(codename, strExp, ignoreCase) == 0)
                    {
                        r.ReplaceColumn(cinfo.Table, cinfo.Name);
                        ret = true;
                    }
                }
                else if (r.RIType == ResultItem.ResultItemType.AGGREGATE)
                {
                    if (string.Compare(codename, r.InputName, ignoreCase) == 0)
                    {
                        r.ReplaceColumn(cinfo.Table, cinfo.Name);
                        ret = true;
                    }
                }
            }
            return ret;
        }

        public bool ReplaceCalculationColumn(string tablename, string columnname, QMColumnInfo cinfo, bool ignoreCase)
        {
            bool modified = false;
            foreach (Calculation c in m_calculations)
            {
                string ctablename = string.Empty;
                if (c.table != null)
                {
                    ctablename = c.table.CodeName;
                }
                string ccolname = c.BaseName;
                // A calculation based directly on the old column has its column replaced.
                if (string.Compare(ctablename, tablename, ignoreCase) == 0 && string.Compare(ccolname, columnname, ignoreCase) == 0)
                {
                    if (cinfo != null)
                    {
                        c.ReplaceColumn(cinfo.Table, cinfo.Name);
                        modified = true;
                    }
                }
                else
                {
                    // Otherwise the text "table.column" in the calculation is replaced by the new
                    // reference, quoted for passthrough or made a valid literal; for example
                    // "t1.Age*2" becomes "t2.Years*2". A null cinfo changes nothing.
                    string strTblName = string.Format("{0}.{1}", tablename, columnname);
                    // handle dataitems
                    if (strTblName.StartsWith("."))
                    {
                        strTblName = columnname;
                    }
                    if (cinfo != null)
                    {
                        string newColName = cinfo.Name;

                        string newTableName = string.Empty;
                        if (cinfo.Table != null)
                        {
                            newTableName = cinfo.Table.CodeName;
                        }

                        string strValidTable;
                        string strValidCol;

                        if (UseExplicitPassthrough)
                        {
                            strValidTable = QuoteIdentifierForExplicitPassthrough(newTableName);
                            strValidCol = QuoteIdentifierForExplicitPassthrough(newColName);
                        }
                        else
                        {
                            strValidTable = UtilityFunctions.GARRETRAValidLiteral(newTableName, false);
                            strValidCol = UtilityFunctions.GARRETRAValidLiteral(newColName, false);
                        }

                        string newStr = strValidCol;
                        if (!string.IsNullOrEmpty(newTableName))
                        {
                            newStr = string.Format("{0}.{1}", strValidTable, strValidCol);
                        }

                        modified |= c.ReplaceValue(strTblName, newStr);
                    }
                }
            }
            return modified;
        }

        public bool ReplaceGroupItemColumn(string tablename, string columnname, QMColumnInfo cinfo, bool ignoreCase)
        {
            bool ret = false;
            ArrayList groups = m_groupByCollection.GetGroupItems();
            foreach (GroupItem gr in groups)
            {
                string gtablename = string.Empty;
                if (gr.Table != null)
                {
                    gtablename = gr.Table.CodeName;
                }
                string gcolname = string.Empty;
                if (gr.ColumnInfo != null)
                {
                    gcolname = gr.ColumnInfo.Name;
                }
                // A group item matches when both its table CodeName and its column name match.
                if (string.Compare(gtablename, tablename, ignoreCase) == 0 && string.Compare(gcolname, columnname, ignoreCase) == 0)
                {
                    gr.ReplaceColumn(cinfo.Table, cinfo.Name);
                    ret = true;
                }
            }
            return ret;
        }

        public void ReplaceServerWithoutClearingLibrary(string newServer)
        {
            // Unlike the Server setter, this keeps the output library and leaves the table
            // accessors open.
            m_strServer = newServer;
        }

        public string OutputLibraryList
        {
            get
            {
                string strList = string.Empty;
                if (m_Opts != null)
                {
                    strList = m_Opts.OutputDataLibraryList;
                }
                return strList;
            }
        }

        public string SerializationErrors
        {
            get
            {
                string errs = string.Empty;
                if (m_sbSerializationErrors != null)
                {
                    errs = m_sbSerializationErrors.ToString();
                }

                return errs;
            }
        }

        public void SetServerDisconnected(string strNewServer)
        {
            m_strServer = strNewServer;
        }

        public string Server
        {
            set
            {
                // The comparison ignores case. A real change clears the library, so it is chosen
                // again, and closes the accessors, so the tables are resolved again.
                if (string.Compare(m_strServer, value, true) != 0)
                {
                    m_strServer = value;
                    m_strLibraryName = string.Empty;
                    CloseAllTableAccessors();
                }
            }
            get { return m_strServer; }
        }

        public GARRETRAWorkspace Workspace
        {
            get
            {
                // May return null; the server must already be connected.
                return GetGARRETRAWorkspace(m_strServer);
            }
        }

        public void WriteSerializationString(XmlTextWriter xWriter)
        {
            // Scalars first, then tables, calculations, result items, WHERE, HAVING, order items,
            // joins, group style and group items; the reader finds each by element name.
            xWriter.WriteStartElement(QUERYMODEL_TAG);
            xWriter.WriteElementString(USEEXPLICITANDEXECUTE_TAG, m_bUseExplicitAndExecute.ToString());
            xWriter.WriteElementString(KEEP_RESULTS_IN_DATABASE_IF_POSSIBLE_TAG, m_bKeepResultsInDatabaseIfPossible.ToString());
            xWriter.WriteElementString(INOBS_TAG, m_bLimitInObs.ToString());
            xWriter.WriteElementString(NUMINOBS_TAG, m_nInObs.ToString());
            xWriter.WriteElementString(OUTOBS_TAG, m_bLimitOutObs.ToString());
            xWriter.WriteElementString(NUMOUTOBS_TAG, m_nOutObs.ToString());
            xWriter.WriteElementString(OUTPUTLIBLOC_TAG, m_strLibraryName);
            xWriter.WriteElementString(OUTPUTMEMLOC_TAG, m_strOutputName);
            xWriter.WriteElementString(OUTPUT_TYPE_TAG, m_queryOpType.ToString());
            xWriter.WriteElementString(SERVER_TAG, m_strServer);
            xWriter.WriteElementString(ALLOWDUPS_TAG, m_bAllowDupRows.ToString());
            xWriter.WriteElementString(OUTPUTLABEL_TAG, m_strOPLabel);
            xWriter.WriteElementString(OUTPUTOPTIONS_TAG, m_strOPOptions);
            xWriter.WriteElementString(TITLEGLOBAL_TAG, m_bTitleGlobal.ToString());
            xWriter.WriteElementString(TITLE_TAG, m_strTitle);
            xWriter.WriteElementString(FOOTNOTEGLOBAL_TAG, m_bFootnoteGlobal.ToString());
            xWriter.WriteElementString(FOOTNOTE_TAG, m_strFootnote);
            xWriter.WriteElementString(AUTOGENGROUPBY_TAG, m_bAutoGenerateGroupBy.ToString());
            xWriter.WriteElementString(AUTOGENGROUPBYINCCOMP_TAG, m_bAutoGroupComputed.ToString());
            xWriter.WriteElementString(RETRIEVEALLDISTINCTVALUES_TAG, m_bRetrieveAllDistinctValues.ToString());
            xWriter.WriteElementString(USEEXPLICITPASSTHROUGH_TAG, UseExplicitPassthrough.ToString());
            xWriter.WriteElementString(USEEXPLICITAUTHDOMAIN_TAG, UseExplicitAuthDomain.ToString());
            xWriter.WriteElementString(EXPLICITPASSTHROUGHDBNAME_TAG, ExplicitPassthroughDBName);
            xWriter.WriteElementString(EXPLICITPASSTHROUGHDBAUTHDOMAIN_TAG, ExplicitPassthroughDBAuthDomain);
            xWriter.WriteElementString(EXPLICITPASSTHROUGHDBUSER_TAG, ExplicitPassthroughDBUser);
            // Encrypted and URL-encoded; the constructor decrypts it only when the text is 1 to
            // 2999 characters long.
            string sencrypted = GARRETRAEncryption.Encrypt(ExplicitPassthroughDBPassword, GARRETRAEncoding.URLEncoded);
            xWriter.WriteElementString(EXPLICITPASSTHROUGHDBPASSWORD_TAG, sencrypted);
            xWriter.WriteElementString(EXPLICITPASSTHROUGHDBOPTIONS_TAG, ExplicitPassthroughDBOptions);
            xWriter.WriteElementString(MIGRATED_FROM_EG41, m_bMigratedFromEG41.ToString());
            // A null engine writes an empty string, which ParseDatabaseEngineString reads back as
            // null.
            xWriter.WriteElementString(EXPLICIT_ENGINE_TAG, m_explicitEngine.ToString());

            // serialize tables
            xWriter.WriteStartElement(TABLES_TAG);
            m_tableList.WriteSerializationString(xWriter);
            xWriter.WriteEndElement();

            // Left out when there are no calculations; the reader then starts with an empty list.
            if (m_calculations.Count > 0)
            {
                xWriter.WriteStartElement(CALCULATIONS_TAG);
                foreach (Calculation calc in m_calculations)
                {
                    xWriter.WriteStartElement(CALCULATION_TAG);
                    calc.WriteSerializationString(xWriter);
                    xWriter.WriteEndElement();
                }
                xWriter.WriteEndElement();
            }

            // now result items
            xWriter.WriteStartElement(RESULT_ITEMS_TAG);
            m_resultItemList.WriteSerializationString(xWriter);
            xWriter.WriteEndElement();

            xWriter.WriteStartElement(WHERE_FILTERS_TAG);
            m_whereFilterTree.WriteSerializationString(xWriter);
            xWriter.WriteEndElement();

            xWriter.WriteStartElement(HAVING_FILTERS_TAG);
            m_havingFilterTree.WriteSerializationString(xWriter);
            xWriter.WriteEndElement();

            xWriter.WriteStartElement(ORDER_ITEMS_TAG);
            m_orderItemList.WriteSerializationString(xWriter);
            xWriter.WriteEndElement();

            xWriter.WriteStartElement(JOIN_ITEMS_TAG);
            m_joinList.WriteSerializationString(xWriter);
            xWriter.WriteEndElement();

            xWriter.WriteElementString(GROUP_STYLE_TAG, m_queryGroupStyle.ToString());
            xWriter.WriteStartElement(GROUP_ITEMS_TAG);
            m_groupByCollection.WriteSerializationString(xWriter);
            xWriter.WriteEndElement();

            xWriter.WriteEndElement();
        }
        #region Calculation Methods
        public void AddCalculation(Calculation calc)
        {
            // The public add always makes the column name unique.
            AddCalculation(calc, true);
        }

        public Calculation[] Calculations
        {
            get
            {
                Calculation[] calcs = null;

                // Null when there are no calculations; otherwise a copy.
                if (m_calculations.Count > 0)
                {
                    calcs = new Calculation[m_calculations.Count];
                    m_calculations.CopyTo(calcs);
                }

                return calcs;
            }
        }

        public void ClearCalculations()
        {
            // Walks backwards so that indices stay valid while items are removed.
            for (int i = m_calculations.Count - 1; i >= 0; i--)
            {
                DeleteCalculation(i);
            }
        }

        public void DeleteCalculation(Calculation calc)
        {
            if (calc != null)
            {
                // Does nothing for null or for a calculation not in this query.
                if (m_calculations.Contains(calc))
                {
                    m_calculations.Remove(calc);

                    // Group items on its result item become calculation items, removed below.
                    m_groupByCollection.DeleteResultItem(CalculationResultItem(calc));
                    // Runs after the group lookup above, since CalculationResultItem cannot find
                    // the result item once it is deleted.
                    m_resultItemList.DeleteResultItems(calc);
                    m_orderItemList.DeleteOrderItems(calc);
                    m_groupByCollection.DeleteCalculation(calc);
                    // Filter nodes are found by the calculation's alias.
                    m_whereFilterTree.RemoveNodesUsingCalculation(calc.Alias);
                    m_havingFilterTree.RemoveNodesUsingCalculation(calc.Alias);
                    calc.AliasChanged -= new EventHandler(calc_AliasChanged);
                    calc.BeforeAliasChanged -= new Calculation.BeforeCalculationAliasChangedHandler(calc_BeforeAliasChanged);
                }
            }
        }

        public void DeleteCalculation(int ndx)
        {
            if (ndx >= 0 && ndx < m_calculations.Count)
            {
                Calculation calc = m_calculations[ndx];
                DeleteCalculation(calc);
            }
        }

        public Calculation GetCalculation(string id)
        {
            Calculation returnCalc = null;

            foreach (Calculation calc in m_calculations)
            {
                // Matched by exact ID; null when none matches.
                if (calc.ID == id)
                {
                    returnCalc = calc;
                    break;
                }
            }

            return returnCalc;
        }

        public Calculation GetCalculationFromAlias(string alias)
        {
            Calculation returnCalc = null;

            foreach (Calculation calc in m_calculations)
            {
                // Matched by exact, case-sensitive alias.
                if (calc.Alias == alias)
                {
                    returnCalc = calc;
                    break;
                }
            }

            return returnCalc;
        }

        public Calculation GetCalculationFromName(string colname)
        {
            Calculation returnCalc = null;

            foreach (Calculation calc in m_calculations)
            {
                // Matched by exact, case-sensitive column name.
                if (calc.ColumnName == colname)
                {
                    returnCalc = calc;
                    break;
                }
            }

            return returnCalc;
        }

        public int GetCalculationCount()
        {
            return m_calculations.Count;
        }

        private bool CompareCalculation(Calculation calc1, Calculation calc2)
        {
            bool CompareReturn = false;

            // Two calculations are equal when their IDs are; a null on either side gives false.
            if (calc1 == null || calc2 == null)
            {
                return CompareReturn;
            }

            if (calc1 != null && calc2 != null && calc1.ID == calc2.ID)
            {
                CompareReturn = true;
            }

            return CompareReturn;
        }

        public bool CheckForUniqueCalculationName(Calculation calc, ref string strNewName, out bool bWasConflict)
        {
            bool bReturn = true;

            bWasConflict = false;

            // Collects, lower-cased, the non-empty names of the other calculations; a null calc
            // collects none.
            StringCollection usedNames = new StringCollection();

            foreach (Calculation calc2 in m_calculations)
            {
                if (calc != null)
                {
                    if (!CompareCalculation(calc2, calc))
                    {
                        if (calc2.ColumnName.Length > 0)
                            usedNames.Add(calc2.ColumnName.ToLower());
                    }
                }
            }

            // An empty wanted name becomes the default calculation identifier.
            if (string.IsNullOrEmpty(strNewName))
            {
                strNewName = Strings.DEFAULT_CALCULATION_IDENTIFIER;
            }

            string strWanted = strNewName;

            if (strWanted.Length == 0)
            {
                strWanted = NextDefaultCalculationName;

            }

            // if still no name, get a new name
            if (strWanted.Length == 0)
            {
                strWanted = Strings.DEFAULT_CALCULATION_IDENTIFIER;
            }

            int conflictCnt = 0;

            string identifier = strWanted;

            // keep appending a counter until we have found a name that is free.
            while (usedNames.Contains(strWanted.ToLower()))  // used names are stored in lower case
            {
                // Adds 1, 2, 3... to the original name; for example with "calc" and "calc1" taken,
                // "Calc" becomes "Calc2" and bWasConflict is true.
                bWasConflict = true;
                // Gives up after 999999 tries and returns false, leaving the last name tried.
                if ( ++conflictCnt > 999999)
                {
                    bReturn = false;
                    break;
                }
                strWanted = identifier + conflictCnt.ToString();
            }

            strNewName = strWanted;

            return bReturn;
        }

        public string GetNextCalculationName(string str)
        {
            // The limit is the result items' alias length limit.
            int maxLength = (int)m_resultItemList.AliasLengthLimit;

            string calcName = str;
            if (str.Length > maxLength)
            {
                calcName = str.Substring(0, maxLength);
            }

            string next = calcName;

            bool bFound = true;
            int newInt = 0;
            // While any calculation already has the name (ignoring case), a counter is added and
            // the base is cut so the total fits. Example with limit 8: "ABCDEFGHIJ" becomes
            // "ABCDEFGH", and if that is taken, "ABCDEFG1".
            while (bFound)
            {
                bFound = false;
                foreach (Calculation calc in m_calculations)
                {
                    if (calc.ColumnName.ToLower() == next.ToLower())
                    {
                        newInt++;
                        string substr = newInt.ToString();

                        string newName = calcName;
                        if (calcName.Length > maxLength - substr.Length)
                        {
                            newName = calcName.Substring(0, maxLength - substr.Length);
                        }

                        next = string.Format("{0}{1}", newName, substr);

                        bFound = true;
                        break;
                    }
                }
            }

            return next;
        }

        public string GetNextResultItemAlias(string str)
        {
            return this.GetNextResultItemAlias(null, str);
        }

        public string GetNextResultItemAlias(ResultItem riToIgnore, string str)
        {
            // first find a locked down name
            int maxLength = (int)m_resultItemList.AliasLengthLimit;

            // Cut to the alias length limit first.
            string calcName = str;
            if (str.Length > maxLength)
            {
                calcName = str.Substring(0, maxLength);
            }

            string next = calcName;

            bool bFound = true;
            int newInt = 0;
            // Compares with each item's alias, or its column name when it has none, skipping
            // riToIgnore; after each rename the scan starts over so the new name is checked
            // against every item.
            while (bFound)
            {
                bFound = false;

                ArrayList resultItems = m_resultItemList.GetResultItemList();
                foreach (ResultItem ri in resultItems)
                {
                    if (ri != riToIgnore)
                    {
                        string useName = ri.ColumnName;
                        if (ri.Alias.Length > 0)
                        {
                            useName = ri.Alias;
                        }

                        if (useName.ToLower() == next.ToLower())
                        {
                            newInt++;
                            string substr = newInt.ToString();

                            string newName = calcName;
                            if (calcName.Length > maxLength - substr.Length)
                            {
                                newName = calcName.Substring(0, maxLength - substr.Length);
                            }

                            next = string.Format("{0}{1}", newName, substr);

                            bFound = true;
                            break;
                        }
                    }
                }
            }
            return next;
        }

        public bool CheckForUniqueResultItemAlias(Calculation calc, ref string strNewAlias, out bool bWasConflict)
        {
            // Finds the calculation's result item, then checks alias uniqueness in the list.
            ResultItem ri = GetResultItemFromCalculation(calc);

            return m_resultItemList.CheckForUniqueAlias(ri, ref strNewAlias, out bWasConflict);
        }

        public bool CheckForUniqueResultItemAlias(ResultItem ri, ref string strNewAlias, out bool bWasConflict)
        {
            return m_resultItemList.CheckForUniqueAlias(ri, ref strNewAlias, out bWasConflict);
        }

        public bool IsCalculationResultItem(Calculation calc)
        {
            // True when some result item holds this calculation.
            ResultItem result = m_resultItemList.GetResultItemByCalculation(calc);
            bool bCalcUsedInResultItem = (result != null);

            return bCalcUsedInResultItem;
        }

        public bool IsCalculationColumnName(Calculation calc)
        {
            // True when the calculation's SQL is "alias.column" for a table in the query.
            string strValue = calc.SQL;
            Table t = GetTableFromColumnName(ref strValue);
            if (t != null)
            {
                return true;
            }

            return false;
        }

        public bool IsCalculationUsed(Calculation calc)
        {
            bool bIsUsed = false;
            // Checked in order: result items, then both filter trees by alias, then order items.
            if (m_resultItemList.IsCalculationUsed(calc))
                bIsUsed = true;

            else if (m_whereFilterTree.IsCalculationUsed(calc.Alias) || m_havingFilterTree.IsCalculationUsed(calc.Alias))
                bIsUsed = true;

            else if (m_orderItemList.IsCalculationUsed(calc))
                bIsUsed = true;

            return bIsUsed;
        }

        public string NextDefaultCalculationName
        {
            get
            {
                string strDefaultName = GetNextCalculationName(Strings.DEFAULT_CALCULATION_IDENTIFIER);

                return strDefaultName;
            }
        }

        public string NextDefaultCalculationAlias
        {
            get
            {
                string strDefaultCalculationAlias = GetNextResultItemAlias(null, Strings.DEFAULT_CALCULATION_NAME);

                return strDefaultCalculationAlias;
            }
        }

        #endregion

        #region Group Methods
        public GroupItem AddGroupItem(object Base, int ndx)
        {
            // Base must not be null and ndx must be greater than 0; GroupItem throws for a base
            // type it does not take, which is logged and rethrown.
            if (Base == null)
                throw new ArgumentNullException("Base");
            if (ndx <= 0)
                throw new ArgumentException("Position to add at must be > 0", "ndx");

            GroupItem gi = null;

            try
            {
                gi = new GroupItem(Base);
            }
            catch (ArgumentException ae)
            {
                _Logger.Error("Trying to add a group item with an illegal base object", ae);
                throw;
            }
            m_groupByCollection.AddGroupItem(gi, ndx);

            return gi;
        }

        public void ClearGroupItems()
        {
            m_groupByCollection.ClearGroupItems();
        }

        public void DeleteGroupItem(GroupItem gr)
        {
            // The item must be in the collection.
            if (gr == null)
                throw new ArgumentNullException("Group Item to remove cannot be null");

            if (!m_groupByCollection.IsGroupInList(gr))
                throw new ArgumentException("Group Item is not in collection");

            m_groupByCollection.RemoveGroupItem(gr);
        }

        public int GetGroupItemCount()
        {
            return m_groupByCollection.Count;
        }

        public GroupItem[] GetGroupItems()
        {
            // A copy, so changes to the array do not change the collection.
            GroupItem[] returnArray = new GroupItem[m_groupByCollection.Count];

            m_groupByCollection.CopyTo(returnArray, 0);
            return returnArray;
        }

        public bool HasAggregateInList
        {
            get
            {
                bool bHasAggregate = false;

                // True for any AGGREGATE result item, or a computed item whose SQL contains an
                // aggregate.
                ResultItem[] results = GetResultItemList();
                foreach (ResultItem r in results)
                {
                    // SASSERVER-4131, look for Aggregates since 
                    // expressions can also involve aggregates
                    if (r.RIType == ResultItem.ResultItemType.AGGREGATE)
                    {
                        bHasAggregate = true;
                        break;
                    }
                    else if (r.RIType == ResultItem.ResultItemType.COMPUTED)
                    {
                        if (Parser.ContainsAggregate(r.calculation.SQL))
                        {
                            bHasAggregate = true;
                            break;
                        }
                    }
                }

                // Otherwise, true when a HAVING node refers to a calculation that is an aggregate
                // or contains one; HAVING nodes on plain columns do not count.
                if (!bHasAggregate)
                {
                    ArrayList havingFilters = HavingTree.GetNodeList(false);
                    foreach (FilterNode node in havingFilters)
                    {
                        Calculation calc = GetCalculationFromAlias(node.calculation);

                        if (calc != null)
                        {
                            // SASSERVER-4131, look for Aggregates since 
                            // expressions can also involve aggregates
                            if ( calc.IsAggregate ||
                                 Parser.ContainsAggregate(calc.SQL) )
                            {
                                bHasAggregate = true;
                                break;
                            }
                        }
                    }
                }

                return bHasAggregate;
            }
        }

        public string GetGroupByString()
        {
            bool bUseValidGARRETRAName = false;

            if (m_Opts != null)
                bUseValidGARRETRAName = m_Opts.QueryAutoColumnValuesToGARRETRAValues;

            string groupBy = GetGroupByString(bUseValidGARRETRAName);

            return groupBy;
        }

        public string GetGroupByString(bool bUseValidGARRETRAName)
        {
            StringBuilder sb = new StringBuilder();

            bool bGenerate = true;

            // With auto group-by on, GROUP BY is generated only when there are aggregates; with it
            // off, it is always built from the group style.
            if (AutoGenerateGroupBy)
            {
                bGenerate = HasAggregateInList;
            }

            if (bGenerate)
            {
                // SELECTED_ITEMS: the group items in their order. Computed result items and
                // calculations go through GetCalcSQL, columns become quoted "table.column".
                if (m_queryGroupStyle == QUERY_GROUP_STYLE.SELECTED_ITEMS)
                {
                    ArrayList groups = m_groupByCollection.GetGroupItems();
                    for (int i = 0; i < groups.Count; i++)
                    {
                        GroupItem gr = (GroupItem)groups[i];
                        string str = string.Empty;

                        switch (gr.groupType)
                        {
                            case GroupItem.GroupType.RESULTITEM:
                                ResultItem ri = gr.Base as ResultItem;
                                // Computed result items are written through their calculation
                                // alias.
                                if (ri.IsComputed)
                                {
                                    str = GetCalcSQL(ri.calculation.Alias, bUseValidGARRETRAName);
                                }
                                else
                                {
                                    string columnName = string.Empty;
                                    string tableId = string.Empty;
                                    if (UseExplicitPassthrough)
                                    {
                                        columnName = QuoteIdentifierForExplicitPassthrough(ri.ColumnName);
                                        tableId = QuoteIdentifierForExplicitPassthrough(ri.table.CodeName);
                                    }
                                    else
                                    {
                                        columnName = UtilityFunctions.GARRETRAValidLiteral(ri.ColumnName);
                                        tableId = UtilityFunctions.GARRETRAValidLiteral(ri.table.CodeName);
                                    }

                                    str = columnName;
                                    if (tableId != null && tableId.Length > 0)
                                    {
                                        str = string.Format("{0}.{1}", tableId, columnName);
                                    }
                                }
                                break;
                            case GroupItem.GroupType.COLUMN:
                                // A COLUMN item is written as quoted table code name and column
                                // name.
                                QMColumnInfo ci = gr.Base as QMColumnInfo;
                                if (ci != null)
                                {
                                    string columnName = string.Empty;
                                    string tableId = string.Empty;
                                    if (UseExplicitPassthrough)
                                    {
                                        columnName = QuoteIdentifierForExplicitPassthrough(ci.Name);
                                        tableId = QuoteIdentifierForExplicitPassthrough(ci.Table.CodeName);
                                    }
                                    else
                                    {
                                        columnName = UtilityFunctions.GARRETRAValidLiteral(ci.Name, false);
                                        tableId = UtilityFunctions.GARRETRAValidLiteral(ci.Table.CodeName, false);
                                    }

                                    str = columnName;
                                    if (tableId != null && tableId.Length > 0)
                                    {
                                        str = string.Format("{0}.{1}", tableId, columnName);
                                    }
                                }
                                break;
                            case GroupItem.GroupType.CALCULATION:
                                Calculation calc = gr.Base as Calculation;

                                str = GetCalcSQL(calc.Alias, bUseValidGARRETRAName);
                                break;
                        }

                        if (!string.IsNullOrEmpty(str))
                        {
                            if (i < groups.Count - 1)
                            {
                                // Items are separated by ",\r\n " so FormatGarretraCode puts each
                                // on its own line.
                                sb.AppendFormat("{0},\r\n ", str);
                            }
                            else
                            {
                                sb.AppendFormat("{0}", str);
                            }
                        }
                    }
                }
                else if (m_queryGroupStyle == QUERY_GROUP_STYLE.ALL_COLUMNS)
                {
                    // ALL_COLUMNS: every column result item, then non-aggregate computed items
                    // when AutoGroupComputed is on, then HAVING columns; duplicates are skipped
                    // with a case-sensitive check. Example: column t1.Region plus aggregate
                    // SUM_OF_Sales give "t1.Region".
                    StringCollection columnNameCollection = new StringCollection();

                    ResultItem[] results = GetResultItemList();

                    #region Add result items names to group list
                    foreach (ResultItem res in results)
                    {
                        if (res.RIType == ResultItem.ResultItemType.COLUMN)
                        {
                            string tableName = string.Empty;
                            if (res.table != null)
                            {
                                tableName = res.table.CodeName;
                            }

                            string tableId = string.Empty;
                            string columnName = string.Empty;

                            if (UseExplicitPassthrough)
                            {
                                tableId = QuoteIdentifierForExplicitPassthrough(tableName);
                                columnName = QuoteIdentifierForExplicitPassthrough(res.ColumnName);
                            }
                            else
                            {
                                tableId = UtilityFunctions.GARRETRAValidLiteral(tableName);
                                columnName = UtilityFunctions.GARRETRAValidLiteral(res.ColumnName);
                            }

                            string strAdd = columnName;
                            if (tableId != null && tableId.Length > 0)
                            {
                                strAdd = string.Format("{0}.{1}", tableId, columnName);
                            }

                            if (!columnNameCollection.Contains(strAdd))
                            {
                                columnNameCollection.Add(strAdd);
                            }
                        }
                        else if (res.RIType == ResultItem.ResultItemType.COMPUTED)
                        {
                            // Computed items are added only when they contain no aggregate.
                            if (AutoGroupComputed)
                            {
                                // SCR 7235 only add computed columns that are not part of an aggregate
                                if (!Parser.ContainsAggregate(res.SQL))
                                {
                                    #region Change for SCR 12386
                                    string newStr = GetCalcSQL(res.calculation.Alias, bUseValidGARRETRAName);

                                    if (!columnNameCollection.Contains(newStr))
                                    {
                                        columnNameCollection.Add(newStr);
                                    }
                                    #endregion
                                }
                            }
                        }

                    }
                    #endregion

                    // HAVING nodes add the columns they filter on.
                    ArrayList havingNodes = HavingTree.GetNodeList(false);

                    #region Add having column names to group list
                    foreach (FilterNode fn in havingNodes)
                    {
                        bool bHasAggregate = false;
                        string newStr = string.Empty;
                        // An aggregate calculation is never added; a non-aggregate calculation
                        // only with AutoGroupComputed. Expression nodes add nothing.
                        Calculation c = GetCalculationFromAlias(fn.calculation);

                        bool bCalc = false;
                        if (c != null)
                        {
                            bCalc = true;
                            string strCalcSQL = c.SQL;

                            // SASSERVER-4131, also look for expressions
                            // that use aggregates
                            newStr = GetCalcSQL(c.Alias, bUseValidGARRETRAName);

                            if (c.IsAggregate || 
                                Parser.ContainsAggregate(strCalcSQL))
                            {
                                bHasAggregate = true;
                            }
                        }
                        else if (fn.TypeOfFilter != FilterNode.FilterType.EXPRESSION)
                        {
                            string tableId = string.Empty;
                            string columnName = string.Empty;

                            if (UseExplicitPassthrough)
                            {
                                tableId = QuoteIdentifierForExplicitPassthrough(fn.Table);
                                columnName = QuoteIdentifierForExplicitPassthrough(fn.ColumnName);
                            }
                            else
                            {
                                tableId = UtilityFunctions.GARRETRAValidLiteral(fn.Table);
                                columnName = UtilityFunctions.GARRETRAValidLiteral(fn.ColumnName);
                            }

                            newStr = columnName;
                            if (tableId != null && tableId.Length > 0)
                            {
                                newStr = string.Format("{0}.{1}", tableId, columnName);
                            }
                        }

                        if (!bHasAggregate) // add calc 
                        {
                            // SASSERVER-4131, skip adding group by terms for computed columns.  
                            //                  This also fixes the group term twice problem.
                            //
                            if ( !bCalc || AutoGroupComputed )
                            {
                                if (!string.IsNullOrEmpty(newStr))
                                {
                                    if (!columnNameCollection.Contains(newStr))
                                    {
                                        columnNameCollection.Add(newStr);
                                    }
                                }
                            }
                        }

                    }
                    #endregion

                    // The first entry has no separator; the rest get ",\r\n ".
                    foreach (string str in columnNameCollection)
                    {
                        if (sb.Length > 0)
                        {
                            sb.AppendFormat(",\r\n {0}", str);
                        }
                        else
                        {
                            sb.Append(str);
                        }
                    }
                }
            }

            return sb.ToString();
        }

        public QUERY_GROUP_STYLE GroupStyle
        {
            get { return m_queryGroupStyle; }
            set { m_queryGroupStyle = value; }
        }

        #endregion

        #region Join Methods

        public Join AddJoin(Table left, Table right, QM_JOINTYPE JoinType, string leftColumnName,
            string rightColumnName, QM_JOINOP JoinOperation)
        {
            // Both tables must already be in the query, or InvalidOperationException is thrown.
            if (!m_tableList.IsTableInQuery(left) || !m_tableList.IsTableInQuery(right))
            {
                throw new InvalidOperationException("Invalid Left or Right Table");
            }

            // Unknown operations and join types are refused.
            if (JoinOperation.Equals(QM_JOINOP.JOINOP_UNKNOWN))
                throw new ArgumentException("Unknown join operation", "JoinOperation");

            if (JoinType.Equals(QM_JOINTYPE.JT_UNKNOWN))
                throw new ArgumentException("Unknown join type", "JoinType");

            Join j = new Join();
            j.LeftTable = left;
            j.RightTable = right;
            j.JoinOperator = JoinOperation;
            j.JoinType = JoinType;
            j.LeftColName = leftColumnName;
            j.RightColName = rightColumnName;
            try
            {
                // Errors from the join list are logged and rethrown.
                m_joinList.AddJoin(j);
            }
            catch (Exception e)
            {
                _Logger.Error(e);
                throw;
            }
            return j;
        }

        public void DeleteJoin(Join join)
        {
            if (join == null)
                throw new ArgumentNullException("join");
            // The join must be in this query.
            if (!m_joinList.IsJoinInList(join))
                throw new ArgumentException("Join is not in this query", "join");

            m_joinList.DeleteJoin(join);
        }

        public Join[] GetJoinList()
        {
            Join[] returnArray = new Join[m_joinList.Count];

            m_joinList.CopyTo(returnArray, 0);
            return returnArray;
        }

        public void MoveJoinItem(Join join, int ToPosition)
        {
            if (join == null)
                throw new ArgumentNullException("Join", "Join cannot be null");
            // The position may be from 0 up to Count inclusive.
            if (ToPosition < 0 || ToPosition > m_joinList.Count)
                throw new ArgumentException("Invalid Position", "ToPosition");

            m_joinList.MoveJoinItem(join, ToPosition);
        }
        #endregion

        #region Order Methods

        public OrderItem AddOrderItem(Table table, string colName, int sortorder, QM_SORTTYPE sType)
        {
            // check for valid args
            if (table == null)
                throw new ArgumentNullException("Table");

            // The table must be in the query and have the column, and the sort type must be set.
            if (!m_tableList.IsTableInQuery(table))
                throw new ArgumentException("Table is not in Query", "Table");

            if (colName == null)
                throw new ArgumentNullException("colName");

            if (colName.Length == 0)
                throw new ArgumentException("Not a valid column name", "colName");

            if (table.GetColumnInfo(colName) == null)
            {
                throw new ArgumentException("Column name is not in this table", "colName");
            }

            if (sType.Equals(QM_SORTTYPE.SORTTYPE_NOTSET))
                throw new ArgumentException("Sort type has not been set", "sType");

            OrderItem o = new OrderItem(table, colName, sortorder, sType, this);
            try
            {
                m_orderItemList.AddOrderItem(o);
            }
            catch (Exception e)
            {
                _Logger.Error(e.Message, e);
                throw;
            }

            return o;
        }

        public void AddOrderItem(OrderItem oi)
        {
            // No checks here, unlike the other overload.
            m_orderItemList.AddOrderItem(oi);
        }

        public void ClearOrderItems()
        {
            m_orderItemList.ClearOrderItems();
        }

        public void DeleteOrderItem(OrderItem order)
        {
            if (order != null)
            {
                if (m_orderItemList.IsOrderItemInList(order))
                {
                    m_orderItemList.DeleteOrderItem(order);
                }
            }
        }

        public OrderItem[] GetOrderItems()
        {
            ArrayList order = m_orderItemList.GetOrderItems();
            OrderItem[] returnArray = new OrderItem[order.Count];
            order.CopyTo(returnArray);

            return returnArray;
        }

        public OrderItem GetOrderItem(string ID)
        {
            return m_orderItemList.GetOrderItem(ID);
        }
        #endregion
        #region ResultItem Methods
        public ResultItem AddAggregationToResultSet(QMColumnInfo ci, string strFN)
        {
            // always add so there should be no need to compare the existing columns
            string format = string.Empty;

            // The column's format name is copied. The table is not checked against the query here.
            if (ci.HasFormat)
            {
                format = ci.Format.Name;
            }

            ResultItem ri = new ResultItem(ci.Table, ci.Name, format, this);

            // The handler is attached before MakeAggregate runs, so any OnCalculationAdded it
            // raises reaches this model.
            ri.OnCalculationAdded += new ResultItem.CalculationAddedHandler(OnCalculationAdded);
            // The default alias of an aggregate is "<FUNCTION>_OF_<column>" (see
            // HasCalculationAliasBeenRenamed), made unique among the result items.
            string strAlias = GetNextResultItemAlias(string.Format("{0}_OF_{1}", strFN, ci.Name));
            // The calculation name comes from the alias, made unique among calculations; for
            // example "SUM_OF_Sales" gets "SUM_OF_Sales1" if that name is taken.
            ri.MakeAggregate(GetNextCalculationName(strAlias), strAlias, strFN, ci.ColGroup);

            m_resultItemList.AddResultItem(ri);

            return ri;
        }

        public ResultItem AddResultItem(Table table, string column, string Format, int nLength)
        {
            if (table == null)
                throw new ArgumentNullException("table can't be null");

            // The table must be in the query.
            if (!m_tableList.IsTableInQuery(table))
                throw new ArgumentException("Invalid Table", "table");

            ResultItem ri = new ResultItem(table, column, Format, this);
            m_resultItemList.AddResultItem(ri);

            ri.OnCalculationAdded += new ResultItem.CalculationAddedHandler(OnCalculationAdded);

            return ri;
        }

        public void AddResultItem(ResultItem ri)
        {
            if (ri == null)
                throw new ArgumentNullException("ri", "ResultItem cannot be null");

            m_resultItemList.AddResultItem(ri);
            ri.OnCalculationAdded += new ResultItem.CalculationAddedHandler(OnCalculationAdded);
        }

        public ResultItem AddResultItem(string expression, string alias, string name)
        {
            // when adding a result item, we have to create a calc to put in it for now
            SQLExpression sqlexp = new SQLExpression();
            // The expression text becomes the string left-hand side of a new SQLExpression.
            sqlexp.SetSQLXLHSType(LHS_TYPE.LHS_STRING, ColumnType.UNKNOWN);
            sqlexp.SQLXLHSString = expression;

            // The calculation goes through the public add, so its name is made unique, and then
            // gets its own result item.
            Calculation calc = new Calculation(alias, name, sqlexp, this);
            AddCalculation(calc);
            ResultItem ri = new ResultItem(calc, this);
            AddResultItem(ri);
            return ri;
        }

        public void ClearResultItems()
        {
            m_resultItemList.Clear();
        }

        public void DeleteResultItem(ResultItem ri)
        {
            if (ri != null)
            {
                if (m_resultItemList.IsResultItemInList(ri))
                {
                    m_resultItemList.DeleteResultItem(ri);
                    ri.OnCalculationAdded -= new ResultItem.CalculationAddedHandler(OnCalculationAdded);
                }
                // Group items that use the item are removed even when it was not in the list.
                m_groupByCollection.DeleteResultItem(ri);
            }
        }

        public ResultItem GetResultItem(string ID)
        {
            ResultItem ret = m_resultItemList.GetResultItem(ID);
            return ret;
        }

        public ResultItem[] GetResultItemList()
        {
            ArrayList results = m_resultItemList.GetResultItemList();
            // Returns an empty array, never null.
            ResultItem[] returnList = new ResultItem[0];
            if (results.Count > 0)
            {
                returnList = new ResultItem[results.Count];
                results.CopyTo(returnList);
            }
            return returnList;
        }

        public bool IsAliasUnique(ResultItem riTarget, string strAlias)
        {
            if (strAlias == null)
            {
                throw new ArgumentNullException("strAlias", "Alias cannot be null ");
            }
            if (strAlias.Length == 0)
            {
                throw new ArgumentException("Alias cannot be 0 length", "strAlias");
            }
            // Null, empty or too-long aliases throw.
            if (strAlias.Length > m_resultItemList.AliasLengthLimit)
            {
                throw new ArgumentException("Alias too long", "strAlias");
            }

            bool bRet = true;

            string strCheckAgainst = strAlias.ToUpper(System.Globalization.CultureInfo.InvariantCulture);

            // check all result items, column name and the alias
            ArrayList allResults = m_resultItemList.GetResultItemList();

            // Compared upper-cased (invariant culture) with each other item's alias, or with its
            // column name when it has no alias and is not computed; for example "age" clashes with
            // column "AGE".
            foreach (ResultItem ri in allResults)
            {
                if (ri != riTarget)
                {
                    // calculations only have aliases
                    if (ri.IsComputed || ri.Alias.Length > 0)
                    {
                        if (ri.Alias.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == strCheckAgainst)
                        {
                            bRet = false;
                            break;
                        }
                    }
                    else
                    {
                        if (ri.ColumnName.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == strCheckAgainst)
                        {
                            bRet = false;
                            break;
                        }
                    }
                }
            }

            return bRet;
        }

        public void InternalRemoveResultItem(ResultItem result)
        {
            // Passes straight to the list; no handlers or group items are touched.
            m_resultItemList.InternalRemoveResultItem(result);
        }

        public void InternalInsertResultItem(int ndx, ResultItem result)
        {
            m_resultItemList.InternalInsertResultItem(ndx, result);
        }

        public void InternalAddResultItem(ResultItem result)
        {
            m_resultItemList.InternalAddResultItem(result);
        }

        public void InternalRemoveOrderItem(OrderItem item)
        {
            m_orderItemList.InternalRemoveOrderItem(item);
        }

        public void InternalInsertOrderItem(int ndx, OrderItem item)
        {
            m_orderItemList.InternalInsertOrderItem(ndx, item);
        }

        public void InternalAddOrderItem(OrderItem item)
        {
            m_orderItemList.InternalAddOrderItem(item);
        }

        public QueryModelParamList OldParameterList
        {
            get { return m_queryModelParamList; }
        }

        #endregion
        #endregion
        #endregion
        #region Event Handling Code
        /// <summary>
        /// Filters store table code names, so they are rewritten from the old code name (the old
        /// alias, or the table name when there was none) to the new code name.
        /// </summary>
        internal void OnTableAliasChanged(object sender, QueryModelEventArgs ea)
        {
            // Only the two filter trees are rewritten here.
            Table t = ea.table;
            // filter need to be changed..
            if (t != null)
            {
                // filters work off of the code alias names
                string oldCodeName = string.IsNullOrEmpty(ea.OldAlias) ? t.TableName : ea.OldAlias;
                m_whereFilterTree.ChangeTableAlias(oldCodeName, t.CodeName, false);
                m_havingFilterTree.ChangeTableAlias(oldCodeName, t.CodeName, false);
            }
        }

        /// <summary>
        /// As columns are newly added to the result item
        /// list, if a calculation does not already exist in the
        /// calculation list, add it.
        /// </summary>
        internal void OnCalculationAdded(object sender, ResultItemEventArgs ea)
        {
            // A calculation is added only once; the add makes its column name unique.
            if (!m_calculations.Contains(ea.calculation))
            {
                AddCalculation(ea.calculation, true);
            }
        }

        // gets called when we are about to set an alias on a calculation, but the new alias is already
        // used by anther calculation, disallow
        private bool calc_BeforeAliasChanged(Calculation sender, string reqAlias)
        {
            // Returning false refuses the alias when another calculation already has it, ignoring
            // case.
            bool retVal = true;
            foreach (Calculation c in m_calculations)
            {
                if (c != sender && c.Alias.ToLower() == reqAlias.ToLower())
                {
                    retVal = false;
                    break;
                }
            }
            return retVal;
        }

        private void calc_AliasChanged(object sender, EventArgs e)
        {
            Calculation calc = sender as Calculation;
            QueryModelEventArgs args = e as QueryModelEventArgs;
            // The old alias is read only from QueryModelEventArgs; any other event args are
            // ignored.
            if (calc != null && args != null)
            {
                // filters work off of the code alias names
                m_whereFilterTree.ChangeCalculationAlias(args.OldAlias, calc.Alias);
                m_havingFilterTree.ChangeCalculationAlias(args.OldAlias, calc.Alias);
            }
        }
        #endregion
    }
}
