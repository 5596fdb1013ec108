/*
 * Keeps a chain of released streams as a free list for block allocation, with the head stream held
 * in memory as FirstFreeStreamObject. A FirstStreamInChain of zero means the chain is empty. Bin
 * links a released stream into the chain directly after the head; links of streams other than the
 * head are written straight to AllocationLayer.Data at offset_nextbin. AllocateBlock hands out the
 * head's data blocks one per call. When the head has none left, it hands out the head's own id and
 * loads the next linked stream as the new head. With an empty chain it falls back to the
 * allocation layer.
 */
using System;

namespace Tortabex.FileSystem.Repository.Streams
{
    public class KernelStreamBinManager
    {
        public ulong FirstStreamInChain { get; private set; }
        public bool AlwaysFlush { get; set; }
        public MiniAllocationLayer AllocationLayer { get; private set; }

        private KernelStreamObject FirstFreeStreamObject { get; set; }

        public KernelStreamBinManager(MiniAllocationLayer allocationLayer, ushort blockSize, ulong firstStreamInChain = 0)
        {
            this.AlwaysFlush = false;
            if (allocationLayer == null)
                throw new ArgumentNullException("allocationLayer");
            FirstStreamInChain = firstStreamInChain;
            AllocationLayer = allocationLayer;
            FirstFreeStreamObject = new KernelStreamObject(this, blockSize);

            if (FirstStreamInChain != 0)
            {
                FirstFreeStreamObject.Load(FirstStreamInChain);
            }
        }
        /// <summary>
        /// An 8-byte scratch buffer reused by every direct link read and write.
        /// </summary>
        private byte[] mini_buffer = new byte[8];
        private ulong Bin_GetNext(KernelStreamObject stream)
        {
            return BitConvertionHelper.ReadUInt64(stream.physical_block, KernelStreamObject.offset_nextbin);
        }
        private void Bin_SetNext(KernelStreamObject stream, ulong value)
        {
            BitConvertionHelper.WriteUInt64(stream.physical_block, KernelStreamObject.offset_nextbin, value);
            stream.Modified = true;
        }
        /// <summary>
        /// Used for streams that are not loaded. It moves Data to the stream's mapped position plus
        /// offset_nextbin and transfers the 8-byte link there.
        /// </summary>
        private ulong Bin_GetNext(ulong streamId)
        {
            AllocationLayer.Data.Position = AllocationLayer.MapBlockPosition(streamId, false) + KernelStreamObject.offset_nextbin;
            AllocationLayer.Data.Read(mini_buffer, 0, 8);
            return BitConvertionHelper.ReadUInt64(mini_buffer, 0);
        }
        private void Bin_SetNext(ulong streamId, ulong value)
        {
            BitConvertionHelper.WriteUInt64(mini_buffer, 0, value);
            AllocationLayer.Data.Position = AllocationLayer.MapBlockPosition(streamId, false) + KernelStreamObject.offset_nextbin;
            AllocationLayer.Data.Write(mini_buffer, 0, 8);
        }

        public void Flush()
        {
            // Only the head is held in memory. The other links were already written to Data when
            // they were set.
            if (FirstStreamInChain != 0 && FirstFreeStreamObject.Modified)
            {
                FirstFreeStreamObject.Save(false);
            }
        }

        public void Bin(ulong id)
        {
            try
            {
                if (FirstStreamInChain != 0)
                {
                    // Inserts after the head. Example: the chain is H→A, and Bin(B) produces
                    // H→B→A.
                    var nextBinStreamId = Bin_GetNext(FirstFreeStreamObject);
                    Bin_SetNext(FirstFreeStreamObject, id);
                    Bin_SetNext(id, nextBinStreamId);
                }
                else
                {
                    // With an empty chain, the released stream becomes the head, and a link of 0
                    // ends the chain.
                    FirstStreamInChain = id;
                    FirstFreeStreamObject.Load(id);

                    Bin_SetNext(FirstFreeStreamObject, 0);
                }
            }
            finally
            {
                if(AlwaysFlush)
                    Flush();
            }
        }

        public ulong AllocateBlock(bool clearData = true)
        {
            try
            {

                if (FirstStreamInChain == 0)
                {
                    return AllocationLayer.AllocateBlock(clearData, true);
                }
                ulong firstStreamInChainNext;

                ulong returnVal = 0;

                // Example: a head with 2 data blocks answers two calls from those blocks. The
                // third call returns the head's own id and moves to the next link.
                if (FirstFreeStreamObject.DataBlockCount == 0)
                {
                    returnVal = FirstFreeStreamObject.Id;
                    firstStreamInChainNext = Bin_GetNext(FirstFreeStreamObject);

                    FirstStreamInChain = firstStreamInChainNext;
                    // When the link is 0 the chain becomes empty. FirstFreeStreamObject still
                    // holds the handed-out stream until a later Bin loads another one.
                    if (firstStreamInChainNext != 0)
                    {
                        FirstFreeStreamObject.Load(firstStreamInChainNext);
                    }
                }
                else
                {
                    returnVal = FirstFreeStreamObject.GetLastBlockAndUnlink();
                }
                // Blocks reused from the chain held stream data, so they are cleared here when
                // asked. On the empty-chain path, clearData was already passed to the allocation
                // layer.
                if (clearData)
                    AllocationLayer.ClearBlock(returnVal, 0, int.MaxValue);
                return returnVal;
            }
            finally
            {
                if (AlwaysFlush)
                    Flush();
            }
        }
    }
}
