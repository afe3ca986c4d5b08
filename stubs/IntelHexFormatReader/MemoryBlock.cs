// Stand-in for IntelHexFormatReader's memory model, which no registry here serves: a block of
// cells, one a byte address, each remembering whether a HEX record set it, and the start address.
namespace IntelHexFormatReader.Model
{
    public class MemoryCell
    {
        public int Address { get; internal set; }

        /// <summary>
        /// A cell that no record sets keeps 0xFF, the value of erased flash.
        /// </summary>
        public byte Value { get; internal set; } = 0xFF;

        public bool Modified { get; internal set; }
    }

    public class MemoryBlock
    {
        internal MemoryBlock(int size)
        {
            Cells = new MemoryCell[size];
            for (var address = 0; address < size; address++)
                Cells[address] = new MemoryCell { Address = address };
        }

        public MemoryCell[] Cells { get; }

        /// <summary>
        /// Where the code starts running, from a start address record; 0 without one.
        /// </summary>
        public uint StartAddress { get; internal set; }
    }
}
