/*
 * Wraps a target stream so that reads and writes go through a CachingLayer of fixed-size blocks,
 * while this class keeps its own position and length. Length is read once from the target, then
 * grows with writes or is replaced by SetLength. Flush and SetLength push dirty blocks to the
 * target before touching the target's length.
 */
namespace Tortabex.FileSystem.Repository.Caching
{
	using System;
	using System.Linq;
	using System.IO;
	using System.Runtime.InteropServices;

	public class CachedStream : Stream
	{
		private Stream targetStream;
		
		private CachingLayer cache;
		
		/// <summary>
		/// -1 marks the length as not yet read; the Length getter loads it from the target on first
		/// use.
		/// </summary>
		private long length = -1;
		
		private long position = 0;
		
		public CachedStream(Stream targetStream, int cacheSize = 32, ushort blockSize = 64)
		{
			if (targetStream == null) throw new ArgumentNullException("targetStream");
			
			this.targetStream = targetStream;
			cache = new CachingLayer(targetStream, blockSize, cacheSize);
		}

		public override bool CanRead
		{
			get
			{
				return targetStream.CanRead;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return targetStream.CanSeek;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return targetStream.CanWrite;
			}
		}

		public override void Flush()
		{
			cache.Flush();
			// The cache writes whole blocks back, so the target is cut to this stream's length.
			if (targetStream.Length > Length) targetStream.SetLength(Length);
			targetStream.Flush();
		}

		protected override void Dispose(bool disposing)
		{
			// Dirty blocks are written to the target before the stream goes; the target stays open.
			if (disposing) Flush();
			base.Dispose(disposing);
		}

		public override long Length
		{
			get
			{
				if (length == -1)
				{
					length = targetStream.Length;
				}
				
				return length;
			}
		}

		public override long Position
		{
			get
			{
				return position;
			}
			set
			{
				// Negative values become 0, but positions past the end are kept, so a later Read
				// returns 0.
				position = Math.Max(0, value);
			}
		}

		public override int Read([In, Out] byte[] buffer, int offset, int count)
		{
			// Reads stop at Length: with Length 100, position 90 and count 50, only 10 bytes are
			// asked for; past the end the count is 0.
			count = (int)Math.Max(0, Math.Min(count, Length - position));
			int result = cache.Read((ulong) position, buffer, offset, count);
			position += result;
			return result;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin:
					break;
				case SeekOrigin.Current:
					offset += position;
					break;
				case SeekOrigin.End:
					offset += Length;
                    break;
                default:
                	throw new NotSupportedException(origin.ToString());
			}

			Position = offset;
			return Position;
		}

		public override void SetLength(long value)
		{
			// Dirty blocks are written out and all blocks dropped first, so no cached block from
			// before the resize is served or written back later.
			cache.Flush();
            cache.Invalidate();
			targetStream.SetLength(value);
			length = value;
		}

		public override void Write([In] byte[] buffer, int offset, int count)
		{
			cache.Write((ulong) position, buffer, offset, count);
			position += count;
			// Writes past the end grow the length here, and the target catches up when its blocks
			// are flushed.
			length = Math.Max(Length, position);
		}
	}
}
