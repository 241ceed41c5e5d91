// Stand-in for the host server's catalog (namespace GARRETRA.EG.SDS.Model): an in-memory broker of
// servers, each with libraries of tables. It replaces the server that runs the generated code; the
// example and the tests fill it through AddServer, AddLibrary and AddTable. Written from its callers
// in src/; not the maker's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using GARRETRA.EC.ServerInterfaces;
using GARRETRA.EG.DataAccess.DataModel;
using GARRETRA.Shared;
using GARRETRA.Shared.Exceptions;

namespace GARRETRA.EG.SDS.Model
{
    public enum eFileSystems
    {
        UNIX,
        WINDOWS
    }

    public enum eErrorCodes
    {
        ERROR_NONE,
        ERROR_LIBREF_NOT_ASSIGNED,
        ERROR_NO_LIB,
        ERROR_LIB_NOT_FOUND
    }

    public class SDSException : Exception
    {
        public SDSException(eErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public eErrorCodes ErrorCode { get; private set; }
    }

    public class Base
    {
        public enum eOrigin
        {
            ANY
        }
    }

    public interface ILibrary
    {
        bool IsAssigned { get; }
    }

    /// <summary>
    /// Items by name, ignoring case; an unknown name gives null.
    /// </summary>
    public class SDSCollection<T> where T : class
    {
        private readonly Func<string, T> m_Find;

        internal SDSCollection(Func<string, T> find)
        {
            m_Find = find;
        }

        public T this[string name]
        {
            get { return m_Find(name); }
        }
    }

    public class Broker
    {
        private static readonly Broker s_Instance = new Broker();
        private readonly Root m_Root = new Root();

        public static Broker Instance
        {
            get { return s_Instance; }
        }

        public Root Root
        {
            get { return m_Root; }
        }
    }

    public class Root
    {
        private readonly Dictionary<string, Server> m_Servers = new Dictionary<string, Server>(StringComparer.OrdinalIgnoreCase);

        public Root()
        {
            Servers = new SDSCollection<Server>(FindServer);
        }

        public SDSCollection<Server> Servers { get; private set; }

        /// <summary>
        /// Setup of the stand-in: puts a server, with its WORK library, into the catalog.
        /// </summary>
        public Server AddServer(string name)
        {
            Server server = new Server(name);
            m_Servers[name] = server;
            return server;
        }

        private Server FindServer(string name)
        {
            Server server;
            return name != null && m_Servers.TryGetValue(name, out server) ? server : null;
        }
    }

    public class Server : Base
    {
        public const string DefaultServerName = "Local";

        private readonly List<Library> m_Libraries = new List<Library>();
        private int m_nextLibref;

        internal Server(string name)
        {
            Name = name;
            DisplayName = name;
            AddLibrary("WORK", "Work", "V9");
        }

        public string Name { get; private set; }
        public string DisplayName { get; set; }
        public eFileSystems FileSystem { get; set; }
        public bool IsConnected { get; private set; }

        public Library AddLibrary(string libref, string name, string engine)
        {
            Library library = new Library(this, libref.ToUpperInvariant(), name, engine);
            m_Libraries.Add(library);
            return library;
        }

        public void Connect(bool shared)
        {
            IsConnected = true;
        }

        public GARRETRAWorkspace GetSharedWorkspace()
        {
            if (!IsConnected)
            {
                throw new GarretraServerNotValidException("Server " + Name + " is not connected");
            }
            return new GARRETRAWorkspace(Name);
        }

        /// <summary>
        /// Libraries by name or libref.
        /// </summary>
        public SDSCollection<ILibrary> GetLibraries(eOrigin origin)
        {
            return new SDSCollection<ILibrary>(name => (ILibrary)FindByName(name) ?? FindByLibref(name));
        }

        internal Library FindByLibref(string libref)
        {
            return m_Libraries.Find(l => string.Equals(l.Libref, libref, StringComparison.OrdinalIgnoreCase));
        }

        internal Library FindByName(string name)
        {
            return m_Libraries.Find(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A second libref for an existing library, as the host assigns for a query.
        /// </summary>
        internal Library AssignUniqueLibref(Library library, string prefix)
        {
            string libref;
            do
            {
                libref = string.Format(CultureInfo.InvariantCulture, "{0}{1:D5}", prefix, ++m_nextLibref);
            }
            while (FindByLibref(libref) != null);
            Library alias = new Library(this, libref, libref, library.Engine);
            alias.Target = library;
            m_Libraries.Add(alias);
            return alias;
        }

        internal void Deassign(string libref)
        {
            m_Libraries.RemoveAll(l => l.Target != null && string.Equals(l.Libref, libref, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Library : Base, ILibrary
    {
        private readonly Dictionary<string, LibraryMember> m_Members = new Dictionary<string, LibraryMember>(StringComparer.OrdinalIgnoreCase);

        internal Library(Server server, string libref, string name, string engine)
        {
            Server = server;
            Libref = libref;
            Name = name;
            Engine = engine;
            IsAssigned = true;
            Path = "/data/" + libref.ToLowerInvariant();
        }

        public Server Server { get; private set; }
        public string Libref { get; private set; }
        public string Name { get; private set; }
        public string Engine { get; private set; }
        public string AssignEngine
        {
            get { return Engine; }
        }
        public string Path { get; set; }
        public bool IsAssigned { get; set; }
        public string DBServer { get; set; }
        public string DBSchema { get; set; }
        public string User { get; set; }
        public SecureString Password { get; set; }
        public string AuthDomain { get; set; }
        public string Options { get; set; }

        public bool IsDBMS
        {
            get { return IsDbmsEngine(Engine); }
        }

        /// <summary>
        /// A libref assigned for a query stands for this library.
        /// </summary>
        internal Library Target { get; set; }

        internal Library Resolved
        {
            get { return Target ?? this; }
        }

        public LibraryMember AddTable(string member, params TableColumn[] columns)
        {
            LibraryMember table = new LibraryMember(this, member, columns);
            Resolved.m_Members[member] = table;
            return table;
        }

        public LibraryMember GetMember(string member)
        {
            LibraryMember table;
            return Resolved.m_Members.TryGetValue(member, out table) ? table : null;
        }

        public static bool IsDbmsEngine(string engine)
        {
            DatabaseEngineEnum parsed;
            return !string.IsNullOrEmpty(engine) && Enum.TryParse<DatabaseEngineEnum>(engine, true, out parsed);
        }

        private static Server GetServer(string server)
        {
            Server s = Broker.Instance.Root.Servers[server];
            if (s == null)
            {
                throw new SDSException(eErrorCodes.ERROR_NO_LIB, "Server not found: " + server);
            }
            return s;
        }

        public static Library LibraryFromLibref(string server, string libref)
        {
            Library library = GetServer(server).FindByLibref(libref);
            if (library == null)
            {
                throw new ObjectNotFoundException(string.Format("Libref {0} is not assigned on {1}", libref, server));
            }
            return library;
        }

        public static Library GetLibrary(string server, string name)
        {
            Server s = GetServer(server);
            Library library = s.FindByName(name) ?? s.FindByLibref(name);
            if (library == null)
            {
                throw new ObjectNotFoundException(string.Format("Library {0} not found on {1}", name, server));
            }
            return library;
        }

        public static string LibrefFromName(string server, string name)
        {
            Library library = GetServer(server).FindByName(name);
            if (library == null)
            {
                throw new ObjectNotFoundException(string.Format("Library {0} not found on {1}", name, server));
            }
            return library.Libref;
        }

        /// <summary>
        /// The first of the librefs that is assigned on the server.
        /// </summary>
        public static string FindFirstLibref(string server, string[] librefs, bool trim)
        {
            Server s = GetServer(server);
            foreach (string libref in librefs)
            {
                string candidate = trim ? libref.Trim() : libref;
                Library library = s.FindByLibref(candidate);
                if (library != null && library.IsAssigned)
                {
                    return library.Libref;
                }
            }
            throw new SDSException(eErrorCodes.ERROR_LIBREF_NOT_ASSIGNED, "None of the librefs is assigned: " + string.Join(",", librefs));
        }
    }

    /// <summary>
    /// A table of a library: its columns and rows. Date, time and datetime columns hold their
    /// values as numbers (days or seconds from 1 Jan 1960, seconds after midnight); null is missing.
    /// </summary>
    public class LibraryMember
    {
        internal LibraryMember(Library library, string name, TableColumn[] columns)
        {
            Library = library;
            Name = name;
            Columns = new List<TableColumn>(columns);
            Rows = new List<object[]>();
            Label = string.Empty;
            Password = new SecureString();
            Created = DateTime.Now;
            Modified = Created;
        }

        public Library Library { get; private set; }
        public string Name { get; private set; }
        public List<TableColumn> Columns { get; private set; }
        public List<object[]> Rows { get; private set; }
        public string Label { get; set; }
        public SecureString Password { get; set; }
        public DataSourceType DataSourceType { get; set; }
        public DateTime Created { get; private set; }
        public DateTime Modified { get; private set; }

        /// <summary>
        /// Adds a row; a DateTime is stored as the number its column type asks for.
        /// </summary>
        public void AddRow(params object[] values)
        {
            object[] row = new object[Columns.Count];
            for (int i = 0; i < row.Length && i < values.Length; i++)
            {
                object value = values[i];
                if (value is DateTime)
                {
                    DateTime dt = (DateTime)value;
                    switch (Columns[i].ColumnType)
                    {
                        case ColumnType.Date:
                            value = UtilityFunctions.GetGARRETRADateFromDateTimeValue(dt);
                            break;
                        case ColumnType.Time:
                            value = UtilityFunctions.GetGARRETRATimeFromDateTimeValue(dt);
                            break;
                        default:
                            value = UtilityFunctions.GetGARRETRADateTimeFromDateTimeValue(dt);
                            break;
                    }
                }
                else if (value != null && !(value is string))
                {
                    value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
                row[i] = value;
            }
            Rows.Add(row);
            Modified = DateTime.Now;
        }

        public int IndexOf(string column)
        {
            return Columns.FindIndex(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class Util
    {
        /// <summary>
        /// Members with names that need a name literal are supported on every server of the
        /// catalog that is known.
        /// </summary>
        public static bool ExtendedMemberNameIsSupported(string server)
        {
            return Broker.Instance.Root.Servers[server] != null;
        }
    }
}
