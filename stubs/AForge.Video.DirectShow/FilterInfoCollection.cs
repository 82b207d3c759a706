// Stand-in for AForge.Video.DirectShow (Windows DirectShow device enumeration): there is no DirectShow here, so every category is empty.
using System;
using System.Collections;
using System.Collections.Generic;

namespace AForge.Video.DirectShow
{
    public class FilterInfoCollection : IEnumerable<FilterInfo>
    {
        private readonly List<FilterInfo> m_filters = new List<FilterInfo>();

        public FilterInfoCollection(Guid category)
        {
        }

        public int Count
        {
            get { return m_filters.Count; }
        }

        public IEnumerator<FilterInfo> GetEnumerator()
        {
            return m_filters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
