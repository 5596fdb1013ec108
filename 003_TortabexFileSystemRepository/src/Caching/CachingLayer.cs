namespace Tortabex.FileSystem.Repository.Caching
{
    using System;
    using System.Linq;
    using System.IO;
    using System.Runtime.InteropServices;
    
    // This component cannot detect IO 
    public class CachingLayer
    {
        public Stream DataStream { get; private set; }

        private BlocksCache Cache { get; set; }
        
        public int CacheSize { get; private set; }
        
        public ushort BlockSize { get; private set; }

        // block size must be > 0, cache size must be >= 0
        public CachingLayer(Stream dataStream, ushort blockSize, int cacheSize = 32)
        {
	        if (dataStream == null) throw new ArgumentNullException("dataStream");
	        if (blockSize < 1) throw new ArgumentOutOfRangeException("blockSize < 1");
	        if (cacheSize < 0) throw new ArgumentOutOfRangeException("cacheSize < 0");
	        
	        BlockSize = blockSize;
	        CacheSize = cacheSize;
			
			// A cache size of 0 gives no cache, and every Read and Write goes straight to
			// DataStream.
			Cache = (cacheSize > 0) ? new BlocksCache(cacheSize, blockSize) : null;
	        
	        DataStream = dataStream;
        }

        public void InvalidateRange(ulong baseBlock, ulong length)
        {
	        if (Cache == null) return;
	        
	        // Dirty blocks in the range are written back before being dropped, so uncached direct
	        // IO sees their contents.
	        foreach (StructArrayCacheItem<ulong, byte> r in Cache.CacheItems)
	        {
		        if (r.valid && r.key >= baseBlock && r.key < baseBlock + length)
		        {
			        if (r.modified)
			        {
				        // Block ids are in units of BlockSize: block 3 with BlockSize 64 starts at
				        // byte 192.
				        DataStream.Position = (long) r.key * BlockSize;
				        DataStream.Write(r.Value, 0, r.Value.Length);
			        }
			        
			        r.valid = false;
		        }
	        }
        }

		public int Read(ulong position, [In, Out] byte[] buffer, int offset, int count, bool useCache = true)
        {
	        // Position 200 with BlockSize 64 gives block 3, offset 8.
	        ulong baseBlockId = position / BlockSize;
	        long blockOffset = (long) (position % BlockSize);

	        // Only requests that fit inside one block use the cache; offset 8 and count 60 fit a
	        // 64-byte block, count 57 or more does not.
	        if (useCache && Cache != null && blockOffset + count <= BlockSize)
    		{
	        	StructArrayCacheItem<ulong, byte> item;
    			
    			// we need to take a untouchable item from the cache, place it on the most recent position
    			// if somehow the cache is full, the less recently used item will be ejected
    			// if the item is in the cache, it remains at its position (to conform to an LRU cache)
    			if (Cache.Get(baseBlockId, out item, false))
    			{
    				Buffer.BlockCopy(item.Value, (int) blockOffset, buffer, offset, count);
    				return count;
    			}
    			else
    			{
	        		// On a miss Get hands back a slot to reuse; its old block is written back
	        		// first if dirty, so changes are not lost.
	        		if (item.valid && item.modified)
	        		{
	        			DataStream.Position = (long) item.key * BlockSize;
    					DataStream.Write(item.Value, 0, item.Value.Length);
	        		}
    				
    				item.key = baseBlockId;

    				// we are using aligned request, so to have a position multiple of the block size is necessary
    				DataStream.Position = (long) baseBlockId * BlockSize;

    				int r = DataStream.Read(item.Value, 0, item.Value.Length);
    				
    				// A short read, such as the last partial block, copies only r bytes and leaves
    				// the slot invalid, so the next access reads the block again.
    				if (r != item.Value.Length)
    				{
    					// error or stream too small: only the bytes up to the end are copied
    					r = Math.Max(0, Math.Min(count, r - (int) blockOffset));
    					Buffer.BlockCopy(item.Value, (int) blockOffset, buffer, offset, r);
    					item.valid = false;
    					return r;
    				}
    				else
    				{
    					// synced with the backing memory
	        			item.modified = false;
    					item.valid = true;
    					
						// success
    					Buffer.BlockCopy(item.Value, (int) blockOffset, buffer, offset, count);
    					return count;
    				}
    			}
    		}
	        else
	        {
				// (blockOffset + count - 1) / BlockSize + 1 blocks from the base block cover the span:
				// offset 8, count 100 and BlockSize 64 give 2 blocks, bytes 200 to 299.
				InvalidateRange(baseBlockId, (ulong) ((blockOffset + count - 1) / BlockSize + 1));
		        DataStream.Position = (long) baseBlockId * BlockSize + blockOffset;
		        return DataStream.Read(buffer, offset, count);
	        }
        }

        public void Write(ulong position, [In, Out] byte[] buffer, int offset, int count, bool useCache = true)
		{
			ulong baseBlockId = position / BlockSize;
			long blockOffset = (long) (position % BlockSize);

			if (useCache && Cache != null && blockOffset + count <= BlockSize)
    		{
    			StructArrayCacheItem<ulong, byte> item;
    			if (Cache.Get(baseBlockId, out item, false))
    			{
    				Buffer.BlockCopy(buffer, offset, item.Value, (int) blockOffset, count);
    				item.modified = true;
    			}
    			else
    			{
    				if (item.valid && item.modified)
	        		{
	        			DataStream.Position = (long) item.key * BlockSize;
    					DataStream.Write(item.Value, 0, item.Value.Length);
	        		}

					item.key = baseBlockId;
    				
    				// The block is loaded first (zeros past the end of the stream), so the whole
    				// block written back when flushed keeps the bytes around the count written.
    				DataStream.Position = (long) baseBlockId * BlockSize;
    				int r = DataStream.Read(item.Value, 0, item.Value.Length);
    				Array.Clear(item.Value, r, item.Value.Length - r);
    				Buffer.BlockCopy(buffer, offset, item.Value, (int) blockOffset, count);
    				item.modified = true;
    				item.valid = true;
    			}
    		}
			else
			{
				InvalidateRange(baseBlockId, (ulong) ((blockOffset + count - 1) / BlockSize + 1));
				DataStream.Position = (long) baseBlockId  * BlockSize + blockOffset;
				DataStream.Write(buffer, offset, count);
			}
		}

		public void Flush()
		{
			if (Cache == null) return;
			
			// Writes dirty blocks in slot order and marks them clean; slots stay valid.
			for (int i = 0; i < Cache.CacheSize; ++i)
			{
				StructArrayCacheItem<ulong, byte> item = Cache.CacheItems[i];
				
				if (item.valid && item.modified)
				{
					DataStream.Position = (long) item.key * BlockSize;
					DataStream.Write(item.Value, 0, item.Value.Length);
					item.modified = false;
				}
			}
		}

        public void Invalidate()
        {
        	if (Cache == null) return;
        	
        	for (int index = 0; index < Cache.CacheSize; ++index)
        	{
            	// Dirty data is dropped, so call Flush first when changes must be kept.
            	Cache.CacheItems[index].valid = false;
        	}
        }
    }
}
