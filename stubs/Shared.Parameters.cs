// Stand-in for the maker's prompt parameters (namespace GARRETRA.Shared.Parameters), written from
// its callers in src/.
using System.Collections.Generic;

namespace GARRETRA.Shared.Parameters
{
    public class ParameterWrapper
    {
        public ParameterWrapper(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ParameterList
    {
        private readonly List<ParameterWrapper> m_Parameters = new List<ParameterWrapper>();

        public List<ParameterWrapper> ParametersCollection
        {
            get { return m_Parameters; }
        }
    }
}
