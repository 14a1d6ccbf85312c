/*
 * Holds the subsites that the library adds through AddSubSite, which only its own assembly can
 * call, and hands them to COM callers by zero-based index in the order they were added. An index
 * outside 0 to GetCount() - 1 throws ArgumentOutOfRangeException.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharePointClient
{
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [ComDefaultInterfaceAttribute(typeof(ISubSiteCollection))]
    public class WSSubSiteCollection : ISubSiteCollection
    {
        private readonly List<ILists> m_subSites = new List<ILists>();

        internal void AddSubSite(ILists subSite)
        {
            m_subSites.Add(subSite);
        }

        public int GetCount()
        {
            return m_subSites.Count;
        }

        public ILists GetSubSite(int index)
        {
            return m_subSites[index];
        }
    }
}
