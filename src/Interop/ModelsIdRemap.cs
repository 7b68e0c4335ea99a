/*
 * Collects pairs of byte model IDs keyed by the new ID and packs each into a ushort with the new
 * ID in the high byte, for example old 3 and new 5 give 0x0503.
 */
using System.Collections.Generic;
using System.Linq;

namespace DallaNo.Interop
{
	class ModelsIdRemap
	{
		private readonly Dictionary<byte, byte> dict = new Dictionary<byte, byte>(capacity: 16);
		private static ushort remapValue(byte idOld, byte idNew) { return (ushort)((idNew << 8) | idOld); }
		public void Add(byte id) { this.dict[id] = id; }
		public void Add(byte idOld, byte idNew) { this.dict[idNew] = idOld; }
		public ushort[] ToArray() { return this.dict.Select(kvp => remapValue(kvp.Value, kvp.Key)).ToArray(); }
	}
}
