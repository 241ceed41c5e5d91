/*
 * Builds queries over the CARS catalog table and checks the filter text they produce. The tests
 * cover WHERE and HAVING trees joined by AND and OR links, date and prompt literals, recode CASE
 * expressions, filters read from the older linked-node XML, and filters kept in step when tables
 * or calculations are deleted or renamed. The private helpers make a filter node, set its operator
 * and hang right-hand-side items on it. The older-format helpers write Filter elements whose IDs
 * come from small integers, so link elements can point at them. Each test ends by reading
 * GetFilterString or GetSubmitString; the assertions show that GetFilterString(true) gives the
 * WHERE tree and GetFilterString(false) the HAVING tree.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.QueryModel;
using GARRETRA.Shared;
using GARRETRA.Shared.Parameters;
using GARRETRA.Shared.Query;
using Xunit;

namespace QueryModel.Tests
{
    public class FilterTests
    {
        // A filter as the query builder makes one: on a column, with one item per value.
        private static FilterNode Filter(EGQueryModel query, FilterTree tree, Table table, string column,
            string op, params string[] values)
        {
            // Each test passes the returned node to AddAnd itself, and the order of those calls
            // sets the order of the conditions in the written text.
            return WithValues(query.CreateNewFilter(tree, table.GetColumnInfo(column)), op, values);
        }

        /// <summary>
        /// Serves both column filters from Filter and calculation filters made straight from
        /// CreateNewFilter, so it works on any node the caller already has.
        /// </summary>
        private static FilterNode WithValues(FilterNode fn, string op, params string[] values)
        {
            fn.OperatorString = op;
            Values(fn, values);
            return fn;
        }

        // The values of fn (or of a recode condition when fn is null).
        private static FilterRightHandSide Values(FilterNode fn, params string[] values)
        {
            // A null fn is allowed. RecodeConditionsBecomeCaseWhen passes null and hands the
            // returned rhs to a Condition instead of a filter.
            FilterRightHandSide rhs = new FilterRightHandSide(fn);
            // One value keeps the default count. Two or more switch to rhsMultipleValue, which the
            // two-make IN filter in FiltersSurviveSaveAndLoad needs to be written as a
            // parenthesised list.
            if (values.Length > 1)
            {
                rhs.RightHandSideNumberOfValues = FilterRightHandSide.RHSNum.rhsMultipleValue;
            }
            foreach (string value in values)
            {
                // The item is kept in no local list. The rhs given to its constructor is the only
                // link, so the values reach fn (or the returned rhs) only that way.
                FilterRightHandSideItem item = new FilterRightHandSideItem(rhs);
                item.SetExpression(value);
                // Character values come out quoted. The numeric 20000 set the same way still comes
                // out bare in the assertions, so the column type has the last word.
                item.AddQuotes = true;
            }
            return rhs;
        }

        /// <summary>
        /// Unlike Values, sets an explicit RHSType and leaves AddQuotes at its default. It is used
        /// for a prompt reference or a calculation on the right side.
        /// </summary>
        private static FilterRightHandSideItem OnlyItem(FilterNode fn, string value, RHSType type)
        {
            FilterRightHandSide rhs = new FilterRightHandSide(fn);
            FilterRightHandSideItem item = new FilterRightHandSideItem(rhs);
            item.SetExpression(value);
            // The type decides how the item is written: DYNAMICPROMPT gives a prompt reference,
            // and CALCULATION gives (CALCULATED name), as the prompt and save tests assert.
            item.RightHandSideType = type;
            return item;
        }

        [Fact]
        public void WhereAndHavingFiltersGoIntoTheSubmitString()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            query.AddResultItem(cars, "Make", string.Empty, 0);
            ResultItem avg = query.AddResultItem(cars, "Price", string.Empty, 0);
            // With an aggregate among the items, the written code groups by the remaining plain
            // item, giving GROUP BY t1.Make.
            avg.MakeAggregate("AVG_OF_Price", "AVG_OF_Price", "AVG", ColumnType.Numeric);
            FilterNode make = Filter(query, query.WhereTree, cars, "Make", "=", "Volvo");
            query.WhereTree.AddAnd(make);
            query.WhereTree.AddAnd(Filter(query, query.WhereTree, cars, "Price", ">", "20000"));
            // NextSiblingLink is the link from make to the node added after it. Turning it from
            // the AND that AddAnd gave into OrLink yields "... OR t1.Price > 20000".
            make.NextSiblingLink.FilterLinkType = FilterLink.LinkType.OrLink;
            // The HAVING filter is built on the aggregate's calculation rather than a column, so
            // it is written as (CALCULATED AVG_OF_Price).
            query.HavingTree.AddAnd(WithValues(query.CreateNewFilter(query.HavingTree, avg.calculation), ">", "25000"));
            query.SetOutputLocation("WORK", "CAR_PRICES");

            string code = query.GetSubmitString(true);

            Assert.Contains("WHERE t1.Make = 'Volvo' OR t1.Price > 20000", code);
            Assert.Contains("GROUP BY t1.Make", code);
            Assert.Contains("HAVING (CALCULATED AVG_OF_Price) > 25000;", code);
        }

        [Fact]
        public void DatesBecomeDateValuesAndOnlyListedPromptsAreWrapped()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            ParameterList parameters = new ParameterList();
            parameters.ParametersCollection.Add(new ParameterWrapper("Start"));
            // The callback is how the query learns which prompts exist; only Start is listed.
            query.ParameterListCallback = () => parameters;
            // A yyyy-mm-dd value on a date column is written as a date literal, here '01MAR2024'd.
            query.WhereTree.AddAnd(Filter(query, query.WhereTree, cars, "Sold", ">=", "2024-03-01"));
            FilterNode listed = query.CreateNewFilter(query.WhereTree, cars.GetColumnInfo("Sold"));
            listed.OperatorString = ">=";
            OnlyItem(listed, "&Start", RHSType.DYNAMICPROMPT);
            query.WhereTree.AddAnd(listed);
            FilterNode unlisted = query.CreateNewFilter(query.WhereTree, cars.GetColumnInfo("Sold"));
            unlisted.OperatorString = "<=";
            // End is not in the parameter list, so it is written bare as &End, while the listed
            // &Start becomes "&Start"d.
            OnlyItem(unlisted, "&End", RHSType.DYNAMICPROMPT);
            query.WhereTree.AddAnd(unlisted);

            Assert.Equal("t1.Sold >= '01MAR2024'd AND t1.Sold >= \"&Start\"d AND t1.Sold <= &End",
                query.GetFilterString(true));
        }

        [Theory]
        [InlineData(ColumnType.Date, "DATE9.", "\"&p\"d")]
        [InlineData(ColumnType.Date, "DATETIME20.", "\"&p\"dt")]
        [InlineData(ColumnType.Time, "TIME8.", "\"&p\"t")]
        public void PromptBecomesALiteralOfTheColumnsKind(ColumnType type, string format, string literal)
        {
            // The format, not the column type alone, picks the suffix. DATE9. gives d and
            // DATETIME20. gives dt on the same Date type, while TIME8. on a Time column gives t.
            Catalog.NewServer().AddLibrary("EVT", "Events", "V9").AddTable("LOG",
                new TableColumn("At", "At", type, 8, format));
            EGQueryModel query = new EGQueryModel();
            Table log = query.AddTable(Catalog.Input("LOG", Catalog.Local, "EVT"));
            ParameterList parameters = new ParameterList();
            // The parameter is named P but the filter says &p, and the literal is still wrapped,
            // so the lookup in the list does not depend on case.
            parameters.ParametersCollection.Add(new ParameterWrapper("P"));
            query.ParameterListCallback = () => parameters;
            FilterNode fn = query.CreateNewFilter(query.WhereTree, log.GetColumnInfo("At"));
            fn.OperatorString = "=";
            OnlyItem(fn, "&p", RHSType.DYNAMICPROMPT);
            query.WhereTree.AddAnd(fn);

            Assert.Equal("t1.At = " + literal, query.GetFilterString(true));
        }

        [Fact]
        public void RecodeConditionsBecomeCaseWhen()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            QueryReplacement recode = new QueryReplacement(true, query);
            Condition volvo = new Condition("=", Values(null, "Volvo"));
            // Case-insensitive comparison wraps both sides of the first WHEN in UPCASE. The second
            // condition keeps the default and is compared as written.
            volvo.IsCaseSensitive = false;
            recode.AddReplacement(new Replacement(volvo, "Swedish", true));
            recode.AddReplacement(new Replacement(new Condition("IN", Values(null, "Fiat", "Saab")), "Other", true));
            // ThisValue together with ElseValue produces the ELSE 'Unknown' branch.
            recode.elseType = QueryReplacement.ElseType.ThisValue;
            recode.ElseValue = "Unknown";
            // The recode applies to t1.Make, which becomes the left side of each WHEN.
            Calculation origin = new Calculation("Origin", "Origin", recode, cars, "Make", query);
            query.AddCalculation(origin);
            query.AddResultItem(new ResultItem(origin, query));

            // The expected text has a trailing space after CASE and three-space indents, so any
            // layout change in the generated expression fails this assertion.
            Assert.Equal(string.Join(Environment.NewLine, "CASE ",
                "   WHEN UPCASE(t1.Make) = UPCASE('Volvo') THEN 'Swedish'",
                "   WHEN t1.Make IN ('Fiat', 'Saab') THEN 'Other'",
                "   ELSE 'Unknown'",
                "END"), origin.Expression);
        }

        // A Filter element of the older format: n numbers its ID, links holds its link elements,
        // text is the condition; tableId is left out when null.
        private static string OldFilter(string tableId, int n, string links, string text, string column)
        {
            // Placeholders are filled out of argument order: {1} is links, {2} the optional
            // TableID element, {3} the condition and {4} the column. For example, OldFilter(null,
            // 1, "", "x", "C") writes no TableID element at all.
            return string.Format("<Filter><ID>{0}</ID>{1}{2}<Expression><LHS_TYPE>LHS_STRING</LHS_TYPE>"
                + "<LHS_String>{3}</LHS_String></Expression><ColumnType>Character</ColumnType><ColumnName>{4}</ColumnName></Filter>",
                OldID(n), links, tableId == null ? string.Empty : "<TableID>" + tableId + "</TableID>", text, column);
        }

        private static string OldID(int n)
        {
            // The ID depends only on n, so OldID(2) inside a link element names the same filter as
            // the ID element of the filter built with n = 2.
            return new Guid(n, 0, 0, new byte[8]).ToString();
        }

        [Theory]
        [InlineData("OrChild 2|OrParent 1", "t1.Make = 'Volvo' OR t1.Make = 'Saab'")]
        [InlineData("RightAnd 2|LeftAnd 1 OrChild 3|OrParent 2", "t1.Make = 'Volvo' AND (t1.Make = 'Saab' OR t1.Make = 'Fiat')")]
        [InlineData("RightAnd 2 OrChild 3|LeftAnd 1|OrParent 1", "(t1.Make = 'Volvo' AND t1.Make = 'Saab') OR t1.Make = 'Fiat'")]
        public void OlderFilterFormatLoadsIntoTheWhereClause(string links, string where)
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            string[] makes = { "Volvo", "Saab", "Fiat" };
            // Each '|' entry is one filter: entry i gets ID i + 1 and makes[i]. Its words pair a
            // link element name with a target number, so "LeftAnd 1 OrChild 3" writes LeftAnd
            // pointing at filter 1 and OrChild at filter 3. The third case, "RightAnd 2 OrChild
            // 3|LeftAnd 1|OrParent 1", gives (first AND second) OR third.
            string[] nodes = links.Split('|');
            string filters = string.Empty;
            for (int i = 0; i < nodes.Length; i++)
            {
                string[] parts = nodes[i].Split(' ');
                string linkElements = string.Empty;
                // j + 1 < parts.Length stops at the last complete pair, so an entry with an odd
                // word count drops its trailing word.
                for (int j = 0; j + 1 < parts.Length; j += 2)
                {
                    linkElements += string.Format("<{0}>{1}</{0}>", parts[j], OldID(int.Parse(parts[j + 1])));
                }
                filters += OldFilter(cars.ID, i + 1, linkElements, "t1.Make = '" + makes[i] + "'", "Make");
            }
            // The chain replaces the saved query's empty WhereFilters element, with FilterRoot
            // naming filter 1 as the start.
            string xml = Catalog.Save(query).Replace("<WhereFilters />",
                "<WhereFilters><FilterRoot>" + OldID(1) + "</FilterRoot>" + filters + "</WhereFilters>");

            EGQueryModel loaded = Catalog.Load(xml, 3, cars.InputData);
            loaded.SetOutputLocation("WORK", "CARS_OUT");

            // SetOutputLocation above is set before submit code is asked for. The clause ends in a
            // semicolon here, as the expectation shows.
            Assert.Contains("WHERE " + where + ";", loaded.GetSubmitString(true));
            // An empty error text shows that every link was resolved, not only that some text came
            // out.
            Assert.Equal(string.Empty, loaded.SerializationErrors);
        }

        [Fact]
        public void OlderFilterOfNoKnownTableIsKeptAsText()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            // The first filter has no TableID, so its column Twice cannot be tied to a table and
            // its condition is kept as text. The XML reader turns &gt; back into >.
            string xml = Catalog.Save(query).Replace("<WhereFilters />", "<WhereFilters><FilterRoot>" + OldID(1) + "</FilterRoot>"
                + OldFilter(null, 1, "<RightAnd>" + OldID(2) + "</RightAnd>", "Twice &gt; 5", "Twice")
                + OldFilter(cars.ID, 2, "<LeftAnd>" + OldID(1) + "</LeftAnd>", "t1.Make = 'Volvo'", "Make")
                + "</WhereFilters>");

            Assert.Equal("Twice > 5 AND t1.Make = 'Volvo'", Catalog.Load(xml, 3, cars.InputData).GetFilterString(true));
        }

        [Theory]
        [InlineData("t1.Make &lt;&gt; 'Volvo'", "t1.Make <> 'Volvo'")]
        [InlineData("t1.Make in ('Volvo','Saab')", "t1.Make IN ('Volvo', 'Saab')")]
        [InlineData("t1.Make BETWEEN 'A'", null)]
        public void OlderFilterOperatorsAreReadInAnyCaseAndAnUnreadableFilterIsReported(string text, string where)
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            // With one filter and no links, the whole WHERE text is that one condition. Case one
            // keeps the encoded <>. Case two reads lower-case in and rewrites it as IN with a
            // space after the comma. Case three, BETWEEN without AND, cannot be read.
            string xml = Catalog.Save(query).Replace("<WhereFilters />", "<WhereFilters><FilterRoot>" + OldID(1) + "</FilterRoot>"
                + OldFilter(cars.ID, 1, string.Empty, text, "Make") + "</WhereFilters>");

            EGQueryModel loaded = Catalog.Load(xml, 3, cars.InputData);

            // A null expectation stands for the unreadable case: no filter text at all and the
            // error flag set.
            Assert.Equal(where ?? string.Empty, loaded.GetFilterString(true));
            Assert.Equal(where == null, loaded.HasSerializationError);
        }

        // Conditions of the older format, as their XML holds them.
        [Theory]
        [InlineData("LHS_COLUMN|Numeric|t1.Price|OPTYPE_GT|RHS_CONSTANT|30000||", "t1.Price > 30000")]
        [InlineData("LHS_COLUMN|Numeric|Price|OPTYPE_ISNULL|RHS_CONSTANT|||", "Price IS NULL ")]
        [InlineData("LHS_COLUMN|Numeric|t1.Price|OPTYPE_BETWEEN|RHS_COLUMN|t2.Low|t2.High|", "t1.Price BETWEEN t2.Low AND t2.High")]
        [InlineData("LHS_COLUMN|Numeric|t1.Price|OPTYPE_BETWEEN|RHS_CONSTANT|5|10|$8.", "t1.Price BETWEEN input(5, 8.) AND input(10, 8.)")]
        public void OlderConditionsWriteTheirWholeCondition(string parts, string sql)
        {
            // The eight fields fill the eight placeholders in order, and trailing empty fields
            // keep the count at eight, since Split keeps empty entries. p is passed as the whole
            // argument array, so it must hold eight entries.
            string[] p = parts.Split('|');
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(string.Format("<Expression><LHS_TYPE>{0}</LHS_TYPE><LHS_DMCOLGROUP>{1}</LHS_DMCOLGROUP><LHS_String>{2}</LHS_String>"
                + "<OutputType>{3}</OutputType><RHS_TYPE>{4}</RHS_TYPE><RHS_StringOne>{5}</RHS_StringOne><RHS_StringTwo>{6}</RHS_StringTwo>"
                + "<InFormat>{7}</InFormat></Expression>", p));

            // The cases show four results. ISNULL writes no right side and leaves a trailing
            // space. BETWEEN on columns joins them with AND. A $8. informat on constants wraps
            // each one as input(value, 8.), without the $.
            Assert.Equal(sql, new SQLExpression(doc.DocumentElement).GenerateSQL());
        }

        [Fact]
        public void FiltersSurviveSaveAndLoad()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            ResultItem avg = query.AddResultItem(cars, "Price", string.Empty, 0);
            avg.MakeAggregate("AVG_OF_Price", "AVG_OF_Price", "AVG", ColumnType.Numeric);
            ResultItem min = query.AddResultItem(cars, "Price", string.Empty, 0);
            min.MakeAggregate("MIN_OF_Price", "MIN_OF_Price", "MIN", ColumnType.Numeric);
            FilterNode make = Filter(query, query.WhereTree, cars, "Make", "IN", "Volvo", "Saab");
            FilterNode low = Filter(query, query.WhereTree, cars, "Price", ">", "20000");
            FilterNode high = Filter(query, query.WhereTree, cars, "Price", "<", "30000");
            query.WhereTree.AddAnd(make);
            query.WhereTree.AddAnd(low);
            query.WhereTree.AddAnd(high);
            make.NextSiblingLink.FilterLinkType = FilterLink.LinkType.OrLink;
            // CreateGroup puts low and high in parentheses as one group. With make's link turned
            // to OR, the result reads make OR (low AND high).
            query.WhereTree.CreateGroup(make, null, new ArrayList { low, high });
            FilterNode having = query.CreateNewFilter(query.HavingTree, avg.calculation);
            having.OperatorString = ">";
            // The right side is a calculation, so both sides of the HAVING condition are written
            // as (CALCULATED name).
            OnlyItem(having, "MIN_OF_Price", RHSType.CALCULATION);
            query.HavingTree.AddAnd(having);

            // Only the loaded copy is read afterwards, so the group, the OR link, the value list
            // and the calculation reference must all be carried by the saved XML.
            EGQueryModel loaded = Catalog.Load(Catalog.Save(query), 4.2, cars.InputData);

            Assert.Equal("t1.Make IN ('Volvo', 'Saab') OR (t1.Price > 20000 AND t1.Price < 30000)", loaded.GetFilterString(true));
            Assert.Equal("(CALCULATED AVG_OF_Price) > (CALCULATED MIN_OF_Price)", loaded.GetFilterString(false));
        }

        [Fact]
        public void DeleteWhereAndHavingFilterTakeOutThatFilter()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            FilterNode make = Filter(query, query.WhereTree, cars, "Make", "=", "Volvo");
            query.WhereTree.AddAnd(make);
            query.WhereTree.AddAnd(Filter(query, query.WhereTree, cars, "Price", ">", "20000"));
            FilterNode having = Filter(query, query.HavingTree, cars, "Price", "<", "30000");
            query.HavingTree.AddAnd(having);

            // A delete returns the node it removed. A second delete of the same node returns null,
            // showing it is gone.
            Assert.Same(make, query.DeleteWhereFilter(make));
            Assert.Same(having, query.DeleteHavingFilter(having));
            Assert.Null(query.DeleteWhereFilter(make));
            Assert.Equal("t1.Price > 20000", query.GetFilterString(true));
            // The HAVING tree held only one filter, so its text is empty.
            Assert.Equal(string.Empty, query.GetFilterString(false));
        }

        [Theory]
        [InlineData("t1")]
        [InlineData("")]
        public void DeletingATableOrCalculationRemovesItsFilters(string alias)
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            // The test runs with alias t1 and with an empty alias. cars.CodeName is used so each
            // case expects the name the table is actually written with.
            query.ChangeTableAlias(cars, alias);
            Calculation twice = query.AddResultItem(cars.CodeName + ".Price * 2", "Twice", "Twice").calculation;
            query.WhereTree.AddAnd(WithValues(query.CreateNewFilter(query.WhereTree, twice), ">", "40000"));
            query.WhereTree.AddAnd(Filter(query, query.WhereTree, cars, "Make", "=", "Volvo"));
            query.HavingTree.AddAnd(Filter(query, query.HavingTree, cars, "Price", ">", "20000"));

            // Deleting the calculation drops only the WHERE filter on it. Deleting the table then
            // clears what is left in both trees.
            query.DeleteCalculation(twice);
            Assert.Equal(cars.CodeName + ".Make = 'Volvo'", query.GetFilterString(true));
            query.DeleteTable(cars);
            Assert.Equal(string.Empty, query.GetFilterString(true));
            Assert.Equal(string.Empty, query.GetFilterString(false));
        }

        [Fact]
        public void RenamingATableOrCalculationRenamesItsFilters()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            Calculation twice = query.AddResultItem("t1.Price * 2", "Twice", "Twice").calculation;
            query.WhereTree.AddAnd(Filter(query, query.WhereTree, cars, "Make", "=", "Volvo"));
            query.HavingTree.AddAnd(WithValues(query.CreateNewFilter(query.HavingTree, twice), ">", "40000"));

            // With an empty alias the filter names the table as CARS; the new alias c then
            // replaces that.
            query.ChangeTableAlias(cars, string.Empty);
            Assert.Equal("CARS.Make = 'Volvo'", query.GetFilterString(true));
            query.ChangeTableAlias(cars, "c");
            Assert.Equal("c.Make = 'Volvo'", query.GetFilterString(true));
            // Setting the calculation's Alias renames the HAVING reference with no call on the
            // tree.
            twice.Alias = "Double";
            Assert.Equal("(CALCULATED Double) > 40000", query.GetFilterString(false));
        }
    }
}
