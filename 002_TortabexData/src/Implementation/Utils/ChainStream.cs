/*
 * Exposes a block chain held by ChainManager, identified by Chain.ChainId, as a seekable Stream.
 * The first 8 bytes of the chain hold the data length as an Int64, so every data read or write is
 * shifted by 8 bytes. Position and the cached Length live on the shared KernelStreamReference
 * rather than on this object, and a negative cached length is loaded from the header on first use.
 * Every stateful member locks the caller-supplied SyncRoot, and most check first that the chain is
 * not deleted. Flush does nothing and Close is empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Tortabex.Data.Implementation.Handles;
using Tortabex.Data.Kernel;

namespace Tortabex.Data.Implementation.Utils
{
    /// <summary>
    /// Chain Overable stream
    /// </summary>
    public class ChainStream : Stream
    {
        /// <summary>
        /// Manager
        /// </summary>
        public ChainManager Manager { get; private set; }

        /// <summary>
        /// Cp
        /// </summary>
        public KernelStreamReference Chain { get; private set; }

        /// <summary>
        /// Blocks count
        /// </summary>
        public UInt64 CalculateBlocksCount()
        {
            // Walks the links from ChainId, following Stat_Chain_GetNext until it returns 0, under
            // the shared lock so the links stay stable during the walk; a ChainId of 0 gives 0
            // blocks.
            lock (SyncRoot)
            {
                UInt64 Count = 0;

                UInt64 current = Chain.ChainId;

                while (current != 0)
                {
                    Count++;
                    current = Manager.Stat_Chain_GetNext(current);
                }

                return Count;
            }
        }

        /// <summary>
        /// Length.
        /// </summary>
        private byte[] length_buffer = new byte[8];

        /// <summary>
        /// Obtient le SyncRoot
        /// </summary>
        public object SyncRoot { get; private set; }

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="sync">SyncRoot</param>
        /// <param name="man">Manager</param>
        /// <param name="chain">Chain</param>
        public ChainStream(object sync, ChainManager man, KernelStreamReference chain)
        {
            SyncRoot = sync;
            Manager = man;
            Chain = chain;

            if (Manager == null)
                throw new ArgumentNullException("man");

            if (chain == null)
                throw new ArgumentNullException("chain");

            if (sync == null)
                throw new ArgumentNullException("sync");
        }

        /// <summary>
        /// Check if deleted
        /// </summary>
        private void CheckDeleted()
        {
            // Callers already hold SyncRoot; re-entering the same monitor is allowed, so this
            // nested lock does not block.
            lock (SyncRoot)
                if (Chain.Deleted)
                    throw new ObjectDisposedException("Le flux a été supprimé");
        }

        /// <summary>
        /// CanRead
        /// </summary>
        public override bool CanRead
        {
            get
            {
                lock (SyncRoot)
                {
                    // A deleted chain reports false here instead of throwing; otherwise
                    // readability follows whether the block store is closed.
                    if (Chain.Deleted)
                        return false;
                    return !Manager.Blocks.Closed;
                }
            }
        }

        /// <summary>
        /// CanSeek
        /// </summary>
        public override bool CanSeek
        {
            get { return true; }
        }

        /// <summary>
        /// CanWrite
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                lock (SyncRoot)
                {
                    if (Chain.Deleted)
                        return false;
                    return !Manager.Blocks.ReadOnly;
                }
            }
        }

        /// <summary>
        /// Flush
        /// </summary>
        public override void Flush()
        {
            // Rien à faire : Le calcul des données est temps réel, l'écriture immédiate
        }

        /// <summary>
        /// Loads the length.
        /// </summary>
        private void LoadLength()
        {
            // Reads the 8-byte header at chain offset 0; if fewer than 8 bytes come back, as with
            // a chain never written, the length is taken as 0.
            if (Manager.Chain_Read(Chain.ChainId, this.length_buffer, 0, length_buffer.Length, 0) < 8)
                Chain.Length = 0;
            else
                Chain.Length = BitConvertionHelper.ReadInt64(this.length_buffer, 0);
        }

        /// <summary>
        /// Writes the length.
        /// </summary>
        private void CommitLength()
        {
            // Serialises the cached Chain.Length into the shared 8-byte buffer and writes it back
            // over the header at offset 0.
            BitConvertionHelper.WriteInt64(length_buffer, 0, Chain.Length);
            Manager.Chain_Write(Chain.ChainId, this.length_buffer, 0, length_buffer.Length, 0);
        }

        /// <summary>
        /// Ensures the length commited.
        /// </summary>
        public void EnsureLengthCommited()
        {
            // Public entry point that rewrites the header from the cached length, with the deleted
            // check done under the lock.
            lock (SyncRoot)
            {
                CheckDeleted();
                CommitLength();
            }
        }

        /// <summary>
        /// Length
        /// </summary>
        public override long Length
        {
            get 
            {
                lock (SyncRoot)
                {
                    CheckDeleted();
                    // A negative cached value triggers one lazy read of the header; later calls
                    // use the cached value.
                    if (Chain.Length < 0)
                        LoadLength();
                    return Chain.Length;
                }
            }
        }

        /// <summary>
        /// Position dans le flux
        /// </summary>
        public override long Position
        {
            get
            {
                lock (SyncRoot)
                {
                    CheckDeleted();
                    return Chain.Position;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    CheckDeleted();
                    // Negative positions are clamped to 0; a position beyond Length is kept, so a
                    // later Read returns 0 and a later Write extends the stream.
                    Chain.Position = Math.Max(0, value);
                }
            }
        }

        /// <summary>
        /// Reads from stream
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <param name="offset">Offset</param>
        /// <param name="count">Count</param>
        /// <returns>Length read</returns>
        public override int Read([In, Out] byte[] buffer, int offset, int count)
        {
            if (count > 0)
            {
                lock (SyncRoot)
                {
                    CheckDeleted();
                    int lu = 0;
                    // The count is trimmed to the bytes left; for example, with Length 10,
                    // Position 7 and count 5, only 3 bytes are read, starting at chain offset 15.
                    if (!(Chain.Position < Length))
                        count = 0;
                    else
                    {
                        // Blocs lu
                        count = (int)Math.Min(count, Length - Chain.Position);
                        // The offset of 8 + Position skips the length header stored at the start
                        // of the chain.
                        lu = Manager.Chain_Read(Chain.ChainId, buffer, offset, count, (UInt64)(8 + Chain.Position));
                        // Advances by the bytes actually returned, which may be fewer than
                        // requested.
                        Chain.Position += lu;
                    }

                    return lu;
                }
            }
            return 0;
        }

        /// <summary>
        /// Seek
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <param name="origin">Origine</param>
        /// <returns>Seek</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            lock (SyncRoot)
            {
                CheckDeleted();
                switch (origin)
                {
                    // Offsets are made absolute here; for example, End with offset -10 on a
                    // 100-byte stream gives 90.
                    case SeekOrigin.Begin:
                        break;
                    case SeekOrigin.Current:
                        offset += Chain.Position;
                        break;
                    case SeekOrigin.End:
                        offset += Length;
                        break;

                    default:
                        throw new NotSupportedException(origin.ToString());
                }

                // Like the Position setter, a negative result is clamped to zero.
                return (Chain.Position = Math.Max(0, offset));
            }
        }

        /// <summary>
        /// Sets the length
        /// </summary>
        /// <param name="value">Value</param>
        public override void SetLength(long value)
        {
            lock (SyncRoot)
            {
                CheckDeleted();
                // Negative lengths become 0. The block count then covers value + 8 header bytes:
                // with 512 bytes per block and value 100, 108 / 512 + 1 = 1 block, and the second
                // argument passes 512 - 108 = 404 allocated bytes beyond the data.
                if (value < 0)
                    value = 0;

                // required count
                UInt64 count = ((UInt64)(value + 8) / Manager.AddresseableBlockSpace + 1);

                // Change the count of blocks
                Manager.Chain_AdjustCount(Chain.ChainId, count, (UInt16)((long)(count * Manager.AddresseableBlockSpace) - (value + 8)));

                // The cached length is set and then persisted to the header, so Length stays
                // correct after reopening.
                Chain.Length = value;
                CommitLength();
            }
        }

        /// <summary>
        /// Write data
        /// </summary>
        /// <param name="buffer">Buffer to write</param>
        /// <param name="offset">Offset</param>
        /// <param name="count">Count</param>
        public override void Write([In] byte[] buffer, int offset, int count)
        {
            if (count > 0)
            {
                lock (SyncRoot)
                {
                    CheckDeleted();
                    // Data goes to chain offset 8 + Position, after the length header.
                    Manager.Chain_Write(Chain.ChainId, buffer, offset, count, (UInt64)(8 + Chain.Position));

                    // This goes through the Position setter, which re-enters the lock and repeats
                    // the deleted check.
                    Position += count;
                    // Length only grows: with Length 10 and Position 8, writing 5 bytes moves
                    // Position to 13 and commits Length 13. A write that ends inside the existing
                    // data leaves the length unchanged.
                    if (Position >= Length)
                    {
                        Chain.Length = Position;
                        CommitLength();
                    }
                }
            }
        }

        /// <summary>
        /// Not closable
        /// </summary>
        public override void Close()
        {
        }
    }
}
