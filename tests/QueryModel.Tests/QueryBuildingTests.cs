/*
 * Builds queries through EGQueryModel and checks the PROC SQL-style code it writes, so every
 * assertion reads the generated text instead of inspecting the model's internals. Each test starts
 * from Catalog, which supplies the CARS query (alias t1) and further input tables such as DEALERS.
 * Tests then add result items, joins, calculations, group items and sort items in a fixed order,
 * because aliases, list positions and clause order follow that order. Code sets the output to
 * WORK.OUT and collapses white space, so expected strings can be written on one line.
 */
using System;
using System.Text.RegularExpressions;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.QueryModel;
using GARRETRA.EG.SDS.Model;
using GARRETRA.Shared;
using GARRETRA.Shared.Query;
using Xunit;

namespace QueryModel.Tests
{
    /// <summary>
    /// Tables, result columns, joins, computed columns, grouping and sorting, and the expression
    /// helpers, read from the code the query writes.
    /// </summary>
    public class QueryBuildingTests
    {
        /// <summary>
        /// The code that runs the query into WORK.OUT, with every run of white space made one
        /// space so that the line wrapping does not matter.
        /// </summary>
        private static string Code(EGQueryModel query)
        {
            // The output location has to be set before GetSubmitString is called; every expected
            // string in this class assumes the table WORK.OUT.
            query.SetOutputLocation("WORK", "OUT");
            // \s+ also matches CR and LF, so "t1.Make,\r\n t1.Sold" becomes "t1.Make, t1.Sold".
            return Regex.Replace(query.GetSubmitString(true), @"\s+", " ");
        }

        private static EGQueryModel CarsAndDealers(out Table cars, out Table dealers)
        {
            // Cars is added first and dealers second, which gives them the aliases t1 and t2 that
            // the expected strings use.
            EGQueryModel query = Catalog.CarsQuery(out cars);
            dealers = query.AddTable(Catalog.Input("DEALERS"));
            return query;
        }

        // ---- tables ----

        [Fact]
        public void TwoTablesGetDistinctAliasesAndTheirColumns()
        {
            Table cars, dealers;
            EGQueryModel query = CarsAndDealers(out cars, out dealers);

            // Aliases are numbered in the order the tables are added.
            Assert.Equal(new[] { "t1", "t2" }, new[] { cars.Alias, dealers.Alias });
            Assert.Equal(2, query.GetTableCount());
            Assert.Same(dealers, query.GetTable(dealers.ID));
            Assert.Equal(new[] { cars, dealers }, query.GetTableList());
            Assert.Equal(3, cars.ColumnCount);
            Assert.Equal(new[] { "Make", "Price", "Sold" }, Array.ConvertAll(cars.GetColumnInfoList(), c => c.Name));
            Assert.Equal(new[] { "Make", "City" }, Array.ConvertAll(dealers.GetColumnInfoList(), c => c.Name));
            // Sold is the only date column, so tests that join on it use a different column type
            // from Make and Price.
            Assert.Equal(ColumnType.Date, cars.GetColumnInfo("Sold").ColGroup);
        }

        [Fact]
        public void ChangeTableAliasRefusesAUsedOrOverlongAliasAndRenamesTheReferences()
        {
            Table cars, dealers;
            EGQueryModel query = CarsAndDealers(out cars, out dealers);
            query.AddResultItem(dealers, "City", string.Empty, 0);
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_INNER, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);

            // "T1" is refused even though the existing alias is "t1", so the uniqueness check
            // ignores case.
            Assert.Throws<ArgumentException>(() => query.ChangeTableAlias(dealers, "T1"));
            Assert.Throws<ArgumentException>(() => query.ChangeTableAlias(dealers, new string('d', 33)));
            // A refused rename leaves the old alias in place.
            Assert.Equal("t2", dealers.Alias);

            query.ChangeTableAlias(dealers, new string('d', 32));
            // After two renames, both the result column and the join condition show D, so
            // references follow the table's current alias.
            query.ChangeTableAlias(dealers, "D");
            // With only two tables and one inner join, the join is still written as INNER JOIN ...
            // ON.
            Assert.Contains("SELECT D.City FROM SALES.CARS t1 INNER JOIN SALES.DEALERS D ON (t1.Make = D.Make);", Code(query));
        }

        [Fact]
        public void DeleteTableDropsTheResultItemsJoinsAndSortItemsThatUseIt()
        {
            Table cars, dealers;
            EGQueryModel query = CarsAndDealers(out cars, out dealers);
            query.AddResultItem(cars, "Make", string.Empty, 0);
            query.AddResultItem(dealers, "City", string.Empty, 0);
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_OUTERLEFT, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            query.AddOrderItem(dealers, "City", 1, QM_SORTTYPE.SORTTYPE_ASCENDING);
            query.AddOrderItem(cars, "Price", 2, QM_SORTTYPE.SORTTYPE_DESCENDING);

            // Deleting dealers removes the City result item, the join and the City sort item, and
            // keeps the items that use only cars.
            query.DeleteTable(dealers);

            Assert.Equal(new[] { cars }, query.GetTableList());
            Assert.Empty(query.GetJoinList());
            Assert.Single(query.GetResultItemList());
            Assert.Single(query.GetOrderItems());
            // The remaining Price sort item is written even though Price is not in the SELECT
            // list.
            Assert.Contains("SELECT t1.Make FROM SALES.CARS t1 ORDER BY t1.Price DESC;", Code(query));
        }

        [Fact]
        public void AddTableRefusesATablePastTheLimit()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            // Each DEALERS table gets the next alias, so the 256th table ends up as t256.
            while (query.GetTableCount() < EGQueryModel.MAX_TABLES)
            {
                query.AddTable(Catalog.Input("DEALERS"));
            }

            Assert.Equal("t256", query.GetTableList()[255].Alias);
            QueryModelException e = Assert.Throws<QueryModelException>(() => query.AddTable(Catalog.Input("DEALERS")));
            Assert.Equal(QueryModelExceptionType.Too_Many_Tables, e.Type);
            // The refused add leaves the table count unchanged.
            Assert.Equal(256, query.GetTableCount());
        }

        // ---- result columns ----

        [Fact]
        public void SelectListsColumnsOfBothTablesAnExpressionLabelsFormatsAndASum()
        {
            Table cars, dealers;
            EGQueryModel query = CarsAndDealers(out cars, out dealers);
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_INNER, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            query.AddResultItem(cars, "Make", string.Empty, 0);
            // The third argument is the format, which comes out as FORMAT=$15.
            ResultItem city = query.AddResultItem(dealers, "City", "$15.", 0);
            // The test sets the label and the LabelModified flag together, and the code then shows
            // LABEL="Town".
            city.Label = "Town";
            city.LabelModified = true;
            // Make is already taken by t1.Make, so the second Make column gets Make1 and needs an
            // AS clause; the next free name after that is Make2.
            ResultItem make2 = query.AddResultItem(dealers, "Make", string.Empty, 0);
            // An expression item carries its own calculation, which is also added to
            // query.Calculations.
            ResultItem twice = query.AddResultItem("t1.Price * 2", "Twice", "Twice");
            // The SUM item's alias is built as SUM_OF_ plus the column name, and the code gives it
            // FORMAT=BEST12.
            ResultItem sum = query.AddAggregationToResultSet(cars.GetColumnInfo("Price"), "SUM");
            // Turning off duplicate rows makes the code say SELECT DISTINCT.
            query.AllowDuplicateRows = false;

            Assert.Equal("Make1", make2.Alias);
            Assert.Equal("Make2", query.GetNextResultItemAlias("Make"));
            Assert.Equal(ResultItem.ResultItemType.AGGREGATE, sum.RIType);
            Assert.Equal("SUM_OF_Price", sum.Alias);
            Assert.Contains(twice.calculation, query.Calculations);
            Assert.Contains(sum.calculation, query.Calculations);
            string code = Code(query);
            Assert.Contains("SELECT DISTINCT t1.Make, t2.City FORMAT=$15. LABEL=\"Town\", t2.Make AS Make1, " +
                "/* Twice */ (t1.Price * 2) AS Twice, " +
                "/* " + sum.Alias + " */ (SUM(t1.Price)) FORMAT=BEST12. AS " + sum.Alias + " FROM", code);
            // Because of the SUM, GROUP BY lists every item that is not an aggregate, and a
            // computed item is written as (CALCULATED name).
            Assert.Contains("GROUP BY t1.Make, t2.City, t2.Make, (CALCULATED Twice);", code);
        }

        [Fact]
        public void ResultAliasesStayUniqueAndDeleteResultItemFreesTheAlias()
        {
            Table cars, dealers;
            EGQueryModel query = CarsAndDealers(out cars, out dealers);
            ResultItem price = query.AddResultItem(cars, "Price", string.Empty, 0);
            ResultItem make = query.AddResultItem(dealers, "Make", string.Empty, 0);

            // "price" clashes with the Price item when case is ignored, so the setter stores
            // price1 instead.
            make.Alias = "price";
            Assert.Equal("price1", make.Alias);

            string alias = "Price";
            bool conflict;
            // The proposed alias is rewritten through ref to Price1, and conflict reports that a
            // change was needed.
            Assert.True(query.CheckForUniqueResultItemAlias(make, ref alias, out conflict));
            Assert.Equal("Price1", alias);
            Assert.True(conflict);
            Assert.False(query.IsAliasUnique(make, "PRICE"));

            // Once Price is deleted, the name is free again and the check returns it unchanged.
            query.DeleteResultItem(price);
            alias = "Price";
            query.CheckForUniqueResultItemAlias(make, ref alias, out conflict);
            Assert.Equal("Price", alias);
            Assert.False(conflict);
            // The alias price1 set earlier stays as it is; freeing Price does not rename it.
            Assert.Contains("SELECT t2.Make AS price1 FROM", Code(query));
        }

        [Fact]
        public void ItemsTakenOutLastGoBackAtTheEnd()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            query.AddResultItem(cars, "Make", string.Empty, 0);
            ResultItem price = query.AddResultItem(cars, "Price", string.Empty, 0);
            query.AddOrderItem(cars, "Make", 1, QM_SORTTYPE.SORTTYPE_ASCENDING);
            OrderItem byPrice = query.AddOrderItem(cars, "Price", 2, QM_SORTTYPE.SORTTYPE_DESCENDING);

            // Removing price leaves a one-item list, so inserting at index 1 appends it and
            // restores the original order; the same applies to the sort item.
            query.InternalRemoveResultItem(price);
            query.InternalInsertResultItem(1, price);
            query.InternalRemoveOrderItem(byPrice);
            query.InternalInsertOrderItem(1, byPrice);

            Assert.Contains("SELECT t1.Make, t1.Price FROM SALES.CARS t1 ORDER BY t1.Make, t1.Price DESC;", Code(query));
        }

        // ---- joins ----

        [Fact]
        public void JoinsOfEachTypeComeOutInOrderAndMoveAndDeleteChangeTheFromClause()
        {
            Table cars, dealers;
            EGQueryModel query = CarsAndDealers(out cars, out dealers);
            Table cars2 = query.AddTable(Catalog.Input("CARS"));
            Table dealers2 = query.AddTable(Catalog.Input("DEALERS"));
            query.AddResultItem(cars, "Make", string.Empty, 0);
            Join left = query.AddJoin(cars, dealers, QM_JOINTYPE.JT_OUTERLEFT, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            // JOINOP_GT is written as > in the ON condition.
            Join inner = query.AddJoin(cars, cars2, QM_JOINTYPE.JT_INNER, "Price", "Price", QM_JOINOP.JOINOP_GT);
            Join right = query.AddJoin(cars2, dealers2, QM_JOINTYPE.JT_OUTERRIGHT, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);

            Assert.Contains("FROM SALES.CARS t1 LEFT JOIN SALES.DEALERS t2 ON (t1.Make = t2.Make) " +
                "INNER JOIN SALES.CARS t3 ON (t1.Price > t3.Price) RIGHT JOIN SALES.DEALERS t4 ON (t3.Make = t4.Make);", Code(query));

            // Index 0 moves the inner join to the front, and the FROM clause is written in the new
            // list order.
            query.MoveJoinItem(inner, 0);
            Assert.Equal(new[] { inner, left, right }, query.GetJoinList());
            Assert.Contains("FROM SALES.CARS t1 INNER JOIN SALES.CARS t3 ON (t1.Price > t3.Price) " +
                "LEFT JOIN SALES.DEALERS t2 ON (t1.Make = t2.Make) RIGHT JOIN", Code(query));

            query.DeleteJoin(right);
            // JOINOP_NOTEQUAL is written as ^=, and JT_FULL as FULL JOIN.
            Join full = query.AddJoin(dealers, dealers2, QM_JOINTYPE.JT_FULL, "City", "City", QM_JOINOP.JOINOP_NOTEQUAL);
            Assert.Contains("LEFT JOIN SALES.DEALERS t2 ON (t1.Make = t2.Make) FULL JOIN SALES.DEALERS t4 ON (t2.City ^= t4.City);", Code(query));
            // The condition of the deleted join no longer appears.
            Assert.DoesNotContain("t3.Make = t4.Make", Code(query));
        }

        [Fact]
        public void AJoinBetweenTwoJoinGroupsNestsTheSecondGroupOnce()
        {
            Table cars, dealers;
            EGQueryModel query = CarsAndDealers(out cars, out dealers);
            Table cars2 = query.AddTable(Catalog.Input("CARS"));
            Table dealers2 = query.AddTable(Catalog.Input("DEALERS"));
            query.AddResultItem(cars, "Make", string.Empty, 0);
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_OUTERLEFT, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            query.AddJoin(cars2, dealers2, QM_JOINTYPE.JT_OUTERLEFT, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            // This full join links the t1/t2 group to the separate t3/t4 group, so the t3/t4 group
            // is wrapped in parentheses as the right side.
            query.AddJoin(dealers, cars2, QM_JOINTYPE.JT_FULL, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            // Joins to tables of the merged group: t4 was in the second group.
            query.AddJoin(dealers2, cars, QM_JOINTYPE.JT_OUTERLEFT, "City", "Make", QM_JOINOP.JOINOP_EQUAL);

            // The t4-to-t1 join does not add a second join. Its condition is ANDed onto the FULL
            // JOIN's ON, and the nested group appears only once.
            string from = "FROM SALES.CARS t1 LEFT JOIN SALES.DEALERS t2 ON (t1.Make = t2.Make) " +
                "FULL JOIN (SALES.CARS t3 LEFT JOIN SALES.DEALERS t4 ON (t3.Make = t4.Make)) ON (t2.Make = t3.Make) " +
                "AND (t4.City = t1.Make);";
            Assert.Contains(from, Code(query));
            // The subquery text has the same FROM clause but no closing semicolon, so one is
            // appended before comparing.
            Assert.Contains(from, Regex.Replace(query.GetSelectStatementForSubquery(new System.Collections.Generic.List<Table>()), @"\s+", " ") + ";");
        }

        [Fact]
        public void MoveJoinItemToTheCountPutsTheJoinLast()
        {
            Table cars, dealers;
            EGQueryModel query = CarsAndDealers(out cars, out dealers);
            Table cars2 = query.AddTable(Catalog.Input("CARS"));
            Join first = query.AddJoin(cars, dealers, QM_JOINTYPE.JT_OUTERLEFT, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            Join second = query.AddJoin(cars, cars2, QM_JOINTYPE.JT_INNER, "Sold", "Sold", QM_JOINOP.JOINOP_EQUAL);

            // Index 2 equals the join count, which moves the join to the end; index 3 is past the
            // end and throws.
            query.MoveJoinItem(first, 2);

            Assert.Equal(new[] { second, first }, query.GetJoinList());
            Assert.Throws<ArgumentException>(() => query.MoveJoinItem(first, 3));
        }

        [Fact]
        public void OnlyInnerJoinsListTheTablesAndPutTheConditionsInWhere()
        {
            Table cars, dealers;
            EGQueryModel query = CarsAndDealers(out cars, out dealers);
            Table cars2 = query.AddTable(Catalog.Input("CARS"));
            query.AddResultItem(cars, "Make", string.Empty, 0);
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_INNER, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            query.AddJoin(dealers, cars2, QM_JOINTYPE.JT_INNER, "Make", "Make", QM_JOINOP.JOINOP_SOUNDS);

            // When every join is inner, the tables are listed with commas and all conditions are
            // ANDed in one WHERE. JOINOP_SOUNDS is written as =*.
            Assert.Contains("FROM SALES.CARS t1, SALES.DEALERS t2, SALES.CARS t3 WHERE (t1.Make = t2.Make AND t2.Make =* t3.Make);", Code(query));
        }

        [Fact]
        public void QueryContainsHeterogeneousJoinWhenTheTablesEnginesDiffer()
        {
            // The extra library ORA uses the ORACLE engine, so a table taken from it comes from a
            // different engine than the SALES tables.
            Server server = Catalog.NewServer();
            server.AddLibrary("ORA", "Ora", "ORACLE").AddTable("DEALERS",
                new TableColumn("Make", "Maker", ColumnType.Character, 20, "$20."));
            EGQueryModel query = new EGQueryModel();
            Table cars = query.AddTable(Catalog.Input("CARS"));
            Table dealers = query.AddTable(Catalog.Input("DEALERS"));
            query.AddResultItem(cars, "Make", string.Empty, 0);
            query.AddJoin(cars, dealers, QM_JOINTYPE.JT_INNER, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            // The generated text is discarded here; the code is generated before
            // QueryContainsHeterogeneousJoin is asked.
            Code(query);
            Assert.False(query.QueryContainsHeterogeneousJoin());

            // The extra arguments select DEALERS from the ORA library, which shows up as
            // ORA.DEALERS t3.
            Table oracle = query.AddTable(Catalog.Input("DEALERS", Catalog.Local, "ORA"));
            query.AddJoin(cars, oracle, QM_JOINTYPE.JT_INNER, "Make", "Make", QM_JOINOP.JOINOP_EQUAL);
            Assert.Contains("ORA.DEALERS t3", Code(query));
            Assert.True(query.QueryContainsHeterogeneousJoin());
        }

        // ---- computed columns ----

        [Fact]
        public void ExpressionAggregateAndRecodeCalculationsComeOutInTheSelect()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            // The recode turns into a CASE expression, with one WHEN for each replacement in the
            // order they are added.
            QueryReplacement recode = new QueryReplacement(true, query);
            // A single value becomes WHEN 'Volvo' = t1.Make.
            recode.AddReplacement(new Replacement("Volvo", "Swedish", true));
            // A from/to pair becomes a range test: t1.Make >= 'A' AND t1.Make <= 'M'.
            recode.AddReplacement(new Replacement("A", "M", "Early", true));
            FilterRightHandSide rhs = new FilterRightHandSide((FilterNode)null);
            FilterRightHandSideItem value = new FilterRightHandSideItem(rhs);
            // With AddQuotes set, the right-hand value T is written quoted, giving the condition
            // t1.Make > 'T'.
            value.SetExpression("T");
            value.AddQuotes = true;
            recode.AddReplacement(new Replacement(new Condition(">", rhs), "Late", true));
            // ThisValue makes the ELSE branch the given value, written as ELSE 'Other'.
            recode.elseType = QueryReplacement.ElseType.ThisValue;
            recode.ElseValue = "Other";
            Calculation brand = new Calculation("Brand", "Brand", recode, cars, "Make", query);
            query.AddCalculation(brand);
            query.AddResultItem(new ResultItem(brand, query));
            query.AddResultItem("t1.Price / 1000", "Thousands", "Thousands");
            Calculation top = query.AddResultItem("t1.Price", "Top", "Top").calculation;
            // MakeAggregate turns the Top calculation into MAX(t1.Price); NDISTINCT on the next
            // line is written as N(DISTINCT(...)).
            top.MakeAggregate("MAX", "t1.Price");
            query.AddResultItem("t1.Make", "Makers", "Makers").calculation.MakeAggregate("NDISTINCT", "t1.Make");

            // Only the two non-aggregate calculations, Brand and Thousands, go into GROUP BY.
            Assert.Contains("SELECT /* Brand */ (CASE WHEN 'Volvo' = t1.Make THEN 'Swedish' " +
                "WHEN t1.Make >= 'A' AND t1.Make <= 'M' THEN 'Early' WHEN t1.Make > 'T' THEN 'Late' " +
                "ELSE 'Other' END) AS Brand, /* Thousands */ (t1.Price / 1000) AS Thousands, " +
                "/* Top */ (MAX(t1.Price)) AS Top, /* Makers */ (N(DISTINCT(t1.Make))) AS Makers FROM SALES.CARS t1 " +
                "GROUP BY (CALCULATED Brand), (CALCULATED Thousands);", Code(query));
        }

        [Fact]
        public void CalculationNamesAreMadeUnique()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            Calculation first = query.AddResultItem("t1.Price / 2", "Ratio", "Ratio").calculation;
            Calculation second = query.AddResultItem("t1.Price / 3", "Other", "Other").calculation;

            // "RATIO" clashes with Ratio when case is ignored; the suffix is added to the caller's
            // spelling, giving RATIO1.
            string name = "RATIO";
            bool conflict;
            Assert.True(query.CheckForUniqueCalculationName(second, ref name, out conflict));
            Assert.Equal("RATIO1", name);
            Assert.True(conflict);
            // Checking a calculation's own name reports no conflict, so an item is not compared
            // with itself.
            name = "Ratio";
            query.CheckForUniqueCalculationName(first, ref name, out conflict);
            Assert.Equal("Ratio", name);
            Assert.False(conflict);

            // The next free name after Ratio is Ratio1, and an unused name such as Sum comes back
            // unchanged.
            Assert.Equal("Ratio1", query.GetNextCalculationName("Ratio"));
            Assert.Equal("Sum", query.GetNextCalculationName("Sum"));
        }

        [Fact]
        public void DeleteCalculationDropsTheItemsThatUseIt()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            ResultItem make = query.AddResultItem(cars, "Make", string.Empty, 0);
            Calculation half = query.AddResultItem("t1.Price / 2", "Half", "Half").calculation;
            // A sort item on a calculation is written by its alias, Half DESC.
            query.AddOrderItem(new OrderItem(half, 1, QM_SORTTYPE.SORTTYPE_DESCENDING, query));
            // Turning off automatic grouping and choosing SELECTED_ITEMS makes GROUP BY list only
            // the group items added by hand.
            query.AutoGenerateGroupBy = false;
            query.GroupStyle = QUERY_GROUP_STYLE.SELECTED_ITEMS;
            query.AddGroupItem(make, 1);
            query.AddGroupItem(query.GetResultItemFromCalculation(half), 2);
            Assert.Contains("GROUP BY t1.Make, (CALCULATED Half) ORDER BY Half DESC;", Code(query));
            Assert.True(query.IsCalculationUsed(half));

            // Deleting the calculation also removes its result item, its sort item and its group
            // item.
            query.DeleteCalculation(half);

            Assert.False(query.IsCalculationUsed(half));
            // Once the last calculation is gone, Calculations is null, not an empty list.
            Assert.Null(query.Calculations);
            Assert.Empty(query.GetOrderItems());
            Assert.Single(query.GetGroupItems());
            Assert.Contains("SELECT t1.Make FROM SALES.CARS t1 GROUP BY t1.Make;", Code(query));
        }

        // ---- grouping and sorting ----

        [Fact]
        public void AnAggregateGroupsByTheOtherColumnsAndOrderByFollowsTheSortItems()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            ResultItem make = query.AddResultItem(cars, "Make", string.Empty, 0);
            ResultItem sold = query.AddResultItem(cars, "Sold", string.Empty, 0);
            query.AddResultItem("t1.Price / 2", "Half", "Half");
            // With no aggregate in the SELECT list, no GROUP BY is written.
            Assert.DoesNotContain("GROUP BY", Code(query));

            // Adding an aggregate makes the other items grouped automatically, in SELECT order.
            ResultItem avg = query.AddAggregationToResultSet(cars.GetColumnInfo("Price"), "AVG");
            OrderItem byMake = query.AddOrderItem(cars, "Make", 1, QM_SORTTYPE.SORTTYPE_ASCENDING);
            query.AddOrderItem(cars, "Sold", 2, QM_SORTTYPE.SORTTYPE_DESCENDING);
            Assert.Contains("(AVG(t1.Price)) FORMAT=BEST12. AS " + avg.Alias + " FROM SALES.CARS t1 " +
                "GROUP BY t1.Make, t1.Sold, (CALCULATED Half) ORDER BY t1.Make, t1.Sold DESC;", Code(query));

            // With AutoGroupComputed off, the computed Half column no longer appears in GROUP BY.
            query.AutoGroupComputed = false;
            query.DeleteOrderItem(byMake);
            Assert.Contains("GROUP BY t1.Make, t1.Sold ORDER BY t1.Sold DESC;", Code(query));

            query.AutoGenerateGroupBy = false;
            query.GroupStyle = QUERY_GROUP_STYLE.SELECTED_ITEMS;
            GroupItem bySold = query.AddGroupItem(sold, 1);
            // Both group items are added at position 1, and the later one ends up first, so Make
            // comes before Sold.
            query.AddGroupItem(make, 1);
            // GetGroupByString is not normalized, so its raw line break shows here.
            Assert.Equal("t1.Make,\r\n t1.Sold", query.GetGroupByString());
            query.DeleteGroupItem(bySold);
            Assert.Contains("GROUP BY t1.Make ORDER BY", Code(query));
        }

        // ---- expression helpers ----

        [Theory]
        [InlineData("SUM(t1.Price)", true, true)]
        [InlineData("count(distinct t1.Make)", true, true)]
        [InlineData("max((t1.Price + 1) * 2)", true, true)]
        [InlineData("((sum(weight))/(avg(height)))", true, false)]
        [InlineData("t1.Price / sum(t1.Price)", true, true)]
        [InlineData("t1.Price * 2", false, false)]
        [InlineData("substr(t1.Make, 1, 2)", false, false)]
        [InlineData("t1.'Total sum (usd)'n * 2", false, false)]
        [InlineData("t1.\"sum(x)\"n", false, false)]
        public void ParserFindsAggregatesOutsideQuotedNames(string expression, bool contains, bool isAggregate)
        {
            // Aggregate names inside quoted names such as 'Total sum (usd)'n do not count. An
            // expression with one aggregate call counts as an aggregate even inside arithmetic,
            // but the row with both sum and avg does not.
            Assert.Equal(contains, Parser.ContainsAggregate(expression));
            Assert.Equal(isAggregate, Parser.IsAggregate(expression));
        }

        [Fact]
        public void ParserParenthesisHelpersStripAndMatchBalancedGroups()
        {
            string aggregate;
            // The function name comes back upper-cased through the out parameter, even when
            // written in lower case.
            Assert.Equal("t1.Price", Parser.GetAggregateExpression("(SUM(t1.Price))", out aggregate));
            Assert.Equal("SUM", aggregate);
            Assert.Equal("t1.Price", Parser.GetAggregateExpression("t1.Price / sum(t1.Price)", out aggregate));
            Assert.Equal("SUM", aggregate);
            Parser.GetAggregateExpression("stderr(t1.Price)", out aggregate);
            Assert.Equal("STDERR", aggregate);
            // Only parentheses that enclose the whole expression are removed; (a)+(b) has none, so
            // it is unchanged.
            Assert.Equal("a+b", Parser.RemoveOuterParenthesis("((a+b))"));
            Assert.Equal("(a)+(b)", Parser.RemoveOuterParenthesis("(a)+(b)"));
            // A doubled pair around a sub-expression is reduced to one pair, and
            // MatchDoubleParenthesis returns that doubled group.
            Assert.Equal("x + (a)", Parser.RemoveDoubleParenthesis("x + ((a))"));
            Assert.Equal("((a))", Parser.MatchDoubleParenthesis("x((a))").Value);
        }
    }
}
