using System;

namespace Tortabex.FileSystem.Repository.Streams
{
    /// <summary>
    /// Classe d'index de flux en cache.
    /// </summary>
    public class KernelStreamObjectIndex
    {
        /// <summary>
        /// Identité du flux
        /// </summary>
        public UInt64 Id { get; set; }

        /// <summary>
        /// Données
        /// </summary>
        public Byte[] PhysicalData { get; private set; }

        /// <summary>
        /// index physique.
        /// </summary>
        public UInt64 PhysicalIndex { get; set; }

        /// <summary>
        /// true si l'objet a été modifié et doit etre ecrit sur disque.
        /// </summary>
        public Boolean Modified { get; set; }

        /// <summary>
        /// Construction à partir d'une taille.
        /// </summary>
        public KernelStreamObjectIndex(UInt16 blockSize)
        {
            // One block of raw index data, read as UInt64 words.
            PhysicalData = new Byte[blockSize];
            Modified = false;
            PhysicalIndex = 0;
            // UInt64.MaxValue marks an index with no stream id assigned yet.
            Id = UInt64.MaxValue;
        }

        /// <summary>
        /// Renvoie le mot 64bits à cette index.
        /// </summary>
        public ulong GetULong(int index)
        {
            // The index counts 64-bit words, not bytes: index 3 reads bytes 24 to 31; a 4096-byte
            // block holds words 0 to 511.
            return BitConvertionHelper.ReadUInt64(PhysicalData, index * 8);
        }

        /// <summary>
        /// Enrgistre le mot 64bits a cette index.
        /// </summary>
        public void SetULong(int index, ulong value)
        {
            // Marks the index dirty so it is written back on the next flush.
            BitConvertionHelper.WriteUInt64(PhysicalData, index * 8, value);
            Modified = true;
        }       
    }
}
