/*
 * Writes scan header values as Key=Value comments into the record file given at construction, and
 * closes that file on Close. SaveParameters emits every entry of Params sorted by ordinal key, so
 * the same values always produce the same header order.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using melvania.lib.Streaming;

namespace melvania.sc.SurphBridge
{
    /// <summary>
    /// Writes a scan's header comments (Key=Value) and hands its record file to the chain.
    /// </summary>
    public class ScanWriterN : ScanWriterNBase
    {
        public IRecFile recfile;

        public ScanWriterN(IRecFile rf)
        {
            recfile = rf;
        }

        public ScanHeaderInfo Params { get; set; }

        /// <summary>
        /// Opens a C3D record file at path, ready to pass to the constructor.
        /// </summary>
        public static IRecFile OpenDiskC3DFile(string path)
        {
            return new RecFileC3D(path);
        }

        public void SaveParameters()
        {
            if (Params == null)
                return;
            // Values are converted with the invariant culture, so numbers do not depend on the
            // machine's locale.
            foreach (DictionaryEntry e in Params.Info.Cast<DictionaryEntry>().OrderBy(e => (string)e.Key, StringComparer.Ordinal))
                AddParam((string)e.Key, Convert.ToString(e.Value, CultureInfo.InvariantCulture));
        }

        public void AddParam(string key, string value)
        {
            recfile.AddComment(key + "=" + value);
        }

        public void NoteThermo(string tag, double[] t)
        {
            // Each reading gets one decimal and the readings are comma-joined: tag "T" with {20.0,
            // 21.5} writes T=20.0,21.5.
            AddParam(tag, string.Join(",", t.Select(v => v.ToString("F1", CultureInfo.InvariantCulture))));
        }

        public void Close()
        {
            recfile.Close();
        }
    }
}
