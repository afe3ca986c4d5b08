/*
 * Converts an Intel HEX file into a BFW file by loading the image and building a signature from
 * its addresses, length and byte sum plus the given description and version, then storing both.
 */
using System;

namespace Syvilin.FirmwareUtils {
  public static class Bfw1Converter {
    public static void Hex2Bfw(string hexFilePath, string bfwFilePath, string description, Version version) {
      var hexFile = HexFile.Load(hexFilePath);
      var bfwSignature = new BfwSignature {
        Version = version,
        Description = description,
        MinAddress = hexFile.CodeMinAddress,
        StartAddress = hexFile.CodeStartAddress,
        Size = (uint)hexFile.CodeSize,
        Crc = hexFile.Code.CalculateCrc(),
      };

      BfwFile.Store(bfwSignature, hexFile, bfwFilePath);
    }
  }
}
