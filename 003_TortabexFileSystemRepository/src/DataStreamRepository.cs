using Tortabex.FileSystem.Repository.Logic;
using Tortabex.FileSystem.Repository.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Tortabex.FileSystem.Repository
{
    /// <summary>
    /// Keeps many streams inside one stream made of 4096-byte blocks, with the first block reserved
    /// for the repository header; all public members lock Sync.
    /// </summary>
    public class DataStreamRepository
    {
        /// <summary>
        /// En tête du dépot de flux
        /// </summary>
        class KernelStreamRepositoryHeader
        {
            /// <summary>
            /// Numéro de signature du dépot.
            /// </summary>
            public const ulong MagicTmpl = 0x61726F53UL;

            /// <summary>
            /// Numéro de signature du dépot.
            /// </summary>
            public ulong Magic { get; set; }

            /// <summary>
            /// Premier index de block libre.
            /// </summary>
            public ulong FirstFreeIndex { get; set; }

            /// <summary>
            /// Block de stream libre
            /// </summary>
            public ulong FirstFreeIndex_Stream { get; set; }

            /// <summary>
            /// Zone utilisateur.
            /// </summary>
            public byte[] UserHeader { get; private set; }

            /// <summary>
            /// The header occupies two 512-byte halves: three UInt64 values at the given offset,
            /// and the user area at byte 512.
            /// </summary>
            public static int UserHeaderSize { get { return 512; } }

            /// <summary>
            /// Constructeur.
            /// </summary>
            public KernelStreamRepositoryHeader()
            {
                UserHeader = new byte[UserHeaderSize];
            }

            /// <summary>
            /// Lecture depuis un tableau.
            /// </summary>
            public void ReadFrom([In] byte[] buffer, int offset)
            {
                // Magic, first free block index and first free stream index, in that order, as
                // also written by WriteTo.
                ulong[] tmp = System.BitConvertionHelper.ReadUInt64Array(buffer, offset, 3);

                Magic = tmp[0];
                FirstFreeIndex = tmp[1];
                FirstFreeIndex_Stream = tmp[2];

                // The user area is read from absolute byte 512, independent of offset, so the
                // offset must stay below 512 minus 24 to avoid overlap.
                Buffer.BlockCopy(buffer, 512, UserHeader, 0, UserHeaderSize);
            }

            /// <summary>
            /// Ecriture dans un tampon.
            /// </summary>
            public void WriteTo([In, Out] byte[] buffer, int offset)
            {
                Buffer.BlockCopy(UserHeader, 0, buffer, 512, UserHeaderSize);

                System.BitConvertionHelper.WriteUInt64Array(buffer, offset, new ulong[] { Magic, FirstFreeIndex, FirstFreeIndex_Stream });
            }
        }

        /// <summary>
        /// Taille des blocks de données du dépot.
        /// </summary>
        const ushort blocksSize = 4096;

        /// <summary>
        /// Nombre de blocks reservés.
        /// </summary>
        const ushort reservedBlocksCount = 1;

        /// <summary>
        /// En tête du dépot de flux.
        /// </summary>
        KernelStreamRepositoryHeader Header { get; set; }

        /// <summary>
        /// Gerant d'allocations de blocks.
        /// </summary>
        MiniAllocationLayer AllocationLayer { get; set; }

        /// <summary>
        /// Gestionnaire de flux en blocks.
        /// </summary>
        KernelStreamBinManager BinManager { get; set; }

        /// <summary>
        /// Flux principal du dépot.
        /// </summary>
        Stream DataStream { get; set; }

        /// <summary>
        /// Dépot
        /// </summary>
        KernelStreamObjectRepository KObjRepository { get; set; }

        /// <summary>
        /// Zone utilsateur 512 octets
        /// </summary>
        public Byte[] UserHeader
        {
            // Returns the live array; changes reach storage only on the next Flush.
            get { return this.Header.UserHeader; }
        }

        /// <summary>
        /// Verrou de synchronisation.
        /// </summary>
        public object Sync { get; private set; }

        /// <summary>
        /// Creation du depot de flux.
        /// </summary>
        public DataStreamRepository(Stream dataStream, long baseAddress, bool canCreate, bool readOnly, DedicatedThreadPool signalingThread, object sync = null)
        {
            // sync
            Sync = sync != null ? sync : new object();

            // test d'arguments
            if (dataStream == null) throw new ArgumentNullException("dataStream");

            // test d'indésirable
            if (readOnly && canCreate) throw new ArgumentException("Paramètres invalides : canCreate = true && readOnly = true");

            // on enregistre le flux
            DataStream = dataStream;

            // en tête
            Header = new KernelStreamRepositoryHeader();

            // dépôt d'objet
            KObjRepository = new KernelStreamObjectRepository(Sync, readOnly, signalingThread);

            // on verifie que le flux n'est pas vide
            if (dataStream.Length - baseAddress <= 0)
            {
                // si on peut creer
                if (!canCreate) throw new InvalidDataException("Le flux est vide");

                // on cree le gerant de blocks
                AllocationLayer = MiniAllocationLayer.Create(dataStream, baseAddress, blocksSize, reservedBlocksCount);

                // numero magique universel
                Header.Magic = KernelStreamRepositoryHeader.MagicTmpl;

                // pas defiree sur les blocks libres
                Header.FirstFreeIndex = 0;

                // le bloc de stream debut bloc map
                Header.FirstFreeIndex_Stream = 0;

                // on cree le gerant de block de flux
                BinManager = new KernelStreamBinManager(AllocationLayer, (ushort)AllocationLayer.BlockSize, Header.FirstFreeIndex_Stream);

                // on ecrit lees informations d'en tete dans le bloc reservé
                Flush();
            }
            else
            {
                // on cree le gerant de blocks
                AllocationLayer = MiniAllocationLayer.Load(dataStream, baseAddress);

                // on vérifie que la taille du bloc est de 4ko
                if (AllocationLayer.BlockSize != blocksSize) throw new InvalidDataException("Les blocks ne font pas 4Ko");

                // lecture de l'entete            
                Header.ReadFrom(AllocationLayer.CustomHeader, 0);

                // on vérifie la maquir
                if (Header.Magic != KernelStreamRepositoryHeader.MagicTmpl) throw new InvalidDataException("Le numéro magique ne correspond pas");

                // on cree le gerant de block de flux
                BinManager = new KernelStreamBinManager(AllocationLayer, (ushort)AllocationLayer.BlockSize, Header.FirstFreeIndex_Stream);
            }
        }

        /// <summary>
        /// Turning this on while writable flushes right away, so data already pending reaches
        /// storage before the mode takes effect.
        /// </summary>
        public bool AlwaysFlush
        {
            get { lock (Sync) return this.BinManager.AlwaysFlush; }
            set
            { 
                lock (Sync) 
                {
                    this.BinManager.AlwaysFlush = value;

                    if (value && !KObjRepository.ReadOnly)
                        Flush();
                }
            }
        }

        /// <summary>
        /// Fluhs les données sur le disque.
        /// </summary>
        public void Flush()
        {
            // The stream chain head is copied into the header before it is serialized, and the
            // object repository flushes before the block layers so their pending writes are
            // included in the last physical flush.
            lock (Sync)
            {
                // on ecrit le premier bloc de flux libre
                Header.FirstFreeIndex_Stream = BinManager.FirstStreamInChain;

                // on copie l'entête du dépot
                Header.WriteTo(AllocationLayer.CustomHeader, 0);

                // sychro physique
                KObjRepository.Flush();

                // sychro physique
                BinManager.Flush();

                // sychro physique
                AllocationLayer.Flush();
            }
        }

        /// <summary>
        /// Copie vers le flux cible.
        /// </summary>
        public void CopyTo(Stream target)
        {
            // Flushes first so the copied image includes pending changes; copying onto its own
            // stream is skipped.
            if (target == null) throw new ArgumentNullException("target");

            // synchro
            lock (Sync)
            {
                // vide les données
                Flush();

                // pourvu que le flux soit different
                if (target != DataStream)
                {
                    // on copie
                    AllocationLayer.CopyTo(target);
                }
            }        
        }

        /// <summary>
        /// Déplace le dépot vers un autre flux.
        /// </summary>
        public void MoveTo(Stream target, bool closeOld = true)
        {
            if (target == null) throw new ArgumentNullException("target");

            // synchro
            lock (Sync)
            {
                // si le dépot n'est pas en lecture seule
                if (!KObjRepository.ReadOnly)
                    // se vide
                    Flush();
                
                // Moving onto the same stream is a no-op; otherwise the allocation layer moves the
                // data, closing the old stream by default.
                if (target != DataStream)
                {
                    // on deplace
                    AllocationLayer.MoveTo(target, closeOld);

                    // enregistrement du flux
                    DataStream = target;
                }
            }
        }

        /// <summary>
        /// Ouvre un flux à partir de son handle
        /// </summary>
        public KernelStream OpenStream(ulong id, bool disableDirectClose = false)
        {
            // An id already open returns the same cached object, so all callers share one stream
            // instance and its DisableDirectClose is overwritten by the latest call.
            lock (Sync)
            {
                // on cherche dans la collection d'objets ouverts
                KernelStream ret;
                if (!KObjRepository.TryGet(id, out ret))
                {
                    // non trouvé, on ouvre directement à partir du gestionnaire de blocks de flux

                    // on charge l'index de stream voulut
                    KernelStreamObject toOpen = new KernelStreamObject(BinManager, blocksSize);

                    // on ouvre le block l'index sur id
                    toOpen.Load(id);

                    // on met dans le dépot
                    ret = KObjRepository.Put(toOpen);
                }

                // enregistrement de l'état
                ret.DisableDirectClose = disableDirectClose;

                // retourne le nouvel objet
                return ret;
            }
        }

        /// <summary>
        /// Creation d'un flux possedant un id auto généré dans les flux du dépot.
        /// </summary>
        public KernelStream CreateStream(bool disableDirectClose = false)
        {
            // creation de la sortie
            UInt64 n;
            // Same as the overload below, with the generated id discarded.
            return CreateStream(out n, disableDirectClose);
        }

        /// <summary>
        /// Creation d'un flux possedant un id auto généré dans les flux du dépot.
        /// </summary>
        public KernelStream CreateStream(out ulong id, bool disableDirectClose = false)
        {
            // The object starts with a virtual id and receives its real id before being cached, so
            // the returned id matches the cache key.
            lock (Sync)
            {
                // object flux
                KernelStreamObject obj = new KernelStreamObject(BinManager, blocksSize);

                // on charge virtuellement
                obj.LoadVirtual();

                // on deactive l'Id virtuel
                obj.UnVirtualizeId();

                // on enregistre 
                id = obj.Id;

                // on met en cache, sera delete lors d'une fermeture
                KernelStream ret = KObjRepository.Put(obj);

                // on s'assure que delete n'effaceras pas les données
                ret.DisableDirectClose = disableDirectClose;

                // retourne le stream
                return ret;
            }
        }

        /// <summary>
        /// Libere un etream pour clôture définitive.
        /// </summary>
        public void ReleaseStream(ulong id)
        {
            // Opening goes through the cache, so deleting acts on the shared instance that other
            // holders also see.
            lock (Sync)
            {
                // on ouvre pour etre sur que cela soit cacher
                OpenStream(id, false).Delete();
            }
        }

        /// <summary>
        /// True after Close, which nulls the repository; most members fail after that.
        /// </summary>
        public bool Closed
        {
            get
            {
                lock (Sync)
                    return KObjRepository == null;
            }
        }

        /// <summary>
        /// Ferme le repo de flux.
        /// </summary>
        public void Close()
        {
            // on force la fermeture de tout les flux associés
            lock (Sync)
            {
                // si le dépot n'est pas en lecture seule, on vide les données en attente
                if (!KObjRepository.ReadOnly)
                    Flush();

                // on ferme les flux et leurs données
                KObjRepository.Close();

                // on ferme le bin manager
                AllocationLayer.Data.Close();

                // on libere les objet
                KObjRepository = null;
                // References are dropped so later calls fail instead of using closed storage.
                BinManager = null;
                AllocationLayer = null;
            }
        }
    }
}
