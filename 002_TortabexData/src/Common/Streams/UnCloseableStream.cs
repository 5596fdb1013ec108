using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Tortabex.Data.Common.Streams
{
    /// <summary>
    /// Stream not closable
    /// </summary>
    public class UnCloseableStream : Stream
    {
        /// <summary>
        /// Target
        /// </summary>
        private Stream Target { get; set; }

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="target">Flux</param>
        public UnCloseableStream(Stream target)
        {
            // A null target is rejected so every member can forward without checks.
            if (target == null)
                throw new ArgumentNullException("target");

            this.Target = target;
        }

        /// <summary>
        /// Can read
        /// </summary>
        public override bool CanRead
        {
            get
            {
                return this.Target.CanRead;
            }
        }

        /// <summary>
        /// Can seek
        /// </summary>
        public override bool CanSeek
        {
            get
            {
                return this.Target.CanSeek;
            }
        }

        /// <summary>
        /// Can write
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                return this.Target.CanWrite;
            }
        }

        /// <summary>
        /// Flush
        /// </summary>
        public override void Flush()
        {
            // All members forward to the target; only Close and Dispose are withheld.
            this.Target.Flush();
        }

        /// <summary>
        /// Length
        /// </summary>
        public override long Length
        {
            get
            {
                return this.Target.Length;
            }
        }

        /// <summary>
        /// Position
        /// </summary>
        public override long Position
        {
            get
            {
                return this.Target.Position;
            }
            set
            {
                this.Target.Position = value;
            }
        }

        /// <summary>
        /// Read
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <param name="offset">Offset</param>
        /// <param name="count">Count</param>
        /// <returns>Data read</returns>
        public override int Read([In, Out] byte[] buffer, int offset, int count)
        {
            return this.Target.Read(buffer, offset, count);
        }

        /// <summary>
        /// Seek
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <param name="origin">Origin</param>
        /// <returns>Origine</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return this.Target.Seek(offset, origin);
        }

        /// <summary>
        /// Set length
        /// </summary>
        /// <param name="value">Value</param>
        public override void SetLength(long value)
        {
            this.Target.SetLength(value);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <param name="offset">Offset</param>
        /// <param name="count">Count</param>
        public override void Write([In] byte[] buffer, int offset, int count)
        {
            this.Target.Write(buffer, offset, count);
        }

        /// <summary>
        /// Not closable
        /// </summary>
        public override void Close()
        {
        }

        /// <summary>
        /// Not disposable
        /// </summary>
        /// <param name="disposing">Disposing</param>
        protected override void Dispose(bool disposing)
        {

        }
    }
}
