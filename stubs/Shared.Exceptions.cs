// Stand-in for the maker's shared exception types (namespace GARRETRA.Shared.Exceptions), written
// from its callers in src/.
using System;

namespace GARRETRA.Shared.Exceptions
{
    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message) : base(message)
        {
        }
    }
}
