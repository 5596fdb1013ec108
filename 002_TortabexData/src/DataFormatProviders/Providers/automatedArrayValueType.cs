/*
 * Serializes arrays of any rank: first the rank, then each dimension's length as 32-bit integers,
 * then every element in row-major order through the element type's provider. The element provider
 * is resolved once, in the constructor, from the given DataFormatsManager. LoadArray and SaveArray
 * walk the indices recursively with one call level per dimension, so reading visits elements in
 * the same order as writing.
 */
using System;
using System.IO;
using System.Reflection;

using Tortabex.Data.Common.Streams;



namespace Tortabex.Data.DataFormatProviders.Providers
{
 /// <summary>
    /// Generalizes arrays
    /// </summary>
    /// <typeparam name="T">Array's type</typeparam>
    public class automatedArrayValueType<T> : IDataFormatProvider
    {
        /// <summary>
        /// T is the array type itself. For example, with string[,] the element type is string and
        /// the rank is 2.
        /// </summary>
        public automatedArrayValueType(DataFormatsManager manager)
		{
			genericType = typeof(T);
			containedElementType = genericType.GetElementType();
			dimensions = genericType.GetArrayRank();
			containedTypeFormatter = manager.GetFormatProvider(containedElementType);
		}

		Type containedElementType;
		int dimensions;
        Type genericType;
        IDataFormatProvider containedTypeFormatter;
		private int ReadInt32(System.IO.Stream Source)
		{
			// A short read returns 0, which FromStream treats as a missing array when reading the
			// rank and as an empty dimension when reading a length.
			if(Source.Read(m_buf, 0, m_buf.Length) != m_buf.Length)return 0;
			return BitConvertionHelper.ReadInt32(m_buf, 0);
		}
		private void WriteInt32(System.IO.Stream Target, int value)
		{
			BitConvertionHelper.WriteInt32(m_buf, 0, value);
			Target.Write(m_buf, 0, m_buf.Length);
		}

        public object FromStream(IDatabase caller, System.IO.Stream Source) {
            int rank = ReadInt32(Source);
            // A rank of 0, or a truncated header, gives default(T), which is null for an array
            // type.
            if (rank < 1) return default(T);
            if (rank != dimensions) throw new InvalidDataException(string.Format("Flux invalide. Rang lu : {0}, attendu : {1}", rank, dimensions));
            object[] dim_args = new object[rank];
            int[] dimensions_count = new int[rank];
            Type[] contr_args = new Type[rank];
            for (int i = 0; i < rank; i++) {
                contr_args[i] = typeof(int);
                int count = ReadInt32(Source);
                if (count < 0) throw new InvalidDataException(string.Format("Flux invalide. Taille de dimension : {0}", count));
                dim_args[i] = dimensions_count[i] = count;
            }
            // On a seekable stream, the product of the dimension lengths is checked against the
            // remaining bytes, assuming at least one byte per element. Dividing before multiplying
            // keeps the running product from overflowing. For example, with lengths 1000 and 1000
            // and 500000 bytes left, the product after the first dimension is 1000, and 1000 >
            // 500000/1000 = 500 throws. A zero length makes the product 0, so the check passes.
            if (Source.CanSeek) {
                long remaining = Source.Length - Source.Position;
                long total = 1;
                for (int i = 0; i < rank; i++) {
                    if (dimensions_count[i] != 0 && total > remaining / dimensions_count[i])
                        throw new InvalidDataException("Flux invalide. Le nombre d'éléments dépasse la taille du flux");
                    total *= dimensions_count[i];
                }
            }
			// Resolution des arguments du constructeur
			Array result = (Array)genericType.GetConstructor(contr_args).Invoke(dim_args);
			// indices holds the current position, and each recursion level overwrites only its own
			// slot.
			int[] indices = new int[rank];
			LoadArray(caller, Source, 0, dimensions_count, indices, result);
            return (T)(object)result;
        }
		/// <summary>
		/// Charge un tableau sous dim_real dimensions
		/// </summary>
		private void LoadArray(IDatabase caller, Stream Source, int current_dimension, int[] dimensions_count_real, int[] indices, Array result)
		{
			// Once every dimension has an index, one element is read and stored at that position.
			if(current_dimension == dimensions_count_real.Length)
			{
				// Lire un item
				result.SetValue(containedTypeFormatter.FromStream(caller, Source), indices);
			}
			else for(int i = 0; i < dimensions_count_real[current_dimension]; i++)
			{
				indices[current_dimension] = i;
				LoadArray(caller, Source, current_dimension +1, dimensions_count_real, indices, result);
			}
		}
        public void ToStream(IDatabase caller, System.IO.Stream Target, object v) {
            T val = (T)v;
            Array value = (Array)(object)val;
			int rank = value.Rank;
            WriteInt32(Target, rank);
            // Enregistrer la taille des dimensions
            int[] dims = new int[rank];
            for (int i = 0; i < rank; i++) {
                // dims records each length both for the stream and for the loop bounds in
                // SaveArray.
                WriteInt32(Target, dims[i] = value.GetLength(i));
            }
			SaveArray(caller, Target, 0, dims, new int[rank], value);
        }

    
		private void SaveArray(IDatabase caller, Stream Target, int current_dimension, int[] dimensions_sizes, int[] indices, Array array)
		{
			if(current_dimension == dimensions_sizes.Length)
			{
                // Ecrire un item
                containedTypeFormatter.ToStream(caller, Target, array.GetValue(indices));
			}
			else for(int i = 0; i < dimensions_sizes[current_dimension]; i++)
			{
				indices[current_dimension] = i;
				SaveArray(caller, Target, current_dimension +1, dimensions_sizes, indices,array);
			}
		}

        

        public Type GetValueType() {return typeof(T);}

        byte[] m_buf = new byte[4];
	}
}
