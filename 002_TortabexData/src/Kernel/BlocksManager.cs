/*
 * Stores fixed-size blocks in a stream, grouped into pages that follow a reserved header region,
 * and serves reads and writes of block ranges through a small in-memory page cache. Block b starts
 * at byte ReservedBytes + (b / PageSize) * FullPageBytesCount + (b % PageSize) * BlockSize. The
 * cache is a most-recently-used list: loaded slots sit at the front, a hit moves its slot to index
 * 0, and a miss reuses the last slot, writing it back first if it is dirty. Every public entry
 * point locks SyncRoot. With AlwaysFlush set, the Modified flag flushes the cache and the stream
 * after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using Tortabex.Data.Common.Exceptions;
using Tortabex.Data.Common;

namespace Tortabex.Data.Kernel
{
    public class BlocksManager
    {
        #region Sub-Type

        /// <summary>
        /// One cache slot holding a page-sized buffer. Loaded says whether PageId and Buffer
        /// describe a real page, and Modified says the buffer has changes not yet written to the
        /// stream.
        /// </summary>
        private class Cache_MemoryItem
        {
            public byte[] Buffer { get; protected set; }

            public bool Modified { get; set; }

            public ulong PageId { get; set; }

            public bool Loaded { get; set; }

            /// <summary>
            /// The buffer is allocated once by Cache_Initialize and reused for whatever page the
            /// slot holds later, so its length must stay FullPageBytesCount.
            /// </summary>
            public Cache_MemoryItem(byte[] buffer)
            {
                this.Buffer = buffer;
                this.Modified = false;
                this.PageId = 0;
                this.Loaded = false;
            }

            public override string ToString()
            {
                return string.Format("Loaded:{0}, PageId:{1}, Modified:{2}", this.Loaded, PageId, Modified);
            }
        }

        #endregion
        #region Propriétés principales

        public ushort BlockSize { get; private set; }

        public ushort PageSize { get; private set; }

        /// <summary>
        /// Bytes in one page, BlockSize * PageSize; with the defaults 64 * 512 = 32768.
        /// </summary>
        public int FullPageBytesCount { get; private set; }

        public static ushort Default_BlockSize { get { return 64; } }

        public static ushort Default_PageSize { get { return 512; } }

        #endregion
        #region Sync

        /// <summary>
        /// Every public operation locks this object, and it may be supplied by the caller so other
        /// objects can share the same lock. C# locks are reentrant, so nested calls such as a write
        /// that triggers DiskFlush do not deadlock.
        /// </summary>
        public object SyncRoot { get; private set; }

        private bool _modified = false;

        /// <summary>
        /// When true, any change that sets Modified immediately calls DiskFlush, which then clears
        /// Modified again.
        /// </summary>
        public bool AlwaysFlush { get; set; }

        #endregion
        #region ... Stockage

        private Stream File { get; set; }

        public void MoveStorageFile(Stream newStream)
        {
            MoveStorageFile(newStream, null);
        }

        /// <summary>
        /// Copies the whole current storage into newStream, closes the old stream and switches to
        /// the new one, all under the lock. Resizing first gives the target its final length before
        /// the copy; the copy writes from the target's current position.
        /// </summary>
        public void MoveStorageFile(Stream newStream, ParameterLessDelegate endContextCompletionHandler)
        {
            if (newStream == null) throw new ArgumentNullException("newStream");
            lock (SyncRoot)
            {
                newStream.SetLength(File.Length);
                StorageCopy(newStream);
                File.Close();

                File = newStream;
            }

            if (endContextCompletionHandler != null) endContextCompletionHandler();
        }

        private byte[] StorageCopyBuffer { get; set; }

        /// <summary>
        /// 2 &lt;&lt; 13 = 16384.
        /// </summary>
        public static int Default_StorageCopyBufferSize { get { return 2 << 13; } }

        public long StorageCopy(Stream target)
        {
            return StorageCopy(target, null);
        }

        /// <summary>
        /// Flushes dirty cached pages first, so the copy contains the latest data, then streams the
        /// file from position 0 in chunks of StorageCopyBuffer. It returns the total byte count.
        /// The completion handler runs after the lock is released.
        /// </summary>
        public long StorageCopy(Stream target, ParameterLessDelegate endContextCompletionHandler)
        {
            long totalBytesWritten = 0;
            int bytesRead;

            lock (SyncRoot)
            {
                Cache_FlushAll();

                File.Position = 0;
                bytesRead = 0;

                while ((bytesRead = File.Read(StorageCopyBuffer, 0, StorageCopyBuffer.Length)) > 0)
                {
                    target.Write(StorageCopyBuffer, 0, bytesRead);
                    totalBytesWritten += bytesRead;
                }
            }

            if (endContextCompletionHandler != null) endContextCompletionHandler();
            return totalBytesWritten;
        }

        public void DiskFlush()
        {
            DiskFlush(null);
        }

        /// <summary>
        /// Writes every dirty cached page, flushes the stream and clears Modified. It throws on a
        /// read-only manager, so anything that calls it, such as Page_Trim, also throws there.
        /// Unlike StorageCopy, the handler runs while the lock is still held.
        /// </summary>
        public void DiskFlush(ParameterLessDelegate endContextCompletionHandler)
        {
            if (ReadOnly) throw new ReadOnlyException("Le fichier est en lecture seule");

            lock (SyncRoot)
            {
                Cache_FlushAll();
                File.Flush();
                this.Modified = false;

                if (endContextCompletionHandler != null) endContextCompletionHandler();
            }
        }

        #endregion
        public bool Modified
        {
            get { return _modified;  }
            // Setting true with AlwaysFlush on flushes immediately, so in that mode Modified reads
            // false again after each write.
            private set 
            {
                _modified = value;

                if (value && this.AlwaysFlush) this.DiskFlush();
            }
        }
        public bool ReadOnly { get; private set; }

        #region Pages_Cache

        public static ushort Default_Cache_MaxInMemoryPages { get { return 32; } }

        public ushort Cache_MaxInMemoryPages
        {
            get;
            private set;
        }

        /// <summary>
        /// Loaded slots always form a prefix of this list in most-recently-used order.
        /// Cache_Try_GetPage stops at the first unloaded slot and relies on that.
        /// </summary>
        private List<Cache_MemoryItem> Cache_LoadedPages { get; set; }

        /// <summary>
        /// Linear search of the loaded prefix. A hit is moved to index 0, so the last index ends up
        /// holding the least recently used page.
        /// </summary>
        private bool Cache_Try_GetPage(ulong pageId, out Cache_MemoryItem item)
        {
            for (int i = 0; i < Cache_MaxInMemoryPages; i++)
            {
                Cache_MemoryItem cmi = Cache_LoadedPages[i];
                if (!cmi.Loaded)
                {
                    break;
                }
                if (cmi.PageId == pageId)
                {
                    if (i > 0)
                    {
                        Cache_LoadedPages.RemoveAt(i);
                        Cache_LoadedPages.Insert(0, cmi);
                    }
                    item = cmi;
                    return true;
                }
            }
            item = null;
            return false;
        }

        /// <summary>
        /// Returns a slot ready to receive a page. If the list is full, the least recently used
        /// slot at the end is evicted, and written back first if dirty. Otherwise the first free
        /// slot is taken. With moveOnTop the slot moves to index 0 so the page about to be loaded
        /// counts as most recent.
        /// </summary>
        private Cache_MemoryItem Cache_ReserveLast(bool moveOnTop)
        {
            Cache_MemoryItem lastItem = Cache_LoadedPages[Cache_MaxInMemoryPages - 1];
            if (lastItem.Loaded)
            {
                if (lastItem.Modified)
                {
                    Cache_Disk_Write(lastItem);
                }
                lastItem.Loaded = false;
                if (moveOnTop)
                {
                    Cache_LoadedPages.RemoveAt(Cache_MaxInMemoryPages - 1);
                    Cache_LoadedPages.Insert(0, lastItem);
                }
                return lastItem;
            }
            else
            {
                for (int i = 0; i < Cache_MaxInMemoryPages; i++)
                {
                    Cache_MemoryItem current = Cache_LoadedPages[i];
                    if (!current.Loaded)
                    {
                        if (moveOnTop)
                        {
                            if (i > 0)
                            {
                                Cache_LoadedPages.RemoveAt(i);
                                Cache_LoadedPages.Insert(0, current);
                            }
                        }
                        return current;
                    }
                }
                // Reached only if the last slot is unloaded and no free slot exists, which the
                // prefix rule excludes.
                throw new BlocksManagerFaultException("Algo Fail : Cache_ReserveLast");
            }
        }

        /// <summary>
        /// Cache hit returns the slot directly; a miss evicts or takes a free slot and fills it
        /// from the stream.
        /// </summary>
        private Cache_MemoryItem Cache_GetPage(ulong pageId)
        {
            Cache_MemoryItem result = null;
            if (Cache_Try_GetPage(pageId, out result)) return result;
            else
            {
                result = Cache_ReserveLast(true);
                Cache_Disk_Read(pageId, result);
                result.Loaded = true;
                return result;
            }
        }

        /// <summary>
        /// Reads the full page at ReservedBytes + pageId * FullPageBytesCount; a short read, such
        /// as past the end of the file, throws instead of leaving a partial page cached. Example
        /// with 32768-byte pages: page 3 starts at ReservedBytes + 98304.
        /// </summary>
        private void Cache_Disk_Read(ulong pageId, Cache_MemoryItem target)
        {
            long pageDiskPos = Page_GetDiskPosition(pageId);
            File.Position = this.ReservedBytes + pageDiskPos;
            if (File.Read(target.Buffer, 0, FullPageBytesCount) != FullPageBytesCount) throw new BlocksManagerFaultException("Une erreur est survenue lors de l'accès au disque");
            target.Loaded = true;
            target.Modified = false;
            target.PageId = pageId;
        }

        private void Cache_Disk_Write(Cache_MemoryItem source)
        {
            long pageDiskPos = Page_GetDiskPosition(source.PageId);
            this.File.Position = this.ReservedBytes + pageDiskPos;
            this.File.Write(source.Buffer, 0, FullPageBytesCount);
            source.Modified = false;
        }

        /// <summary>
        /// Preallocates every slot's buffer up front, all unloaded, so a lookup never allocates.
        /// With zero slots the list stays empty and block I/O goes straight to the stream.
        /// </summary>
        private void Cache_Initialize()
        {
            this.Cache_LoadedPages = new List<Cache_MemoryItem>();
            for (int i = 0; i < Cache_MaxInMemoryPages; i++)
            {
                this.Cache_LoadedPages.Add(new Cache_MemoryItem(new byte[FullPageBytesCount]));
            }
        }

        /// <summary>
        /// Writes dirty pages back but keeps them loaded and does not flush the stream; DiskFlush
        /// adds the stream flush.
        /// </summary>
        public void Cache_FlushAll()
        {
            lock (SyncRoot)
            {
                for (int i = 0; i < Cache_MaxInMemoryPages; i++)
                {
                    var cacheItem = Cache_LoadedPages[i];
                    this.Cache_FlushIfNeeded(cacheItem);
                }
            }
        }

        private void Cache_FlushIfNeeded(Cache_MemoryItem item)
        {
            if (item.Loaded && item.Modified)
            {
                Cache_Disk_Write(item);
                item.Modified = false;
            }
        }

        #endregion
        #region Pages

        /// <summary>
        /// Zero doubles as "not yet computed", so the count is recomputed whenever it is zero.
        /// </summary>
        private ulong pageCount = 0;
        public ulong Page_Count
        {
            get
            {
                lock (SyncRoot)
                {
                    // Pads a file shorter than the reserved header up to ReservedBytes, then
                    // divides the rest by the page size; trailing bytes of a partial page are not
                    // counted. Example: ReservedBytes 16, length 65552, page 32768 bytes gives 2
                    // pages.
                    if (pageCount == 0)
                    {
                        if (File.Length < ReservedBytes) File.SetLength(ReservedBytes);
                        pageCount = (ulong)((File.Length - ReservedBytes) / (BlockSize * PageSize));
                    }
                    return this.pageCount;
                }
            }
        }

        /// <summary>
        /// Removes the last page but never the only remaining one, and marks the manager modified
        /// even when nothing was removed.
        /// </summary>
        public void Page_Trim()
        {
            lock (SyncRoot)
            {
                // Flushing before shrinking writes back any dirty cached copy of the last page
                // first. That cached copy is then unloaded and moved behind the loaded pages, so
                // a page added again later is read from disk.
                this.DiskFlush();
                if (this.Page_Count > 1)
                {
                    Cache_MemoryItem trimmed;
                    if (Cache_Try_GetPage(this.Page_Count - 1, out trimmed))
                    {
                        trimmed.Loaded = false;
                        Cache_LoadedPages.Remove(trimmed);
                        Cache_LoadedPages.Add(trimmed);
                    }
                    File.SetLength(ReservedBytes + ((long)this.Page_Count - 1) * (BlockSize * PageSize));
                    pageCount--;
                }
                this.Modified = true;
            }
        }

        /// <summary>
        /// Grows the file by exactly one page and bumps the cached count; the new page is reached
        /// through the normal block calls once Check_PageId accepts it.
        /// </summary>
        public void Page_Extend()
        {
            lock (SyncRoot)
            {
                if ((ulong)((long)(this.Page_Count + 1) * (PageSize * BlockSize)) > long.MaxValue)
                    throw new InvalidOperationException("Le système ne supporte pas de page : " + (this.Page_Count + 1));
                File.SetLength(ReservedBytes + ((long)Page_Count + 1) * (BlockSize * PageSize));
                pageCount++;
                this.Modified = true;
            }
        }

        public ulong Page_GetPageForBlock(ulong blocId)
        {
            ushort ps = this.PageSize;
            return (blocId / ps);
        }

        /// <summary>
        /// Splits a global block number into page and position within the page. Example with
        /// PageSize 512: block 1030 gives page 2, relative block 6.
        /// </summary>
        public ulong Page_GetPageForBlock(ulong blocId, out ulong relativeBlockIndex)
        {
            ushort ps = this.PageSize;
            ulong pageIndex = (blocId / ps);
            relativeBlockIndex = blocId - pageIndex * ps;
            return pageIndex;
        }

        /// <summary>
        /// Offset of the page relative to the end of the reserved header; callers add
        /// ReservedBytes. Page numbers whose offset exceeds long.MaxValue are rejected.
        /// </summary>
        public long Page_GetDiskPosition(ulong pageId)
        {
            ulong fullPosition = pageId * (ulong)FullPageBytesCount;
            if (fullPosition > long.MaxValue)
            {
                throw new NotSupportedException("Le système en cours ne supporte pas la page : " + pageId);
            }
            return (long)fullPosition;
        }

        /// <summary>
        /// Header-relative offset of a block. Example with 64-byte blocks and 512 per page: block
        /// 1030 gives 2 * 32768 + 6 * 64 = 65920.
        /// </summary>
        public long Block_GetDiskPosition(ulong block)
        {
            ulong inPage;
            ulong pageId = this.Page_GetPageForBlock(block, out inPage);
            return Page_GetDiskPosition(pageId) + (long)inPage * BlockSize;
        }
        #endregion
        #region ... Low-level

        #region DiskAccess

        /// <summary>
        /// One page of zeros used as the source for the clear methods.
        /// </summary>
        private byte[] EmptyBytesBuffer { get; set; }

        public long ReservedBytes { get; private set; }

        /// <summary>
        /// copyBufferSize counts blocks, not bytes. Requiring at least 2 lets Block_Low_Swap hold
        /// two blocks side by side in StorageCopyBuffer.
        /// </summary>
        public BlocksManager(Stream file, bool readOnly, ushort blockSize, ushort pageSize, ushort maxInMemoryPages, int copyBufferSize, long reservedBytes, object syncObject = null)
        {
            this.AlwaysFlush = false;
            this.SyncRoot = syncObject == null ? new object() : syncObject;
            if (reservedBytes < 0) throw new ArgumentOutOfRangeException("reservedBytes < 0");
            this.ReservedBytes = reservedBytes;
            this.ReadOnly = readOnly;
            this.File = file;
            this.Modified = false;
            this.Cache_MaxInMemoryPages = maxInMemoryPages;
            if (file == null) throw new ArgumentNullException("file");
            if (maxInMemoryPages < 0) throw new ArgumentOutOfRangeException("maxInMemoryPages");
            if (copyBufferSize < 2) throw new ArgumentOutOfRangeException("copyBufferSize");
            this.BlockSize = blockSize;
            this.PageSize = pageSize;
            this.StorageCopyBuffer = new byte[copyBufferSize * this.BlockSize];
            this.EmptyBytesBuffer = new byte[this.BlockSize * this.PageSize];
            this.FullPageBytesCount = this.BlockSize * this.PageSize;
            this.Cache_Initialize();
        }

        /// <summary>
        /// Caller must hold SyncRoot. Unlike Page_Count it does not pad the file, and it throws for
        /// any page at or beyond the current count.
        /// </summary>
        private void Check_PageIdInternal(ulong pageId)
        {
            if (pageCount == 0) pageCount = (ulong)((File.Length - ReservedBytes) / (BlockSize * PageSize));
            if (pageId >= pageCount)
            {
                throw new BlocksManagerFaultException("pageId >= PageCount");
            }
        }

        public void Check_PageId(ulong pageId)
        {
            lock (SyncRoot)
            {
                Check_PageIdInternal(pageId);
            }
        }

        /// <summary>
        /// Reads up to count bytes starting start bytes into a run of additionnalBlocks + 1 blocks
        /// that must lie in one page. count is clipped to the run end: with 64-byte blocks and one
        /// extra block, the limit is 128, so start 100 and count 50 read 28 bytes. It returns the
        /// clipped count.
        /// </summary>
        public int Block_Low_Read_Range(ulong blockId, byte additionnalBlocks, [In, Out]byte[] buffer, int offset, int count, ulong start)
        {
            ulong limit = (ulong)this.BlockSize * (additionnalBlocks + 1UL);
            if (count <= 0 || start >= limit) return 0;
            ulong inPage = 0;
            ulong pageIndex = Page_GetPageForBlock(blockId, out inPage);
            // Runs crossing a page boundary are refused. Example with 512 blocks per page: block
            // 511 with one extra block would reach block 512 on page 1.
            if (pageIndex != Page_GetPageForBlock(blockId + additionnalBlocks)) throw new ArgumentException("le block blockId + additionnalBlocks doit être dans la même page que blockId");

            count = Math.Min((int)(limit - start), count);

            lock (SyncRoot)
            {
                Check_PageIdInternal(pageIndex);
                // With no cache slots, the bytes are read directly from the stream at the block's
                // absolute position.
                if (this.Cache_MaxInMemoryPages < 1)
                {
                    long fullPosition;
                    fullPosition = Page_GetDiskPosition(pageIndex);
                    fullPosition += (long)inPage * BlockSize + (long)start;
                    File.Position = this.ReservedBytes + fullPosition;
                    File.Read(buffer, offset, count);
                }
                else
                {
                    Cache_MemoryItem page = Cache_GetPage(pageIndex);
                    Buffer.BlockCopy(page.Buffer, (int)(inPage * BlockSize + start), buffer, offset, count);
                }
                return count;
            }
        }

        /// <summary>
        /// Mirror of Block_Low_Read_Range with the same clipping and same-page rule. Cached writes
        /// only mark the page dirty, and the stream is updated at eviction or flush time. Setting
        /// Modified afterwards may flush everything when AlwaysFlush is on.
        /// </summary>
        public int Block_Low_Write_Range(ulong blockId, byte additionnalBlocks, [In]byte[] buffer, int offset, int count, ulong start)
        {
            if (this.ReadOnly)
            {
                throw new ReadOnlyException("Le fichier est en lecture seule");
            }
            ulong limit = (ulong)this.BlockSize * (additionnalBlocks + 1UL);
            if (count <= 0 || start >= limit) return 0;
            ulong inPage = 0;
            ulong pageIndex = Page_GetPageForBlock(blockId, out inPage);
            if (pageIndex != Page_GetPageForBlock(blockId + additionnalBlocks)) throw new ArgumentException("le block blockId + additionnalBlocks doit être dans la même page que blockId");

            count = Math.Min((int)(limit - start), count);

            lock (SyncRoot)
            {
                Check_PageIdInternal(pageIndex);
                if (this.Cache_MaxInMemoryPages < 1)
                {
                    long fullPosition;
                    fullPosition = Page_GetDiskPosition(pageIndex);
                    fullPosition += (long)inPage * BlockSize + (long)start;
                    File.Position = this.ReservedBytes + fullPosition;
                    File.Write(buffer, offset, count);
                }
                else
                {
                    Cache_MemoryItem page = Cache_GetPage(pageIndex);
                    Buffer.BlockCopy(buffer, offset, page.Buffer, (int)(inPage * BlockSize + start), count);
                    page.Modified = true;
                }
                this.Modified = true;
                return count;
            }
        }

        public int Block_Low_Read(ulong blockId, [In, Out]byte[] buffer, int offset, int count, ulong start)
        {
            return Block_Low_Read_Range(blockId, 0, buffer, offset, count, start);
        }

        public int Block_Low_Write(ulong blockId, [In]byte[] buffer, int offset, int count, ulong start)
        {
            return Block_Low_Write_Range(blockId, 0, buffer, offset, count, start);
        }

        /// <summary>
        /// Uses StorageCopyBuffer as scratch, so it must run under the lock, as other users of that
        /// buffer also do.
        /// </summary>
        public void Block_Low_Copy(ulong srcBlock, ulong dstBlock)
        {
            lock (SyncRoot)
            {
                Block_Low_Read(srcBlock, StorageCopyBuffer, 0, BlockSize, 0);
                Block_Low_Write(dstBlock, StorageCopyBuffer, 0, BlockSize, 0);
            }
        }

        /// <summary>
        /// Reads both blocks into the two halves of the scratch buffer before writing either, so
        /// neither is overwritten before it is saved.
        /// </summary>
        public void Block_Low_Swap(ulong firstBlock, ulong secondBlock)
        {
            lock (SyncRoot)
            {
                Block_Low_Read(firstBlock, StorageCopyBuffer, 0, BlockSize, 0);
                Block_Low_Read(secondBlock, StorageCopyBuffer, BlockSize, BlockSize, 0);
                Block_Low_Write(firstBlock, StorageCopyBuffer, BlockSize, BlockSize, 0);
                Block_Low_Write(secondBlock, StorageCopyBuffer, 0, BlockSize, 0);
            }
        }

        public void Block_Low_Clear(ulong blockId)
        {
            Block_Low_Clear_Range(blockId, 0);
        }

        /// <summary>
        /// The same-page check in Block_Low_Write_Range keeps the run within one page, so the
        /// page-sized zero buffer always covers the requested count.
        /// </summary>
        public void Block_Low_Clear_Range(ulong blockId, byte additionnalBlocks)
        {
            Block_Low_Write_Range(blockId, additionnalBlocks, EmptyBytesBuffer, 0, (additionnalBlocks + 1) * BlockSize, 0);
        }

        /// <summary>
        /// Zeros count bytes from start inside one block, clipped at the block end by
        /// Block_Low_Write_Range.
        /// </summary>
        public void Block_Low_Clear(ulong blockId, ushort start, ushort count)
        {
            Block_Low_Write(blockId, EmptyBytesBuffer, 0, count, start);
        }

        /// <summary>
        /// Total addressable blocks: whole pages times blocks per page.
        /// </summary>
        public ulong Block_Low_Count { get { return this.Page_Count * this.PageSize; } }

        #endregion
        #endregion
        #region End

        /// <summary>
        /// Calling it again after the stream is gone does nothing. A read-only manager is closed
        /// without flushing even when flush is requested, since DiskFlush would throw.
        /// </summary>
        public void Close(bool flush)
        {
            lock (SyncRoot)
            {
                if (File == null) return;
                if (flush && !ReadOnly)
                {
                    DiskFlush();
                }
                File.Close();
                File = null;
                foreach (var item in Cache_LoadedPages)
                {
                    item.Loaded = false;
                }
                this.Cache_LoadedPages.Clear();
                this.Cache_LoadedPages = null;
                StorageCopyBuffer = null;
            }
        }

        /// <summary>
        /// True when there is no stream, the stream cannot be read, or asking CanRead throws, as
        /// can happen with some disposed streams.
        /// </summary>
        public bool Closed
        {
            get
            {
                lock (SyncRoot)
                {
                    if (File != null)
                    {
                        try
                        {
                            if (!File.CanRead) return true;
                        }
                        catch
                        {
                            return true;
                        }
                        return false;
                    }
                    else return true;
                }
            }
        }
        #endregion
    }
}
