/*
 * Builds queries over the catalog that Catalog sets up and checks the PROC SQL code returned by
 * the submit, preview, validate and preview-dataset calls. Each test starts from a fresh server,
 * through MakeQuery, DatabaseQuery or Catalog.NewServer, so catalog changes such as a member's
 * DataSourceType do not carry over. Tests that change EGOptions.Instance put back the values they
 * expect other tests to find and set query.Options to null in a finally block. Expected strings
 * use LF only and are compared after N has normalised the generated code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.Options;
using GARRETRA.EG.QueryModel;
using GARRETRA.EG.SDS.Model;
using GARRETRA.Shared;
using GARRETRA.Shared.AddIns;
using Xunit;

namespace QueryModel.Tests
{
    /// <summary>
    /// Run, preview and checking code, explicit pass-through, the output location and the preview
    /// data source.
    /// </summary>
    public class CodeGenerationTests
    {
        /// <summary>
        /// Start of the call that drops an existing output before it is recreated; tests append the
        /// libref-qualified output and ");" to check that the call is present or absent.
        /// </summary>
        private const string Drop = "%_eg_conditional_dropds(";

        /// <summary>
        /// Generated code joins lines with CRLF and with Environment.NewLine; compare with LF.
        /// </summary>
        private static string N(string code)
        {
            // Only CRLF pairs are replaced, so a lone LF stays as it is and every line end comes
            // out as LF.
            return code.Replace("\r\n", "\n");
        }

        /// <summary>
        /// One table, aliased t1 as the first table added, with a single result column, so every
        /// select built from it begins "SELECT t1.Make".
        /// </summary>
        private static EGQueryModel MakeQuery(out Table cars)
        {
            EGQueryModel query = Catalog.CarsQuery(out cars);
            query.AddResultItem(cars, "Make", string.Empty, 0);
            return query;
        }

        /// <summary>
        /// A query over EMP (Name, Sal) in the database library DBL ("DbLib") of the given engine.
        /// </summary>
        private static EGQueryModel DatabaseQuery(string engine, out Library dbl)
        {
            Server server = Catalog.NewServer();
            // The libref is DBL and the friendly name is DbLib; tests pass the friendly name to
            // SetOutputLocation and expect the DBL libref in the code.
            dbl = server.AddLibrary("DBL", "DbLib", engine);
            dbl.DBServer = "dbhost";
            dbl.DBSchema = "SCOTT";
            dbl.User = "scott";
            // SecureString has no constructor that takes a string, so the password is appended one
            // character at a time.
            dbl.Password = new SecureString();
            foreach (char c in "tiger")
            {
                dbl.Password.AppendChar(c);
            }
            // Only the path='db host' part of this string appears in the CONNECT statements the
            // pass-through tests expect.
            dbl.Options = "schema=SCOTT path='db host'";
            dbl.AddTable("EMP",
                new TableColumn("Name", "Name", ColumnType.Character, 20, "$20."),
                new TableColumn("Sal", "Salary", ColumnType.Numeric, 8, "BEST12."));
            EGQueryModel query = new EGQueryModel();
            Table emp = query.AddTable(Catalog.Input("EMP", library: "DBL"));
            query.AddResultItem(emp, "Name", string.Empty, 0);
            query.AddResultItem(emp, "Sal", string.Empty, 0);
            // Set explicitly so the code creates a table rather than following the global option.
            query.OutputType = QUERY_OP_TYPE.QUERY_OP_DATASET;
            return query;
        }

        /// <summary>
        /// Rows: a dataset gets drop, CREATE TABLE and row limits; a view gets drop and CREATE VIEW
        /// without INOBS/OUTOBS; a report gets neither drop nor CREATE but keeps the limits, unless
        /// forceTable is true, in which case it is built like a dataset.
        /// </summary>
        [Theory]
        [InlineData(QUERY_OP_TYPE.QUERY_OP_DATASET, false, "CREATE TABLE WORK.OUT AS", true, true)]
        [InlineData(QUERY_OP_TYPE.QUERY_OP_VIEW, false, "CREATE VIEW WORK.OUT AS", true, false)]
        [InlineData(QUERY_OP_TYPE.QUERY_OP_REPORT, false, null, false, true)]
        [InlineData(QUERY_OP_TYPE.QUERY_OP_REPORT, true, "CREATE TABLE WORK.OUT AS", true, true)]
        public void SubmitStringFollowsTheOutputType(QUERY_OP_TYPE type, bool forceTable, string create, bool drop, bool limits)
        {
            Table cars;
            EGQueryModel query = MakeQuery(out cars);
            // Marking CARS as an SQL view is what lets the VIEW row set its output type; with any
            // other source type the setter throws, as OnlySqlViewInputsLetTheQueryBeAView shows.
            Library.GetLibrary(Catalog.Local, "SALES").GetMember("CARS").DataSourceType = DataSourceType.SQLView;
            query.OutputType = type;
            query.SetOutputLocation("WORK", "OUT");
            query.InObsEnabled = true;
            query.NumInObs = 10;
            query.OutObsEnabled = true;
            query.NumOutObs = 5;

            string code = query.GetSubmitString(forceTable);

            Assert.Equal(drop, code.Contains(Drop + "WORK.OUT);"));
            Assert.Equal(create != null, code.Contains("CREATE "));
            if (create != null)
            {
                Assert.Contains(create, code);
            }
            // INOBS comes from NumInObs and OUTOBS from NumOutObs, both on one PROC SQL line.
            Assert.Equal(limits, code.Contains("PROC SQL INOBS=10 OUTOBS=5;"));
            Assert.Contains("SELECT t1.Make", code);
            Assert.Contains("FROM SALES.CARS t1;", code);
            Assert.EndsWith("QUIT;", code);
        }

        [Fact]
        public void ReportTitlesAndFootnotesComeFromTheQueryOrTheOptionDefaults()
        {
            Table cars;
            EGQueryModel query = MakeQuery(out cars);
            query.SetOutputLocation("WORK", "OUT");
            EGOptions options = EGOptions.Instance;
            try
            {
                // The output type stays global: the options turn it into a report.
                options.QueryOutputType = QueryOutputResultSet.QueryHTMLResultSet;
                options.TaskDefaultTitle = "Default title";
                options.TaskDefaultFootnote = "Default footnote";
                query.Options = options;
                query.TitleGlobal = false;
                // The empty middle line is skipped but still takes its number, which is why the
                // expected code jumps from TITLE1 to TITLE3.
                query.Title = "First\r\n\r\nThird";

                string code = N(query.GetSubmitString(false));

                // OPType resolves the global output type through the options; QueryHTMLResultSet
                // gives a report, so no drop or CREATE is written.
                Assert.Equal(QUERY_OP_TYPE.QUERY_OP_REPORT, query.OPType);
                Assert.DoesNotContain(Drop, code);
                Assert.DoesNotContain("CREATE", code);
                // A bare TITLE; statement comes before the numbered lines, and the query's own
                // title replaces the default title.
                Assert.Contains("TITLE;\nTITLE1 \"First\";\nTITLE3 \"Third\";", code);
                Assert.DoesNotContain("Default title", code);
                // No footnote is set on the query, so the option default is written, again after a
                // bare FOOTNOTE; statement.
                Assert.Contains("FOOTNOTE;\nFOOTNOTE1 \"Default footnote\";", code);
                Assert.True(code.IndexOf("FOOTNOTE1") < code.IndexOf("PROC SQL"));
            }
            finally
            {
                // These values are what the other tests rely on when they later set query.Options.
                options.QueryOutputType = QueryOutputResultSet.QueryDataSet;
                options.TaskDefaultTitle = string.Empty;
                options.TaskDefaultFootnote = string.Empty;
                query.Options = null;
            }
        }

        [Fact]
        public void PreviewUsesTheOptionRowLimitsWithoutDropOrCreate()
        {
            Table cars;
            EGQueryModel query = MakeQuery(out cars);
            query.OutputType = QUERY_OP_TYPE.QUERY_OP_DATASET;
            query.SetOutputLocation("WORK", "OUT");
            query.InObsEnabled = true;
            query.NumInObs = 10;

            string code = query.GetPreviewSubmitString();

            // With no options attached, preview uses 25 for both limits and ignores the query's
            // own NumInObs of 10.
            Assert.StartsWith("PROC SQL INOBS=25 OUTOBS=25;", code);
            Assert.DoesNotContain(Drop, code);
            Assert.DoesNotContain("CREATE", code);
            Assert.Contains("FROM SALES.CARS t1;", code);
            Assert.EndsWith("QUIT;", code);

            EGOptions options = EGOptions.Instance;
            try
            {
                options.RowInputCount = 7;
                options.RowDisplayCount = 3;
                query.Options = options;
                // RowInputCount becomes INOBS and RowDisplayCount becomes OUTOBS, so 7 and 3 give
                // INOBS=7 OUTOBS=3.
                Assert.StartsWith("PROC SQL INOBS=7 OUTOBS=3;", query.GetPreviewSubmitString());
            }
            finally
            {
                options.RowInputCount = 25;
                options.RowDisplayCount = 25;
                query.Options = null;
            }
        }

        [Fact]
        public void ValidateStringsCheckTheSelectAndAnExpression()
        {
            Table cars;
            EGQueryModel query = MakeQuery(out cars);

            // The exact layout: SELECT indented by three spaces, FROM by six, and NOEXEC so the
            // code is checked without running it.
            Assert.Equal("PROC SQL NOEXEC;\n   SELECT t1.Make\n      FROM SALES.CARS t1;\nQUIT;",
                N(query.GetValidateSubmitString()));

            string expression = query.GetValidateExpressionString("t1.Price * 2");
            Assert.StartsWith("PROC SQL NOEXEC;", expression);
            // The expression is wrapped in parentheses and given the alias CALCULATION, so
            // operator precedence inside it cannot leak into the select.
            Assert.Contains("SELECT (t1.Price * 2) AS CALCULATION", expression);
            Assert.Contains("FROM SALES.CARS t1;", expression);
            Assert.EndsWith("QUIT;", expression);
        }

        [Fact]
        public void ValidateWithAFilterPutsWhereBeforeAndHavingAfterGroupBy()
        {
            Table cars;
            EGQueryModel query = MakeQuery(out cars);
            // Turning automatic grouping off leaves the single explicit group item, so GROUP BY
            // t1.Make is the only grouping in both strings.
            query.AutoGenerateGroupBy = false;
            query.AddGroupItem(cars.GetColumnInfo("Make"), 1);

            // Arguments are the select list, the filter, the order list and a flag that places the
            // filter in HAVING when true or in WHERE when false; an empty select list falls back
            // to the query's own SELECT t1.Make.
            string where = query.GetValidateSubmitString("t1.Make, t1.Price", "t1.Price > 20000", "t1.Price", false);
            string having = query.GetValidateSubmitString(string.Empty, "SUM(t1.Price) > 20000", string.Empty, true);

            Assert.Contains("SELECT t1.Make, t1.Price", where);
            Assert.True(where.IndexOf("FROM SALES.CARS t1") < where.IndexOf("WHERE t1.Price > 20000"));
            Assert.True(where.IndexOf("WHERE t1.Price > 20000") < where.IndexOf("GROUP BY t1.Make"));
            // The clause order checked here is FROM, WHERE, GROUP BY, ORDER BY, with the semicolon
            // after ORDER BY.
            Assert.True(where.IndexOf("GROUP BY t1.Make") < where.IndexOf("ORDER BY t1.Price;"));
            Assert.DoesNotContain("HAVING", where);

            Assert.Contains("SELECT t1.Make", having);
            Assert.True(having.IndexOf("GROUP BY t1.Make") < having.IndexOf("HAVING SUM(t1.Price) > 20000;"));
            Assert.DoesNotContain("WHERE", having);
        }

        [Fact]
        public void PassThroughConnectsQuotesForTheEngineAndKeepsThePasswordOutOfTheProject()
        {
            Library dbl;
            EGQueryModel query = DatabaseQuery("ORACLE", out dbl);
            dbl.AuthDomain = "OraAuth";
            query.SetOutputLocation("WORK", "OUT");

            // Without pass-through the table is read through the DBL libref and no CONNECT is
            // written.
            string plain = query.GetSubmitString(false);
            Assert.DoesNotContain("CONNECT", plain);
            Assert.Contains("FROM DBL.EMP t1;", plain);

            query.UseExplicitPassthrough = true;
            string code = N(query.GetSubmitString(false));

            // With the auth domain set, the connection names the domain instead of a user and
            // password, and the schema= part of the library options is not included.
            Assert.Contains("CONNECT TO ORACLE as con1\n    (path='db host' authdomain=OraAuth);", code);
            Assert.DoesNotContain("tiger", code);
            Assert.Contains("CREATE TABLE WORK.OUT AS", code);
            Assert.Contains("FROM CONNECTION TO con1 (", code);
            // Inside the pass-through block, names are written as double-quoted identifiers for
            // the engine and the alias no longer carries the libref.
            Assert.Contains("SELECT \"t1\".\"Name\"", code);
            Assert.Contains("FROM \"EMP\" \"t1\");", code);
            // The output goes to WORK, outside the database, so the rows are fetched with
            // CONNECTION TO instead of being created in the database with EXECUTE.
            Assert.DoesNotContain("EXECUTE", code);
            Assert.True(code.IndexOf("DISCONNECT FROM con1;") > code.IndexOf("CONNECTION TO"));

            query.UseExplicitAuthDomain = false;
            // With the auth domain off, the user and the password from the SecureString are
            // written into the connection options.
            Assert.Contains("(path='db host' user=\"scott\" password=\"tiger\");", query.GetSubmitString(false));

            StringWriter text = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(text);
            query.WriteSerializationString(writer);
            writer.Flush();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text.ToString());
            // The stored password element must be present and non-empty, but the plain password
            // must appear nowhere in the written XML.
            string stored = doc.DocumentElement["ExplicitPassthroughDBPassword"].InnerText;
            Assert.NotEmpty(stored);
            Assert.DoesNotContain("tiger", text.ToString());
        }

        /// <summary>
        /// The fragments show how each engine builds the table: ORACLE with CREATE TABLE AS; DB2
        /// with an empty CREATE ... WITH NO DATA followed by INSERT INTO; TERADATA with a column
        /// list, WITH DATA and a separate COMMIT.
        /// </summary>
        [Theory]
        [InlineData("ORACLE", new[] { "EXECUTE (\n   CREATE TABLE OUT AS\n", "FROM \"EMP\" \"t1\") by con1;" })]
        [InlineData("DB2", new[] { "EXECUTE (\n   CREATE TABLE OUT AS(", ") WITH NO DATA;\n) by con1;",
            "EXECUTE (\n   INSERT INTO OUT(", "FROM \"EMP\" \"t1\");\n) by con1;" })]
        [InlineData("TERADATA", new[] { "EXECUTE (\n   CREATE TABLE OUT\n\t(\"Name\",\n\t\"Sal\")\nAS (",
            ") WITH DATA;\n) by con1;\nEXECUTE (COMMIT;) by con1;" })]
        public void ResultsKeptInTheDatabaseRunInsideExecute(string engine, string[] fragments)
        {
            Library dbl;
            EGQueryModel query = DatabaseQuery(engine, out dbl);
            query.UseExplicitPassthrough = true;
            query.SetOutputLocation("DbLib", "OUT");

            string code = N(query.GetSubmitString(false));

            // The drop still refers to the output through the DBL libref, before the connection is
            // opened.
            Assert.Contains(Drop + "DBL.OUT);", code);
            Assert.Contains("CONNECT TO " + engine + " as con1", code);
            foreach (string fragment in fragments)
            {
                Assert.Contains(fragment, code);
            }
            Assert.DoesNotContain("CONNECTION TO", code);
            // From the first EXECUTE onwards the table names are unqualified, because the
            // statements run inside the database.
            Assert.DoesNotContain("DBL.", code.Substring(code.IndexOf("EXECUTE")));
            Assert.EndsWith("DISCONNECT FROM con1;\nQUIT;", code);

            // With this off, the rows come back through CONNECTION TO and are written through the
            // DBL libref, with no EXECUTE.
            query.KeepResultsInDatabaseIfPossible = false;
            string back = query.GetSubmitString(false);
            Assert.DoesNotContain("EXECUTE", back);
            Assert.Contains("CREATE TABLE DBL.OUT AS", back);
            Assert.Contains("FROM CONNECTION TO con1 (", back);
        }

        [Fact]
        public void PreviewOfResultsKeptInTheDatabaseStillBringsTheRowsBack()
        {
            Library dbl;
            EGQueryModel query = DatabaseQuery("ORACLE", out dbl);
            query.UseExplicitPassthrough = true;
            query.SetOutputLocation("DbLib", "OUT");
            Assert.Contains("EXECUTE (", query.GetSubmitString(false));

            // Preview must return rows even when the submit code keeps them in the database, so it
            // wraps the query in SELECT * FROM CONNECTION TO instead of EXECUTE.
            string preview = N(query.GetPreviewSubmitString());
            // The preview dataset holds the bare select, with no PROC SQL wrapper around it.
            string select = query.GetPreviewDataset(query.GetTableList()[0]).SubmitString;

            Assert.Contains("SELECT *\n      FROM CONNECTION TO con1 (", preview);
            Assert.Contains("FROM \"EMP\" \"t1\");", preview);
            Assert.DoesNotContain("EXECUTE", preview);
            Assert.StartsWith("SELECT *", select);
            Assert.EndsWith(");", select);
        }

        [Fact]
        public void OutputLocationIsCheckedNamedAndMadeUnique()
        {
            Table cars;
            EGQueryModel query = MakeQuery(out cars);

            Assert.False(query.VerifyOutputLocation(string.Empty, "OUT"));
            // Case does not matter: sales.cars names the query's own input, so it cannot also be
            // the output.
            Assert.False(query.VerifyOutputLocation("sales", "cars"));
            QueryModelException refused = Assert.Throws<QueryModelException>(() => query.SetOutputLocation("SALES", "CARS"));
            Assert.Equal(QueryModelExceptionType.Illegal_Output_Location, refused.Type);

            query.SetOutputLocation("Sales", "RESULT");
            // The friendly name Sales is turned into the SALES libref.
            Assert.Equal("SALES", query.GetOutputLibname());
            Assert.Equal("RESULT", query.GetOutputMember(true));
            Assert.Equal("SALES.RESULT", query.GetLibrefString(false));

            query.SetOutputLocation("WORK", "'My Out'n");
            // For a name literal, passing false returns the bare name without quotes or the n
            // suffix, while the libref string keeps the literal.
            Assert.Equal("My Out", query.GetOutputMember(false));
            Assert.Equal("WORK.'My Out'n", query.GetLibrefString(false));
            // In the drop call the name literal is wrapped in %NRBQUOTE so the quote in the name
            // does not break the macro call.
            Assert.StartsWith(Drop + "WORK.%NRBQUOTE('My Out'n));", query.GetSubmitString(true));

            // CARS is taken in SALES and CARS1 is excluded, so the next free name is CARS2.
            query.SetOutputLocation("Sales", "RESULT");
            List<ISASTaskDataDescriptor> excluded = new List<ISASTaskDataDescriptor>
            {
                GARRETRATaskDataDescriptor.CreateLibraryNameDataDescriptor(Catalog.Local, "Sales", "CARS1", string.Empty)
            };
            // The base name is upper-cased before the search; CARS exists and CARS1 is excluded,
            // so 1 and then 2 are tried as suffixes.
            query.GenerateNewOutputDataName("cars", null, excluded);
            Assert.Equal("CARS2", query.OutputName);
            // DEALERS already exists in SALES and there are no exclusions, so the first suffix, 1,
            // is free.
            query.GenerateNewOutputDataName("Dealers");
            Assert.Equal("DEALERS1", query.OutputName);
        }

        [Fact]
        public void OnlySqlViewInputsLetTheQueryBeAView()
        {
            Table cars;
            EGQueryModel query = MakeQuery(out cars);

            // CARS keeps its default data source type here, which is not SQLView.
            Assert.False(query.CanBeView());
            QueryModelException refused = Assert.Throws<QueryModelException>(() => query.OutputType = QUERY_OP_TYPE.QUERY_OP_VIEW);
            Assert.Equal(QueryModelExceptionType.Cant_Be_View, refused.Type);
            // The setter throws before any change, so the output type stays global.
            Assert.Equal(QUERY_OP_TYPE.QUERY_OP_GLOBAL, query.OutputType);

            Library.GetLibrary(Catalog.Local, "SALES").GetMember("CARS").DataSourceType = DataSourceType.SQLView;
            Assert.True(query.CanBeView());
        }

        [Fact]
        public void TablesOfAnUnassignedLibraryGetLibnameCode()
        {
            Server server = Catalog.NewServer();
            Library archive = server.AddLibrary("ARCH", "Archive", "V9");
            // An unassigned library makes the query emit its own LIBNAME assignment.
            archive.IsAssigned = false;
            archive.AddTable("OLD", new TableColumn("Amount", "Amount", ColumnType.Numeric, 8, "BEST12."));
            EGQueryModel query = new EGQueryModel();
            Table old = query.AddTable(Catalog.Input("OLD", library: "ARCH"));
            query.AddResultItem(old, "Amount", string.Empty, 0);

            // The assign code is LIBNAME, the libref and the library's engine.
            Assert.StartsWith("LIBNAME ARCH V9 ", query.LibrefAssignCode);
            Assert.Contains("LIBNAME ARCH CLEAR;", query.LibrefUnassignCode);
            // Preview code starts with the assign code, so the libref exists before the select
            // refers to it.
            Assert.StartsWith(query.LibrefAssignCode, query.GetPreviewSubmitString());
            Assert.Contains("FROM ARCH.OLD t1;", query.GetPreviewSubmitString());

            Table cars;
            // A query over an assigned library needs no LIBNAME, so its assign code is empty.
            Assert.Equal(string.Empty, MakeQuery(out cars).LibrefAssignCode);
        }

        [Fact]
        public void PreviewDatasetCarriesTheSelectAndTheServer()
        {
            Catalog.NewServer("Remote");
            EGQueryModel query = new EGQueryModel();
            // CARS is read from the server named Remote rather than the local one.
            Table cars = query.AddTable(Catalog.Input("CARS", "Remote"));
            query.AddResultItem(cars, "Price", string.Empty, 0);
            query.AddOrderItem(cars, "Price", 1, QM_SORTTYPE.SORTTYPE_DESCENDING);

            DataSourceManager preview = query.GetPreviewDataset(cars);

            // The preview dataset keeps the server of its table, so the select runs where the data
            // is.
            Assert.Equal("Remote", preview.Server);
            // The descending order item becomes ORDER BY t1.Price DESC, and the select ends with
            // its own semicolon, with no PROC SQL or QUIT around it.
            Assert.Equal("SELECT t1.Price\n      FROM SALES.CARS t1\n      ORDER BY t1.Price DESC;",
                N(preview.SubmitString));
        }
    }
}
