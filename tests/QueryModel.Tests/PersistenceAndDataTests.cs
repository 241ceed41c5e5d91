/*
 * Checks that a query saved and loaded back writes the same code, that older project XML is
 * converted on load, and that distinct column values and row counts are read from catalog tables.
 * It also checks that a table can be pointed at other input data with its columns replaced across
 * the query. Helpers add a one-value filter to a tree, turn a column item into a SUM, and build a
 * joined CARS and DEALERS query with one WHERE and one HAVING filter. Most tests compare the
 * submit code or filter text of an original query with that of its loaded or changed copy. Tests
 * that need their own tables start from Catalog.NewServer and add libraries and tables before
 * taking InputData from them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.Options;
using GARRETRA.EG.QueryModel;
using GARRETRA.EG.SDS.Model;
using GARRETRA.Shared;
using GARRETRA.Shared.Query;
using Xunit;

namespace QueryModel.Tests
{
    /// <summary>
    /// Save and load, column values and changing input data.
    /// </summary>
    public class PersistenceAndDataTests
    {

        /// <summary>
        /// Appends the node with AND, so a second call on the same tree joins with AND unless the
        /// caller changes the link afterwards. quotes sets AddQuotes on the single item; a date
        /// column still gets a date literal with it false, as '01JAN2024'd shows.
        /// </summary>
        private static FilterNode AddFilter(FilterTree tree, FilterNode node, string op, string value, bool quotes)
        {
            node.OperatorString = op;
            FilterRightHandSideItem item = new FilterRightHandSideItem(new FilterRightHandSide(node));
            item.SetExpression(value);
            item.AddQuotes = quotes;
            tree.AddAnd(node);
            return node;
        }

        /// <summary>
        /// The alias serves as both name and label, and HAVING filters on the result refer to it as
        /// (CALCULATED alias).
        /// </summary>
        private static ResultItem AddSum(EGQueryModel query, Table table, string column, string alias)
        {
            ResultItem item = query.AddResultItem(table, column, string.Empty, 0);
            item.MakeAggregate(alias, alias, "SUM", ColumnType.Numeric);
            return item;
        }

        /// <summary>
        /// CARS and DEALERS joined, a WHERE and a HAVING filter on an aggregate.
        /// </summary>
        private static EGQueryModel FilteredQuery(out InputData carsIn, out InputData dealersIn)
        {
            Catalog.NewServer();
            EGQueryModel query = new EGQueryModel();
            carsIn = Catalog.Input("CARS");
            dealersIn = Catalog.Input("DEALERS");
            Table cars = query.AddTable(carsIn);
            Table dealers = query.AddTable(dealersIn);
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_OUTERLEFT, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            query.AddResultItem(cars, "Make", string.Empty, 0);
            ResultItem total = AddSum(query, cars, "Price", "Total");
            // This filter produces the "WHERE t1.Make = ..." line that the broken-file test
            // expects to vanish after loading.
            AddFilter(query.WhereTree, query.CreateNewFilter(query.WhereTree, cars.GetColumnInfo("Make")), "=", "Volvo", true);
            AddFilter(query.HavingTree, query.CreateNewFilter(query.HavingTree, total.calculation), ">", "20000", false);
            query.SetOutputLocation("WORK", "CAR_SUMMARY");
            return query;
        }

        [Fact]
        public void SavedQueryLoadsBackWholeAndWritesTheSameCode()
        {
            Catalog.NewServer();
            EGQueryModel query = new EGQueryModel();
            query.Options = new EGOptions();
            InputData carsIn = Catalog.Input("CARS");
            InputData dealersIn = Catalog.Input("DEALERS");
            Table cars = query.AddTable(carsIn);
            Table dealers = query.AddTable(dealersIn);
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_OUTERLEFT, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            // The format is written after the column as FORMAT=$25., and the alias becomes AS
            // Brand.
            ResultItem make = query.AddResultItem(cars, "Make", "$25.", 0);
            make.Alias = "Brand";
            ResultItem city = query.AddResultItem(dealers, "City", string.Empty, 0);
            city.Label = "Dealer city";
            // With LabelModified set, the item is written with LABEL="Dealer city".
            city.LabelModified = true;
            Calculation gross = query.AddResultItem("t1.Price * 1.25", "Gross", "Gross").calculation;
            gross.Format = "DOLLAR12.2";
            gross.Label = "Gross price";
            ResultItem total = AddSum(query, cars, "Price", "Total");
            QueryReplacement recode = new QueryReplacement(true, query);
            // A recode given a bare value rather than a Condition is written with the value first,
            // as WHEN 'value' = t1.Make.
            recode.AddReplacement(new Replacement("Volvo", "Swedish", true));
            Calculation origin = new Calculation("Origin", "Origin", recode, cars, "Make", query);
            query.AddCalculation(origin);
            query.AddResultItem(new ResultItem(origin, query));

            AddFilter(query.WhereTree, query.CreateNewFilter(query.WhereTree, cars.GetColumnInfo("Make")), "=", "Volvo", true);
            AddFilter(query.WhereTree, query.CreateNewFilter(query.WhereTree, cars.GetColumnInfo("Sold")), ">=", "01JAN2024", false);
            // TreeRoot is the first WHERE node, the Make filter, so its link joins it to the Sold
            // filter. OR there gives the "... OR t1.Sold >= '01JAN2024'd" line.
            query.WhereTree.TreeRoot.NextSiblingLink.FilterLinkType = FilterLink.LinkType.OrLink;
            AddFilter(query.HavingTree, query.CreateNewFilter(query.HavingTree, total.calculation), ">", "20000", false);

            query.GroupStyle = QUERY_GROUP_STYLE.SELECTED_ITEMS;
            query.AddGroupItem(make, 1);
            query.AddGroupItem(city, 2);
            query.AddOrderItem(cars, "Price", 1, QM_SORTTYPE.SORTTYPE_DESCENDING);
            query.SetOutputLocation("WORK", "CAR_SUMMARY");
            query.OutputType = QUERY_OP_TYPE.QUERY_OP_REPORT;
            // The two limits show up in the opening line as INOBS=100 OUTOBS=10.
            query.InObsEnabled = true;
            query.NumInObs = 100;
            query.OutObsEnabled = true;
            query.NumOutObs = 10;
            query.TitleGlobal = false;
            query.Title = "Cars";
            query.FootnoteGlobal = false;
            query.Footnote = "By dealer";
            // false gives the report form carrying titles and footnotes; true gives the CREATE
            // TABLE form. Both are taken before the save, so they describe the original query.
            string report = query.GetSubmitString(false);
            string table = query.GetSubmitString(true);

            // Assert.Same below shows the loaded table refers to the very carsIn object passed
            // here.
            EGQueryModel loaded = Catalog.Load(Catalog.Save(query), 8.1, carsIn, dealersIn);

            // The message argument shows the collected errors if the load reported any.
            Assert.False(loaded.HasSerializationError, loaded.SerializationErrors);
            Assert.Same(carsIn, loaded.GetTableList()[0].InputData);
            Assert.Equal(report, loaded.GetSubmitString(false));
            Assert.Equal(table, loaded.GetSubmitString(true));
            // The parts the saved code is made of, so that an equal empty text cannot pass.
            Assert.Contains("TITLE1 \"Cars\";", report);
            Assert.Contains("PROC SQL INOBS=100 OUTOBS=10;", report);
            Assert.Contains("t1.Make FORMAT=$25. AS Brand", report);
            Assert.Contains("t2.City LABEL=\"Dealer city\"", report);
            Assert.Contains("(t1.Price * 1.25) FORMAT=DOLLAR12.2 LABEL=\"Gross price\" AS Gross", report);
            Assert.Contains("WHEN 'Volvo' = t1.Make THEN 'Swedish'", report);
            Assert.Contains("LEFT JOIN SALES.DEALERS t2 ON (t1.Make = t2.Make)", report);
            Assert.Contains("WHERE t1.Make = 'Volvo' OR t1.Sold >= '01JAN2024'd", report);
            Assert.Contains("HAVING (CALCULATED Total) > 20000", report);
            Assert.Contains("ORDER BY t1.Price DESC;", report);
            Assert.Contains("CREATE TABLE WORK.CAR_SUMMARY AS", table);
        }

        [Fact]
        public void LoadedJoinsBetweenTheSameTablesKeepOneType()
        {
            InputData carsIn, dealersIn;
            EGQueryModel query = FilteredQuery(out carsIn, out dealersIn);
            // A second join between the same two tables, on Make against City with not-equal.
            query.AddJoin(query.GetTableList()[0], query.GetTableList()[1], QM_JOINTYPE.JT_OUTERLEFT, "Make", "City", QM_JOINOP.JOINOP_NOTEQUAL);

            EGQueryModel loaded = Catalog.Load(Catalog.Save(query), 8.1, carsIn, dealersIn);
            // Changing the first loaded join also changes the second. With INNER, both conditions
            // move into WHERE joined by AND, with not-equal written as ^=, ahead of the Make
            // filter.
            loaded.GetJoinList()[0].JoinType = QM_JOINTYPE.JT_INNER;

            Assert.Equal(QM_JOINTYPE.JT_INNER, loaded.GetJoinList()[1].JoinType);
            Assert.Contains("FROM SALES.CARS t1, SALES.DEALERS t2" + Environment.NewLine
                + "      WHERE (t1.Make = t2.Make AND t1.Make ^= t2.City) AND t1.Make = 'Volvo'", loaded.GetSubmitString(true));
        }

        [Fact]
        public void PassThroughSettingsAreSavedWithThePasswordEncrypted()
        {
            Server server = Catalog.NewServer();
            Library oracle = server.AddLibrary("ORA", "Oracle", "ORACLE");
            oracle.User = "scott";
            // The library user is written into the connect statement together with the password.
            oracle.AddTable("EMP", new TableColumn("Name", "Name", ColumnType.Character, 20, "$20."));
            EGQueryModel query = new EGQueryModel();
            InputData emp = Catalog.Input("EMP", library: "ORA");
            query.AddResultItem(query.AddTable(emp), "Name", string.Empty, 0);
            query.SetOutputLocation("WORK", "EMPS");
            query.UseExplicitPassthrough = true;
            query.UseExplicitAuthDomain = false;
            // The password is built into a SecureString char by char. It appears in clear in the
            // submit code but not in the saved XML, yet the loaded copy writes the same code, so
            // the XML holds it in another form.
            query.ExplicitPassthroughDBPassword = new SecureString();
            foreach (char c in "tiger")
            {
                query.ExplicitPassthroughDBPassword.AppendChar(c);
            }
            string code = query.GetSubmitString(true);

            string xml = Catalog.Save(query);
            EGQueryModel loaded = Catalog.Load(xml, 8.1, emp);

            Assert.DoesNotContain("tiger", xml);
            Assert.Contains("CONNECT TO ORACLE as con1", code);
            Assert.Contains("user=\"scott\" password=\"tiger\"", code);
            Assert.Equal(code, loaded.GetSubmitString(true));
        }

        [Fact]
        public void BrokenPartIsReportedAndTheRestLoadsButAFileWithoutQueryIsRefused()
        {
            InputData carsIn, dealersIn;
            EGQueryModel query = FilteredQuery(out carsIn, out dealersIn);
            string code = query.GetSubmitString(true);
            // Every <Type>COLUMN</Type> gets an unknown type. The error names the Where Tree, and
            // only the WHERE line is missing from the loaded code, so the HAVING filter and the
            // rest still load.
            string broken = Catalog.Save(query).Replace("<Type>COLUMN</Type>", "<Type>NoSuchType</Type>");

            EGQueryModel loaded = Catalog.Load(broken, 8.1, carsIn, dealersIn);

            Assert.True(loaded.HasSerializationError);
            Assert.Contains("Where Tree", loaded.SerializationErrors);
            // The expected code is the original with its whole WHERE line, six-space indent and
            // line break included, cut out.
            Assert.Equal(code.Replace("      WHERE t1.Make = 'Volvo'" + Environment.NewLine, string.Empty), loaded.GetSubmitString(true));

            // A project holding only an unrelated element is refused with a Serialization_Error
            // exception rather than loaded with errors.
            QueryModelException refused = Assert.Throws<QueryModelException>(() => Catalog.Load("<Project><Other /></Project>", 8.1));
            Assert.Equal(QueryModelExceptionType.Serialization_Error, refused.Type);
        }

        [Fact]
        public void LoadedCalculationRenamedKeepsItsFiltersInStep()
        {
            InputData carsIn, dealersIn;
            EGQueryModel query = FilteredQuery(out carsIn, out dealersIn);
            EGQueryModel loaded = Catalog.Load(Catalog.Save(query), 8.1, carsIn, dealersIn);

            // The same rename is made on the original and on the loaded copy. The copy's HAVING
            // tree must see the new name and write the same code.
            query.GetCalculationFromAlias("Total").Alias = "Sum1";
            loaded.GetCalculationFromAlias("Total").Alias = "Sum1";

            Assert.True(loaded.HavingTree.IsCalculationUsed("Sum1"));
            Assert.Equal(query.GetSubmitString(true), loaded.GetSubmitString(true));
            // A second calculation cannot take an alias already in use: setting Sum1 throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => loaded.AddResultItem("1", "Other", "Other").calculation.Alias = "Sum1");
        }

        [Fact]
        public void OldProjectFilesAreConverted()
        {
            Catalog.NewServer();
            InputData carsIn = Catalog.Input("CARS");
            // Fresh ID strings for the three filters; the link elements refer to the filters by
            // these strings.
            string[] id = { Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
            // Arguments are the ID index, the link elements, the column and the condition text.
            // Make is typed Character and every other column Numeric.
            Func<int, string, string, string, string> filter = (n, links, column, text) =>
                "<Filter><ID>" + id[n] + "</ID>" + links + "<TableID>T1</TableID><ColumnName>" + column + "</ColumnName>"
                + "<ColumnType>" + (column == "Make" ? "Character" : "Numeric") + "</ColumnType>"
                + "<Expression><LHS_TYPE>LHS_STRING</LHS_TYPE><LHS_String>" + text + "</LHS_String></Expression></Filter>";
            // A version 3 file: result items as expressions, filters as linked nodes, prompts.
            string xml = "<Project><QueryModel><Server>Local</Server><OutputLibrary>WORK</OutputLibrary><OutputMember>OLD</OutputMember>"
                + "<InputTables><Table><ID>T1</ID><Alias>t1</Alias><DataID>" + carsIn.ID + "</DataID></Table></InputTables>"
                + "<ResultItems><ResultItem><TableID>T1</TableID><Expression><LHS_TYPE>LHS_COLUMN</LHS_TYPE>"
                + "<LHS_String>t1.Make</LHS_String></Expression></ResultItem>"
                + "<ResultItem><Alias>Total</Alias><IsComputed>True</IsComputed><Expression><LHS_TYPE>LHS_STRING</LHS_TYPE>"
                + "<LHS_String>SUM(t1.Price)</LHS_String></Expression></ResultItem></ResultItems>"
                + "<WhereFilters><FilterRoot>" + id[0] + "</FilterRoot>"
                + filter(0, "<RightAnd>" + id[1] + "</RightAnd>", "Make", "t1.Make = 'Volvo'")
                + filter(1, "<OrChild>" + id[2] + "</OrChild>", "Price", "t1.Price &gt; 30000")
                + filter(2, string.Empty, "Price", "t1.Price BETWEEN 10000 AND 18000") + "</WhereFilters>"
                + "<Parameters><Parameter><Name>min price</Name><Default>.</Default><DataWidth>8</DataWidth>"
                + "<ParameterType>CSQLPARM_PARAMTYPE_NUMBER</ParameterType><QuoteStyle>CSQLPARM_QUOTESTYLE_NUMBER</QuoteStyle>"
                + "</Parameter></Parameters></QueryModel></Project>";

            // Filter 0 links RightAnd to 1 and filter 1 links OrChild to 2, which gives Make AND
            // (Price > 30000 OR Price BETWEEN ...).
            EGQueryModel v3 = Catalog.Load(xml, 3.0, carsIn);

            Assert.False(v3.HasSerializationError, v3.SerializationErrors);
            Assert.Contains("SELECT t1.Make, " + Environment.NewLine + "          /* Total */" + Environment.NewLine
                + "            (SUM(t1.Price)) AS Total" + Environment.NewLine + "      FROM SALES.CARS t1" + Environment.NewLine
                + "      WHERE t1.Make = 'Volvo' AND (t1.Price > 30000 OR t1.Price BETWEEN 10000 AND 18000);", v3.GetSubmitString(true));
            // The computed SUM item comes back as an AGGREGATE tied to the only table, though its
            // XML named no table.
            ResultItem total = v3.GetResultItemList()[1];
            Assert.Equal(ResultItem.ResultItemType.AGGREGATE, total.RIType);
            Assert.Same(v3.GetTableList()[0], total.table);
            QueryModelParameter prompt = v3.OldParameterList.GetParameterItems().Single();
            // The prompt name "min price" becomes min_price, the prompt text keeps the space, and
            // the default "." is read as empty.
            Assert.Equal("min_price", prompt.ParameterName);
            Assert.Equal("min price", prompt.ParameterPrompt);
            Assert.Equal(string.Empty, prompt.ParameterDefault);
            Assert.Equal(CSQLPARM_PARAMTYPES.CSQLPARM_PARAMTYPE_NUMBER, prompt.ParameterType);
            Assert.Equal(8, prompt.ParameterDataWidth);
            // A version 3 file without AutoGenGroupBy loads with SELECTED_ITEMS grouping and
            // automatic GROUP BY off.
            Assert.Equal(QUERY_GROUP_STYLE.SELECTED_ITEMS, v3.GroupStyle);
            Assert.False(v3.AutoGenerateGroupBy);

            // From version 4 on the Parameters element is not read, and a 4.1 file counts as
            // migrated when it does not say otherwise.
            EGQueryModel v41 = Catalog.Load(xml.Replace("<Server>", "<AutoGenGroupBy>True</AutoGenGroupBy><Server>"), 4.1, carsIn);
            Assert.Null(v41.OldParameterList);
            Assert.True(v41.MigratedFrom41);
            // The AutoGenGroupBy element inserted before Server is read here and turns automatic
            // grouping on.
            Assert.True(v41.AutoGenerateGroupBy);
        }

        [Fact]
        public void DistinctValuesAndRowCountComeFromTheTable()
        {
            Table cars;
            Catalog.CarsQuery(out cars);
            // A blank is missing like the null, and a lower-case value sorts after upper case.
            LibraryMember carsTable = Library.GetLibrary(Catalog.Local, "SALES").GetMember("CARS");
            carsTable.AddRow(" ", 32000, null);
            carsTable.AddRow("audi", 17900, null);
            Func<string, string> values = column =>
            {
                // Each value is printed as display|formatted|raw. For Make the missing value
                // prints as empty fields, and for Sold as '.'.
                cars.GetColumnInfo(column);
                return string.Join(" ; ", cars.GetDistinctValues(column, -1, -1).Select(v => v.DisplayValue + "|" + v.FormattedValue + "|" + v.RawValue));
            };

            // Six rows: the four the catalog table already held plus the two added above.
            Assert.Equal(6, cars.RowCount);
            Assert.Equal("$20.", cars.GetColumnInfo("Make").OtherFormatName);
            // Four distinct makes: the missing value first, then the upper-case names, then the
            // lower-case one. The count below agrees.
            Assert.Equal("|| ; Saab|Saab|Saab ; Volvo|Volvo|Volvo ; audi|audi|audi", values("Make"));
            Assert.Equal("17900|17900|17900 ; 21000|21000|21000 ; 28500|28500|28500 ; 32000|32000|32000", values("Price"));
            // For dates the raw value is the stored number, while the display and formatted text
            // use DATE9.
            Assert.Equal(".|.|. ; 20NOV2023|20NOV2023|23334 ; 15MAR2024|15MAR2024|23450 ; 02MAY2024|02MAY2024|23498", values("Sold"));
            Assert.Equal(4, cars.GetDistinctValueCount("Make", false));
        }

        [Fact]
        public void DistinctValuesFromAPositionAndUnderARowLimit()
        {
            Table cars;
            Catalog.CarsQuery(out cars);
            cars.GetColumnInfo("Make");
            cars.GetColumnInfo("Price");
            Func<QMColumnValue[], string> text = v => string.Join(" ; ", v.Select(x => x.DisplayValue));

            // Nothing fetched yet, and part of the range fetched already.
            Assert.Equal("Saab ; Volvo", text(cars.GetDistinctValues("Make", 1, 2, -1)));
            // The three-argument form takes a count from the start: the two lowest prices.
            Assert.Equal("17900 ; 21000", text(cars.GetDistinctValues("Price", 2, -1)));
            // Position 1 with count 3 overlaps the two values already fetched and goes on to the
            // last price.
            Assert.Equal("21000 ; 28500 ; 32000", text(cars.GetDistinctValues("Price", 1, 3, -1)));

            // A row limit reads only the first rows of the table (15MAR2024 and 02MAY2024).
            Catalog.CarsQuery(out cars);
            cars.GetColumnInfo("Sold");
            // Count 10 asks for more than exists, but a row limit of 2 reads only two rows, so
            // only their two dates come back, in sorted order.
            Assert.Equal("15MAR2024 ; 02MAY2024", text(cars.GetDistinctValues("Sold", 10, 2)));
        }

        /// <summary>
        /// CARS2024 has the columns of CARS in another order, and Maker beside Make.
        /// </summary>
        private static InputData AddCars2024()
        {
            // Make is kept with the label Maker, and Maker is a second character column. Make
            // filters can therefore be pointed at Maker, and every CARS column is still present.
            Library.GetLibrary(Catalog.Local, "SALES").AddTable("CARS2024",
                new TableColumn("Sold", "Date sold", ColumnType.Date, 8, "DATE9."),
                new TableColumn("Maker", "Maker", ColumnType.Character, 20, "$20."),
                new TableColumn("Make", "Maker", ColumnType.Character, 20, "$20."),
                new TableColumn("Price", "List price", ColumnType.Numeric, 8, "BEST12."));
            return Catalog.Input("CARS2024");
        }

        [Fact]
        public void ChangedInputDataIsReadInEachForm()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            InputData carsIn = (InputData)cars.InputData;
            InputData cars2024 = AddCars2024();
            query.AddResultItem(cars, "Make", string.Empty, 0);
            query.SetOutputLocation("WORK", "X");
            // Picks the single line containing FROM; with one table and nothing after it, the line
            // ends in a semicolon.
            Func<string> from = () => query.GetSubmitString(true).Split('\n').Single(l => l.Contains("FROM")).Trim();

            // The four calls name the table by its Table object, by position 0, by the InputData
            // for CARS, and by the ID of the data now in use. Each call swaps between CARS and
            // CARS2024, and DataID follows the last change.
            query.ChangeQueryTableInputData(cars, cars2024);
            Assert.Equal("FROM SALES.CARS2024 t1;", from());
            query.ChangeQueryTableInputData(0, carsIn);
            Assert.Equal("FROM SALES.CARS t1;", from());
            query.ChangeQueryTableInputData(Catalog.Input("CARS"), cars2024);
            Assert.Equal("FROM SALES.CARS2024 t1;", from());
            query.ChangeQueryTableInputData(cars2024.ID, carsIn);
            Assert.Equal("FROM SALES.CARS t1;", from());
            Assert.Equal(carsIn.ID, cars.DataID);
        }

        [Fact]
        public void NewLocationMustHoldTheUsedColumnsWithTheirTypes()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            Library sales = Library.GetLibrary(Catalog.Local, "SALES");
            sales.AddTable("PRICETEXT", new TableColumn("Make", "Maker", ColumnType.Character, 20, "$20."),
                new TableColumn("Price", "List price", ColumnType.Character, 8, "$8."),
                new TableColumn("Sold", "Date sold", ColumnType.Date, 8, "DATE9."));
            sales.AddTable("NOSOLD", new TableColumn("Make", "Maker", ColumnType.Character, 20, "$20."),
                new TableColumn("Price", "List price", ColumnType.Numeric, 8, "BEST12."));
            query.AddResultItem(cars, "Sold", string.Empty, 0);
            AddFilter(query.WhereTree, query.CreateNewFilter(query.WhereTree, cars.GetColumnInfo("Price")), ">", "20000", false);

            // CARS2024 holds Sold and a numeric Price, so it is accepted. PRICETEXT has Price as
            // character, which the numeric WHERE filter cannot use. NOSOLD lacks the Sold column
            // of the result item.
            Assert.True(query.IsNewLocationAcceptable(cars, AddCars2024()));
            Assert.False(query.IsNewLocationAcceptable(cars, Catalog.Input("PRICETEXT")));
            Assert.False(query.IsNewLocationAcceptable(cars, Catalog.Input("NOSOLD")));
        }

        [Fact]
        public void ReplacedColumnIsUsedByEveryPartOfTheQuery()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            Table dealers = query.AddTable(Catalog.Input("DEALERS"));
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_INNER, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            query.AddResultItem(cars, "Make", string.Empty, 0);
            query.AddResultItem("t1.Make || 'x'", "Tag", "Tag");
            AddSum(query, cars, "Price", "Total");
            query.GroupStyle = QUERY_GROUP_STYLE.SELECTED_ITEMS;
            query.AddGroupItem(cars.GetColumnInfo("Make"), 1);
            AddFilter(query.WhereTree, query.CreateNewFilter(query.WhereTree, cars.GetColumnInfo("Make")), "=", "Volvo", true);
            AddFilter(query.HavingTree, query.CreateNewFilter(query.HavingTree, cars.GetColumnInfo("Make")), "<>", "Saab", true);
            query.AddOrderItem(cars, "Make", 1, QM_SORTTYPE.SORTTYPE_ASCENDING);
            query.SetOutputLocation("WORK", "X");
            query.ChangeQueryTableInputData(cars, AddCars2024());
            // Maker exists only once the table reads CARS2024, so this lookup must come after the
            // change of input data.
            QMColumnInfo maker = cars.GetColumnInfo("Maker");

            // Each Replace call moves one part of the query from t1.Make to Maker and answers true
            // when it changed something.
            Assert.True(query.ReplaceWhereFilterColumn("t1", "Make", maker, true));
            Assert.True(query.ReplaceHavingFilterColumn("t1", "Make", maker, true));
            Assert.True(query.ReplaceJoinColumn("t1", "Make", maker, true));
            Assert.True(query.ReplaceOrderItemColumn("t1.Make", maker, true));
            Assert.True(query.ReplaceResultItemColumn("t1.Make", maker, true));
            // Tag changes, the later Total does not: the call still answers true.
            Assert.True(query.ReplaceCalculationColumn("t1", "Make", maker, true));
            Assert.True(query.ReplaceGroupItemColumn("t1", "Make", maker, true));

            string code = query.GetSubmitString(true);
            // The result item reads t1.Maker but keeps its old name as the alias, AS Make.
            Assert.Contains("SELECT t1.Maker AS Make,", code);
            Assert.Contains("(t1.Maker || 'x') AS Tag", code);
            Assert.Contains("FROM SALES.CARS2024 t1", code);
            Assert.Contains("INNER JOIN SALES.DEALERS t2 ON (t1.Maker = t2.Make)", code);
            Assert.Contains("WHERE t1.Maker = 'Volvo'", code);
            Assert.Contains("GROUP BY t1.Maker", code);
            Assert.Contains("HAVING t1.Maker <> 'Saab'", code);
            Assert.Contains("ORDER BY t1.Maker;", code);
        }

        [Fact]
        public void TableOnAnotherServerIsCopiedIntoWorkOfTheQueryServer()
        {
            Catalog.NewServer();
            // Two servers: CARS comes from the local one and DEALERS from Remote.
            Catalog.NewServer("Remote");
            EGQueryModel query = new EGQueryModel();
            Table cars = query.AddTable(Catalog.Input("CARS"));
            Table dealers = query.AddTable(Catalog.Input("DEALERS", "Remote"));
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_INNER, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            query.AddResultItem(dealers, "City", string.Empty, 0);
            query.SetOutputLocation("WORK", "X");

            // After the code is written, WORK on the local server holds DEALERS with its rows, and
            // the join reads WORK.DEALERS.
            string code = query.GetSubmitString(true);

            Assert.Equal(Catalog.Local, query.Server);
            Assert.Contains("INNER JOIN WORK.DEALERS t2 ON (t1.Make = t2.Make)", code);
            LibraryMember copy = Library.GetLibrary(Catalog.Local, "WORK").GetMember("DEALERS");
            Assert.Equal(new object[] { "Saab", "Trollhattan" }, copy.Rows[1]);

            // Another, password-protected source on that server is copied afresh under its own
            // name, which stays when the tables are resolved again.
            LibraryMember shops = Library.GetLibrary("Remote", "SALES").AddTable("SHOPS",
                new TableColumn("Make", "Maker", ColumnType.Character, 20, "$20."),
                new TableColumn("City", "City", ColumnType.Character, 30, "$30."));
            // NetworkCredential turns plain text into a SecureString. A member with a password is
            // referenced with a PW= option in the join.
            shops.Password = new NetworkCredential(string.Empty, "secret").SecurePassword;
            query.ChangeQueryTableInputData(dealers, Catalog.Input("SHOPS", "Remote"));
            Assert.Contains("INNER JOIN WORK.SHOPS (PW=", query.GetSubmitString(true));
            // The code is asked for again after the accessors are closed, and it must still name
            // WORK.SHOPS with its password option.
            query.CloseAllTableAccessors();
            Assert.Contains("INNER JOIN WORK.SHOPS (PW=", query.GetSubmitString(true));
        }
    }
}
