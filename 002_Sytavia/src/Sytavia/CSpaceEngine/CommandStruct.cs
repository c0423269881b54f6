/*
 * Carries one player order as bytes. serialize writes the fields in a fixed order, and the Stream
 * constructor reads them back in that same order, so the two must change together. The layout is
 * four ints, then the unit ids, then the raw 64-bit coordinates of target, then targetUnitId, all
 * little-endian as BinaryWriter writes them.
 */
using System.IO;
using Sytavia.CSpaceEngine.FixedArithmetic;

namespace Sytavia.CSpaceEngine
{
    /// <summary>
    /// One order of a player to some of its units, run by the engine at frame eventAt.
    /// </summary>
    public class CommandStruct
    {
        public UnitBase.Action actionType;
        public int eventAt;
        public int relatedPlayerId;
        public int[] selectedUnitIds;
        public VectorFixed target;
        /// <summary>
        /// AISystem sets -1 for no target unit. For a training order, the field holds an index into
        /// the producer's trainables instead.
        /// </summary>
        public int targetUnitId;

        public CommandStruct()
        {
        }

        /// <summary>
        /// Reads exactly the bytes of serialize from the stream's position.
        /// </summary>
        public CommandStruct(Stream s)
        {
            // The reader is not disposed, so s stays open and positioned after this command for
            // the next read.
            BinaryReader br = new BinaryReader(s);
            actionType = (UnitBase.Action)br.ReadInt32();
            eventAt = br.ReadInt32();
            relatedPlayerId = br.ReadInt32();
            int count = br.ReadInt32();
            // Needs a stream that reports Length and Position. A count that is negative, or larger
            // than the ints left in the stream, is refused before the array is allocated.
            if (count < 0 || count > (s.Length - s.Position) / sizeof(int))
            {
                throw new InvalidDataException("Invalid unit count in command.");
            }
            selectedUnitIds = new int[count];
            for (int i = 0; i < count; i++)
            {
                selectedUnitIds[i] = br.ReadInt32();
            }
            // Arguments are evaluated left to right, so x, y and z are read in the order serialize
            // wrote them.
            target = new VectorFixed(readFixed(br), readFixed(br), readFixed(br));
            targetUnitId = br.ReadInt32();
        }

        private static Fixed readFixed(BinaryReader br)
        {
            return new Fixed(br.ReadInt64());
        }

        public byte[] serialize()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write((int)actionType);
            bw.Write(eventAt);
            bw.Write(relatedPlayerId);
            // For example, a command with two unit ids takes 16 + 8 + 24 + 4 = 52 bytes.
            bw.Write(selectedUnitIds.Length);
            foreach (int id in selectedUnitIds)
            {
                bw.Write(id);
            }
            bw.Write(target.x.raw);
            bw.Write(target.y.raw);
            bw.Write(target.z.raw);
            bw.Write(targetUnitId);
            return ms.ToArray();
        }
    }
}
