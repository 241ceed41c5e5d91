using System;
using System.IO;
using System.Linq;
using System.Xml;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.EG.QueryModel;
using GARRETRA.EG.SDS.Model;
using GARRETRA.Shared;
using Xunit;

// The catalog of the stand-in host and the options are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QueryModel.Tests
{
    /// <summary>
    /// The host's part in the tests: a fresh local server whose library SALES holds CARS and
    /// DEALERS, and input data over its tables.
    /// </summary>
    internal static class Catalog
    {
        public const string Local = Server.DefaultServerName;

        public static Server NewServer(string name = Local)
        {
            EGQueryModel.UsePasswordTags = true;
            new EGQueryModel().Options = null;
            Server server = Broker.Instance.Root.AddServer(name);
            Library sales = server.AddLibrary("SALES", "Sales", "V9");
            LibraryMember cars = sales.AddTable("CARS",
                new TableColumn("Make", "Maker", ColumnType.Character, 20, "$20."),
                new TableColumn("Price", "List price", ColumnType.Numeric, 8, "BEST12."),
                new TableColumn("Sold", "Date sold", ColumnType.Date, 8, "DATE9."));
            cars.AddRow("Volvo", 32000, new DateTime(2024, 3, 15));
            cars.AddRow("Saab", 28500, new DateTime(2024, 5, 2));
            cars.AddRow("Volvo", 17900, null);
            cars.AddRow(null, 21000, new DateTime(2023, 11, 20));
            LibraryMember dealers = sales.AddTable("DEALERS",
                new TableColumn("Make", "Maker", ColumnType.Character, 20, "$20."),
                new TableColumn("City", "City", ColumnType.Character, 30, "$30."));
            dealers.AddRow("Volvo", "Lund");
            dealers.AddRow("Saab", "Trollhattan");
            return server;
        }

        public static InputData Input(string member, string server = Local, string library = "SALES")
        {
            return new InputData(new DataSourceManager(server, library, member));
        }

        /// <summary>
        /// A new query over a fresh catalog with CARS added.
        /// </summary>
        public static EGQueryModel CarsQuery(out Table cars)
        {
            NewServer();
            EGQueryModel query = new EGQueryModel();
            cars = query.AddTable(Input("CARS"));
            return query;
        }

        /// <summary>
        /// The QueryModel element as the host writes it, inside its project element.
        /// </summary>
        public static string Save(EGQueryModel query)
        {
            StringWriter text = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(text);
            writer.WriteStartElement("Project");
            query.WriteSerializationString(writer);
            writer.WriteEndElement();
            writer.Flush();
            return text.ToString();
        }

        /// <summary>
        /// Reads a project element back; the host hands each table its input data by DataID.
        /// </summary>
        public static EGQueryModel Load(string xml, double version, params ICanBeInputData[] inputs)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return new EGQueryModel(doc.DocumentElement, version, tables =>
            {
                foreach (Table t in tables)
                {
                    t.InputData = inputs.FirstOrDefault(i => i.ID == t.DataID);
                }
            }, new Version(8, 1));
        }
    }
}
