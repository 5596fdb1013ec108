namespace Tortabex.Data.Implementation.Handles {
	/// <summary>
	/// Kernel-side state of a chain stream: chain id, length and position, shared by every stream
	/// opened on it.
	/// </summary>
	public class KernelStreamReference {
		public ulong ChainId { get; set; }

		/// <summary>
		/// Taille réelle d'un stream. -1 signifie invalide/non calculée
		/// </summary>
		public long Length { get; set; }
		/// <summary>
		/// Stored with the reference so position survives when a new stream wraps the same handle.
		/// </summary>
		public long Position { get; set; }
		public bool Deleted { get; set; }

		public KernelStreamReference() {
			Length = -1;
			Position = 0;
			Deleted = false;
		}
	}
}
