/*
 * Describes a block-based filesystem stored inside a raw EEPROM image, and reads files from it.
 * The record classes parse and emit fixed-size little-endian structures, skipping reserved bytes
 * on read and writing them as zero. Operation works directly on the caller's EEPROM array. It
 * locates each region by adding section sizes to a fixed base offset, lists dictionary slots
 * filtered by class, and reads file bytes by following 1-based block numbers through the FAT. Its
 * position state lives in a shared cursor and one FilesystemDescriptor, so callers run FsInit
 * first, then either FdSetClass, FdFindBegin and FdFindNext, or FsOpen, FsRead and FsClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SpanDex;
using Bat1.Utils;

namespace Bat1.Filesystem
{
    /// <summary>
    /// Eight-byte header at the start of the filesystem region: four single-byte fields, a
    /// little-endian FatSize and two reserved bytes.
    /// </summary>
    internal class FilesystemHeader
    {
        internal const int Size = 8;
        public byte Version { get; internal set; }
        public byte FatWidth { get; internal set; }
        public byte DirSize { get; internal set; }
        public byte BlockSize { get; internal set; }
        public ushort FatSize { get; internal set; }

        internal static FilesystemHeader Read(ref SpanReader reader)
        {
            FilesystemHeader model = new FilesystemHeader();
            model.Version = reader.ReadByte();
            model.FatWidth = reader.ReadByte();
            model.DirSize = reader.ReadByte();
            model.BlockSize = reader.ReadByte();
            model.FatSize = reader.ReadUInt16LittleEndian();
            // Consumes the two reserved bytes so the reader ends exactly Size bytes further on.
            reader.ReadUInt16LittleEndian();
            return model;
        }

        internal static void Write(FilesystemHeader self, ref SpanWriter writer)
        {
            writer.WriteByte(self.Version);
            writer.WriteByte(self.FatWidth);
            writer.WriteByte(self.DirSize);
            writer.WriteByte(self.BlockSize);
            writer.WriteUInt16LittleEndian(self.FatSize);
            // Reserved bytes are written as zero, whatever Read found there.
            writer.WriteUInt16LittleEndian(0);
        }
    }

    /// <summary>
    /// Four-byte dictionary slot that ties a directory handle to its class; the last two bytes are
    /// padding. A slot whose Handle equals Constants.DirNone ends the list for Operation's scans.
    /// </summary>
    internal class DirectoryDictionaryEntry
    {
        internal const int Size = 4;
        public byte Class { get; set; }
        public byte Handle { get; set; }

        internal static DirectoryDictionaryEntry Parse(ReadOnlySpan<byte> data)
        {
            var reader = new SpanReader(data);
            return Read(ref reader);
        }

        internal static DirectoryDictionaryEntry Read(ref SpanReader reader)
        {
            DirectoryDictionaryEntry model = new DirectoryDictionaryEntry();
            model.Class = reader.ReadByte();
            model.Handle = reader.ReadByte();
            reader.ReadUInt16LittleEndian();
            return model;
        }

        internal static void Write(DirectoryDictionaryEntry self, ref SpanWriter writer)
        {
            writer.WriteByte(self.Class);
            writer.WriteByte(self.Handle);
            writer.WriteUInt16LittleEndian(0);
        }
    }

    /// <summary>
    /// Directory entry of 44 bytes: fixed-length Name and Note strings, a 1-based start block, two
    /// reserved bytes, the file size and a raw creation stamp.
    /// </summary>
    public class DirectoryInfo
    {
        private string name;
        private string note;
        private int created;

        internal const int Size = 44;

        public string Name
        {
            get
            {
                return this.name;
            }
            // Rejects null, strings longer than FileDirectoryNameLength, and any character outside
            // PermittedInputLetersOldScales, each with an exception. A rejected value leaves the
            // old one in place.
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                if (value.Length > FSConstants.FileDirectoryNameLength)
                    throw new ArgumentException($"String is longer than maximum allowed {FSConstants.FileDirectoryNameLength} characters.", nameof(value));
                if (!value.All((ch) => Constants.PermittedInputLetersOldScales.Contains(ch)))
                    throw new ArgumentException("String contains not allowed characters.", nameof(value));
                this.name = value;
            }
        }

        public string Note
        {
            get
            {
                return this.note;
            }
            // Applies the same checks as Name, but with FileDirectoryNoteLength as the limit.
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                if (value.Length > FSConstants.FileDirectoryNoteLength)
                    throw new ArgumentException($"String is longer than maximum allowed {FSConstants.FileDirectoryNoteLength} characters.", nameof(value));
                if (!value.All((ch) => Constants.PermittedInputLetersOldScales.Contains(ch)))
                    throw new ArgumentException("String contains not allowed characters.", nameof(value));
                this.note = value;
            }
        }

        /// <summary>
        /// Number of the file's first data block, counted from 1, as SeekInFirstBlock and FatOffset
        /// use it.
        /// </summary>
        public ushort Start { get; set; }
        public int FileSize { get; set; }
        /// <summary>
        /// Read and Write move the raw int in created; the property converts it through the
        /// timestamp extension methods on every access.
        /// </summary>
        public DateTime Created
        {
            get => this.created.ConvertTimestamp();
            set => this.created = value.EncodeToTimestamp();
        }

        internal static DirectoryInfo Parse(ReadOnlySpan<byte> data)
        {
            var reader = new SpanReader(data);
            return Read(ref reader);
        }

        /// <summary>
        /// Name and Note pass through the validating setters, so an entry whose stored strings
        /// contain disallowed characters makes Read throw instead of returning.
        /// </summary>
        internal static DirectoryInfo Read(ref SpanReader reader)
        {
            DirectoryInfo result = new DirectoryInfo
            {
                Name = reader.ReadAsciiConfigString(FSConstants.FileDirectoryNameLength),
                Note = reader.ReadAsciiConfigString(FSConstants.FileDirectoryNoteLength),
                Start = reader.ReadUInt16LittleEndian()
            };
            // Skips the two reserved bytes between Start and FileSize.
            reader.ReadUInt16LittleEndian();
            result.FileSize = reader.ReadInt32LittleEndian();
            // Assigns the backing field directly, so no DateTime conversion happens while reading.
            result.created = reader.ReadInt32LittleEndian();
            return result;
        }

        internal static void Write(DirectoryInfo self, ref SpanWriter writer)
        {
            writer.WriteAsciiConfigString(self.Name, FSConstants.FileDirectoryNameLength);
            writer.WriteAsciiConfigString(self.Note, FSConstants.FileDirectoryNoteLength);
            writer.WriteUInt16LittleEndian(self.Start);
            writer.WriteUInt16LittleEndian(0);
            writer.WriteInt32LittleEndian(self.FileSize);
            writer.WriteInt32LittleEndian(self.created);
        }
    }

    
    /// <summary>
    /// Directory listing item of 48 bytes: a 16-bit handle, a 16-bit class and the 44-byte
    /// DirectoryInfo. GetNextDirectory fills one from dictionary and directory data, and Parse
    /// reads the same layout from bytes.
    /// </summary>
    public class UsbDirectoryItem
    {
        internal const int Size = 48;
        public ushort Handle { get; internal set; }
        public ushort Class { get; internal set; }
        public DirectoryInfo Info { get; internal set; }

        public static UsbDirectoryItem Parse(byte[] data)
        {
            var reader = new SpanReader(data);
            return Read(ref reader);
        }

        internal static UsbDirectoryItem Read(ref SpanReader reader)
        {
            return new UsbDirectoryItem()
            {
                Handle = reader.ReadUInt16LittleEndian(),
                Class = reader.ReadUInt16LittleEndian(),
                Info = DirectoryInfo.Read(ref reader)
            };
        }
    }

    public class FileEntry
    {
        private Config.SdbRecord[] samples;

        public UsbDirectoryItem Info { get; internal set; }
        public Config.WeighingBase Config { get; internal set; }
        public bool Current { get; internal set; }
        public int SamplesCount { get; internal set; }

        public Config.SdbRecord[] GetSamples() => this.samples.Clone() as Config.SdbRecord[];

        /// <summary>
        /// Null becomes an empty array. Any other array is kept by reference, so later changes the
        /// caller makes to it are visible here.
        /// </summary>
        public void SetSamples(Config.SdbRecord[] data)
        {
            if (data == null)
            {
                this.samples = System.Array.Empty<Config.SdbRecord>();
                return;
            }

            this.samples = data;
        }

        /// <summary>
        /// Indexes outside 0 to length - 1 throw ArgumentOutOfRangeException, with the sample count
        /// in the message.
        /// </summary>
        public Config.SdbRecord GetSample(int index)
        {
            if (index >= 0 && index < this.samples.Count())
                return this.samples[index];

            throw new ArgumentOutOfRangeException(nameof(index), $"Samples contains {this.samples.Count()} items.");
        }
    }

    /// <summary>
    /// fileIndex has FSConstants.FilesMaximum bytes. SetFileIndex ignores indexes outside it
    /// instead of throwing, and GetFileIndex hands out a copy.
    /// </summary>
    public class GroupEntry
    {
        private readonly byte[] fileIndex = new byte[FSConstants.FilesMaximum];

        internal const int Size = 276;

        public UsbDirectoryItem Info { get; internal set; }
        public Group Group { get; internal set; }
        public int FilesCount { get; internal set; }

        public byte[] GetFileIndex() => this.fileIndex.Clone() as byte[];

        public void SetFileIndex(int index, byte value)
        {
            if (index < 0 || index >= this.fileIndex.Length)
                return;

            this.fileIndex[index] = value;
        }
    }

    /// <summary>
    /// Wraps exactly 25 bytes. GetDataSet returns a copy and the array setter copies element by
    /// element, so no caller array is shared with the instance.
    /// </summary>
    public class Group
    {
        private readonly byte[] dataSet = new byte[Size];

        internal const int Size = 25;

        public byte[] GetDataSet() => this.dataSet.Clone() as byte[];
        public void SetDataSet(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Any length other than 25 throws; for example, a 24-byte array is rejected, not
            // padded.
            if (data.Length != Group.Size)
                throw new ArgumentOutOfRangeException(nameof(data), $"Collection must contains exactly {Group.Size} items.");

            for (int i = 0; i < Group.Size; i++)
            {
                this.dataSet[i] = data[i];
            }
        }

        /// <summary>
        /// Unlike the array overload, this one ignores an out-of-range index silently.
        /// </summary>
        public void SetDataSet(int index, byte value)
        {
            if (index < 0 || index >= this.dataSet.Length)
                return;

            this.dataSet[index] = value;
        }

        public static Group Parse(byte[] data)
        {
            SpanReader reader = new SpanReader(data);
            return Group.Read(ref reader);
        }

        internal static Group Read(ref SpanReader reader)
        {
            Group group = new Group();
            group.SetDataSet(reader.ReadSpan(Group.Size).ToArray());
            return group;
        }

        internal static void Write(Group self, ref SpanWriter writer) => writer.WriteSpan(self.GetDataSet());

        /// <summary>
        /// Produces a new 25-byte array by running Write into a writer sized to Group.Size.
        /// </summary>
        internal static byte[] Serialize(Group self)
        {
            var writer = new SpanWriter(Group.Size);
            Group.Write(self, ref writer);
            return writer.ToArray();
        }
    }

    /// <summary>
    /// In-memory model of the whole filesystem region. Size adds the same sections, in the same
    /// order, as Operation's address properties: header, dictionary, directory entries, two bytes
    /// per FAT entry, then the data blocks.
    /// </summary>
    internal class FilesystemData
    {
        /// <summary>
        /// File system header
        /// </summary>
        public FilesystemHeader Header { get; private set; }

        /// <summary>
        /// Directory dictionary
        /// </summary>
        public DirectoryDictionaryEntry[] Dictionary { get; private set; } = new DirectoryDictionaryEntry[Constants.DirectoriesLimit];

        /// <summary>
        /// Directories
        /// </summary>
        public DirectoryInfo[] Directory { get; private set; } = new DirectoryInfo[Constants.DirectoriesLimit];

        /// <summary>
        /// File Allocation Table
        /// </summary>
        public UInt16[] Fat { get; private set; } = new UInt16[Constants.BlockCount];

        /// <summary>
        /// Data blocks
        /// </summary>
        public byte[] Data { get; private set; } = new byte[Constants.BlockCount * Constants.BlockSize];

        internal const int Size = FilesystemHeader.Size
            + Constants.DirectoriesLimit * DirectoryDictionaryEntry.Size
            + Constants.DirectoriesLimit * DirectoryInfo.Size
            + Constants.BlockCount * 2
            + Constants.BlockCount * Constants.BlockSize;
    }

    public class Operation
    {
        /// <summary>
        /// The caller's array is kept by reference, not copied, so FsClose writes directory changes
        /// straight into it.
        /// </summary>
        private readonly byte[] eeprom;

        /// <summary>
        /// currentItemIndex is the dictionary slot FdFindNext visited last. itemsCount is set by
        /// FdInit and FdSetClass and returned by FdCount.
        /// </summary>
        private int currentItemIndex;
        private int itemsCount;
        /// <summary>
        /// Shared byte address into eeprom. TableGet, EepLoadData, EepMatchData, EepSaveData and
        /// TableLastFree all move it, so FsRead depends on ReadCheckBlock recomputing it after any
        /// FAT lookup.
        /// </summary>
        private int cursor;

        private readonly FilesystemDescriptor filesystemDescripor;

        /// <summary>
        /// Byte address inside the EEPROM image where the filesystem region begins.
        /// </summary>
        public static int FilesystemOffset => 12480;

        /// <summary>
        /// Directory entries follow the header and the dictionary. The entry for handle h sits at
        /// FDIR_ADDRESS + (h - 1) * 44, so handles count from 1.
        /// </summary>
        private static int FDIR_ADDRESS => Operation.FilesystemOffset + FilesystemHeader.Size + Constants.DirectoriesLimit * DirectoryDictionaryEntry.Size;
        /// <summary>
        /// The FAT follows the directory entries, with two little-endian bytes per block.
        /// </summary>
        private static int FAT_ADDRESS => Operation.FilesystemOffset + FilesystemHeader.Size + Constants.DirectoriesLimit * DirectoryDictionaryEntry.Size + Constants.DirectoriesLimit * DirectoryInfo.Size;
        /// <summary>
        /// Data blocks follow the FAT; 1-based block b starts at FS_DATA_ADDRESS + (b - 1) *
        /// BlockSize.
        /// </summary>
        private static readonly int FS_DATA_ADDRESS = Operation.FilesystemOffset + FilesystemHeader.Size + Constants.DirectoriesLimit * DirectoryDictionaryEntry.Size + Constants.DirectoriesLimit * DirectoryInfo.Size + Constants.BlockCount * 2;
        /// <summary>
        /// Dictionary slots start right after the 8-byte header.
        /// </summary>
        private static int FDICT_ADDRESS => Operation.FilesystemOffset + FilesystemHeader.Size;
        /// <summary>
        /// Class filter set by FdSetClass; Constants.ClassNone matches every class.
        /// </summary>
        private byte actualClass;
        /// <summary>
        /// Marks two things: no current dictionary slot, and an in-block offset that has run past
        /// its block, which makes the next read fetch the following block.
        /// </summary>
        private const int FS_OFFSET_INVALID = -1;

        public Operation(byte[] eeprom)
        {
            this.eeprom = eeprom;
            this.filesystemDescripor = new FilesystemDescriptor();
        }

        /// <summary>
        /// Counts directory entries, scans the FAT and puts the descriptor into the closed state
        /// that FsOpen and FsClose test for. Run it before opening a file.
        /// </summary>
        public void FsInit()
        {
            this.FdInit();
            this.FatInit();
            this.filesystemDescripor.DirHandle = Constants.DirNone;
        }

        /// <summary>
        /// Sets the class filter, then counts matching dictionary slots from slot 0, stopping at
        /// the first slot whose Handle is DirNone. Example: slots of class 1, 2 and 1 followed by
        /// an end slot give 2 for class 1 and 3 for ClassNone.
        /// </summary>
        public void FdSetClass(byte handle)
        {
            this.actualClass = handle;
            this.itemsCount = 0;

            for (int i = 0; i < Constants.DirectoriesLimit; i++)
            {
                var item = this.DictGet(i);
                if (item.Handle == Constants.DirNone)
                    break;

                if (this.actualClass == (byte)Constants.ClassNone || this.actualClass == item.Class)
                    this.itemsCount++;
            }
        }

        public int FdCount() => this.itemsCount;

        /// <summary>
        /// Resets enumeration to -1 so the next FdFindNext starts at slot 0. Call it after
        /// FdSetClass and before the first FdFindNext.
        /// </summary>
        public void FdFindBegin() => this.currentItemIndex = FS_OFFSET_INVALID;

        /// <summary>
        /// Advances to the next slot that matches the filter and returns its handle. An end slot
        /// returns its DirNone handle whatever its class, and running past the last slot also
        /// returns DirNone, so DirNone marks the end of the listing.
        /// </summary>
        public byte FdFindNext()
        {
            while (++this.currentItemIndex < Constants.DirectoriesLimit)
            {
                var item = this.DictGet(this.currentItemIndex);
                if (item.Handle == Constants.DirNone || this.actualClass == (byte)Constants.ClassNone || this.actualClass == item.Class)
                    return item.Handle;
            }

            return Constants.DirNone;
        }

        public byte FdGetClass(byte handle)
        {
            // Discards the slot index and keeps only the class that DictSearch reports.
            this.DictSearch(handle, out byte cl);
            return cl;
        }

        public DirectoryInfo FdLoad(byte handle) => this.FdirLoad(handle);

        /// <summary>
        /// Opening closes any file that is still open, which saves its entry if it was writable.
        /// The read position starts at 0, and a writable open also moves the write position to the
        /// end of the file. ReadOnly is set after the seeks, and neither seek's result is checked.
        /// </summary>
        public void FsOpen(byte handle, bool readOnly)
        {
            if (this.filesystemDescripor.DirHandle != Constants.DirNone)
                this.FsClose();

            this.filesystemDescripor.DirHandle = handle;
            this.filesystemDescripor.DirInfo = this.FdLoad(this.filesystemDescripor.DirHandle);
            this.FsRSeek(0, FilesystemSeek.Set);
            if (!readOnly)
                this.FsWSeek(0, FilesystemSeek.End);

            this.filesystemDescripor.ReadOnly = readOnly;
        }

        /// <summary>
        /// Closing when no file is open does nothing. For a writable file, the directory entry is
        /// written back before the handle is cleared.
        /// </summary>
        public void FsClose()
        {
            if (this.filesystemDescripor.DirHandle == Constants.DirNone)
                return;

            if (!this.filesystemDescripor.ReadOnly)
            {
                this.FdirSave(this.filesystemDescripor.DirHandle, this.filesystemDescripor.DirInfo);
            }

            this.filesystemDescripor.DirHandle = Constants.DirNone;
        }

        /// <summary>
        /// Copies size bytes from the read position into data. It returns false without reading if
        /// the read would pass FileSize, if data is null, or if data is shorter than size. The read
        /// position advances by size only on success.
        /// </summary>
        public bool FsRead(ref byte[] data, int size)
        {
            if ((this.filesystemDescripor.Read.Seek + size) > this.filesystemDescripor.DirInfo.FileSize
                || data == null
                || data.Length < size)
                return false;

            bool firstTime = true;

            for (int i = 0; i < size; i++)
            {
                // The first pass rebuilds cursor from Block and Offset, because other methods may
                // have moved it since the seek.
                this.ReadCheckBlock(firstTime);
                firstTime = false;
                data[i] = this.eeprom[this.cursor++];
                this.filesystemDescripor.Read.Offset++;
                // Reaching the block end sets Offset to -1, so the next byte makes ReadCheckBlock
                // move to the next block in the FAT. Example: with Offset at BlockSize - 1, one
                // byte is read, Offset becomes BlockSize and then -1, and the following byte comes
                // from offset 0 of the next block.
                if (this.filesystemDescripor.Read.Offset >= Constants.BlockSize)
                    this.filesystemDescripor.Read.Offset = FS_OFFSET_INVALID;
            }

            this.filesystemDescripor.Read.Seek += size;
            return true;
        }

        /// <summary>
        /// Combines FdFindNext, FdGetClass and FdLoad into one item, so it advances the same
        /// listing; call FdSetClass and FdFindBegin first.
        /// </summary>
        public UsbDirectoryItem GetNextDirectory()
        {
            var handle = this.FdFindNext();
            var cl = this.FdGetClass(handle);

            return new UsbDirectoryItem()
            {
                Handle = handle,
                Class = cl,
                Info = this.FdLoad(handle)
            };
        }

        /// <summary>
        /// When Offset is -1, follows the FAT to the next block and forces firstTime, because
        /// FatNext moves cursor through TableGet. Cursor is then set to the data address of Block
        /// plus Offset.
        /// </summary>
        private void ReadCheckBlock(bool firstTime)
        {
            if (this.filesystemDescripor.Read.Offset == FS_OFFSET_INVALID)
            {
                var nextBlock = this.FatNext(this.filesystemDescripor.Read.Block);
                this.filesystemDescripor.Read.Block = nextBlock;
                this.filesystemDescripor.Read.Offset = 0;
                firstTime = true;
            }

            if (firstTime)
                this.cursor = Operation.FS_DATA_ADDRESS + ((this.filesystemDescripor.Read.Block - 1) * Constants.BlockSize) + this.filesystemDescripor.Read.Offset;
        }

        /// <summary>
        /// Sets the read Seek by Set, Current or End, then checks that it lies within 0 to
        /// FileSize. The new Seek is stored before the check, so a false result leaves it in place
        /// while Block and Offset stay unchanged.
        /// </summary>
        private bool FsRSeek(int offset, FilesystemSeek type)
        {
            switch (type)
            {
                case FilesystemSeek.Set:
                    this.filesystemDescripor.Read.Seek = offset;
                    break;
                case FilesystemSeek.Current:
                    this.filesystemDescripor.Read.Seek += offset;
                    break;
                case FilesystemSeek.End:
                    this.filesystemDescripor.Read.Seek = this.filesystemDescripor.DirInfo.FileSize + offset;
                    break;
            }

            if (this.filesystemDescripor.Read.Seek < 0 || this.filesystemDescripor.Read.Seek > this.filesystemDescripor.DirInfo.FileSize)
                return false;

            // SeekData is a class, so SeekAbsolute updates the descriptor's Read object in place.
            this.SeekAbsolute(this.filesystemDescripor.Read);
            return true;
        }

        /// <summary>
        /// Works like FsRSeek, but for the write position, bounded by the same FileSize.
        /// </summary>
        private bool FsWSeek(int offset, FilesystemSeek type)
        {
            switch (type)
            {
                case FilesystemSeek.Set:
                    this.filesystemDescripor.Write.Seek = offset;
                    break;
                case FilesystemSeek.Current:
                    this.filesystemDescripor.Write.Seek += offset;
                    break;
                case FilesystemSeek.End:
                    this.filesystemDescripor.Write.Seek = this.filesystemDescripor.DirInfo.FileSize + offset;
                    break;
            }

            if (this.filesystemDescripor.Write.Seek < 0 || this.filesystemDescripor.Write.Seek > this.filesystemDescripor.DirInfo.FileSize)
                return false;

            this.SeekAbsolute(this.filesystemDescripor.Write);
            return true;
        }

        /// <summary>
        /// Turns a byte position into a 1-based block and an in-block offset. Positions inside the
        /// first block use Start directly. Otherwise it walks blocks - 1 FAT links from Start and
        /// takes one more. Example with BlockSize B and Seek 2B + 3: blocks is 2, Offset is 3,
        /// blockOffset is the second block and Block is the third.
        /// </summary>
        private void SeekAbsolute(SeekData seek)
        {
            if (seek.Seek < Constants.BlockSize)
            {
                this.SeekInFirstBlock(seek);
                return;
            }

            int blocks = seek.Seek / Constants.BlockSize;
            seek.Offset = (short)(seek.Seek % Constants.BlockSize);
            var blockOffset = this.FatOffset(this.filesystemDescripor.DirInfo.Start, blocks - 1);
            seek.Block = this.FatNext(blockOffset);
            // If the chain ends here, for example when Seek equals a file length that is an exact
            // number of blocks, the position stays on the last block with Offset -1, so the next
            // read first steps forward.
            if (seek.Block != Constants.BlockEoImage)
                return;

            seek.Block = blockOffset;

            // Pokud je na seek tocena hodnota Constants.BlockSize - offset overflow pak
            seek.Offset = (short)FS_OFFSET_INVALID;
        }

        /// <summary>
        /// Uses Start as the block and Seek as the offset. Start 0 can't be a 1-based block number,
        /// so Offset becomes -1 and the first read asks the FAT instead.
        /// </summary>
        private void SeekInFirstBlock(SeekData seek)
        {
            seek.Block = this.filesystemDescripor.DirInfo.Start;
            seek.Offset = (short)seek.Seek;
            if (this.filesystemDescripor.DirInfo.Start == 0)
                seek.Offset = FS_OFFSET_INVALID;
        }

        /// <summary>
        /// Follows offset FAT links from the 1-based block start and returns a 1-based block. FAT
        /// entries hold 0-based indexes, hence the -1 before the walk and the +1 after. Example:
        /// start 5, offset 2, FAT[4] = 7 and FAT[7] = 9 gives 10. Entries along the way aren't
        /// checked for the end marker.
        /// </summary>
        private ushort FatOffset(ushort start, int offset)
        {
            if (start == Constants.BlockEoImage)
                return Constants.BlockEoImage;

            ushort currentBlock = (ushort)(start - 1);
            for (int i = 0; i < offset; i++)
                currentBlock = this.TableGet(currentBlock);

            return (ushort)(currentBlock + 1);
        }

        /// <summary>
        /// Reads FAT entry index as a little-endian UInt16 and leaves cursor just past it.
        /// </summary>
        private ushort TableGet(int index)
        {
            this.cursor = Operation.FAT_ADDRESS + (index * 2);
            return (ushort)(this.eeprom[this.cursor++] | (this.eeprom[this.cursor++] << 8));
        }

        /// <summary>
        /// Returns the 1-based block after index, or BlockEoImage if index already is BlockEoImage
        /// or its FAT entry holds the end marker. Example: FAT[2] = 5 gives FatNext(3) = 6.
        /// </summary>
        private ushort FatNext(ushort index)
        {
            if (index == Constants.BlockEoImage)
                return Constants.BlockEoImage;

            var fatItemValue = this.TableGet(index - 1);

            // FatEof is masked to 16 bits so it can be compared with the 16-bit table value.
            if (fatItemValue == (Constants.FatEof & 0xffff))
                return Constants.BlockEoImage;

            return (ushort)(fatItemValue + 1);
        }

        /// <summary>
        /// Writes the serialized entry for handle only when its bytes differ from the stored ones,
        /// so an unchanged entry leaves the EEPROM untouched.
        /// </summary>
        private void FdirSave(byte handle, DirectoryInfo item)
        {
            int dirSize = DirectoryInfo.Size;
            // ToArray copies the serialized span into an array owned by this method.
            byte[] data = Operation.SerializeData(item).ToArray();
            int address = Operation.FDIR_ADDRESS + ((handle - 1) * dirSize);
            // Zjistíme, zda se na cílovém místě nachází stejná data
            if (this.EepMatchData(address, data))
                return;

            this.EepSaveData(address, data);
        }

        /// <summary>
        /// Serializes an entry into DirectoryInfo.Size bytes using DirectoryInfo.Write.
        /// </summary>
        private static ReadOnlySpan<byte> SerializeData(DirectoryInfo info)
        {
            SpanWriter writer = new SpanWriter(DirectoryInfo.Size);
            DirectoryInfo.Write(info, ref writer);
            return writer.Span;
        }

        /// <summary>
        /// Parses the entry for the 1-based handle straight from the EEPROM bytes. DirectoryInfo's
        /// setters throw if the stored Name or Note fails their checks.
        /// </summary>
        private DirectoryInfo FdirLoad(byte handle) => DirectoryInfo.Parse(this.EepLoadData(Operation.FDIR_ADDRESS + ((handle - 1) * DirectoryInfo.Size), DirectoryInfo.Size));

        /// <summary>
        /// Scans slots from 0 and returns the index of the slot holding handle, or -1 if an end
        /// slot comes first or no slot matches. cl is overwritten for each slot read, so on failure
        /// it holds the class of the last slot read.
        /// </summary>
        private int DictSearch(byte handle, out byte cl)
        {
            cl = 0;

            for (int i = 0; i < Constants.DirectoriesLimit; i++)
            {
                var item = this.DictGet(i);
                cl = item.Class;
                if (item.Handle == Constants.DirNone)
                    return FS_OFFSET_INVALID;

                if (item.Handle == handle)
                    return i;
            }

            return FS_OFFSET_INVALID;
        }

        /// <summary>
        /// Parses the 0-based dictionary slot index from the EEPROM without copying.
        /// </summary>
        private DirectoryDictionaryEntry DictGet(int index) => DirectoryDictionaryEntry.Parse(this.EepLoadData(Operation.FDICT_ADDRESS + (index * DirectoryDictionaryEntry.Size), DirectoryDictionaryEntry.Size));

        private void FatInit()
        {
            this.TableLastFree();
        }

        // Nalezne první volný blok dat
        private int TableLastFree()
        {
            // Scans every FAT entry, remembers the highest index not equal to FatFree, and returns
            // the index after it. It returns -1 if no entry is used or if the last entry is used.
            // Example: entries 0, 1 and 5 in use give 6; free gaps below the highest used entry
            // are not reported.
            int lastFree = FS_OFFSET_INVALID;
            this.cursor = Operation.FAT_ADDRESS;
            for (int i = 0; i < Constants.BlockCount; i++)
            {
                if ((ushort)(this.eeprom[this.cursor++] | (this.eeprom[this.cursor++] << 8)) != Constants.FatFree)
                {
                    lastFree = i;
                }
            }

            if (lastFree < 0)
                return lastFree;

            lastFree++;
            if (lastFree >= Constants.BlockCount)
                lastFree = FS_OFFSET_INVALID;

            return lastFree;
        }

        /// <summary>
        /// Returns a span over the EEPROM array without copying and moves cursor to the end of that
        /// range.
        /// </summary>
        private ReadOnlySpan<byte> EepLoadData(int address, int size)
        {
            this.cursor = address + size;
            return new ReadOnlySpan<byte>(this.eeprom, address, size);
        }

        /// <summary>
        /// Compares Data with the EEPROM starting at Address and returns false at the first byte
        /// that differs.
        /// </summary>
        private bool EepMatchData(int Address, ReadOnlySpan<byte> Data)
        {
            this.cursor = Address;
            for (int i = 0; i < Data.Length; i++)
            {
                if (Data[i] != this.eeprom[this.cursor++])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Writes data byte by byte from address. At the start and at each page boundary, where
        /// address % EepromPageSize is 0, it checks the address against EepromSize. If the address
        /// is past the end it returns false, leaving bytes already written in place. Example: page
        /// size 16, address 14, 4 bytes: two bytes are written, the check repeats at 16, then two
        /// more follow.
        /// </summary>
        private bool EepSaveData(int address, ReadOnlySpan<byte> data)
        {
            bool firstTime = true;
            for (int i = 0; i < data.Length; i++)
            {
                byte value = data[i];

                if (firstTime)
                {
                    firstTime = false;
                    if (address >= Constants.EepromSize)
                        return false;

                    this.cursor = address;
                }

                this.eeprom[this.cursor++] = value;
                address++;
                if ((address % Constants.EepromPageSize) == 0)
                    firstTime = true;
            }

            return true;
        }

        /// <summary>
        /// Sets itemsCount to one past the highest directory index whose entry isn't marked
        /// deleted. Example: entries 0 and 2 in use with 1 deleted gives 3, so deleted entries
        /// below the highest live one are still counted.
        /// </summary>
        private void FdInit()
        {
            this.itemsCount = 0;

            for (int i = 0; i < Constants.DirectoriesLimit; i++)
                if (!this.DirIsDeleted(i))
                    this.itemsCount = i + 1;
        }

        /// <summary>
        /// An entry counts as deleted when its first byte, which is the first byte of the stored
        /// Name, equals Constants.DeletedRec.
        /// </summary>
        private bool DirIsDeleted(int index)
        {
            int address = Operation.FDIR_ADDRESS + (index * DirectoryInfo.Size);
            return this.eeprom[address] == (byte)Constants.DeletedRec;
        }
    }

    /// <summary>
    /// State of the single open file: its handle and directory entry, separate read and write
    /// positions, and whether FsClose must save the entry. DirHandle equal to DirNone means no file
    /// is open.
    /// </summary>
    internal class FilesystemDescriptor
    {
        public DirectoryInfo DirInfo { get; internal set; }
        public byte DirHandle { get; internal set; }

        public SeekData Read { get; internal set; }
        public SeekData Write { get; internal set; }
        public bool ReadOnly { get; internal set; }

        public FilesystemDescriptor()
        {
            this.Read = new SeekData();
            this.Write = new SeekData();
        }
    }

    /// <summary>
    /// A position in an open file. Seek is the byte offset from the file start, Block is the
    /// 1-based data block that holds it, and Offset is the position inside that block, where -1
    /// means the next access must first move to the following block.
    /// </summary>
    internal class SeekData
    {
        public int Seek { get; internal set; }
        public UInt16 Block { get; internal set; }
        public short Offset { get; internal set; }
    }
}
