/*
 * Holds the header of a BFW file and converts it to and from an 83-byte little-endian block kept
 * in RawData. Serialize writes the fields into that block and appends a checksum. Deserialize
 * parses the bytes already copied into RawData and throws InvalidDataException when the stored
 * checksum differs from the recomputed one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using SpanDex;

#nullable enable

namespace Syvilin.FirmwareUtils {
  public class BfwSignature {
    #region private data
    private const int CodefileMaxDescription = 63;
    /// <summary>
    /// The block has 64 description bytes, four 32-bit fields, a 16-bit CRC and a one-byte
    /// checksum, which adds up to 83 bytes.
    /// </summary>
    internal const int NativeSize = CodefileMaxDescription + 1 + 4 + 4 + 4 + 4 + 2 + 1;
    #endregion

    public string Description { get; internal set; } = null!;
    public Version Version { get; internal set; } = null!;
    public uint MinAddress { get; internal set; }
    public uint StartAddress { get; internal set; }
    public uint Size { get; internal set; }
    public ushort Crc { get; internal set; }
    public byte CheckSum { get; private set; }

    [SuppressMessage("?", "CS0675", Justification = "Span works with reference types on net472")]
    internal Span<byte> RawData {
      get => data;
      // Setting copies into the fixed buffer instead of replacing it, so a span longer than
      // NativeSize throws.
      set => value.CopyTo(data);
    }
    private readonly byte[] data = new byte[NativeSize];

    internal void Deserialize() {
      // The checksum covers every byte except the last one, which holds the stored value.
      var calculatedChecksum = RawData.Slice(0, RawData.Length - 1).CalculateChecksum();
      var reader = new SpanReader(data);
      Description = reader.ReadAsciiNativeString(CodefileMaxDescription);
      Version = DecodeVersion(reader.ReadUInt32LittleEndian());
      MinAddress = reader.ReadUInt32LittleEndian();
      StartAddress = reader.ReadUInt32LittleEndian();
      Size = reader.ReadUInt32LittleEndian();
      Crc = reader.ReadUInt16LittleEndian();
      CheckSum = reader.ReadByte();
      if (calculatedChecksum != CheckSum)
        throw new InvalidDataException();
    }


    static private Version DecodeVersion(uint ver) {
      // Only the low three bytes are used; for example, 0x00010203 decodes to 1.2.3.
      var M = (byte)((ver & 0x00FF0000) >> 16);
      var m = (byte)((ver & 0x0000FF00) >> 8);
      var B = (byte)((ver & 0x000000FF) >> 0);
      return new Version(M, m, B);
    }

    /// <summary>
    /// Each part is truncated to its low byte, so Major 257 is stored as 1.
    /// </summary>
    static private uint EncodeVersion(Version ver) => ((uint)(byte)ver.Major << 16) + ((uint)(byte)ver.Minor << 8) + (byte)ver.Build;

    internal void Serialize() {
      var writer = new SpanWriter(RawData);
      writer.WriteAsciiNativeString(Description, CodefileMaxDescription);
      writer.WriteUInt32LittleEndian(EncodeVersion(Version));
      writer.WriteUInt32LittleEndian(MinAddress);
      writer.WriteUInt32LittleEndian(StartAddress);
      writer.WriteUInt32LittleEndian(Size);
      writer.WriteUInt16LittleEndian(Crc);
      CheckSum = RawData.Slice(0, RawData.Length - 1).CalculateChecksum();
      writer.WriteByte(CheckSum);
    }
  }
}
