/*
 * Loads an Intel HEX file into a flat byte image through IntelHexFormatReader. It keeps the cells
 * from the first one up to the last written cell, together with the file's start address.
 */
using System;
using System.IO;
using System.Linq;
using IntelHexFormatReader;
using IntelHexFormatReader.Model;

namespace Syvilin.FirmwareUtils {
  public class HexFile {
    #region Properties & Attributes
    public string FileName { get; private set; } = null!;
    public uint CodeMinAddress { get; private set; }

    public uint CodeStartAddress { get; private set; }

    public int CodeSize => code.Length;

    private byte[] code = null!;
    public ReadOnlySpan<byte> Code => code;

    #endregion

    private HexFile() {
    }
    public static HexFile Load(string fileName) {
      var hexContent = File.ReadAllLines(fileName);
      var mem = new HexFileReader(hexContent, 1048576).Parse();

      var lastIndex = mem.Cells.LastIndexOf(mc => mc.Modified);
      // With no written cell, lastIndex is -1 and the code is empty. Unwritten cells that come
      // before the last written one are kept.
      var code = mem.Cells.Take(lastIndex + 1).Select(cell => cell.Value).ToArray();

      return new HexFile {
        FileName = fileName,
        CodeMinAddress = (uint)mem.Cells.Min(mc => mc.Address),
        CodeStartAddress = mem.StartAddress,
        code = code
      };
    }
  }
}
