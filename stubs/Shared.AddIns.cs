// Stand-in for the maker's add-in contracts (namespace GARRETRA.Shared.AddIns): the descriptor of a
// task's data set, written from its callers in src/.
using System;

namespace GARRETRA.Shared.AddIns
{
    public interface ISASTaskDataDescriptor
    {
        string Server { get; }
        string LibraryName { get; }
        string Member { get; }
        bool IsSameData(string server, string libraryName, string member);
    }

    public class GARRETRATaskDataDescriptor : ISASTaskDataDescriptor
    {
        private GARRETRATaskDataDescriptor(string server, string libraryName, string member)
        {
            Server = server;
            LibraryName = libraryName;
            Member = member;
        }

        public string Server { get; private set; }
        public string LibraryName { get; private set; }
        public string Member { get; private set; }

        public static ISASTaskDataDescriptor CreateLibraryNameDataDescriptor(string server, string libraryName, string member, string label)
        {
            return new GARRETRATaskDataDescriptor(server, libraryName, member);
        }

        /// <summary>
        /// The same server, library and member, ignoring case.
        /// </summary>
        public bool IsSameData(string server, string libraryName, string member)
        {
            return string.Equals(Server, server, StringComparison.OrdinalIgnoreCase)
                && string.Equals(LibraryName, libraryName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Member, member, StringComparison.OrdinalIgnoreCase);
        }
    }
}
