using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace System
{
    /// <summary>
    /// Representation d'un couple tampon/verouillage d'acces au tampon utilisé dans le pool du <see cref="MTMemoryBuffer"/>.
    /// </summary>
    public class MTBufferItem : IDisposable
    {
        /// <summary>
        /// Données du tampon.
        /// </summary>
        private byte[] data;

        /// <summary>
        /// <see cref="MTMemoryBuffer"/> possedant ce tampon.
        /// </summary>
        private MTMemoryBuffer owner;

        /// <summary>
        /// Tampon de donnée.
        /// </summary>
        public virtual byte[] Data
        {
            // The array is handed out directly; contents from the previous holder are not cleared
            // between uses.
            get { return this.data; }
            
        }

        /// <summary>
        /// Buffer possedant ce tampon de donnée.
        /// </summary>
        public virtual MTMemoryBuffer Owner
        {
            // Null for directly allocated items, which ReleaseBuffer then ignores.
            get { return this.owner; }
            
        }

        /// <summary>
        /// Création d'un tampon d'un couple tampon/verrou.
        /// </summary>
        public MTBufferItem(int dataSize, MTMemoryBuffer owner)
        {
            // Every pooled item has the pool's fixed size; only direct allocations carry a
            // different size and a null owner.
            this.data = new byte[dataSize];
            this.owner = owner;
        }

        /// <summary>
        /// Destructeur reponsable du reencadrement dans la liste libre de la donnée.
        /// </summary>
        ~MTBufferItem()
        {
            // A finalized item whose pool is still alive goes back into the pool and is
            // re-registered, so a buffer dropped without Dispose is still recycled rather than
            // lost.
            // reregister for finalization here only: a finalized item is no longer registered,
            // while an item disposed directly still is.
            GC.ReRegisterForFinalize(this);
            Dispose();
        }

        /// <summary>
        /// Tue les données de l'elements en préparation pour la destruction.
        /// </summary>
        public virtual void Kill()
        {
            // Clearing the owner first makes the following Dispose take the suppress path, so this
            // item never returns to the pool and can be collected.
            owner = null;
            Dispose();
        }

        /// <summary>
        /// Dispose() doit etre appelée toutes les données volumineuses présente dans cet objet doit être éliminée pour permettre la récupération des ressources système.
        /// </summary>
        public virtual void Dispose()
        {
            // Once shutdown has begun, or when the item has no owner or its pool is finalized,
            // finalization is suppressed instead of returning the item, so a dead pool never gets
            // items pushed back into it.
            if (!Environment.HasShutdownStarted)
                if (this.Owner != null && !this.Owner.Finalized)
                {
                    // reinsert buffer into pool
                    Owner.ReleaseBuffer(this);

                    // terminée
                    return;
                }

            // libere les resources manuellement car on ne pourra pas le faire automatiquement dans le destructeur
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Buffer memoire securisé par un mecanisme de verrou de thread utilisé pour permettre une serie d'entrée sortie asynchrone en parrallelle.
    /// </summary>
    /// <remarks>
    /// Le principe est de centraliser chaque demande d'espace de buffer entre IO pour ensuite de rediriger le code de demande vers la
    /// tampon memoire qui contiendra les données et qui sera alloué une seconde fois pour les autre operations.
    /// Cette methode permet de limiter les operations de lecture disque dans le cas où un fichier dépendant d'un autre est sollicité en même temps.
    /// </remarks>
    public class MTMemoryBuffer
    {
        /// <summary>
        /// Verrou de thread.
        /// </summary>
        private object sync = new object();

        /// <summary>
        /// Drapeau indiquant que l'objet a été finalisé par le ramasse miette.
        /// </summary>
        /// <remarks>
        /// Dans le cas où une libération de tampon après finalisation asynchrone arrive, cette valeur es assurée d'être true.
        /// </remarks>
        private bool finalized = false;

        /// <summary>
        /// Finalise cette instance.
        /// </summary>
        ~MTMemoryBuffer()
        {
            // Set from the finalizer so that items finalized after the pool itself no longer try
            // to reinsert themselves.
            finalized = true;
        }

        /// <summary>
        /// Délai de timeout à l'espera d'allocation d'un tampon libre.
        /// </summary>
        /// <remarks>A cet expiration, une allocation de tampon directe est tentée.</remarks>
        private int MaxAllocationTimeOut
        {
            // In milliseconds; after about 5000 ms without a free item, AllocateBuffer stops
            // waiting and creates a non-pooled buffer of DefaultSize.
            get { return 5000; }
        }

        /// <summary>
        /// Taille de tampon par default.
        /// </summary>
        private int defaultSize = 0;

        /// <summary>
        /// Taille de tampon par default.
        /// </summary>
        public int DefaultSize
        {
            get { return this.defaultSize; }
            
        }

        /// <summary>
        /// Free items only; an item is removed while handed out and appended again on release, and
        /// Contains in ReleaseBuffer keeps a double release from adding it twice.
        /// </summary>
        private List<MTBufferItem> pool = new List<MTBufferItem>();
        private List<MTBufferItem> Pool
        {
            get { return this.pool; }
        }

        /// <summary>
        /// Création d'un tampon memoire synchronisé par thread.
        /// </summary>
        public MTMemoryBuffer(int bufferSize, int poolSize)
        {
            // Both sizes must be at least 1; the message names the first argument found out of
            // range.
            if (bufferSize <= 0 || poolSize <= 0) throw new ArgumentOutOfRangeException(bufferSize <= 0 ? "bufferSize" : "poolSize");

            this.defaultSize = bufferSize;
            // All pooled buffers are created up front, so the pool never grows beyond poolSize
            // items plus any reinserted ones.
            for (int i = 0; i < poolSize; i++) Pool.Add(new MTBufferItem(bufferSize, this));
        }

        /// <summary>
        /// Placement d'une tampon non utilisé dans la liste libre.
        /// </summary>
        public void ReleaseBuffer(MTBufferItem bufferItem)
        {
            // seulement si le tampon n'est pas une allocation directe

            if (bufferItem != null && bufferItem.Owner != null)
                lock (sync)
                    if (!Pool.Contains(bufferItem))
                        Pool.Add(bufferItem);
        }

        /// <summary>
        /// Allocation d'un tampon d'operation pour entrée/sortie.
        /// </summary>
        public MTBufferItem AllocateBuffer()
        {
            // Waits for a pooled buffer, falling back to a direct allocation after the timeout, so
            // this overload never returns null.
            return AllocateBuffer(true, false, 0);
        }

        /// <summary>
        /// Allocation d'un tampon d'operation pour entrée/sortie.
        /// </summary>
        public MTBufferItem AllocateBuffer(bool wait, bool directAllocation, int directAllocationSize)
        {
            // si on est en mode allocation forcée directe
            DateTime start;
            // A direct allocation has no owner, so disposing it does not put it in the pool.
            if (directAllocation) // allocation directe
                return new MTBufferItem(directAllocationSize, null);

            // boucle attendant une allocation libre disponible
            if (wait)
            {
                // heure de début de traitement
                start = DateTime.Now;

                // tant que l heure n'est pas dépassée
                while (true)
                {
                    // verrous
                    lock (sync)
                        if (Pool.Count > 0)
                        {
                            // directement alloué
                            return DirectRetrievePool();
                        }

                    // on bloque le thread un peut pour attendre le relachement d autre entrées sorties
                    System.Threading.Thread.Sleep(1);

                    // si le délai est expiré
                    if (DateTime.Now.Subtract(start).TotalMilliseconds > MaxAllocationTimeOut)
                    {
                        // Polls every 1 ms under the lock rather than blocking on a signal; the
                        // fallback keeps callers from hanging when all buffers stay in use.
                        Trace.WriteLine("TimeOut de AllocateBuffer -> Allocation directe");

                        // on alloue directement
                        return AllocateBuffer(false, true, DefaultSize);
                    }
                }
            }
            else
                lock (sync)
                    if (Pool.Count >= 1)
                    {
                        // directement alloué
                        return DirectRetrievePool();
                    }
                    else
                        return null;
        }

        /// <summary>
        /// On prend directement le premier disponible.
        /// </summary>
        private MTBufferItem DirectRetrievePool()
        {
            // Takes from the end of the list so removal does not shift the remaining items;
            // callers must hold the sync lock.
            MTBufferItem ret = Pool[Pool.Count - 1];
            this.Pool.RemoveAt(Pool.Count - 1);
            return ret;
        }

        /// <summary>
        /// Retourne le buffer par defaut Thread Safe
        /// </summary>
        public static MTMemoryBuffer DefaultMTBuffer
        {
            // Shared by all CopyStreams overloads without an explicit buffer: 16 buffers of 32768
            // bytes each.
            get { return MTMemoryBuffer.defaultMTBuffer; }
        }

        /// <summary>
        /// Objet representant le buffer Thread Safe par default.
        /// </summary>
        private static MTMemoryBuffer defaultMTBuffer = new MTMemoryBuffer(16384 * 2, 16);

        /// <summary>
        /// Retourne true si cette instance a été finalisée.
        /// </summary>
        public bool Finalized
        {
            get { return this.finalized; }
            
        }
    }

    /// <summary>
    /// Fonctions d'utilité autours des flux sources.
    /// </summary>
    public static class MTBufferUtils
    {
        /// <summary>
        /// copie de flux.
        /// </summary>
        public static Int64 CopyStreamsUnsized(System.IO.Stream source, System.IO.Stream target)
        {
            // Copies until the source reports end of data, using the shared default pool.
            return CopyStreamsUnsized(source, target, null);
        }

        /// <summary>
        /// Fonction de nocalback utilisée lors de la copies desstreams.
        /// </summary>
        public delegate void CopyStreamsCallBackFunction(Int64 totalSize, Int64 copiedSize, ref Boolean cancel);

        /// <summary>
        /// copie de flux.
        /// </summary>
        public static Int64 CopyStreamsUnsized(System.IO.Stream source, System.IO.Stream target, CopyStreamsCallBackFunction callBack)
        {
            return CopyStreamsUnsized(MTMemoryBuffer.DefaultMTBuffer, source, target, callBack);
        }

        /// <summary>
        /// Copie d'un flux a un autre volume limité.
        /// </summary>
        public static Int64 CopyStreams(System.IO.Stream source, System.IO.Stream target, Int64 count)
        {
            return CopyStreams(source, target, count, null);
        }

        /// <summary>
        /// Copie d'un flux a un autre volume limité.
        /// </summary>
        public static Int64 CopyStreams(System.IO.Stream source, System.IO.Stream target, Int64 count, CopyStreamsCallBackFunction callBack)
        {
            return CopyStreams(MTMemoryBuffer.DefaultMTBuffer, source, target, count, callBack);
        }

        /// <summary>
        /// copie de flux.
        /// </summary>
        public static Int64 CopyStreamsUnsized(MTMemoryBuffer buffer, System.IO.Stream source, System.IO.Stream target)
        {
            return CopyStreamsUnsized(buffer, source, target, null);
        }

        /// <summary>
        /// copie de flux.
        /// </summary>
        public static Int64 CopyStreamsUnsized(MTMemoryBuffer buffer, System.IO.Stream source, System.IO.Stream target, CopyStreamsCallBackFunction callBack)
        {
            // Int64.MaxValue as the limit means the loop ends only on a zero-byte read or a
            // cancel.
            return CopyStreams(buffer, source, target, Int64.MaxValue, callBack);
        }

        /// <summary>
        /// Copie d'un flux a un autre volume limité.
        /// </summary>
        public static Int64 CopyStreams(MTMemoryBuffer buffer, System.IO.Stream source, System.IO.Stream target, Int64 count)
        {
            return CopyStreams(buffer, source, target, count, null);
        }

        /// <summary>
        /// Copie d'un flux a un autre volume limité.
        /// </summary>
        public static Int64 CopyStreams(MTMemoryBuffer buffer, System.IO.Stream source, System.IO.Stream target, Int64 count, CopyStreamsCallBackFunction callBack)
        {
            // si on a un volume 
            if (count <= 0) return 0;


            // demande de l'allocation d'un buffer d'operation I/O
            Int64 fullSize = count;
            // The callback can set this to stop the copy after the current chunk has already been
            // written.
            Boolean cancel = false;
            // Each chunk is at most the buffer length, so a read count always fits in an int; for
            // example count 100000 with a 32768-byte buffer gives reads of 32768, 32768, 32768
            // then 1696.
            int copiedBytes = 0;
            // Disposing the item returns a pooled buffer to its pool even if Read or Write throws.
            using (MTBufferItem item = buffer.AllocateBuffer())
            {
                // on boucle pour traiter les donnée
                while (count > 0)
                {
                    // on lit dans la source
                    copiedBytes = source.Read(item.Data, 0, (int)Math.Min(count, item.Data.Length));

                    // si on a rien lu on quitte immediatement
                    if (copiedBytes > 0)
                    {
                        // on enleve des octets
                        count -= copiedBytes;

                        // on retire les octets a destination
                        target.Write(item.Data, 0, copiedBytes);

                        // s'il y a une fonction de callback
                        if (callBack != null)
                        {
                            // on donne le callback
                            callBack(fullSize, fullSize - count, ref cancel);

                            // si on nous demande de stopper on s'abstient
                            if (cancel) break;
                        }
                    }
                    else
                        break;  // on quitte
                }
            }

            // retourne le volume copié
            return (fullSize - count);
        }
    }
}
