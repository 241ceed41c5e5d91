// Stand-in for the host's options (namespace GARRETRA.EG.Options): plain settings, written from
// their callers in src/.
namespace GARRETRA.EG.Options
{
    public enum QueryOutputResultSet
    {
        QueryDataSet,
        QueryHTMLResultSet,
        QueryView
    }

    public class EGOptions
    {
        private static readonly EGOptions s_Instance = new EGOptions();

        public static EGOptions Instance
        {
            get { return s_Instance; }
        }

        public bool AutoSurroundQueryExpressionsInParentheses { get; set; }
        public long AliasLength { get; set; } = 32;
        public string OutputDataLibraryList { get; set; } = string.Empty;
        public bool QueryAutoColumnValuesToGARRETRAValues { get; set; }
        public bool QueryAutoApplySummaryFormats { get; set; } = true;
        public bool QueryAutoAddColumnsToResultSet { get; set; }
        public QueryOutputResultSet QueryOutputType { get; set; }
        public string TaskDefaultTitle { get; set; } = string.Empty;
        public string TaskDefaultFootnote { get; set; } = string.Empty;
        public int RowInputCount { get; set; } = 25;
        public int RowDisplayCount { get; set; } = 25;
    }
}
