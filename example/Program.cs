// The host's part, and no more: it puts one table into the stand-in catalog, hands it to a query
// model and prints the code that runs the query.
using System;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.QueryModel;
using GARRETRA.EG.SDS.Model;
using GARRETRA.Shared;
using GARRETRA.Shared.Query;

Server server = Broker.Instance.Root.AddServer(Server.DefaultServerName);
LibraryMember cars = server.AddLibrary("SALES", "Sales", "V9").AddTable("CARS",
    new TableColumn("Make", "Maker", ColumnType.Character, 20, "$20."),
    new TableColumn("Price", "List price", ColumnType.Numeric, 8, "DOLLAR10."),
    new TableColumn("Sold", "Date sold", ColumnType.Date, 8, "DATE9."));
cars.AddRow("Volvo", 32000, new DateTime(2024, 3, 15));
cars.AddRow("Saab", 28500, new DateTime(2024, 5, 2));
cars.AddRow("Fiat", 17900, new DateTime(2023, 11, 20));

EGQueryModel query = new EGQueryModel();
Table table = query.AddTable(new InputData(new DataSourceManager(Server.DefaultServerName, "SALES", "CARS")));
query.AddResultItem(table, "Make", string.Empty, 0);
query.AddResultItem(table, "Price", string.Empty, 0);
query.AddOrderItem(table, "Price", 1, QM_SORTTYPE.SORTTYPE_DESCENDING);
FilterNode filter = query.CreateNewFilter(query.WhereTree, table.GetColumnInfo("Price"));
filter.OperatorString = ">";
new FilterRightHandSideItem(new FilterRightHandSide(filter)).SetExpression("20000");
query.WhereTree.AddAnd(filter);
query.SetOutputLocation("WORK", "CAR_PRICES");
Console.WriteLine(query.GetSubmitString(true));
