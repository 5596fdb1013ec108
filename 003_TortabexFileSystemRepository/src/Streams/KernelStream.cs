namespace Tortabex.FileSystem.Repository.Streams
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using Tortabex.FileSystem.Repository.Logic;
	
	/// <summary>
	/// Stream over one stored object held through a ref-counted reference; every member that
	/// touches state takes the shared Sync lock, so streams given the same Sync object serialize
	/// against each other.
	/// </summary>
	public class KernelStream : DeletableStream
	{
		private bool internalDeleted = false;

		/// <summary>
		/// Cached length; -1 means not read yet, so the first Length call asks the object and later
		/// writes or SetLength keep it current.
		/// </summary>
		private long length = -1;

		private long position = 0;

		private KernelStreamObject KObject { get; set; }

		public bool ReadOnly { get; private set; }

		private RefCountedRepository<ulong, KernelStreamObject, KernelStream>.ItemReference KObjectReference { get; set; }

		public object Sync { get; private set; }
		
		/// <exception cref="ArgumentNullException"></exception>
		public KernelStream(object sync, RefCountedRepository<ulong, KernelStreamObject, KernelStream>.ItemReference kObjectReference, bool readOnly)
		{
			// Set before the argument checks, so a stream closes directly unless internal code
			// turns this off later.
			DisableDirectClose = false;
			
			if (sync == null) throw new ArgumentNullException("sync");
			if (kObjectReference == null) throw new ArgumentNullException("kObjectReference");
			
            Sync = sync;
			KObjectReference = kObjectReference;
			KObject = KObjectReference.Item;
			ReadOnly = readOnly;
		}

		public override bool Deleted
		{
			get
			{
				lock (Sync)
				{
					// True if this stream deleted the object or the object was deleted through
					// another stream sharing it; after Close only the first is known.
					return internalDeleted || (KObject != null && KObject.Deleted);
				}
			}
		}
		
		// THREAD-SAFE
		public override void Delete()
		{
			lock (Sync)
			{
				if (ReadOnly) throw new System.Data.ReadOnlyException("Le flux est en lecture seule");
				
				// Read the id before Delete, since CloseInternal clears KObject and the parent
				// needs the id to disconnect it.
				ulong id = KObject.Id;
				KObject.Delete();
				
				KObjectReference.Target.Parent.DisconnectObject(id);
				
				// Releases this stream's reference after disconnecting; the deleted flag is set
				// last so Deleted stays true once KObject is null.
				CloseInternal();
				
				internalDeleted = true;
			}
		}

		// THREAD-SAFE 
		public override void Close()
		{
			lock (Sync)
			{
				// When DisableDirectClose is set, Close does nothing and the object stays
				// referenced.
				if (!DisableDirectClose)
				{
					CloseInternal();
				}
			}
		}

		// MUST BE LOCKED 
		private void CloseInternal()
		{
			// Must run under Sync; after it KObject is null, so CanRead, CanSeek and CanWrite turn
			// false and other members that use KObject will fail. A second call does nothing.
			if (KObjectReference == null) return;
			KObjectReference.Dispose();
			KObjectReference = null;
			KObject = null;
			
			base.Close();
		}

        public override bool CanRead
        {
	        get
	        {
		        return KObject != null;
	        }
        }

        public override bool CanSeek
        {
	        get
	        {
		        return KObject != null;
	        }
        }

        public override bool CanWrite
        {
	        get
	        {
		        return !ReadOnly && KObject != null;
	        }
        }
        
        // THREAD SAFE
        public override void Flush()
		{
			lock (Sync)
			{
				if (ReadOnly) throw new System.Data.ReadOnlyException("Le flux est en lecture seule");
				
				KObject.Save(false);
			}
		}

		// THREAD SAFE
		public override long Length
		{
			get
			{
				lock (Sync)
				{
					if (length < 0) length = (long) KObject.Length;
					return length;
				}
			}
		}

        public override long Position
        {
	        get
	        {
		        lock (Sync)
		        {
			        return position;
		        }
	        }
	        set
	        {
		        // no exception thrown here (XNA behavior)
		        
		        lock (Sync)
		        {
			        // Negative positions clamp to 0 instead of throwing; positions past the end
			        // are allowed.
			        position = Math.Max(0, value);
		        }
	        }
        }
        
        
        // THREAD-SAFE        
        public override int Read([In, Out] byte[] buffer, int offset, int count)
        {
	        // No exception here, according to XNA (just return 0) 
			if (count <= 0) return 0;
			
			lock (Sync)
			{
				// Only the count actually read advances the position, so a short read at the end
				// of the object leaves it there.
				int r = KObject.Read(position, buffer, offset, count);
				position += r;
				return r;
			}
		}

		// THREAD-SAFE
        public override long Seek(long offset, SeekOrigin origin)
        {
	        lock (Sync)
	        {
		        switch (origin)
		        {
			        case SeekOrigin.Begin:
				        break;
			        case SeekOrigin.Current:
				        // Uses the Position and Length properties, which lock Sync again; this is
				        // allowed because Monitor locks are reentrant.
				        offset += Position;
				        break;
			        case SeekOrigin.End:
				        offset += Length;
				        break;
			        default:
				        throw new NotSupportedException(origin.ToString());
		        }

		        // A negative result clamps to 0 through the setter, e.g. Seek(-10, Begin) returns
		        // 0.
		        Position = offset;
		        return Position;
	        }
        }
        
        // THREAD-SAFE
        public override void SetLength(long value)
        {
	        lock (Sync)
	        {
				if (ReadOnly) throw new System.Data.ReadOnlyException("Le flux est en lecture seule");
				if (value < 0) throw new ArgumentOutOfRangeException("value < 0");
				
		        // setlength will do the setting on its own if needed
		        KObject.SetLength((ulong) (length = value));
	        }
        }
        
        // THREAD-SAFE
        public override void Write([In] byte[] buffer, int offset, int count)
        {
	        lock (Sync)
	        {
		        if (ReadOnly) throw new System.Data.ReadOnlyException("Le flux est en lecture seule");
		        
		        // no need to save here: conserve as much changes in memory as possible before dumping it into a file
		        KObject.Write(position, buffer, offset, count);
		        position += count;
		        // Writing past the end grows the cached length: length 100, position 98, write 5
		        // bytes, so length becomes 103.
		        if (position > Length) length = position;
	        }
        }
        
        internal bool DisableDirectClose { get; set; }

        public ulong Id
        {
	        get
	        {
		        lock (Sync)
		        {
			        return KObject.Id;
		        }
	        }
        }
    }
}
