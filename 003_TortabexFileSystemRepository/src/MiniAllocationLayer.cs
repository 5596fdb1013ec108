using System;
using System.Linq;
using System.IO;

namespace Tortabex.FileSystem.Repository
{
    public class MiniAllocationLayer
    {
        #region // Header Chaine
        private class ChainLayerHeader
        {
            /// <summary>
            /// Checked on Load; a mismatch means the stream does not hold this layout at
            /// BaseAddress.
            /// </summary>
            public const ulong MagicIdentifierTmpl = 0x61726F53UL;
            public const ulong VersionIdentifierTmpl = 1;

            public ChainLayerHeader()
            {
                ChainHeader = new byte[512];
                ReservedHeader = new byte[512];
                CustomHeader = new byte[1024];
            }

            public void Read(Stream strm, long basePosition)
            {
                strm.Position = basePosition;
                strm.Read(ChainHeader, 0, ChainHeader.Length);
                strm.Read(ReservedHeader, 0, ReservedHeader.Length);
                strm.Read(CustomHeader, 0, CustomHeader.Length);
                // Extract all values
                ulong[] tmp = BitConvertionHelper.ReadUInt64Array(ChainHeader,0,7);
                MagicIdentifier = tmp[0];
                VersionIdentifier = tmp[1];
                BlockSize = tmp[2];
                BlockCount = tmp[3];
                VoidLength = tmp[4];
                FreeChainFirstId = tmp[5];
                FreeChainLastId = tmp[6];
            }

            public void Write(Stream strm, long basePosition)
            {
                ulong[] tmp = new ulong[7];
                tmp[0]=MagicIdentifier;
                tmp[1]=VersionIdentifier;
                tmp[2]=BlockSize;
                tmp[3]=BlockCount;
                tmp[4]=VoidLength;
                tmp[5]=FreeChainFirstId;
                tmp[6]=FreeChainLastId;
                BitConvertionHelper.WriteUInt64Array(ChainHeader,0,tmp);
                strm.Position = basePosition;
                strm.Write(ChainHeader, 0, ChainHeader.Length);
                strm.Write(ReservedHeader, 0, ReservedHeader.Length);
                strm.Write(CustomHeader, 0, CustomHeader.Length);
            }

            public ulong MagicIdentifier { get; set; }
            public ulong VersionIdentifier { get; set; }
            public ulong BlockSize { get; set; }
            public ulong BlockCount { get; set; }
            public ulong VoidLength { get; set; }
            public ulong FreeChainFirstId { get; set; }
            public ulong FreeChainLastId { get; set; }

            public byte[] ChainHeader { get; set; }
            public byte[] ReservedHeader { get; set; }
            public byte[] CustomHeader { get; set; }
        }
        #endregion

        #region // Variables & propriétés
        byte[] clearBlockBuffer;
        byte[] utilsBuffer = new byte[8];

        public Stream Data { get; private set; }
        ChainLayerHeader Header { get; set; }
        long BaseAddress { get; set; }
        #endregion
        #region // Position Stream
        void LoadHeader()
        {
            Header.Read(Data, BaseAddress);
        }
        void SaveHeader()
        {
            Header.Write(Data, BaseAddress);
        }

        /// <summary>
        /// Map l'id de block à la position dans le flux
        /// </summary>
        /// <returns>La position absolu dans le flux</returns>
        public long MapBlockPosition(ulong id, bool moveStreamPosition = false)
        {
            // Block 0 starts right after the 2048-byte header. Example: base 0 with 4096-byte
            // blocks puts block 3 at 2048 + 12288 = 14336.
            long tmp = BaseAddress + (long)HeaderSize + (long)(id * BlockSize);
            if (moveStreamPosition)
                Data.Position = tmp;
            return tmp;
        }
        #endregion

        #region // Custom Header properties
        /// <summary>
        /// Obtient le copre de l'entête personnalisée réservé aux applications
        /// </summary>
        public byte[] CustomHeader
        {
            get
            {
                return Header.CustomHeader;
            }
        }
        #endregion

        #region // Constant properties
        /// <summary>
        /// Obtient le nombre de blocks alloués
        /// </summary>
        public ulong AllocatedBlockCount
        {
            get { return Header.BlockCount; }
        }

        /// <summary>
        /// Obtient le nombre de blocks non alloués, mais réservés
        /// </summary>
        public ulong UnAllocatedBlockCount
        {
            get { return Header.VoidLength; }
        }

        /// <summary>
        /// Obtient le nombre total de block
        /// </summary>
        public ulong TotalBlockCount
        {
            get { return AllocatedBlockCount + UnAllocatedBlockCount; }
        }

        /// <summary>
        /// Obtient la taille de la partie sans les blocks
        /// </summary>
        public ulong HeaderSize { get { return 512ul * 4; } }
        /// <summary>
        /// Obtient la taille normale d'un block
        /// </summary>
        public ulong BlockSize { get { return Header.BlockSize; } }

        /// <summary>
        /// Obtient la longueur totale du flux
        /// </summary>
        public ulong TotalSize
        {
            get
            {
                return HeaderSize + (TotalBlockCount * BlockSize);
            }
        }
        #endregion

        #region // Constructors
        MiniAllocationLayer()
        {
            Header = new ChainLayerHeader();
        }

        /// <summary>
        /// Crée un object MiniAllocationLayer qui abstrait un espace de stream pour servir comme support mémoire à d'autres objets
        /// </summary>
        /// <param name="strm">Le stream de sauvegarde</param>
        /// <param name="baseAddress">L'adresse de base du stream</param>
        /// <param name="blockSize">La taille d'un bloc</param>
        public static MiniAllocationLayer Create(Stream strm, long baseAddress, ulong blockSize, ushort blocksToReserve)
        {
            if (strm == null)
                throw new ArgumentNullException("strm");
            if (baseAddress < 0)
                throw new ArgumentOutOfRangeException("baseAddress < 0");
            if (blockSize < 64)
                throw new ArgumentOutOfRangeException("blockSize < 64");
            if (blocksToReserve < 1)
                throw new ArgumentException("blocksToReserve < 1");
            MiniAllocationLayer tmp = new MiniAllocationLayer();
            // Create sets clearBlockBuffer but not ReservedHeader or CustomHeader, which stay
            // zero.
            tmp.clearBlockBuffer = new byte[blockSize];
            tmp.Data = strm; 
            tmp.Header.BlockCount = blocksToReserve;
            tmp.Header.BlockSize = blockSize;
            tmp.Header.FreeChainFirstId = 0;
            tmp.Header.FreeChainLastId = 0;
            tmp.Header.MagicIdentifier = ChainLayerHeader.MagicIdentifierTmpl;
            tmp.Header.VersionIdentifier = ChainLayerHeader.VersionIdentifierTmpl;
            tmp.Header.VoidLength = 0;
            tmp.BaseAddress = baseAddress;
            // Expand only grows the stream to cover the reserved blocks plus one expansion step;
            // the header reaches the stream in Flush.
            tmp.Expand();
            tmp.Flush();
            return tmp;
        }

        /// <summary>
        /// Charge la chaîne de block
        /// </summary>
        public static MiniAllocationLayer Load(Stream strm, long baseAddress)
        {
            if (strm == null)
                throw new ArgumentNullException("strm");
            if (baseAddress < 0)
                throw new ArgumentOutOfRangeException("baseAddress < 0");
            MiniAllocationLayer tmp = new MiniAllocationLayer();
            tmp.Data = strm;
            tmp.BaseAddress = baseAddress;
            tmp.LoadHeader();
            // Chargement

            // Vérification de l'en-tête
            if (tmp.Header.MagicIdentifier != ChainLayerHeader.MagicIdentifierTmpl)
                throw new InvalidDataException("Le nombre magique ne correspond pas");
            if (tmp.Header.VersionIdentifier > ChainLayerHeader.VersionIdentifierTmpl)
                throw new NotSupportedException(String.Format("La version {0} n'est pas supportée", tmp.Header.VersionIdentifier));
            // Load accepts the block sizes Create accepts, 64 or more.
            if (tmp.Header.BlockSize < 64)
                throw new ArgumentException("Seul les blocks de 64 octets ou plus sont supportés");
            // Allocate buffer for clear only when we know that the block size is matching
            tmp.clearBlockBuffer = new byte[tmp.Header.BlockSize];
            return tmp;
        }

        /// <summary>
        /// Déplace le flux actuel vers le stream donné en paramètre
        /// </summary>
        /// <param name="target">Le flux sur lequel on déplace</param>
        /// <param name="closeOld">détermine s'il faut fermer le flux qu'on quitte</param>
        public void MoveTo(Stream target, bool closeOld = true, long newBaseAddress = -1)
        {
            // A negative newBaseAddress keeps the current base address. With another base address
            // the layout from BaseAddress is copied to newBaseAddress, so that mapped positions
            // find the same data.
            if (newBaseAddress < 0) newBaseAddress = BaseAddress;
            if (newBaseAddress == BaseAddress) CopyTo(target);
            else
            {
                if (Data.CanWrite)
                    Flush();
                Data.Position = BaseAddress;
                target.Position = newBaseAddress;
                MTBufferUtils.CopyStreamsUnsized(Data, target);
            }
            BaseAddress = newBaseAddress;
            var tmp = Data; Data = target;
            if (closeOld) tmp.Close();
        }
        /// <summary>
        /// Copie le contenu du Stream actuel à partir du début sur le flux spécifié.
        /// </summary>
        /// <returns>Le nombre de bytes copiés</returns>
        public long CopyTo(Stream target)
        {
            if (target == null)
                throw new ArgumentNullException("target");
            if (Data.CanWrite)
                Flush();
            // Copies from position 0 of the source, so anything before BaseAddress is copied too.
            Data.Position = 0;
            return MTBufferUtils.CopyStreamsUnsized(Data, target);
        }
        #endregion
        #region // Functionnal

        /// <summary>
        /// A free block keeps its next-free link in its first 8 bytes.
        /// </summary>
        void Utils_SetNext(ulong id, ulong next)
        {
            BitConvertionHelper.WriteUInt64(utilsBuffer, 0, next);
            Data.Position = MapBlockPosition(id);
            Data.Write(utilsBuffer, 0, utilsBuffer.Length);
        }

        ulong Utils_GetNext(ulong id)
        {
            Data.Position = MapBlockPosition(id);
            Data.Read(utilsBuffer, 0, utilsBuffer.Length);
            return BitConvertionHelper.ReadUInt64(utilsBuffer, 0);
        }

        void Utils_ClearData(ulong id, int offset = 0, int count = int.MaxValue)
        {
            Data.Position = MapBlockPosition(id) + offset;
            // Writes from the zero buffer, from offset inside the block. The count is
            // capped so it never goes past the buffer.
            Data.Write(clearBlockBuffer, offset, Math.Min(count, clearBlockBuffer.Length - offset));
            return;
        }

        public void ClearBlock(ulong id, int offset = 0, int count = int.MaxValue)
        {
            Utils_ClearData(id, offset, count);
        }
        #endregion

        #region // Opérations d'allocation
        ulong _AllocationExpansionStep = 32;
        /// <summary>
        /// Quantité de block à rajouter quand l'espace est insuffisant
        /// Par défaut 32
        /// </summary>
        public ulong AllocationExpansionStep
        {
            get
            {
                return _AllocationExpansionStep;
            }
            set
            {
                if (value < 1)
                    throw new ArgumentNullException("value");
                _AllocationExpansionStep = value;
            }
        }

        void Expand()
        {
            // Sets the stream length to the end of the last block after expansion.
            Data.SetLength(MapBlockPosition(Header.BlockCount + Header.VoidLength + AllocationExpansionStep));
            Header.VoidLength += AllocationExpansionStep;
        }

        /// <summary>
        /// Alloue un block dans l'allocation du flux
        /// </summary>
        /// <param name="fastAllocation">Allocation modifiée : Le block est alloué à partir des blocks non initialisés, avant ceux libérés.
        /// Le Défaut est true, si vous le mettez à false, l'allocation peu s'avérer plus lent dans le cas où une bonne partie des blocks sont libérés.</param>
        /// <returns>Id du block alloué</returns>
        public ulong AllocateBlock(bool fastAllocation = true, bool clearData = true)
        {
            if (fastAllocation)
            {
                // strategie rapide
                if (Header.VoidLength <= 0 && Header.FreeChainFirstId != 0)
                {
                    return AllocateBlockFromFree(clearData);
                }
                else
                {
                    return AllocateBlockFromVoid();
                }
            }
            else
            {
                // strategie simple
                if (Header.FreeChainFirstId != 0)
                {
                    return AllocateBlockFromFree(clearData);
                }
                else
                {
                    return AllocateBlockFromVoid();
                }
            }
        }
        /// <summary>
        /// The free-chain head must not be 0 here. A freed block's first 8 bytes still hold a link
        /// unless clearData zeroes them.
        /// </summary>
        ulong AllocateBlockFromFree(bool clearData = true)
        {
            // We don't have to check for free space because that case only happens when we have at least 1 free block
            ulong result = Header.FreeChainFirstId;
            Header.FreeChainFirstId = Utils_GetNext(Header.FreeChainFirstId);
            if (Header.FreeChainFirstId == 0)
            {
                Header.FreeChainLastId = 0;
            }
            if (clearData) Utils_ClearData(result,0,int.MaxValue);
            return result;
        }

        /// <summary>
        /// Void blocks follow the allocated ones, so the next id is always BlockCount. They are not
        /// cleared here.
        /// </summary>
        ulong AllocateBlockFromVoid()
        {
            if (Header.VoidLength < 1)
            {
                Expand();
            }
            ulong result = Header.BlockCount;
            Header.BlockCount++;
            Header.VoidLength--;
            return result;
        }

        /// <summary>
        /// Libère le block spécifié dans l'allocation du flux
        /// </summary>
        /// <param name="id">ulong : l'id du block à libérer</param>
        public void ReleaseBlock(ulong id)
        {
            // Update last free next ptr
            Utils_SetNext(id, Header.FreeChainFirstId);
            // If there are no more free block, set the chain to only contain this one
            if (Header.FreeChainFirstId == 0)
            {
                Header.FreeChainLastId = id;
            }
            // Set the new first free block.
            Header.FreeChainFirstId = id;
        }

        /// <summary>
        /// Libère la chaîne de block de flux noyau correspondant à la suite first -> last spécifiée dans l'allocation du flux
        /// </summary>
        /// <param name="first">Le premier block de la chaine</param>
        /// <param name="last">Le dernier block de la chaine</param>
        public void ReleaseChain(ulong first, ulong last)
        {
            Utils_SetNext(last, Header.FreeChainFirstId);
            // If there are no more free block, set the chain to only contain this one
            if (Header.FreeChainFirstId == 0)
            {
                Header.FreeChainLastId = last;
            }
            // Set the new first free block.
            Header.FreeChainFirstId = first;
        }
        #endregion
        public void Flush()
        {
            // The header is written only here, so counters changed by allocation stay in memory
            // until a flush.
            SaveHeader();
            Data.Flush();
        }
    }
}
