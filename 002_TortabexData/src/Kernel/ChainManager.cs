/*
 * Stores byte sequences in linked chains of fixed-size blocks: the first 8 bytes of each block
 * hold the next block's id as a UInt64, 0 ends the chain, and the rest of the block is payload.
 * Reads and writes take a logical offset into the chain's payload and follow the links through
 * Chain_GetNext. When a chain must grow, BitmapManager is asked for a free block on the page of
 * the block being extended; when it shrinks, blocks are marked free. The public chain operations
 * take the lock shared with BlocksManager because the private link helpers and stream loops share
 * MiniBuffer and UtilsBuffer and lock nothing themselves. Strings are stored as a 4-byte byte
 * count followed by the encoded bytes.
 */
namespace Tortabex.Data.Kernel
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    public class ChainManager
    {
        /// <summary>
        /// Encoding used by the string helpers; read and replaced under SyncRoot through
        /// Utils_StandardTextEncoding.
        /// </summary>
        private Encoding textEncoding = Encoding.UTF8;

        /// <summary>
        /// utilsBlocksSize is the number of whole blocks in UtilsBuffer, e.g. 16 with 512-byte
        /// blocks gives 8192 bytes; a size below one or a null manager is rejected.
        /// </summary>
        public ChainManager(BitmapManager bitmapManager, int utilsBlocksSize)
        {
            if (utilsBlocksSize < 1)
                throw new ArgumentOutOfRangeException("utilsBlocksSize < 1");
            if (bitmapManager == null)
                throw new ArgumentNullException("bitmapManager");

            Bitmap = bitmapManager;
            Blocks = Bitmap.Blocks;
            // The lock object is the one BlocksManager exposes, so chain operations are serialized
            // with anything else that locks it.
            SyncRoot = Blocks.SyncRoot;
            // Payload per block is the block size minus the 8-byte link header, e.g. 512 gives
            // 504.
            AddresseableBlockSpace = (ushort)(Blocks.BlockSize - 8);
            // MiniBuffer holds exactly one block and is the scratch space for reading and
            // rewriting link headers.
            MiniBuffer = new byte[Blocks.BlockSize];
            // UtilsBuffer is the staging area for copies and stream transfers; being at least one
            // block long, it always fits one block's payload.
            UtilsBuffer = new byte[Blocks.BlockSize * utilsBlocksSize];
        }

        public ushort AddresseableBlockSpace { get; private set; }

        public BlocksManager Blocks { get; private set; }

        public BitmapManager Bitmap { get; private set; }

        public object SyncRoot { get; private set; }

        private byte[] MiniBuffer { get; set; }

        private byte[] UtilsBuffer { get; set; }

        public static int Default_UtilsBufferSize
        {
            get { return 16; }
        }

        public ushort MaxChainedblockSize
        {
            get { return (ushort)(Blocks.BlockSize - 8); }
        }

        public ulong MaxStringLength
        {
            // Upper bound on a stored string's encoded byte count: the product of PageSize and
            // BlockSize.
            get { return (ulong)(Blocks.PageSize * Blocks.BlockSize); }
        }

        public Encoding Utils_StandardTextEncoding
        {
            get
            {
                lock (SyncRoot)
                {
                    return textEncoding;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    textEncoding = value;
                }
            }
        }

        /// <summary>
        /// Guard run before a block is read or relinked, so a link header or payload write never
        /// lands on a block BitmapManager reports as a bitmap.
        /// </summary>
        public void Chain_CheckInvalidBlock(ulong blockId)
        {
            if (Bitmap.Bitmap_IsBitmapBlock(blockId))
                throw new ChainManagerFaultException("Le block spécifié est un bitmap");
        }

        /// <summary>
        /// Rewrites only the link header: the whole block is read into MiniBuffer, its first 8
        /// bytes replaced and the block written back, so the payload survives. Takes no lock, so
        /// callers must hold SyncRoot. A self link is refused because every walk over the chain
        /// would loop forever.
        /// </summary>
        private void Chain_SetNext(ulong blockId, ulong nextBlock)
        {
            if (blockId == nextBlock)
                throw new ArgumentException("blockId == nextBlock (référence circulaire)");
            Chain_CheckInvalidBlock(blockId);

            Blocks.Block_Low_Read(blockId, MiniBuffer, 0, Blocks.BlockSize, 0);
            BitConvertionHelper.WriteUInt64(MiniBuffer, 0, nextBlock);
            Blocks.Block_Low_Write(blockId, MiniBuffer, 0, Blocks.BlockSize, 0);
        }

        /// <summary>
        /// Locked wrapper around Chain_GetNext for callers outside this class.
        /// </summary>
        public ulong Stat_Chain_GetNext(ulong blockId)
        {
            lock (SyncRoot)
            {
                return Chain_GetNext(blockId);
            }
        }

        /// <summary>
        /// Returns the first 8 bytes of the block, with 0 meaning it is the last block of its
        /// chain. Not locked, and the value in MiniBuffer is overwritten by the next link read or
        /// write.
        /// </summary>
        private ulong Chain_GetNext(ulong blockId)
        {
            Chain_CheckInvalidBlock(blockId);
            Blocks.Block_Low_Read(blockId, MiniBuffer, 0, Blocks.BlockSize, 0);
            return BitConvertionHelper.ReadUInt64(MiniBuffer, 0);
        }

        /// <summary>
        /// Same seek, with the count of skipped blocks discarded.
        /// </summary>
        public bool Chain_Seek_Closer(ref ulong blockStart, ref ulong start, bool nullOnReadOutOfLength)
        {
            ulong blocksPassed;
            return Chain_Seek_Closer(ref blockStart, ref start, nullOnReadOutOfLength, out blocksPassed);
        }

        /// <summary>
        /// Moves blockStart forward, taking one payload off start per skipped block, until start
        /// fits the current block; e.g. with 504-byte payloads start 1100 becomes 596, then 92, so
        /// blocksPassed is 2. A start equal to the payload size stays in the current block because
        /// the test is strict.
        /// </summary>
        public bool Chain_Seek_Closer(ref ulong blockStart, ref ulong start, bool nullOnReadOutOfLength, out ulong blocksPassed)
        {
            lock (SyncRoot)
            {
                blocksPassed = 0;
                while (start > AddresseableBlockSpace)
                {
                    // A null block yields false with nothing changed.
                    if (blockStart == 0)
                        return false;

                    ulong next = Chain_GetNext(blockStart);
                    // At the chain's end, nullOnReadOutOfLength clears blockStart and returns
                    // false; otherwise true comes back with blockStart on the last block and start
                    // still past its payload.
                    if (next == 0)
                    {
                        if (nullOnReadOutOfLength)
                        {
                            blockStart = 0;
                            return false;
                        }
                        return true;
                    }

                    blocksPassed++;
                    blockStart = next;
                    start -= AddresseableBlockSpace;
                }
                return true;
            }
        }

        /// <summary>
        /// Overload that leaves the caller's block id unchanged; only the ref version reports where
        /// the write ended.
        /// </summary>
        public int Chain_Write(ulong blockId, [In] byte[] buffer, int offset, int count, ulong start, bool autoExtend)
        {
            return Chain_Write(ref blockId, buffer, offset, count, start, autoExtend);
        }

        /// <summary>
        /// Writes with autoExtend on, so the chain grows to fit.
        /// </summary>
        public int Chain_Write(ulong blockId, [In] byte[] buffer, int offset, int count, ulong start)
        {
            return Chain_Write(blockId, buffer, offset, count, start, true);
        }

        /// <summary>
        /// Writes count bytes from buffer at logical chain offset start and returns how many were
        /// written; blockId ends on the last block written to or moved into. Leading blocks are
        /// skipped by consuming one payload of start each: with 512-byte blocks, start 600 writes
        /// nothing into the first block (600 + 8 is past its end), start drops to 96, and writing
        /// begins at byte 104 of the second block.
        /// </summary>
        public int Chain_Write(ref ulong blockId, [In] byte[] buffer, int offset, int count, ulong start, bool autoExtend)
        {
            Chain_CheckInvalidBlock(blockId);
            lock (SyncRoot)
            {
                int written = 0;
                while (count > 0)
                {
                    Chain_CheckInvalidBlock(blockId);
                    // Only positions inside this block's payload are written; the returned count
                    // advances offset and count, and a zero chunk means the block is skipped.
                    int chunk = start + 8 < Blocks.BlockSize
                        ? Blocks.Block_Low_Write(blockId, buffer, offset, count, start + 8)
                        : 0;
                    written += chunk;
                    offset += chunk;
                    count -= chunk;

                    // Once the target offset is reached, every later block is written from the
                    // start of its payload.
                    if (start != 0)
                    {
                        if (start > (ulong)(Blocks.BlockSize - 8))
                            start -= (ulong)(Blocks.BlockSize - 8);
                        else
                            start = 0;
                    }

                    if (count > 0)
                    {
                        ulong next = Chain_GetNext(blockId);
                        // With no successor, autoExtend off stops the loop and returns a short
                        // count; otherwise a free block is requested from the current block's page
                        // and linked in before moving to it.
                        if (next == 0)
                        {
                            if (!autoExtend)
                                break;

                            ulong pageBlockIndex;
                            next = Bitmap.Bitmap_GetOrCreateFreeBlock(Blocks.Page_GetPageForBlock(blockId, out pageBlockIndex));
                            // A zero id from the bitmap means no block could be allocated.
                            if (next == 0)
                                throw new ChainManagerFaultException("Impossible d'allouer un nouveau block pour Chain_Write");
                            Chain_SetNext(blockId, next);
                        }
                        blockId = next;
                    }
                }
                return written;
            }
        }

        /// <summary>
        /// Reads from the chain head without reporting where the read ended.
        /// </summary>
        public int Chain_Read(ulong blockId, [In, Out] byte[] buffer, int offset, int count, ulong start)
        {
            return Chain_Read(ref blockId, buffer, offset, count, start);
        }

        /// <summary>
        /// Mirror of Chain_Write: skips whole payloads of start, copies what each block holds into
        /// buffer and follows links until count is met. The chain is never extended, so reaching
        /// its end returns fewer bytes than asked, and a start past the chain's total payload
        /// returns 0. blockId ends on the last block visited.
        /// </summary>
        public int Chain_Read(ref ulong blockId, [In, Out] byte[] buffer, int offset, int count, ulong start)
        {
            Chain_CheckInvalidBlock(blockId);
            lock (SyncRoot)
            {
                int read = 0;
                while (count > 0)
                {
                    int chunk = start + 8 < Blocks.BlockSize
                        ? Blocks.Block_Low_Read(blockId, buffer, offset, count, start + 8)
                        : 0;
                    read += chunk;
                    offset += chunk;
                    count -= chunk;

                    if (start != 0)
                    {
                        if (start > (ulong)(Blocks.BlockSize - 8))
                            start -= (ulong)(Blocks.BlockSize - 8);
                        else
                            start = 0;
                    }

                    if (count > 0)
                    {
                        ulong next = Chain_GetNext(blockId);
                        if (next == 0)
                            break;
                        blockId = next;
                        Chain_CheckInvalidBlock(blockId);
                    }
                }
                return read;
            }
        }

        /// <summary>
        /// Allocates a chain with 0 passed as the preferred page.
        /// </summary>
        public ulong Chain_Alloc(ulong originalBlockCount)
        {
            return Chain_Alloc(0, originalBlockCount);
        }

        /// <summary>
        /// Takes a free block from preferedPage as the head, writes an end-of-chain header into it,
        /// then appends the remaining blocks through Chain_Expand and returns the head id; a count
        /// of 2 gives the head plus one appended block.
        /// </summary>
        public ulong Chain_Alloc(ulong preferedPage, ulong originalBlockCount)
        {
            lock (SyncRoot)
            {
                if (originalBlockCount < 1)
                    throw new ArgumentOutOfRangeException("originalBlockCount < 1");

                ulong blockId = Bitmap.Bitmap_GetOrCreateFreeBlock(preferedPage);
                Chain_SetNext(blockId, 0);
                if (originalBlockCount > 1)
                    Chain_Expand(blockId, originalBlockCount - 1);
                return blockId;
            }
        }

        /// <summary>
        /// Walks to the current tail, then appends blocksToAllocate blocks, each requested from the
        /// page holding the block it is linked after; a count of 0 only walks the chain.
        /// </summary>
        public void Chain_Expand(ulong blockId, ulong blocksToAllocate)
        {
            Chain_CheckInvalidBlock(blockId);
            lock (SyncRoot)
            {
                while (true)
                {
                    ulong next = Chain_GetNext(blockId);
                    if (next == 0)
                        break;
                    blockId = next;
                }

                for (ulong index = 0; index < blocksToAllocate; index++)
                {
                    ulong newBlock = Bitmap.Bitmap_GetOrCreateFreeBlock(Blocks.Page_GetPageForBlock(blockId));
                    Chain_SetNext(blockId, newBlock);
                    blockId = newBlock;
                }
            }
        }

        /// <summary>
        /// Grows or shrinks the chain to exactly newBlockCount blocks. When it shrinks, the new
        /// tail is cut off; spaceToClearAtEnd bytes at the end of the last block's payload are
        /// zeroed, at most one payload.
        /// </summary>
        public void Chain_AdjustCount(ulong blockId, ulong newBlockCount, ushort spaceToClearAtEnd = 0)
        {
            if (newBlockCount < 1)
                throw new ArgumentException("newBlockCount < 1");
            Chain_CheckInvalidBlock(blockId);

            lock (SyncRoot)
            {
                ulong next = 0;
                // Each pass consumes one wanted block; when the count reaches 0, blockId is the
                // new last block and next is what followed it. Asking 3 of A-B-C-D-E stops on C
                // with next D, so D and E are released; asking 3 of A-B adds one block after B.
                while (newBlockCount != 0)
                {
                    newBlockCount--;
                    next = Chain_GetNext(blockId);
                    if (next == 0)
                    {
                        // The chain already ends at the wanted length, and next stays 0 so nothing
                        // is released.
                        if (newBlockCount == 0)
                            break;

                        next = Bitmap.Bitmap_GetOrCreateFreeBlock(Blocks.Page_GetPageForBlock(blockId));
                        Chain_SetNext(blockId, next);
                        blockId = next;
                    }
                    else if (newBlockCount != 0)
                    {
                        blockId = next;
                    }
                }

                // The cleared range ends at the block's last byte: with 504-byte payloads and 10
                // bytes to clear, block bytes 502 to 511 are zeroed.
                if (spaceToClearAtEnd > 0)
                {
                    spaceToClearAtEnd = Math.Min(AddresseableBlockSpace, spaceToClearAtEnd);
                    Blocks.Block_Low_Clear(blockId, (ushort)(8 + (AddresseableBlockSpace - spaceToClearAtEnd)), spaceToClearAtEnd);
                }
                // The link is cut before releasing so the kept chain stays terminated;
                // Chain_Release then frees next and every block after it.
                if (next != 0)
                {
                    Chain_SetNext(blockId, 0);
                    Chain_Release(next);
                }
            }
        }

        /// <summary>
        /// Frees the last blocksToFree blocks and always keeps the head, so asking to free every
        /// block throws; a count of 0 returns at once without touching the chain.
        /// </summary>
        public void Chain_Trim(ulong blockId, ulong blocksToFree)
        {
            if (blocksToFree < 1)
                return;

            lock (SyncRoot)
            {
                ulong blockCount = Chain_Count(blockId);
                if (blockCount < 1)
                    throw new BlocksManagerFaultException("Block invalide");
                if (blocksToFree > blockCount - 1)
                    throw new ArgumentOutOfRangeException("blocksToFree >= blockCount - 1");

                ulong blocksToKeep = blockCount - blocksToFree;
                // Walks to the block that becomes the new tail.
                for (ulong index = 0; index < blocksToKeep - 1; index++)
                    blockId = Chain_GetNext(blockId);

                // Pass 0 only cuts the new tail's link; passes 1 to blocksToFree clear and free
                // each following block. With 5 blocks and 2 to free, the walk stops on the third,
                // pass 0 cuts it, passes 1 and 2 free the fourth and fifth, and the fifth must
                // have no successor.
                for (ulong index = 0; index <= blocksToFree; index++)
                {
                    ulong next = Chain_GetNext(blockId);
                    Chain_SetNext(blockId, 0);
                    if (index != 0)
                        Bitmap.Bitmap_SetFreeBlock(blockId, true);

                    if (index + 1 > blocksToFree)
                    {
                        if (next != 0)
                            throw new ChainManagerFaultException("Le Trim du block chainé a rencontré une condition illégale. La suppression ne s'est pas déroulée à partir du dernier block");
                    }
                    else
                    {
                        blockId = next;
                    }
                }
            }
        }

        /// <summary>
        /// Frees blockId and every block after it, clearing each link header before marking the
        /// block free; the id must not be used afterwards.
        /// </summary>
        public void Chain_Release(ulong blockId)
        {
            Chain_CheckInvalidBlock(blockId);
            lock (SyncRoot)
            {
                while (blockId != 0)
                {
                    ulong next = Chain_GetNext(blockId);
                    Chain_SetNext(blockId, 0);
                    Bitmap.Bitmap_SetFreeBlock(blockId, true);
                    blockId = next;
                }
            }
        }

        /// <summary>
        /// Counts blocks by following links up to the 0 terminator.
        /// </summary>
        public ulong Chain_Count(ulong blockStart)
        {
            Chain_CheckInvalidBlock(blockStart);
            lock (SyncRoot)
            {
                ulong count = 0;
                for (; blockStart != 0; blockStart = Chain_GetNext(blockStart))
                    count++;
                return count;
            }
        }

        /// <summary>
        /// Capacity, not the amount of data written: block count times payload, e.g. 3 blocks of
        /// 512 bytes give 1512.
        /// </summary>
        public ulong Chain_Length(ulong blockStart)
        {
            Chain_CheckInvalidBlock(blockStart);
            lock (SyncRoot)
            {
                ulong length = 0;
                for (; blockStart != 0; blockStart = Chain_GetNext(blockStart))
                    length += Blocks.BlockSize - 8ul;
                return length;
            }
        }

        /// <summary>
        /// Copies up to count bytes between chains in UtilsBuffer-sized pieces, each piece walking
        /// both chains again from their heads at the advanced offsets. The destination grows as
        /// needed, and the copy stops early, returning the bytes copied so far, once the source
        /// yields nothing.
        /// </summary>
        public ulong Chain_Copy(ulong srcBlockStart, ulong dstBlockStart, ulong srcOffset, ulong dstOffset, ulong count)
        {
            Chain_CheckInvalidBlock(srcBlockStart);
            Chain_CheckInvalidBlock(dstBlockStart);
            lock (SyncRoot)
            {
                ulong copied = 0;
                while (count != 0)
                {
                    int chunk = UtilsBuffer.Length;
                    if ((ulong)chunk > count)
                        chunk = (int)count;

                    ulong read = (ulong)Chain_Read(srcBlockStart, UtilsBuffer, 0, chunk, srcOffset);
                    if (read == 0)
                        break;

                    Chain_Write(dstBlockStart, UtilsBuffer, 0, (int)read, dstOffset, true);
                    copied += read;
                    dstOffset += read;
                    srcOffset += read;
                    count -= read;
                }
                return copied;
            }
        }

        /// <summary>
        /// Streams length bytes from logical offset start into target one block at a time: whole
        /// payloads of start are skipped by following links, then each block gives at most its
        /// remaining payload. Ends when length is met or the chain runs out and returns the bytes
        /// written; takes no lock, so callers hold SyncRoot.
        /// </summary>
        private long LLT_Chain_Read(ulong blockId, Stream target, long length, ulong start)
        {
            Chain_CheckInvalidBlock(blockId);
            if (target == null)
                throw new ArgumentNullException("target");
            if (length <= 0)
                return 0;

            long total = 0;
            while (blockId > 0 && length > 0)
            {
                if (start < AddresseableBlockSpace)
                {
                    int chunk = (int)(AddresseableBlockSpace - start);
                    if (chunk > length)
                        chunk = (int)length;
                    // chunk never passes this block's payload end, so this read stays within this
                    // block.
                    int read = Chain_Read(blockId, UtilsBuffer, 0, chunk, start);
                    target.Write(UtilsBuffer, 0, read);
                    start = 0;
                    total += read;
                    length -= read;
                }
                else
                {
                    start -= AddresseableBlockSpace;
                }

                if (length > 0)
                    blockId = Chain_GetNext(blockId);
            }
            return total;
        }

        /// <summary>
        /// Copies length bytes from source into the chain at offset start, refilling UtilsBuffer
        /// whenever it is used up and throwing if source runs dry first. Past the current payload
        /// it steps to the next block, appending length / payload + 1 blocks if there is none, e.g.
        /// 1000 bytes left with 504-byte payloads appends 2. Takes no lock.
        /// </summary>
        private long LLT_Chain_Write(ulong blockId, Stream source, long length, ulong start)
        {
            Chain_CheckInvalidBlock(blockId);
            if (source == null)
                throw new ArgumentNullException("source");
            if (length <= 0)
                return 0;

            long total = 0;
            int bufferedCount = 0;
            int bufferedLeft = 0;
            ulong position = start;
            while (length > 0)
            {
                if (bufferedLeft <= 0)
                {
                    bufferedCount = source.Read(UtilsBuffer, 0, Math.Min(UtilsBuffer.Length, (int)length));
                    bufferedLeft = bufferedCount;
                    if (bufferedCount < 1)
                        throw new BlocksManagerFaultException("Impossible de lire à partir de source");
                }

                if (position < AddresseableBlockSpace)
                {
                    // bufferedCount - bufferedLeft is where the unwritten part of the buffer
                    // starts; a write can run on into an existing next block, and position then
                    // exceeds the payload so the other branch advances.
                    int written = Chain_Write(blockId, UtilsBuffer, bufferedCount - bufferedLeft, Math.Min((int)AddresseableBlockSpace, bufferedLeft), position, false);
                    position += (ulong)written;
                    bufferedLeft -= written;
                    length -= written;
                    total += written;
                }
                else
                {
                    ulong next = Chain_GetNext(blockId);
                    if (next == 0)
                    {
                        Chain_Expand(blockId, (ulong)length / AddresseableBlockSpace + 1);
                        next = Chain_GetNext(blockId);
                        if (next == 0)
                            throw new BlocksManagerFaultException("Impossible d'allouer l'espace requis pour l'écriture dans le storage");
                    }
                    blockId = next;
                    position -= AddresseableBlockSpace;
                }
            }
            return total;
        }

        /// <summary>
        /// Fills the chain at targetBlock from a stream, under the lock that guards UtilsBuffer.
        /// </summary>
        public void Utils_ReadToChain(Stream source, ulong targetBlock, ulong start, long count)
        {
            lock (SyncRoot)
            {
                LLT_Chain_Write(targetBlock, source, count, start);
            }
        }

        /// <summary>
        /// Copies count bytes of the chain at sourceBlock, from offset start, out to target under
        /// the lock.
        /// </summary>
        public void Utils_WriteFromChain(ulong sourceBlock, Stream target, ulong start, long count)
        {
            lock (SyncRoot)
            {
                LLT_Chain_Read(sourceBlock, target, count, start);
            }
        }

        /// <summary>
        /// Null equals only null; otherwise an ordinal case-insensitive comparison. No chain state
        /// is involved, so no lock is taken.
        /// </summary>
        public bool StringEqual(string a, string b)
        {
            if (a == null)
                return b == null;
            if (b == null)
                return false;
            return a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The stored length is a byte count, not a character count, and decoding uses the current
        /// Utils_StandardTextEncoding, so writer and reader must use the same encoding.
        /// </summary>
        public string Utils_Chain_ReadString(ulong blockStart, ulong start)
        {
            Chain_CheckInvalidBlock(blockStart);
            lock (SyncRoot)
            {
                // The count has its own buffer: Chain_Read moves to the next block through
                // MiniBuffer, which would overwrite a count that straddles two blocks.
                byte[] lengthBuffer = new byte[4];
                if (Chain_Read(blockStart, lengthBuffer, 0, 4, start) < 4)
                    throw new ChainStringInvalidDataException("Impossible de lire la chaine à partir du block spécifié");

                uint length = BitConvertionHelper.ReadUInt32(lengthBuffer, 0);
                if (length < 1)
                    return "";
                if (length > MaxStringLength)
                    throw new ChainStringInvalidDataException(string.Format("La chaine contient {0} caractères alors qu'elle ne peut avoir qu'au plus {1} caractères", length, MaxStringLength));

                byte[] data = new byte[(int)length];
                int read = Chain_Read(blockStart, data, 0, data.Length, start + 4);
                if (read != (int)length)
                    throw new ChainStringInvalidDataException(string.Format("Une erreur est survenue pendant la lecture de la chaine. Le block est trop court ou les données ne sont pas valides. {0} octets obtenus, {1} attendus", read, length));

                return Utils_StandardTextEncoding.GetString(data);
            }
        }

        /// <summary>
        /// Writes the length prefix and then the encoded bytes in the layout Utils_Chain_ReadString
        /// expects, extending the chain as needed; null is stored as an empty string.
        /// </summary>
        public void Utils_Chain_WriteString(ulong blockStart, ulong start, string value, bool autoTrim)
        {
            Chain_CheckInvalidBlock(blockStart);
            if (value == null)
                value = "";

            lock (SyncRoot)
            {
                byte[] data = Utils_StandardTextEncoding.GetBytes(value);
                if (data.Length > (int)MaxStringLength)
                    throw new ChainStringInvalidDataException(string.Format("La chaine contient {0} caractères alors qu'elle ne peut avoir qu'au plus {1} caractères", data.Length, MaxStringLength));

                ulong end = start + (ulong)data.Length + 4;
                // Blocks that cover the string's end, e.g. start 0 and 600 bytes give end 604 and
                // 604 / 504 + 1 = 2; autoTrim resizes the chain to that count, freeing any later
                // blocks with their data.
                ulong blockCount = end / AddresseableBlockSpace + 1;

                // Not MiniBuffer, which Chain_Write overwrites when it moves to the next block.
                byte[] lengthBuffer = new byte[4];
                BitConvertionHelper.WriteUInt32(lengthBuffer, 0, (uint)data.Length);
                Chain_Write(blockStart, lengthBuffer, 0, 4, start, true);
                Chain_Write(blockStart, data, 0, data.Length, start + 4, true);

                if (autoTrim)
                    Chain_AdjustCount(blockStart, blockCount, 0);
            }
        }

        /// <summary>
        /// Moves the block after current into the first free block of the same page, copies its
        /// content, repoints current to it and frees the old block; new_next returns the new id,
        /// the old one if no block is free, or 0 at the end of the chain.
        /// </summary>
        public void Repack_Next(ulong current, out ulong new_next)
        {
            Chain_CheckInvalidBlock(current);
            lock (SyncRoot)
            {
                new_next = Chain_GetNext(current);
                if (new_next != 0)
                {
                    ulong page = Blocks.Page_GetPageForBlock(new_next);
                    ulong freeBlock = Bitmap.Bitmap_LinearGetRealFirstFreeBlock(0, page);
                    // No free block on that page, so new_next keeps the current successor and
                    // nothing moves.
                    if (freeBlock == 0)
                        return;
                    // The copy comes before the old block is freed, and current is relinked last.
                    Blocks.Block_Low_Copy(new_next, freeBlock);
                    Bitmap.Bitmap_SetFreeBlock(new_next, true);
                    new_next = freeBlock;
                    Chain_SetNext(current, new_next);
                }
            }
        }
    }
}
