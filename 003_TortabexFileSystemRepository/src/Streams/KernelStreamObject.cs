using System;
using System.IO;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Collections.Generic;
using Tortabex.FileSystem.Repository;

namespace Tortabex.FileSystem.Repository.Streams
{
    /// <summary>
    /// Représente un objet de flux noyau, qui représente un support simple de stockage indépendant du système de fichiers
    /// </summary>
    /// <note>
    /// Structure d'un block de flux noyau
    /// 
    /// Offset | Taille | Description
    /// 
    /// 0        8        No de bloc de la première chaìne d'index. 0 si pas besoin (ie < EmbeddedDataCount)
    /// 8        8        Nombre de bloc de données contenus dans l'index.
    /// 16       8        Taille du flux
    /// 24       8        No du bin de l'objet si supprimé
    /// 32       64       Espace utilisateurs réservés
    /// 96       EDS      Données prises en charge
    /// 
    /// </note>
    public class KernelStreamObject
    {
        #region // Statics

        #region // Offsets & longueurs d'en-têtes

        internal const int offset_next = 0;
        internal const int offset_blockcount = 8;
        internal const int offset_length = 16;

        // dans l'ordre, des espaces non utilisés
        internal const int offset_nextbin = 24;
        
        internal const int offset_userreserved = 32;
        internal const int length_userreserved = 64;

        /// <summary>
        /// User data starts right after the 64-byte reserved area, at byte 96; with a 4096-byte
        /// block that leaves 4000 bytes embedded in the stream's own block.
        /// </summary>
        internal const int offset_data = offset_userreserved + length_userreserved;
        internal const int minimal_block_size = offset_data + 0;
        #endregion
        #endregion

        #region // Physical
        internal byte[] physical_block;
        internal byte[] user_reserved_space;
        #endregion

        #region // Propriétés

        
        private ushort _BlockSize;
        private int _IndexBlockCount;
        private MiniAllocationLayer _AllocationLayer;
        private KernelStreamBinManager _BinManager;
        private bool _Modified;
        /// <summary>
        /// _Id is ulong.MaxValue while the stream has no block of its own yet; UnVirtualizeId
        /// assigns one on save.
        /// </summary>
        private ulong _Id, _EmbeddedDataCount;

        /// <summary>
        /// Obtient la taille normale d'un block
        /// </summary>
        public ushort BlockSize
        {
            get { return _BlockSize;  }
            private set { _BlockSize = value;  }
        }

        /// <summary>
        /// Obtient le nombre de blocks d'indexs que chaque bloc peut contenir
        /// </summary>
        public int IndexBlockCount
        {
            get { return _IndexBlockCount; }
            private set { _IndexBlockCount = value;  }
        }

        /// <summary>
        /// Obtient la couche d'allocation responsable de l'accès aux données
        /// </summary>
        public MiniAllocationLayer AllocationLayer
        {
            get { return _AllocationLayer;  }
            private set { _AllocationLayer = value;  }
        }

        public KernelStreamBinManager BinManager
        {
            get { return _BinManager; }
            private set { _BinManager = value; }
        }

        internal bool Modified
        {
            get { return _Modified;  }
            set { _Modified = value;  }
        }

        /// <summary>
        /// Obtient l'identifiant de blocs de l'objet de flux
        /// ulong.MaxValue si aucun block n'est alloué pour ce flux
        /// </summary>
        public ulong Id
        {
            get { return _Id; }
            private set { _Id = value; }
        }

        /// <summary>
        /// Obtient le nombre de données disponibles physiquement avant de déborder sur les données virtuelles
        /// </summary>
        public ulong EmbeddedDataCount
        {
            get { return _EmbeddedDataCount;  }
            private set { _EmbeddedDataCount = value;  }
        }
        #endregion

        /// <summary>
        /// blockSize must be at least 96, the header plus reserved space; exactly 96 leaves zero
        /// embedded bytes.
        /// </summary>
        public KernelStreamObject(KernelStreamBinManager binManager, ushort blockSize)
        {
            // The minimal regular block must be at least minimalblock_size
            if (blockSize < minimal_block_size)
                throw new ArgumentOutOfRangeException(string.Format("BlockSize ({0}) est plus petit que la taille minimale ({1})",blockSize, minimal_block_size));
            if (binManager == null)
                throw new ArgumentNullException("binManager");
            // Calcul of embedded data count

            EmbeddedDataCount = (ulong)(blockSize - minimal_block_size);

            // Saves
            BinManager = binManager;
            AllocationLayer = BinManager.AllocationLayer;
            BlockSize = blockSize;
            // Each index block spends its first 8 bytes on the next-index link and the rest on
            // 8-byte data block ids, so a 4096-byte block holds 511 ids.
            IndexBlockCount = (BlockSize / 8) - 1;
            Indexes = new List<KernelStreamObjectIndex>();
            physical_block = new byte[blockSize];
            user_reserved_space = new byte[length_userreserved];
            Id = ulong.MaxValue;
            Modified = false;
        }

        #region // Gestion d'espace d'index
        private void LoadIndex(KernelStreamObjectIndex o_index, ulong index)
        {
            // Index blocks are always read and written as a whole block of BlockSize bytes.
            AllocationLayer.MapBlockPosition(index, true);
            AllocationLayer.Data.Read(o_index.PhysicalData, 0, (int)BlockSize);
            o_index.Modified = false;
        }
        private void SaveIndex(KernelStreamObjectIndex o_index, ulong index)
        {
            AllocationLayer.MapBlockPosition(index, true);
            AllocationLayer.Data.Write(o_index.PhysicalData, 0, (int)BlockSize);
            o_index.Modified = false;
        }
        #endregion

        #region // Accès à des propriétés physiques

        private List<KernelStreamObjectIndex> Indexes { get; set; }

        private ulong FirstIndexBlock
        {
            get
            {
                return BitConvertionHelper.ReadUInt64(physical_block, offset_next);
            }
            set
            {
                BitConvertionHelper.WriteUInt64(physical_block, offset_next, value);
                Modified = true;
            }
        }

        internal ulong DataBlockCount
        {
            get
            {
                return BitConvertionHelper.ReadUInt64(physical_block, offset_blockcount);
            }
            private set
            {
                BitConvertionHelper.WriteUInt64(physical_block, offset_blockcount, value);
                Modified = true;
            }
        }

        /// <summary>
        /// Obtient ou définit la longueur du flux
        /// </summary>
        public ulong Length
        {
            get
            {
                return BitConvertionHelper.ReadUInt64(physical_block, offset_length);
            }
            private set
            {
                BitConvertionHelper.WriteUInt64(physical_block, offset_length, value);
                Modified = true;
            }
        }
        #endregion

        #region // Chargement / Sauvegarde

        /// <summary>
        /// Resets the in-memory state to "no block yet"; Load passes false because it overwrites
        /// the buffers right after.
        /// </summary>
        private void LoadVirtualInternal(bool clearData)
        {
            Id = ulong.MaxValue;
            Indexes.Clear();
            if (clearData)
            {
                Array.Clear(physical_block, 0, physical_block.Length);
                Array.Clear(user_reserved_space, 0, length_userreserved);
            }
            Modified = false;
        }

        public void LoadVirtual()
        {
            LoadVirtualInternal(true);
        }

        public void Load(ulong id)
        {
            LoadVirtualInternal(false);
            // Load block
            Id = id;
            AllocationLayer.MapBlockPosition(id, true);
            AllocationLayer.Data.Read(physical_block, 0, physical_block.Length);
            // The reserved user space is kept in its own buffer and copied back into the block
            // only at Save, so edits to it are not written until then.
            Buffer.BlockCopy(physical_block, offset_userreserved, user_reserved_space, 0, length_userreserved);
            // Load index table : entries of indexes
            ulong _next = BitConvertionHelper.ReadUInt64(physical_block, offset_next);
            ulong _blockcount = DataBlockCount;
            
            // Si l'objet est vide, il faut sauter cette étape.
            // Il se peut qu'il y ait plus d'index que de blocs, mais cela reste normal (prealloc d'index non optimal)
            if (_next == 0 && _blockcount != 0)
                throw new InvalidDataException(string.Format("0 blocks de données trouvés mais {0} attendu",_blockcount));

            // Walks the index chain; every index block may cover up to IndexBlockCount data
            // blocks, so the remaining count shrinks by that much per link.
            while (_next != 0)
            {
                // More index links than the data block count can fill means the header and chain
                // disagree.
                if (_blockcount == 0)
                    throw new InvalidDataException("Il y a d'avantage de données que de blocks ...");
                KernelStreamObjectIndex tmp_physblock = new KernelStreamObjectIndex(this.BlockSize);
                // Save next block
                tmp_physblock.Id = _next;
                // Load data of the physical block
                AllocationLayer.MapBlockPosition(_next, true);
                AllocationLayer.Data.Read(tmp_physblock.PhysicalData, 0, (int)BlockSize);
                tmp_physblock.Modified = false;
                // Extrac next block.
                _next = tmp_physblock.GetULong(0);
                // Add physical block to blocks physical list
                Indexes.Add(tmp_physblock);
                // Decrease remaining content count
                if (_blockcount > (ulong)IndexBlockCount)
                    _blockcount -= (ulong)IndexBlockCount;
                else
                    _blockcount = 0;
            } 
            // Si on a pas atteint un des index, tous les emplacements ne sont pas trouvés
            if (_blockcount != 0)
                throw new InvalidDataException(string.Format("{0} blocks introuvables",_blockcount));

        }

        /// <summary>
        /// Ids for the stream block and for new index blocks are allocated before any write,
        /// because each block must hold the id of the next one.
        /// </summary>
        public void Save(bool force = false)
        {
            // alloue / libère les blocks virtuels
            UnVirtualizeId();
            KernelStreamObjectIndex tmp;
            int i;
            // On doit sauver les index qui ont été modifiés (nouveaux includs)
            // On calcule d'abord les nouveaux pour les allouer
            if (Indexes.Count > 0)
            {
                for (i = 0; i < Indexes.Count; i++)
                {
                    tmp = Indexes[i];
                    // Index blocks created by DataBlockAdd carry ulong.MaxValue until here; they
                    // get an id and are linked from the previous index or from the stream header.
                    if (tmp.Id == ulong.MaxValue)
                    {
                        Modified = true;
                        tmp.Modified = true;
                        // Index blocks use the non-fast strategy, which reuses freed blocks before
                        // growing the stream.
                        tmp.Id = BinManager.AllocateBlock(false);
                        if (i == 0) FirstIndexBlock = tmp.Id;
                        else
                            Indexes[i - 1].SetULong(0, tmp.Id);
                    }
                }
                // Last chain element doesn't need to be terminated as it's always initialized to 0
                if (Modified)
                {
                    FirstIndexBlock = Indexes[0].Id;
                }
            }
            else
            {
                // With no index left, the header pointer is cleared so a later Load does not
                // follow a released block.
                if (FirstIndexBlock != 0)
                {
                    FirstIndexBlock = 0;
                    Modified = true;
                }
            }
            // Now we have Ids for all the allocated indexes, we can save them.
            if (Modified || force)
            {
                // First, copy the user reserved space
                Buffer.BlockCopy(user_reserved_space, 0, physical_block, offset_userreserved, length_userreserved);

                AllocationLayer.MapBlockPosition(Id, true);
                AllocationLayer.Data.Write(physical_block, 0, (int)BlockSize);
                // save all modified blocks
                int iL = Indexes.Count; //optimize container calls
                for (i = 0; i < iL; i++)
                {
                    tmp = Indexes[i];
                    // force rewrites every index block, not only those marked modified.
                    if (force || tmp.Modified)
                    {
                        AllocationLayer.MapBlockPosition(tmp.Id, true);
                        AllocationLayer.Data.Write(tmp.PhysicalData, 0, (int)BlockSize);
                        tmp.Modified = false;
                    }
                }
            }
            // Modified is cleared only after the stream block and its index blocks have been
            // written.
            Modified = false;
            // Flush bin data if AlwaysFlush
            if(BinManager.AlwaysFlush)
                BinManager.Flush();
        }

        /// <summary>
        /// Ajoute un block à la fin du stream, retourne l'id.
        /// </summary>
        private ulong DataBlockAdd()
        {
            int index_index;
            int index_offset;
            ulong DataIdIndex = DataBlockCount;            
            DataBlockCount++;
            MapIndexToList(DataIdIndex, out index_index, out index_offset);
            KernelStreamObjectIndex tmpIndex = null;
            if (index_offset == 0)
            {
                // New index block needed
                tmpIndex = new KernelStreamObjectIndex(BlockSize);
                tmpIndex.Id = ulong.MaxValue;
                Indexes.Add(tmpIndex);
            }
            else
                tmpIndex = Indexes[index_index];

            // Data blocks take the fast path, which prefers never-used space over the free chain.
            ulong newId = BinManager.AllocateBlock(true);
            // Slot 0 of an index block is the next-index link, so data ids sit one slot further
            // on.
            tmpIndex.SetULong(index_offset + 1, newId);
            Modified = true;
            return newId;
        }

        /// <summary>
        /// Retire un block de la liste
        /// </summary>
        private void DataBlockRemove()
        {
            AllocationLayer.ReleaseBlock(GetLastBlockAndUnlink());
        }

        /// <summary>
        /// Example: with IndexBlockCount 511, data block 600 is in index block 1 at offset 89.
        /// </summary>
        private void MapIndexToList(ulong index, out int l_index, out int l_offset)
        {
            l_index = (int)(index / (ulong)IndexBlockCount);
            l_offset = (int)(index % (ulong)IndexBlockCount);
        }

        private ulong MapDataBlock(ulong index)
        {
            int iL = (int)(index / (ulong)this.IndexBlockCount);
            int iO = (int)(index % (ulong)this.IndexBlockCount);
            return Indexes[iL].GetULong(iO + 1);
        }

        /// <summary>
        /// Retourne l'id du dernier block d'index
        /// </summary>
        internal ulong GetLastBlockAndUnlink()
        {
            int index_index;
            int index_offset;
            ulong c = DataBlockCount;
            // Throws when there are no data blocks.
            if (c == 0)
                throw new InvalidOperationException("Pas de block de données");
            ulong vID = c - 1;
            MapIndexToList(vID, out index_index, out index_offset);
            // The block has already been allocated, remove one from count
            DataBlockCount = vID;
            KernelStreamObjectIndex o_index = Indexes[index_index];
            // Get reference

            ulong id = o_index.GetULong(index_offset + 1);

            // Delete reference
            o_index.SetULong(index_offset + 1, 0);
            // Offset 0 means this was the only entry in the last index block, so that index block
            // is dropped and, if it already had an id, released.
            if (index_offset == 0)
            {
                // Index block is unused, set as unallocated
                Indexes.RemoveAt(index_index);
                // If it is allocate virtually, ignore ...
                if (o_index.Id != ulong.MaxValue)
                {
                    AllocationLayer.ReleaseBlock(o_index.Id);
                }
                // And set the chain to be  ended
                if (index_index > 0)
                {
                    // The previous index block becomes the end of the chain, so its next link is
                    // set to 0.
                    Indexes[index_index - 1].SetULong(0, 0);
                }
                else // If there are no more indexes, set next pointer to 0
                {
                    FirstIndexBlock = 0;
                }
            }
            Modified = true;
            return id;

        }
        #endregion

        #region // Gestion du block de flux 

        /// <summary>
        /// A stream counts as deleted once Delete has set Indexes to null; its other members then
        /// throw.
        /// </summary>
        public bool Deleted
        {
            get
            {
                return Indexes == null;
            }
        }

        // cette méthode à pour but de supprimer le flux du disque
        // ATTENTION ! cela peut provoquer des problèmes si le système de fichiers n'est pas intelligent ...
        public void Delete()
        {
            // Saves first so the stream has a real block id before it is handed to the bin
            // manager.
            Save(false);

            BinManager.Bin(Id);

            Id = ulong.MaxValue;
            Indexes.Clear();
            Indexes = null;
            // Flush bin manager if AlwaysFlush
            if(BinManager.AlwaysFlush)
                BinManager.Flush();
        }
        #endregion

        #region // Accès aux données
        /// <summary>
        /// Envoie le flux à la longeur spécifiée, et efface les données en trop.
        /// </summary>
        public void SetLength(ulong newLength)
        {
            ulong datablockcount = 0;
            ulong i;
            ulong id;
            if (newLength > EmbeddedDataCount)
            {
                // Example: with 4000 embedded bytes, a length of 9000 gives (5000 / 4096) + 1 = 2
                // data blocks.
                datablockcount = ((newLength - EmbeddedDataCount) / BlockSize) + 1;
            }
            // si on doit augmenter, on rajoute des block
            if (datablockcount > DataBlockCount)
            {
                for (i = DataBlockCount; i < datablockcount; i++)
                {
                    DataBlockAdd();
                }
            }
            else if (datablockcount < DataBlockCount)
            {
                // sinon, on libère les blocks
                if (datablockcount < DataBlockCount)
                {
                    // Each removal takes the last data block, so blocks go from the end toward the
                    // start.
                    for (i = DataBlockCount; i > datablockcount; i--)
                    {
                        DataBlockRemove();
                    }
                }
            }
            if (newLength > EmbeddedDataCount)
            {
                id = MapDataBlock(datablockcount - 1);
                // Only the last data block is cleared, starting at the end of the stream inside
                // that block.
                AllocationLayer.ClearBlock(id, (int)((newLength - EmbeddedDataCount) % BlockSize));
            }
            else
            {
                // clear non embedded data
                Array.Clear(physical_block, minimal_block_size + (int)newLength, (int)(EmbeddedDataCount - newLength));
            }
            Length = newLength;
            // Flush bin data if AlwaysFlush
            if(BinManager.AlwaysFlush)
                BinManager.Flush();
        }

        // read data, apply it to physical & virtual spaces
        public int Read(long position, byte[] buffer, int offset, int count)
        {
            long len = (long)Length;
            // Reads stop at Length; a negative position, a position at or past the end, or a count
            // of zero or less return 0.
            if (count <= 0 || position >= len || position < 0) return 0;
            count = (int)Math.Min(len - position, (long)count);

            int avail = 0;
            int bc;
            #region // Initial read
            // firstly, read internal data
            if (position < (long)EmbeddedDataCount)
            {
                // compute the data amount
                int ic = (int)Math.Min((long)count, (long)EmbeddedDataCount - position);
                Buffer.BlockCopy(physical_block, (int)(minimal_block_size + position), buffer, offset, ic);
                count -= ic;
                offset += ic;
                avail += ic;
            }
            #endregion
            #region // Virtualized read
            // From here on, position is relative to the start of the data blocks.
            position = Math.Max(position - (long)EmbeddedDataCount, 0);
            if (count > 0)
            {
                ulong dataBlockIndex = (ulong)(position / (long)BlockSize);
                int index;
                int offset_index;
                MapIndexToList(dataBlockIndex, out index, out offset_index);
                // Brings position back to an offset inside the first data block to be read.
                position -= ((long)index * IndexBlockCount * BlockSize) + (offset_index * BlockSize);
                KernelStreamObjectIndex tmp = Indexes[index];
                while (count > 0)
                {
                    for(int i=offset_index; i < IndexBlockCount && count > 0; i++)                    
                    {
                        // Only the first block can start mid-block; position is reset to 0 after
                        // it.
                        bc = (int)Math.Min((long)count, BlockSize - position);
                        // Uses absolute positions in the shared stream, so any other user of
                        // AllocationLayer.Data moves this position.
                        AllocationLayer.Data.Position = AllocationLayer.MapBlockPosition(tmp.GetULong(i + 1),false) + position;
                        AllocationLayer.Data.Read(buffer, offset, bc);
                        count -= bc;
                        offset += bc;
                        avail += bc;
                        position = 0;
                    }
                    index++;
                    offset_index = 0;
                    if (count > 0)
                    {
                        tmp = Indexes[index];
                    }
                }
            }
            #endregion
            return avail;
        }

        public void Write(long position, byte[] buffer, int offset, int count)
        {
            long len = (long)Length;
            if (count <= 0 || position < 0) return;

            // The new length is computed before any growth, so a write inside the stream keeps the
            // existing length.
            long newlen = Math.Max(len, position + count);

            // A write past the end first grows the stream to the write position, so the gap is
            // made of allocated, cleared blocks.
            if (position > len)
            {
                // Grow the stream
                SetLength((ulong)position);
                len = position;
            }
            int bc;
            #region // Moderat (embedded) write
            // firstly, read internal data
            if (position < (long)EmbeddedDataCount)
            {
                // compute the data amount
                int ic = (int)Math.Min((long)count, (long)EmbeddedDataCount - position);
                Buffer.BlockCopy(buffer, offset, physical_block, (int)(minimal_block_size + position), ic);
                count -= ic;
                offset += ic;
            }
            #endregion
            #region // Main (heavy) write
            position = Math.Max(position - (long)EmbeddedDataCount, 0);
            if (count > 0)
            {
                ulong dataBlockIndex = (ulong)(position / (long)BlockSize);
                int index;
                int offset_index;
                MapIndexToList(dataBlockIndex, out index, out offset_index);
                position -= ((long)index * IndexBlockCount * BlockSize) + (offset_index * BlockSize);
                // The index block is created here if the write starts right after the last full
                // one, or the stream had no data blocks yet.
                if (Indexes.Count <= index)
                    DataBlockAdd();
                KernelStreamObjectIndex tmp = Indexes[index];
                while (count > 0)
                {
                    for (int i = offset_index; i < IndexBlockCount && count > 0; i++)
                    {
                        // dataBlockIndex is the absolute data block number; blocks are added on demand
                        // as the write crosses the end.
                        if (dataBlockIndex >= DataBlockCount)
                        {
                            DataBlockAdd();
                        }
                        bc = (int)Math.Min((long)count, BlockSize - position);
                        AllocationLayer.Data.Position = AllocationLayer.MapBlockPosition(tmp.GetULong(i + 1), false) + position;
                        AllocationLayer.Data.Write(buffer, offset, bc);
                        count -= bc;
                        offset += bc;
                        position = 0;
                        dataBlockIndex++;
                    }
                    index++;
                    offset_index = 0;
                    if (count > 0)
                    {
                        // Moving past the last index block adds one data block, which also adds
                        // the next index block.
                        if (index >= Indexes.Count)
                            DataBlockAdd();
                        tmp = Indexes[index];
                    }
                }
            }
            #endregion
            // Length is written after the data, so a failure during the write leaves the old
            // length.
            Length = (ulong)newlen;
            // Flush bin data if AlwaysFlush
            if(BinManager.AlwaysFlush)
                BinManager.Flush();
        }
        #endregion

        #region // Opérations spéciales

        /// <summary>
        /// Gives the stream a real block when it has none; nothing happens if it already has one.
        /// </summary>
        public void UnVirtualizeId()
        {
            if (Id == ulong.MaxValue)
            {
                Id = BinManager.AllocateBlock(false);
                Modified = true;
                // Flush bin manager if AlwaysFlush
                if(BinManager.AlwaysFlush)
                    BinManager.Flush();
            }
        }
        #endregion
    }
}
