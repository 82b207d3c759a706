using System.Collections;

namespace melvania.lib.StreamFormats
{
    /// <summary>
    /// A stream of records; Records maps a name to its RecordFormatDescriptor.
    /// </summary>
    public class RecordStreamDescriptorV2 : StreamFormatDescriptor
    {
        readonly IDictionary m_records = new Hashtable();

        public IDictionary Records
        {
            get { return m_records; }
        }
    }
}
