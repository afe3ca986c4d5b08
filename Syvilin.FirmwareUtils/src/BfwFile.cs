/*
 * Reads and writes BFW files, which hold a serialized BfwSignature block, one zero byte, and then
 * Signature.Size code bytes XORed with a one-byte key. Load checks each length and the signature
 * checksum, and throws InvalidDataException on a mismatch. Store serializes the signature before
 * writing its RawData. The same XOR both encodes and decodes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Syvilin.FirmwareUtils {
  public class BfwFile {
    #region private data
    private static readonly byte[] Key = { 0xA5 };
    #endregion
    #region Properties and Attributes

    public BfwSignature Signature { get; private set; } = null!;
    public ReadOnlySpan<byte> Code => code;
    private byte[] code = Array.Empty<byte>();
    #endregion

    internal BfwFile() {
    }

    public static BfwFile Load(string fileName) {

      using var file = File.OpenRead(fileName);
      var result = new BfwFile { Signature = new BfwSignature() };
      var signatureData = new byte[result.Signature.RawData.Length];

      // A short read, such as a file under 83 bytes, fails here before any field is parsed.
      if (file.Read(signatureData, 0, result.Signature.RawData.Length) != BfwSignature.NativeSize)
        throw new InvalidDataException();

      result.Signature.RawData = new Span<byte>(signatureData);
      result.Signature.Deserialize();
      // Skips the zero separator byte that Store writes after the signature.
      _ = file.ReadByte();

      // Rejects a corrupt Size before it can allocate a buffer larger than the rest of the file.
      if (result.Signature.Size > file.Length - file.Position)
        throw new InvalidDataException();

      result.code = new byte[result.Signature.Size];

      if (file.Read(result.code, 0, (int)result.Signature.Size) != result.code.Length)
        throw new InvalidDataException();

      result.code.AsSpan().Xor(0, result.code.Length, Key);
      return result;
    }



    [SuppressMessage("?", "CS0675", Justification = "Span works with reference types on net472")]
    public static void Store(BfwSignature bfwSignature, HexFile hexFile, string fileName) {
      if (bfwSignature == null)
        throw new ArgumentNullException(nameof(bfwSignature));

      if (hexFile == null)
        throw new ArgumentNullException(nameof(hexFile));

      using var file = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
      bfwSignature.Serialize();
      file.Write(bfwSignature.RawData.ToArray(), 0, bfwSignature.RawData.Length);
      file.WriteByte(0);
      // The zero-filled buffer has Size bytes, so hex code shorter than Size is padded with zeros
      // in the output.
      var code = new byte[bfwSignature.Size];
      hexFile.Code.CopyTo(code);
      code.AsSpan().Xor(0, code.Length, Key);
      file.Write(code, 0, (int)bfwSignature.Size);
    }
  }
}
