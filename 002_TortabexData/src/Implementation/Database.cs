using System;
using System.IO;
using System.Collections.Generic;
using Tortabex.Data;
using Tortabex.Data.Common;
using Tortabex.Data.Kernel;
using Tortabex.Data.Common.Exceptions;
using Tortabex.Data.Common.Streams;
using Tortabex.Data.Implementation.DatabaseFile;
using Tortabex.Data.Implementation.Repositories;
using Tortabex.Data.DataFormatProviders;
using Tortabex.Data.DataFormatProviders.Providers;
using Tortabex.FileSystem.Repository.Logic;
using System.Runtime.InteropServices;

namespace Tortabex.Data.Implementation
{
    /// <summary>
    /// Class implémentant les fonctionnalités de IDatabase.
    /// Il est fortement conseillé de consulter la classe derrière l'interface IDatabase.
    /// </summary>
    public class Database: IDatabase, IDisposable
    {
        #region Propriétes internes

        /// <summary>
        /// Every public member and every internal load, delete, flush and commit path locks on this
        /// one object, so the kernel, the repositories and the header are only touched under it.
        /// </summary>
        private Object _syncRoot;
        /// <summary>
        /// Système de serialisation entre les thread de l'objet Database
        /// </summary>
        public Object SyncRoot
        {
            get { return _syncRoot; }
            private set { _syncRoot = value; }
        }

        private KernelDatabase KernelDatabase;
        private KernelEntryRepository KernelEntries;
        private KernelFieldRepository KernelFields;
        private DataFormatsManager DatabaseFormatsManager;

        /// <summary>
        /// Si elle est egal à true, le disque est actualisé à chaque écriture
        /// </summary>
        public bool EnsureSafeState
        {
            get
            {
                lock (SyncRoot)
                {
                    return _ensureSafeState;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    // On a read-only database the assignment is silently ignored, so the kernel's
                    // AlwaysFlush flags stay as they were.
                    if (this.ReadOnly) return;

                    _ensureSafeState = value;
                    KernelDatabase.Disk.AlwaysFlush = value;
                    KernelDatabase.Objects_Blocks.AlwaysFlush = value;
                    // Turning the mode on flushes at once, so state written before the switch also
                    // reaches the disk.
                    SafeStateHit();
                }
            }
        }
        private bool _ensureSafeState = false;
        /// <summary>
        /// Called at the end of each mutating operation; it costs nothing unless EnsureSafeState is
        /// true.
        /// </summary>
        internal void SafeStateHit()
        {
            if (_ensureSafeState) FlushDisk();
        }

        private Stream CurrentStream
        {
            get;
            set;
        }

        /// <summary>
        /// Le dossier où est stocké le cache temporaire du fichier dans le cas où il est en lecture seul
        /// </summary>
        public string CacheDirectory
        {
            get;
            private set;
        }
        private bool storedInTemp = false;
        /// <summary>
        /// True when the source stream was opened by this library (a file), so moving to the
        /// temporary stream closes it; a caller's stream is left open.
        /// </summary>
        internal bool OwnsSourceStream = false;

        private DedicatedThreadPool SignalingThread
        {
            get;
            set;
        }

        private string lastCommitFile = null;
        private Stream lastCommitStream = null;

        // Variables de contrôle
        private bool closed = false;
        private bool disposed = false;

        #endregion

        #region Gestion - Interne

        /// <summary>
        /// Initialise un objet Database basé sur un flux.
        /// Si le flux fourni est trop court et que l'objet n'est pas en lecture seule, un nouvel en-tête y est initialisé.
        /// </summary>
        /// <param name="file">Le flux représentant le fichier source</param>
        /// <param name="readOnly">Définit si l'objet Database est en lecture seulement. Si true, le flux sera lu et les modifications sur le flux externe annulera l'objet database</param>
        /// <param name="cacheDirectory">Dossier où est stocké le cache temporaire du fichier dans le cas où il est en lecture seul. Si null, information par defaut</param>
        /// <param name="wasBuiltFromExternalSource">Définit si la source est externe</param>
        public Database(Stream file, bool readOnly, bool wasBuiltFromExternalSource, string cacheDirectory = null)
        {
            // Contrôle
            this.SyncRoot = new Object();
                
                // Configuration préliminaire

            if (string.IsNullOrEmpty(cacheDirectory))
                cacheDirectory = TemporaryStream.CacheDirectoryName;
            // CreateDirectory can return without creating the folder in some cases, so existence
            // is checked again and reported as an ArgumentException.
            if (!Directory.Exists(cacheDirectory)) Directory.CreateDirectory(cacheDirectory);
            if (!Directory.Exists(cacheDirectory))
                throw new ArgumentException(String.Format("Le dossier {0} ne peux pas être crée", cacheDirectory));

            this.SignalingThread = new DedicatedThreadPool("Database Thread Worker");
            
            this.ReadOnly = readOnly;
            this.CacheDirectory = cacheDirectory;
            // A source opened by the caller is external and must be copied to a temporary stream
            // before any commit; ReadSourceComplete relies on this flag.
            this.storedInTemp = !wasBuiltFromExternalSource;

            DatabaseFormatsManager = new DataFormatsManager(SyncRoot);

            #region Chargement du fichier

            this.CurrentStream = file;
            // A writable database gets a fresh header when the stream is shorter than the header;
            // a read-only one throws instead.
            LoadDatabase(readOnly, !readOnly);

            #endregion

            #region Chargement des entrées de base

            // Initialise les racines utilisateur et interne
            IEntry rootKey = RootKey;
            // Reading both roots creates "/user/" and "/internal/" now when the file is writable,
            // so later lookups find them in place.
            rootKey = InternalRootKey;

            #endregion
        }

        /// <summary>
        /// The finalizer runs Close, which takes the lock and stops the signaling thread; Dispose
        /// suppresses it.
        /// </summary>
        ~Database()
        {
            this.Close();
        }

        private void LoadDatabase(bool readOnly = false, bool initializeIfNull = false)
        {
            LoadDatabaseStream(readOnly, initializeIfNull);

            ulong nodeId = this.Header.primaryRootNode;
            // ulong.MaxValue marks a primary root that was never allocated; a fresh header is
            // written with this value.
            if (nodeId == ulong.MaxValue)
            {
                if (readOnly) throw new InvalidDataException("La node primaire n'est pas initialisée");

                // Initalise la node primaire, la reserve pour un usage ultérieur
                nodeId = this.KernelDatabase.Objects_Nodes.Node_Alloc();

                // Header is a struct, so it is copied, changed and assigned back; changing a field
                // on the property itself would be lost.
                var header = this.Header;
                header.primaryRootNode = nodeId;
                this.Header = header;

                // The new root node and the header are flushed right away so the allocated root
                // node is stored in the file.
                this.FlushDisk();
            }

            this.KernelPrimaryRoot = LoadEntryForNode(nodeId, false);
        }

        private void LoadDatabaseStream(bool readOnly = false, bool initializeIfNull = false)
        {
            // The header sits at offset 0, and LoadDatabaseHeader reads from the current position.
            CurrentStream.Position = 0;
            LoadDatabaseHeader(readOnly, initializeIfNull);

            #region Chargement du noyau
            // Charge le noyau
            // Sauvegarde uniquement les données de parcours
            var oldKernelEntries = this.KernelEntries;
            // The old repositories are kept so Import can carry their traversal data into the new
            // kernel when the stream is reloaded.
            var oldKernelFields = this.KernelFields;

            this.KernelDatabase = new KernelDatabase(CurrentStream, readOnly, this.Header.reservedBytes, SignalingThread, Header.diskBlockSize, Header.diskPageSize, Header.objectBlockSize, Header.objectPageSize, ObjectCacheSize, this.SyncRoot);

            this.KernelEntries = new KernelEntryRepository(KernelDatabase, SignalingThread);
            this.KernelFields = new KernelFieldRepository(KernelDatabase, SignalingThread);

            if (oldKernelEntries != null) KernelEntries.Import(oldKernelEntries);
            if (oldKernelFields != null) KernelFields.Import(oldKernelFields);
            #endregion
        }

        private void LoadDatabaseHeader(bool readOnly, bool initializeIfNull = false)
        {
            // A stream shorter than the marshalled header size is treated as empty: it is
            // initialized when writable and requested, otherwise rejected.
            if (CurrentStream.Length < Marshal.SizeOf(typeof(DatabaseHeader)))
            {
                if (readOnly) throw new ReadOnlyException();

                if (initializeIfNull)
                {
                    this.Header = new DatabaseHeader()
                    {
                        signature = HeaderSign,
                        formatVersion = HeaderFormatVersion,
                        creationDate = DateTime.Now.ToBinary(),
                        lastSaveDate = 0,

                        diskBlockSize = 4 * 1024,
                        diskPageSize = 256,

                        kernelHeaderBlock = KernelDatabase.kernel_Header_Block,
                        objectBlockSize = 64,
                        objectHeaderBlock = KernelDatabase.kernel_ObjectsHeader_Block,
                        objectPageSize = 64,

                        stringEncoding = (byte)DataStringEncoding.Unicode,
                        reservedBytes = HeaderReservedBytes,
                        primaryRootNode = ulong.MaxValue
                    };
                    // This writes at offset 0 and leaves the stream positioned after the header.
                    SaveDatabaseHeader();
                }
                else throw new InvalidDataException("Le fichier est vide");
            }
            else
            {
                var header = (DatabaseHeader)StructGetter.ReadBlock(CurrentStream, typeof(DatabaseHeader));
                this.Header = header;

                if (header.signature != HeaderSign)
                    throw new InvalidDataException("Signature invalide");

                // Version 0 is rejected as well as any version newer than HeaderFormatVersion (1).
                if (header.formatVersion > HeaderFormatVersion || header.formatVersion == 0)
                    throw new InvalidDataException("Version non supportée : " + header.formatVersion);

                // The kernel data starts at reservedBytes, so a value below the header size would
                // overlap the header.
                if (header.reservedBytes < Marshal.SizeOf(typeof(DatabaseHeader)))
                    throw new InvalidDataException("La taille des données reservées n'est pas consistante avec la taille du header");

                if ((header.primaryRootNode == ulong.MaxValue) && readOnly)
                    throw new InvalidDataException("La node primaire n'est pas initialisée");
            }
        }

        /// <summary>
        /// Unlike LoadDatabaseHeader, this never throws for bad content: the problem is returned in
        /// checkException, and the header read so far is still returned. Only a null stream throws.
        /// </summary>
        internal static DatabaseHeader LoadHeaderFromStream(Stream stream, out Exception checkException)
        {
            DatabaseHeader header = new DatabaseHeader();
            checkException = null;
            if (stream == null) throw new ArgumentNullException("stream");

            try
            {
                if (stream.Length < Marshal.SizeOf(typeof(DatabaseHeader)))
                    throw new InvalidDataException("Le flux est trop court. Une taille minimale de " + Marshal.SizeOf(typeof(DatabaseHeader)) + " octets est requise");

                header = (DatabaseHeader)StructGetter.ReadBlock(stream, typeof(DatabaseHeader));

                if (header.signature != HeaderSign) checkException = new InvalidDataException("Signature invalide");
                else if (header.formatVersion > HeaderFormatVersion || header.formatVersion == 0) checkException = new InvalidDataException("Version non supportée : " + header.formatVersion);
                else if (header.reservedBytes < Marshal.SizeOf(typeof(DatabaseHeader))) checkException = new InvalidDataException("La taille des données reservées n'est pas consistante avec la taille du header");
                else if (header.primaryRootNode == ulong.MaxValue) checkException = new InvalidDataException("La node primaire n'est pas initialisée");
            }
            catch (Exception ex)
            {
                checkException = ex;
            }

            return header;
        }

        #endregion



        #region Structure - Interne

        private DatabaseHeader Header;

        /// <summary>
        /// Sauvegarde le DatabaseHeader en tête du fichier. Positionne le stream
        /// </summary>
        private void SaveDatabaseHeader()
        {
            // Marque la date de dernière sauvegarde
            var header = this.Header;
            // Every header save stamps lastSaveDate, including saves made while the file is being
            // loaded.
            header.lastSaveDate = DateTime.Now.ToBinary();
            this.Header = header;

            CurrentStream.Position = 0;
            StructGetter.WriteBlock(CurrentStream, header);
        }

        #endregion



        #region Gestion de la racine primaire

        private static readonly String HeaderSign = "Tortabex FS";
        private static readonly ulong HeaderFormatVersion = 1;
        private static readonly UInt16 HeaderReservedBytes = 1024;
        private static readonly UInt16 ObjectCacheSize = 2;

        #region préchargement des entrées principales

        private Entry KernelPrimaryRoot;
        private static readonly String KernelPath_UserRoot = "/user/";
        private static readonly String KernelPath_InternalRoot = "/internal/";

        #endregion

        #endregion

        #region Structure - Entry

        private Entry LoadEntryForNode(ulong nodeId, bool isProperty)
        {
            var reference = KernelEntries.Get(nodeId);

            // Property is null until the node is first loaded. The first load records it, and a
            // later load with the other kind throws.
            bool? property = reference.Handle.Property;
            if (!property.HasValue) reference.Handle.Property = isProperty;
            else if (property.Value != isProperty)
                throw new InvalidOperationException("Incohérence d'accès. Attribut de propriété non respecté");

            return new Entry(this, KernelDatabase, reference);
        }

        #endregion

        #region Structure - Field

        private Field LoadFieldForNode(ulong nodeId)
        {
            var reference = KernelFields.Get(nodeId);
            return new Field(this, KernelDatabase, reference);
        }

        /// <summary>
        /// Retourne un champ en fonction de son identifiant de node. un identifiant null lancera une exception
        /// </summary>
        /// <param name="nodeId">L'identifiant de node</param>
        /// <returns>Le champ correspondant</returns>
        public Field LoadField(ulong nodeId)
        {
            // Node id 0 means "no node" throughout this class.
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            lock (SyncRoot)
            {
                CheckClosed();
                return LoadFieldForNode(nodeId);
            }
        }

        #endregion



        #region Recherche et déplacement

                // Utilise le path format défini dans Common/DSPathParser
                // Utilisable dans toutes les fonctions Load de la database

        private Entry KernelLoadEntry(Entry parent, string relativePath, bool canCreate)
        {
            // An empty path returns the parent unchanged, even when canCreate is true.
            if (string.IsNullOrEmpty(relativePath)) return parent;

            try
            {
                DSPathParser.DSPathItem[] items = DSPathParser.ParsePath(relativePath);
                if (items == null || items.Length == 0) return parent;

                ulong currentNode = parent.NodeId;
                // The walk stops early once a segment is not found (node 0); that is only possible
                // when canCreate is false.
                for (int i = 0; i < items.Length && currentNode != 0; i++)
                {
                    if (items[i].IsProperty)
                    {
                        // Les propriétés sont rangées sous la racine alternative de la node
                        currentNode = KernelDatabase.Objects_Nodes.Node_GetAlternativeRoot(currentNode, canCreate);
                        if (currentNode != 0)
                            currentNode = KernelDatabase.Objects_Nodes.Node_BTree_Find(currentNode, items[i].Name, canCreate);
                    }
                    else
                    {
                        currentNode = KernelDatabase.Objects_Nodes.Node_BTree_Find(currentNode, items[i].Name, canCreate);
                    }

                    // Each node reached gets its "" child with at least two list entries, and the
                    // first entry gets its own "" child. Re-running this on an existing node adds
                    // nothing.
                    if (currentNode != 0) InitializeNodeIfNeeded(currentNode);
                }

                if (currentNode == 0) return null;
                // The last path segment decides whether the result is checked as a property or as
                // an entry.
                return LoadEntryForNode(currentNode, items[items.Length - 1].IsProperty);
            }
            finally
            {
                // Creation during lookup may have written nodes, so the safe-state flush runs even
                // when the lookup throws.
                SafeStateHit();
            }
        }

        private void InitializeNodeIfNeeded(ulong currentNode)
        {
            NodesManager nodes = KernelDatabase.Objects_Nodes;

            ulong listNode = nodes.Node_BTree_Find(currentNode, "", true);
            // Example: a list with one child gets one more allocated node, so the count reaches 2.
            for (ulong count = nodes.Node_BTree_ChildCount(listNode, false); count < 2; count++)
                nodes.Node_List_Add(listNode, nodes.Node_Alloc());

            ulong firstNode = nodes.Node_List_GetIndexed(listNode, 0);
            nodes.Node_BTree_Find(firstNode, "", true);
        }

        private bool GetEntryIsProperty(ulong node)
        {
            ulong parentNode = KernelDatabase.Objects_Nodes.Node_GetParent(node);
            if (parentNode == 0) throw new InvalidOperationException("Erreur de vérification, GetEntryIsProperty #1");

            switch (KernelDatabase.Objects_Nodes.Node_GetType(parentNode))
            {
                case NodeType.NormalNode:
                    return false;
                case NodeType.IndexedNode:
                    return false;
                // Only children of an alternative root (the property container) are properties.
                case NodeType.AlternativeRoot:
                    return true;
                default:
                    throw new InvalidOperationException("Erreur de vérification, GetEntryIsProperty #1");
            }
        }

        /// <summary>
        /// Retourne une entrée en fonction de son PATH ABSOLU (sans aucun embranchemenet par rapport à la racine)
        /// </summary>
        /// <param name="absolutePath">Chemin absolu permettant d'identifier la clef recherchée</param>
        /// <param name="canCreate">Si true, l'entrée n'existe pas et n'est pas en mode lecture seul, alors celle-ci sera crée.</param>
        /// <returns>L'objet entry correspondant à la clef recherchée, null si inexistante</returns>
        public Entry LoadEntry(string absolutePath, bool canCreate) { return LoadEntry(null, absolutePath, canCreate); }

        /// <summary>
        /// Retourne une entrée en fonction de son PATH (séparé par des '.')
        /// </summary>
        /// <param name="parent">La clef qui sert de relatif pour la recherche de la nouvelle entrée</param>
        /// <param name="relativePath">Le chemin vers la nouvelle entrée, séparé par des '.'</param>
        /// <param name="canCreate">Si true, l'entrée n'existe pas et n'est pas en mode lecture seul, alors celle-ci sera crée.</param>
        /// <returns>La nouvelle entrée</returns>
        public Entry LoadEntry(Entry parent, string relativePath, bool canCreate)
        {
            // This returns before the closed check, so an empty path with a null parent returns
            // null even on a closed database.
            if (string.IsNullOrEmpty(relativePath)) return parent;
            lock (SyncRoot)
            {
                CheckClosed();
                if (parent != null && parent.Deleted)
                    throw new ObjectDisposedException("La clef a été supprimée");
                if (parent == null)
                {
                    parent = KernelPrimaryRoot;
                    // With no parent, the path is resolved under "/user/" so callers cannot reach
                    // "/internal/" this way.
                    relativePath = KernelPath_UserRoot + relativePath;
                }

                return KernelLoadEntry(parent, relativePath, canCreate);
            }
        }

        /// <summary>
        /// Retourne une entrée en fonction de son identifiant de node. un identifiant null lancera une exception
        /// </summary>
        /// <param name="nodeId">L'identifiant de node</param>
        /// <returns>null Si parent inexistant, la nouvelle entrée sinon</returns>
        public Entry LoadEntry(ulong nodeId)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            lock (SyncRoot)
            {
                CheckClosed();
                return LoadEntryForNode(nodeId, GetEntryIsProperty(nodeId));
            }
        }

        /// <summary>
        /// Retourne le parent d'une entrée 
        /// </summary>
        /// <param name="entry">L'entry dont on recherche le parent</param>
        /// <returns>null Si pas de parent, la nouvelle entrée sinon</returns>
        public Entry LoadParentEntry(Entry entry)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            lock (SyncRoot)
            {
                CheckClosed();
                if (entry.Deleted) throw new ObjectDisposedException("La clef a été supprimée");
                // The primary root has no parent visible to callers.
                if (entry.NodeId == KernelPrimaryRoot.NodeId) return null;

                UInt64 parentN = KernelDatabase.Objects_Nodes.Node_GetParent(entry.NodeId);
                if (parentN == 0) throw new InvalidDataException("Echec du contrôle d'intégrité, LoadParentEntry #1");

                switch (KernelDatabase.Objects_Nodes.Node_GetType(parentN))
                {
                    case NodeType.NormalNode:
                        break;
                    case NodeType.IndexedNode:
                        // An indexed entry sits in the indexed list, itself in the entry's ""
                        // node: one more level than an alternative root.
                        parentN = KernelDatabase.Objects_Nodes.Node_GetParent(parentN);
                        goto case NodeType.AlternativeRoot;
                    case NodeType.AlternativeRoot:
                        // Alternative-root and indexed nodes are containers between an entry and
                        // its children, so the walk goes up to reach the owning entry.
                        parentN = KernelDatabase.Objects_Nodes.Node_GetParent(parentN);
                        break;
                    default:
                        throw new InvalidOperationException("Erreur de vérification, LoadParentEntry #2");
                }

                // Root node
                if (parentN == KernelPrimaryRoot.NodeId) return null;
                return LoadEntryForNode(parentN, GetEntryIsProperty(parentN));
            }
        }

        /// <summary>
        /// Recherche l'entrée parent à un objet en fonction de l'algorithme spécifié
        /// </summary>
        /// <param name="field">Le champ d'origine</param>
        /// <returns>L'entrée parent correspondante au field</returns>
        public Entry LoadParentEntry(Field field)
        {
            if (field == null) throw new ArgumentNullException("field");
            lock (SyncRoot)
            {
                CheckClosed();
                if (field.Deleted)
                    throw new ObjectDisposedException("Le field a été supprimée");

                // Remonte jusqu'à l'objet directement propriétaire de l'entry

                UInt64 objectNode = field.NodeId;
                UInt64 parentNode1 = KernelDatabase.Objects_Nodes.Node_GetParent(objectNode);
                if (parentNode1 == 0) throw new InvalidDataException("Integrity Check Failed LoadParentEntry[Field] #1");

                UInt64 parentNode2 = KernelDatabase.Objects_Nodes.Node_GetParent(parentNode1);
                if (parentNode2 == 0) throw new InvalidDataException("Integrity Check Failed LoadParentEntry[Field] #2");

                UInt64 propsNode = KernelDatabase.Objects_Nodes.Node_GetParent(parentNode2);
                if (propsNode == 0) throw new InvalidDataException("Integrity Check Failed LoadParentEntry[Field] #3");

                // This calls the public LoadEntry again; the lock is re-entrant, so it works
                // inside this lock.
                return LoadEntry(propsNode);
            }
        }

        #endregion

        #region Structure - Suppression 

        /// <summary>
        /// Supprime un champ de la base de données
        /// </summary>
        /// <param name="field">L'object à supprimer</param>
        public void DeleteField(Field field)
        {
            if (field == null) throw new ArgumentNullException("field");
            lock (SyncRoot)
            {
                CheckClosed();
                var reference = KernelFields.Get(field.NodeId);

                if (reference.Handle.Deleted)
                    throw new ObjectDisposedException("L'élément a déjà été supprimé");
                // The unnamed field is the default field of an entry and can never be deleted.
                if (string.IsNullOrEmpty(reference.Handle.Name))
                    throw new InvalidOperationException("Impossible de supprimer le field par défaut");

                // The handle is marked deleted before the nodes are freed, so live Field objects
                // see Deleted and reject later use.
                reference.Handle.Deleted = true;

                // Retire l'élément du cache et de l'index
                this.KernelFields.DisconnectObject(field.NodeId);
                this.KernelDatabase.Objects_Nodes.Node_BTree_Delete(field.NodeId);

                // Supprime récursivement les nodes à partir de la node de field
                this.KernelDatabase.DeleteNode(field.NodeId);
                SafeStateHit();
            }
        }

        /// <summary>
        /// Supprime une clef de la base de données. Si elle est la racine d'une sous-propriété, alors celle-ci sera supprimée également
        /// </summary>
        /// <param name="entry">L'entrée à supprimer</param>
        public void DeleteEntry(Entry entry)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            lock (SyncRoot)
            {
                CheckClosed();
                var reference = KernelEntries.Get(entry.NodeId);
                bool indexed = reference.Handle.Indexed;

                // Marque comme supprimé toutes les entrées et tous les fields
                this.KernelFields.SetDeletedState(reference.Handle, true);
                this.KernelEntries.SetDeletedState(reference.Handle, true);
                reference.Handle.Deleted = true;

                this.KernelEntries.DisconnectObject(reference.Handle.NodeId);

                // Et retire l'entrée de l'index
                if (indexed) this.KernelDatabase.Objects_Nodes.Node_List_Delete(reference.Handle.NodeId);
                else this.KernelDatabase.Objects_Nodes.Node_BTree_Delete(reference.Handle.NodeId);

                // Supprime récursivement les nodes à partir de la node de l'entrée
                this.KernelDatabase.DeleteNode(reference.Handle.NodeId);
                SafeStateHit();
            }
        }

        #endregion

        #region IDatabase implementation

        /// <summary>
        /// Retourne si la base de données est en lecture seul. Celle-ci ne peux pas contenir de flux sortant, et ne peux pas etre sauvegardée.
        /// Les fonctions Commit vont etre refusée par des exceptions.
        /// </summary>
        public bool ReadOnly
        {
            get;
            private set;
        }

        /// <summary>
        /// Retourne la date de création de la base de données.
        /// </summary>
        public DateTime CreationDate
        {
            get
            {
                lock (SyncRoot)
                {
                    CheckClosed();
                    return DateTime.FromBinary(Header.creationDate);
                }
            }
        }

        /// <summary>
        /// Retourne la date de dernière sauvegarde de la base de données. Retourne DateTime.MinValue si jamais sauvegardée
        /// </summary>
        public DateTime LastSavedDate
        {
            get
            {
                lock (SyncRoot)
                {
                    CheckClosed();
                    // 0 means the file was never saved.
                    return Header.lastSaveDate != 0 ? DateTime.FromBinary(Header.lastSaveDate) : DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Retourne la taille du flux source en octet. C'est la taille à la date de lecture. 
        /// Si modifiée par la suite, ne reflètera plus la taille de la base de données.
        /// Utilisé dans les implémentations de NeedsRemoval pour détecter si le flux externe a changé depuis le dernier accès
        /// </summary>
        public long SourceSize
        {
            get
            {
                lock (SyncRoot)
                {
                    CheckClosed();
                    // This is the length of the current stream; after ReadSourceComplete it is the
                    // temporary copy, not the original source.
                    return CurrentStream.Length;
                }
            }
        }

        /// <summary>
        /// Retourne ou défini le mode d'encodage des chaines.
        /// </summary>
        public DataStringEncoding StringEncoding
        {
            get
            {
                lock (SyncRoot)
                {
                    CheckClosed();
                    return (DataStringEncoding)Header.stringEncoding;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    CheckClosed();
                    DatabaseHeader header = Header;
                    header.stringEncoding = (byte)value;
                    // The new encoding is stored only in the in-memory header; it reaches the file
                    // on the next header save.
                    Header = header;
                }
            }
        }

        /// <summary>
        /// Retourne une entrée interne à la base de données
        /// </summary>
        public IEntry InternalRootKey {
            get {
                lock (SyncRoot)
                {
                    CheckClosed();
                    // This creates the path when missing, so on a read-only file the internal root
                    // must already exist.
                    return KernelLoadEntry(KernelPrimaryRoot, KernelPath_InternalRoot, true);
                }
            }
        }

        public IEntry RootKey
        {
            get {
                lock (SyncRoot)
                {
                    CheckClosed();
                    return KernelLoadEntry(KernelPrimaryRoot, KernelPath_UserRoot, true);
                }
            }
        }

        /// <summary>
        /// Signal que la lecture du document source est terminée.
        /// </summary>
        public void ReadSourceComplete()
        {
            lock (SyncRoot)
            {
                CheckClosed();

                // The data is moved once into a temporary stream in CacheDirectory, so committing
                // and reloading no longer depend on the caller's stream.
                if (!storedInTemp)
                {
                    TemporaryStream newStream = TemporaryStream.Create(this.CacheDirectory);
                    KernelDatabase.Disk.MoveTo(newStream, OwnsSourceStream);

                    this.CurrentStream = newStream;
                    storedInTemp = true;
                }
            }
        }

        /// <summary>
        /// Commit the changes to a stream
        /// </summary>
        /// <param name="Output"></param>
        public void Commit(Stream Output)
        {
            lock (SyncRoot)
            {
                CheckClosed();
                LastCommitFile = null;
                LastCommitStream = Output;
                // The output stream becomes the target for a later parameterless Commit.
                CommitInternal(Output);
            }
        }

        private void CommitInternal(Stream Output)
        {
            // The source is moved to temp before the copy, so the output may be the same stream
            // the database was opened from.
            ReadSourceComplete();
            if (!ReadOnly)
            {
                FlushDisk();
                // The header is saved again after FlushDisk so the header being copied has the
                // latest lastSaveDate.
                SaveDatabaseHeader();
            }
            // The whole disk image, header included, is copied to the output.
            KernelDatabase.Disk.CopyTo(Output);
        }

        private void FlushDisk()
        {
            // Pending deletions run first, so freed nodes and blocks are flushed in their released
            // state.
            KernelDatabase.FlushDeletionQueue();
            KernelDatabase.Objects_Nodes.FlushDisk();
            KernelDatabase.Objects_Blocks.DiskFlush();
            KernelDatabase.Disk.Flush();
            SaveDatabaseHeader();
        }

        /// <summary>
        /// Flush l'ensemble du système de stockage, en termine les écriture en cours.
        /// Utile pour la sauvegarde en position sur le stream sortant à la fin d'une opération
        /// </summary>
        public void Flush()
        {
            lock (SyncRoot)
            {
                CheckClosed();
                FlushDisk();
            }
        }

        /// <summary>
        /// Ecrit le contnu de la base de données dans un fichier
        /// </summary>
        /// <param name="FileName">Le fichier à sauvegarder</param>
        /// <param name="canOverwrite">Si true, le fichier sera écrasé si il existe. Sinon, si il existe déjà une exception sera retournée</param>
        public void Commit(string FileName, bool canOverwrite)
        {
            if (string.IsNullOrEmpty(FileName)) throw new ArgumentNullException("FileName");
            // The existence check runs before the lock, so a file created in between can still be
            // overwritten by FileMode.Create.
            if (!canOverwrite && File.Exists(FileName)) throw new IOException("Le fichier " + FileName + " existe déjà");


            lock (SyncRoot)
            {
                CheckClosed();
                ReadSourceComplete();
                LastCommitStream = null;
                LastCommitFile = FileName;
                
                using (var stream = new FileStream(FileName, FileMode.Create))
                {
                    CommitInternal(stream);
                    stream.Flush();
                }
            }
        }

        internal string LastCommitFile
        {
            get
            {
                return lastCommitFile;
            }
            set
            {
                // The file target and the stream target exclude each other: setting one clears the
                // other.
                lastCommitStream = null;
                lastCommitFile = value;
            }
        }
        internal Stream LastCommitStream
        {
            get
            {
                return lastCommitStream;
            }
            set
            {
                lastCommitFile = null;
                lastCommitStream = value;
            }
        }

        /// <summary>
        /// Interface pour sauvegardée la base de données en fonction des paramètres du dernier commit OU open
        /// </summary>
        public void Commit()
        {
            lock (SyncRoot)
            {
                CheckClosed();
                // A file target is rewritten in full, overwriting the existing file.
                if (LastCommitFile != null) Commit(LastCommitFile, true);
                else if (LastCommitStream != null)
                {
                    ReadSourceComplete();
                    // The stream target is truncated first, so a shorter image leaves no old bytes
                    // behind.
                    LastCommitStream.Position = 0;
                    LastCommitStream.SetLength(0);
                    Commit(LastCommitStream);
                }
                else throw new InvalidOperationException("La destination pour le Commit n'est pas définie");
            }
        }

        private void CheckClosed()
        {
            if (Closed)
                throw new ObjectDisposedException("La base de données a été fermée");
        }

        /// <summary>
        /// Ferme la base de données
        /// </summary>
        public void Close()
        {
            lock (SyncRoot)
            {
                if (!closed)
                {
                    if (this.KernelDatabase != null)
                    {
                        // Blocks are closed before the disk, and pending deletions are discarded
                        // instead of applied, so Close never writes them.
                        this.KernelDatabase.Objects_Blocks.Close(false);
                        this.KernelDatabase.Disk.Close();
                        this.KernelDatabase.DiscardDeletionQueue();
                    }

                    if (this.KernelEntries != null)
                    {
                        this.KernelEntries.DisconnectAllObjects(true);
                        this.KernelEntries.Stop();
                    }

                    if (this.KernelFields != null)
                    {
                        this.KernelFields.DisconnectAllObjects(true);
                        this.KernelFields.Stop();
                    }

                    if (this.SignalingThread != null)
                    {
                        this.SignalingThread.Stop();
                        // The thread is set to null so a second Close, or a finalizer run after
                        // Close, does not stop it twice.
                        this.SignalingThread = null;
                    }

                    closed = true;
                }
            }
        }

        /// <summary>
        /// Retourne si la base de données est fermée. Si c'est le cas, toutes les fonctions avec comporteront un ObjectDisposedException
        /// </summary>
        public bool Closed
        {
            get
            {
                lock (SyncRoot)
                {
                    return closed;
                }
            }
        }

        public DataFormatsManager FormatsManager
        {
            get
            {
                lock (SyncRoot)
                {
                    CheckClosed();
                    return this.DatabaseFormatsManager;
                }
            }
        }

        #endregion

        #region Disposable implementation
        public virtual void Dispose()
        {
            lock (SyncRoot)
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    Close();
                }
            }
            // This is set even when disposing is false, but only Dispose(true) closes the
            // database; the finalizer calls Close directly.
            disposed = true;
        }
        #endregion
    }
}
