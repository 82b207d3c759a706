/*
 * Sink for recorded data: raw bytes from a pointer, plain or named comments, and closing.
 */
using System;

namespace melvania.lib.Streaming
{
    public interface IRecFile
    {
        string FileName { get; }
        void AddRaw(IntPtr data, int bytes);
        void AddComment(string comment);
        void AddComment(string name, byte[] comment);
        void Close();
    }
}
