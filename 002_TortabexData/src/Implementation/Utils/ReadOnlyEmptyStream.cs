/*
 * Behaves as a stream with no bytes: reads return 0, Length and Position stay 0, and SetLength and
 * Write throw ReadOnlyException. Delete only sets a flag that makes Deleted true and turns CanRead
 * and CanSeek off; Read and Seek still answer 0 after it.
 */
using System;
using System.IO;
using Tortabex.Data.Common.Exceptions;
using Tortabex.FileSystem.Repository.Streams;

namespace Tortabex.Data.Implementation.Utils
{
    /// <summary>
    /// Flux vide en lecture seule : remplace un flux absent dans une base en lecture seule
    /// </summary>
    public class ReadOnlyEmptyStream : DeletableStream
    {
        private bool deleted = false;

        public override bool CanRead { get { return !deleted; } }
        public override bool CanSeek { get { return !deleted; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return 0; } }
        /// <summary>
        /// Assignments are dropped, so Position reads 0 after any set.
        /// </summary>
        public override long Position { get { return 0; } set { } }
        public override bool Deleted { get { return deleted; } }

        public override void Delete() { deleted = true; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { return 0; }
        public override long Seek(long offset, SeekOrigin origin) { return 0; }
        public override void SetLength(long value) { throw new ReadOnlyException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new ReadOnlyException(); }
    }
}
