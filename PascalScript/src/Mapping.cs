/*
 * Keeps two lookups from each method to a file span, one for its header and one for its byte code,
 * each span being a start position plus a length.
 */
using System.Collections.Generic;

namespace PascalScript
{
    /// <summary>
    /// Where each routine's header and byte code stand in the file.
    /// </summary>
    public class Mapping
    {
        public readonly Dictionary<PSMethod, FileRange> ProcByteCode = new Dictionary<PSMethod, FileRange>();
        public readonly Dictionary<PSMethod, FileRange> ProcHeaders = new Dictionary<PSMethod, FileRange>();
    }

    public struct FileRange
    {
        public readonly long Position;
        public readonly long Length;

        public FileRange(long position, long length)
        {
            this.Position = position;
            this.Length = length;
        }

        /// <summary>
        /// One past the last byte: position 100 with length 4 gives 104.
        /// </summary>
        public long End => Position + Length;
    }
}
