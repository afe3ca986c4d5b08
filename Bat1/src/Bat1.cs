/*
 * Keeps an in-memory model of a weighing device: one global configuration, a list of data files,
 * each with its own weighing settings and samples, and a list of groups that name files by handle.
 * The model is filled either from the connected device through the base-class EEPROM, directory
 * and file calls, or from a raw EEPROM image read through Operation. Both paths share the same
 * load helpers, which pick a source by whether an Operation is passed. Setters change the model
 * and raise IsConfigDirty or IsFilesystemDirty. SaveDevice uses those flags to reformat and
 * rewrite files, then groups, then the configuration block. Firmware 8.0 versus 7.3/7.4 selects
 * record sizes, parsers and serializers throughout.
 */
namespace Bat1;

using global::Bat1.Common;
using global::Bat1.Config;
using global::Bat1.Definition;
using global::Bat1.Diagnostic;
using global::Bat1.Exception;
using global::Bat1.Filesystem;
using global::Bat1.Properties;

using SpanDex;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Syvilin.Bat.Common;

using Group = Filesystem.Group;

using DirectoryInfo = Filesystem.DirectoryInfo;

/// <summary>
/// Main class for BAT-communicator wrapper.
/// </summary>
public class Bat1 : BatDevice, IBat1RwAction, IBat1Eeprom, IBat1Configuration, IBat1Statistics, IBat1Diagnostic, IBat1Filesystem
{
    /// <summary>
    /// Start of the configuration block, both in device EEPROM and in an image. SaveConfiguration
    /// writes the padded block here, and the image parser slices 0x2E4 bytes from this point.
    /// </summary>
    private const int configurationOffset = 0x2D90;
    /// <summary>
    /// Serial-info block, 0x18 bytes, read only from an image. For FW 8.0 the padded configuration
    /// written at configurationOffset spans 0x2D90 to 0x308F, so it ends below this offset.
    /// </summary>
    private const int serialInfoOffset = 0x3094;
    /// <summary>
    /// Exception record of 12 bytes (two uints and two ushorts). LoadCrashInfo reads it from the
    /// device and ParseEep reads it from an image; it ends exactly where the watchdog record
    /// begins.
    /// </summary>
    private const int exceptionInfoOffset = 0x30AC;
    /// <summary>
    /// Watchdog record of 8 bytes (two uints), read right after the exception record in both
    /// LoadCrashInfo and ParseEep; it ends at 0x30C0.
    /// </summary>
    private const int watchdogInfoDataOffset = 0x30B8;
    /// <summary>
    /// Scale between raw pound sample values and pounds. On load, a raw value of 1500 goes to the
    /// converter as 1.5 lb. On save, the pound result is multiplied by this value to get back a raw
    /// value.
    /// </summary>
    private const double weightMultiplierCorrection = 1000F;
    /// <summary>
    /// Raw image held only after DeviceByEeprom; LoadFiles builds its file-system reader over it,
    /// and CleanDevice resets it to null.
    /// </summary>
    private byte[]? eeprom;

    /// <summary>
    /// Raised by the configuration setters through DirtyConfigurationAction, by parsing an image,
    /// and by SaveDevice when LastFile changes. While true, SaveDevice writes the configuration
    /// block.
    /// </summary>
    public bool IsConfigDirty { get; internal set; }

    /// <summary>
    /// Raised by file, sample and group edits through DirtyFilesystemAction and by LoadFiles when
    /// the image held entries. While true, SaveDevice formats the device file system and recreates
    /// every file and group.
    /// </summary>
    public bool IsFilesystemDirty { get; internal set; }

    /// <summary>
    /// Global configuration; its FirmwareVersion decides the weighing-record size, the
    /// configuration size and which serializer is used.
    /// </summary>
    public ConfigBase Config { get; private set; }

    /// <summary>
    /// Filled only by ParseEep; it holds SerialInfo.Empty when the parsed block does not validate
    /// for the firmware version.
    /// </summary>
    public SerialInfo SerialInfo { get; private set; }

    /// <summary>
    /// Set by LoadCrashInfo or ParseEep and read by the GetException* getters.
    /// </summary>
    public ExceptionInfo ExceptionInfo { get; private set; }

    /// <summary>
    /// Set by LoadCrashInfo or ParseEep and read by the GetWatchDog* getters.
    /// </summary>
    public WatchdogInfo WatchdogInfo { get; private set; }

    public int FilesCount => this.Files.Count();

    public int GroupsCount => this.Groups.Count();

    /// <summary>
    /// Files in directory order. The list position is the file index that groups keep in FileIndex,
    /// while Info.Handle is the file's identity on the device and changes on every save.
    /// </summary>
    public List<FileEntry> Files { get; private set; } = new ();

    /// <summary>
    /// Each group holds a handle bitset (Group.DataSet) for storage and a FileIndex list into Files
    /// for editing; LoadGroup syncs the list from the bitset after a load, and SaveGroup syncs the
    /// bitset from the list before a save.
    /// </summary>
    public List<GroupEntry> Groups { get; private set; } = new ();

    // Constructors

    public Bat1()
        : base()
    {
    }

    /// <summary>
    /// Finalizer path forwards false to the base Dispose(bool) overload and does not run
    /// CleanDevice.
    /// </summary>
    ~Bat1()
    {
        this.Dispose(false);
    }

    // Methods
    // Files

    private FileEntry CreateDefaultFile()
    {
        // Class 1 marks it as a data file, and Current makes SaveDevice store its handle as
        // LastFile. Config is a DeepClone, so edits to this file do not reach the global weighing
        // section.
        var defaultFile = new FileEntry
        {
            Info = new()
            {
                Class = 1,
                Info = new()
                {
                    Created = DateTime.Now,
                    Name = "FILE000",
                },
            },
            Config = this.Config.Weighing.DeepClone(),
            Current = true,
        };

        return defaultFile;
    }

    /// <summary>
    /// Resets the model to a blank state: no files or groups, both dirty flags clear, a default
    /// configuration from Config80, and no stored image. NewDevice, Dispose and DeviceByEeprom call
    /// it before they fill the model again.
    /// </summary>
    private void CleanDevice()
    {
        this.FilesDelete();
        this.GroupsDelete();

        this.IsConfigDirty = false;
        this.IsFilesystemDirty = false;

        // From here on, GetWeighingSize, SerializeConfiguration and CreateDefaultFile all work
        // from the default configuration's firmware version.
        this.Config = Config80.CreateDefaultConfig();

        this.eeprom = null;
    }

    /// <summary>
    /// Leaves exactly one current file, built from the fresh default configuration. The file is
    /// added directly rather than through DirtyFilesystemAction, so both dirty flags stay false
    /// until something is edited.
    /// </summary>
    public void NewDevice()
    {
        this.CleanDevice();
        this.Files.Add(this.CreateDefaultFile());
    }

    /// <summary>
    /// Length of the configuration block for the firmware version read from the device: 0x2E4 for
    /// 8.0 and 0x74 for 7.3 or 7.4. Any other version throws NotSupportedException with the
    /// localized message. SerializeConfiguration keeps the same table and must produce the same
    /// lengths.
    /// </summary>
    private static int GetConfigurationSize(Version firmwareVersion)
    {
        if (firmwareVersion.Major == 8 && firmwareVersion.Minor == 0)
        {
            return 0x2E4;
        }

        if (firmwareVersion.Major == 7)
        {
            if ((firmwareVersion.Minor == 4) || (firmwareVersion.Minor == 3))
            {
                return 0x74;
            }
        }

        throw new NotSupportedException(
            string.Format(global::System.Globalization.CultureInfo.InvariantCulture, Resources.FwNotSupported, firmwareVersion));
    }

    /// <summary>
    /// The version must be read first because the length to read depends on it. Either
    /// communication failure returns false and leaves Config unchanged; an unsupported version
    /// throws from GetConfigurationSize.
    /// </summary>
    public bool LoadConfiguration()
    {
        // Get device version

        if (!this.GetDeviceVersion(out var fw))
        {
            return false;
        }

        var size = GetConfigurationSize(fw);

        // Load configuration data

        if (!this.ReadEeprom(configurationOffset, out var buffer, size))
        {
            return false;
        }

        // Only the unpadded length is read, so the spare bytes and checksum that SaveConfiguration
        // appends are not part of this buffer.
        this.Config = ConfigBase.Parse(buffer);

        return true;
    }

    /// <summary>
    /// Full reload from the connected device. The configuration must load before the directory
    /// walk, because the weighing size and LastFile come from it. On a false return the model keeps
    /// whatever was read up to that point.
    /// </summary>
    public bool LoadDevice(bool readSamples)
    {
        // Goes through CleanDevice, so earlier files, groups, dirty flags and any stored image are
        // dropped before reading.
        this.Dispose();

        if (!this.LoadConfiguration())
        {
            return false;
        }

        // Based on the configuration just loaded; an unsupported firmware version throws
        // NotSupportedException here, before any file is read.
        var weighingSize = this.GetWeighingSize();

        // DirectoryBegin reports the number of entries; each DirectoryNext call in the loop then
        // yields the next one.
        if (!DirectoryBegin(out var filesCount))
        {
            return false;
        }

        // Byte size of a stored group record. LoadGroupData throws if an entry's size differs, and
        // SaveFileGroup writes the same 25 bytes.
        var groupSize = 25;

        for (var i = 0; i < filesCount; i++)
        {
            if (!this.DirectoryNext(out var directory))
            {
                return false;
            }

            // Class 0x01 entries are data files and 0x02 are groups; any other class ends the load
            // with false.
            if (directory.Class == 0x01)
            {
                var file = new FileEntry { Info = directory };

                // FilesCount at this point is the index the file will take once it is added below.
                if (!this.LoadFileData(ref file, weighingSize, this.FilesCount, readSamples))
                {
                    return false;
                }

                this.Files.Add(file);
            }
            else if (directory.Class == 0x02)
            {
                var group = new GroupEntry { Info = directory };

                if (!this.LoadGroupData(ref group, groupSize))
                {
                    return false;
                }

                this.Groups.Add(group);
            }
            else
            {
                return false;
            }
        }

        // Groups are resolved last, since a handle in a bitset can only be turned into a Files
        // index once every file is in the list.
        this.LoadFileInfoTogroups();

        return true;
    }

    /// <summary>
    /// Chosen from the type of the global weighing section, once per save. The returned delegate
    /// casts each argument to the type selected here, so it serializes file configs of that same
    /// type.
    /// </summary>
    private Func<WeighingBase, byte[]> GetWeighingConfigSerializer()
    {
        if (this.Config.Weighing is Weighing74)
        {
            return (o) => Weighing74.Serialize((o as Weighing74)!);
        }

        if (this.Config.Weighing is Weighing80)
        {
            return (o) => Weighing80.Serialize((o as Weighing80)!);
        }

        throw new ArgumentOutOfRangeException(
            $"Unsupported version of weighing configuration: {this.Config.Weighing.GetType()}");
    }

    /// <summary>
    /// Writes the model back to the device in a fixed order. Files are recreated first and receive
    /// new handles. LastFile is then taken from the current file's new handle, and the
    /// configuration is written last so it carries that handle. Returns false at the first failing
    /// step.
    /// </summary>
    public bool SaveDevice()
    {
        // Format the file system (remove files and reset the scale) and restore files

        if (this.IsFilesystemDirty)
        {
            // SaveFiles runs only when FormatFilesystem succeeded, because of the short-circuit
            // ||.
            if (!this.FormatFilesystem() || !this.SaveFiles())
            {
                return false;
            }
        }

        // Set current file as LastFile in configuration

        for (var i = 0; i < this.FilesCount; i++)
        {
            // Only the first file with Current set is used; if no file is current, LastFile keeps
            // its value.
            if (this.Files[i].Current)
            {
                if (this.Config.LastFile != this.Files[i].Info.Handle)
                {
                    // The handle is narrowed to a byte for the configuration field; setting
                    // IsConfigDirty forces the block to be written below.
                    this.Config.LastFile = (byte)this.Files[i].Info.Handle;
                    this.IsConfigDirty = true;
                }

                break;
            }
        }

        if (this.IsConfigDirty)
        {
            if (!this.SaveConfiguration())
            {
                return false;
            }

            // Runs only after the configuration block was written successfully.
            this.ReloadConfiguration();
        }

        return true;
    }

    /// <summary>
    /// Recreates every file, then every group. Groups must come second because SaveFileGroup
    /// rebuilds each bitset from the handles SaveFile has just assigned. The first failure stops
    /// the loop, and later entries are not written.
    /// </summary>
    private bool SaveFiles()
    {
        var weighingSize = this.GetWeighingSize();
        // Resolved once for all files. It throws before any file is created if Config.Weighing is
        // neither known type.
        var serializer = this.GetWeighingConfigSerializer();

        for (var i = 0; i < this.FilesCount; i++)
        {
            if (!this.SaveFile(i, serializer, weighingSize))
            {
                return false;
            }
        }

        for (var i = 0; i < this.GroupsCount; i++)
        {
            if (!this.SaveFileGroup(i))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Device file layout: the weighing record of weighingSize bytes, then 9-byte sample records.
    /// For example, 3 samples under FW 8.0 make 0x29C + 27 bytes, which LoadFileData later splits
    /// the same way. Every failure closes the open file before returning false.
    /// </summary>
    private bool SaveFile(int fileIndex, Func<WeighingBase, byte[]> weighingConfigSerializer, int weighingSize)
    {

        // Class 0x01 marks a data file; the device reports the handle it assigned through the out
        // parameter.
        if (!this.FileCreate(this.Files[fileIndex].Info.Info.Name, this.Files[fileIndex].Info.Info.Note, 0x01, out var handle))
        {
            this.FileClose();
            return false;
        }

        // Writes weighingSize bytes taken from the serializer's output for this file's own config.
        if (!this.FileWrite(weighingConfigSerializer.Invoke(this.Files[fileIndex].Config), weighingSize))
        {
            this.FileClose();
            return false;
        }

        if (this.Files[fileIndex].SamplesCount > 0)
        {
            // Buffer sized for exactly SamplesCount records; for example, 4 samples take 36 bytes.
            var samplesSize = this.Files[fileIndex].SamplesCount * 9;
            var writer = new SpanWriter(samplesSize);
            // The loop assigns Weight through the foreach variable, which C# allows only for a
            // reference type. The stored sample itself is therefore changed, which is why each
            // weight is restored after it is written.
            foreach (var sample in this.Files[fileIndex].Samples)
            {
                // Pound samples are held in grams, so they are written back as the raw pounds read.
                var weight = sample.Weight;
                if (this.Config.UnitsInfo.Units == Syvilin.Bat.Common.Units.WeightUnits.Pound)
                {
                    // Grams to pounds, then times 1000, giving the raw value in thousandths of a
                    // pound; this is the reverse of CheckUnits.
                    sample.Weight = Syvilin.Bat.Common.Units.Conversion.ConvertWeight.Convert(weight, Syvilin.Bat.Common.Units.WeightUnits.Gram, Syvilin.Bat.Common.Units.WeightUnits.Pound) * weightMultiplierCorrection;
                }

                SdbRecord.Write(sample, ref writer);
                // Puts the gram value back, so saving leaves the in-memory samples unchanged.
                sample.Weight = weight;
            }

            if (!this.FileWrite(writer.ToArray(), samplesSize))
            {
                this.FileClose();
                return false;
            }
        }

        this.FileClose();

        // The new handle replaces the old one, so SaveDevice can compare it with LastFile and
        // SaveGroup can set group bits from it.
        this.Files[fileIndex].Info.Handle = (ushort)handle;
        return true;
    }

    private bool SaveFileGroup(int groupIndex)
    {
        // Syncs the bitset from FileIndex using the handles just assigned by SaveFile, so it must
        // run before the record is serialized.
        this.SaveGroup(groupIndex);

        // Class 0x02 marks a group file; its contents are the 25-byte Group record.
        if (!this.FileCreate(this.Groups[groupIndex].Info.Info.Name, this.Groups[groupIndex].Info.Info.Note, 0x02, out var handle))
        {
            this.FileClose();
            return false;
        }

        const int size = 25;

        if (!this.FileWrite(Group.Serialize(this.Groups[groupIndex].Group), size))
        {
            this.FileClose();
            return false;
        }

        this.FileClose();

        // Kept like a file handle so the model matches the freshly written directory.
        this.Groups[groupIndex].Info.Handle = (ushort)handle;

        return true;
    }

    // Configuration

    private bool SaveConfiguration()
    {
        // Builds the stored form of the configuration: the serialized data, zero padding to a
        // 0x100 boundary, then a checksum in the last two bytes. All of it is written in one block
        // at configurationOffset.
        var eepData = AddSpareToConfiguration(this.SerializeConfiguration());
        // The checksum covers every byte before the final two, including the zero padding.
        var checkSum = Bat1.CalculateConfigurationCrc(eepData);
        Bat1.AddCheckSum(ref eepData, checkSum);
        return this.WriteEeprom(configurationOffset, eepData, eepData.Length);
    }

    /// <summary>
    /// Adds checksum to data
    /// </summary>
    /// <param name="configSpare">Configuration buffer.</param>
    /// <param name="checkSum">Checksum.</param>
    private static void AddCheckSum(ref byte[] configSpare, ushort checkSum)
    {
        // The checksum goes into the final two bytes of the padded buffer, low byte first, not
        // directly after the data; for example, 0xFFF9 is stored as F9 FF.
        const int offset = sizeof(ushort);

        Array.Copy(
            new byte[] { (byte)(checkSum & 0xFF), (byte)(checkSum >> 8) },
            0,
            configSpare,
            configSpare.Length - offset,
            offset);
    }

    /// <summary>
    /// Add spare to configuration data for proper configuration info block offset
    /// </summary>
    /// <param name="configurationData">Configuration data.</param>
    /// <returns>Added configuration with spare.</returns>
    private static byte[] AddSpareToConfiguration(byte[] configurationData)
    {
        // The length is rounded up to a multiple of 0x100 with room for two bytes. For example,
        // 0x2E4 (740) bytes plus 2 is 742, 742 % 256 = 230, so 26 spare bytes give 768 (0x300).
        // The 0x74 (116) bytes of 7.x data end up at 256. If data plus 2 is already a multiple of
        // 0x100, a full extra 0x100 bytes is added.
        var configurationLength = configurationData.Length;
        var spareLength = 0x100 - ((configurationData.Length + sizeof(short)) % 0x100);

        // Data sits at the front; the two bytes after it, the spare bytes and the checksum slot
        // stay zero until AddCheckSum.
        var result = new byte[configurationLength + sizeof(short) + spareLength];
        Array.Clear(result, 0, result.Length);
        Array.Copy(configurationData, 0, result, 0, configurationLength);

        return result;
    }

    /// <summary>
    /// Serializes into a writer sized for the firmware's block. The casts to Config80 or Config74
    /// throw InvalidCastException if the Config instance does not match its own FirmwareVersion.
    /// </summary>
    private byte[] SerializeConfiguration()
    {
        if ((this.Config.FirmwareVersion.Major == 8) && (this.Config.FirmwareVersion.Minor == 0))
        {
            var writer = new SpanWriter(0x2E4);
            Config80.Write((Config80)this.Config, ref writer);
            return writer.ToArray();
        }

        if (this.Config.FirmwareVersion.Major == 7)
        {
            if ((this.Config.FirmwareVersion.Minor == 4) || (this.Config.FirmwareVersion.Minor == 3))
            {
                var writer = new SpanWriter(0x74);
                Config74.Write((Config74)this.Config, ref writer);
                return writer.ToArray();
            }
        }

        throw new NotSupportedException(
            string.Format(global::System.Globalization.CultureInfo.InvariantCulture, Resources.FwNotSupported, this.Config.FirmwareVersion));
    }

    // Estimation

    public bool LoadEstimation(ref int promile)
    {
        // Walks the device directory and adds up FileSize for data files only; group entries are
        // not counted. The result is expressed in thousandths of the fixed divisor 105728, using
        // integer division.
        var totalSize = 0;

        if (!this.DirectoryBegin(out var filesCount))
        {
            return false;
        }

        for (var i = 0; i < filesCount; i++)
        {
            if (!this.DirectoryNext(out var fat))
            {
                return false;
            }

            if (fat.Class == 0x01)
            {
                totalSize += fat.Info.FileSize;
            }
        }

        // Example: a total of 52864 gives 52864 * 1000 / 105728 = 500. The product is an int, so
        // it wraps once the total passes 2147483.
        promile = totalSize * 1000 / 105728;

        return true;
    }

    public void SaveEstimation(ref int promile)
    {
        // The data size after format and recovery

        var samplesSize = 9;
        // Predicts usage after SaveDevice reformats: each file costs its weighing record plus 9
        // bytes per sample, whatever its current raw size. Example for FW 7.4: files with 10 and 0
        // samples give (90 + 28) + 28 = 146 bytes, and promile 146000 / 105728 = 1.
        var weighingSize = this.GetWeighingSize();
        var totalSize = 0;

        for (var i = 0; i < this.FilesCount; i++)
        {
            totalSize += (this.Files[i].SamplesCount * samplesSize) + weighingSize;
        }

        promile = totalSize * 1000 / 105728;
    }

    // Diagnostic
    public bool LoadCrashInfo()
    {
        // 4 + 4 + 2 + 2 = 12 bytes, the same 0x0C length ParseEep uses for this record. The two
        // reads are separate, so if the watchdog read fails, ExceptionInfo has already been
        // replaced.
        var exceptionInfoSize = sizeof(uint) + sizeof(uint) + sizeof(ushort) + sizeof(ushort);

        if (!this.ReadEeprom(exceptionInfoOffset, out var buffer, exceptionInfoSize))
        {
            return false;
        }

        this.ExceptionInfo = ExceptionInfo.Parse(buffer);

        var watchdogInfoDataSize = sizeof(uint) + sizeof(uint);

        if (!this.ReadEeprom(watchdogInfoDataOffset, out buffer, watchdogInfoDataSize))
        {
            return false;
        }

        this.WatchdogInfo = WatchdogInfo.Parse(buffer);

        return true;
    }

    // Files and groups data manipulate

    private void FilesDelete()
    {
        this.Files.Clear();
    }

    private void GroupsDelete()
    {
        this.Groups.Clear();
    }

    /// <summary>
    /// Replaces a file's samples with samplesCount new records. An index at or past the end of
    /// Files returns without change, and a negative samplesCount makes Enumerable.Repeat throw
    /// ArgumentOutOfRangeException. Select creates a separate SdbRecord for each element, so no two
    /// samples share an instance.
    /// </summary>
    private void AllocSamples(int fileIndex, int samplesCount)
    {
        if (fileIndex >= FilesCount)
        {
            return;
        }

        this.ClearSamples(fileIndex);

        var file = this.Files[fileIndex];

        // Get the size of the allocation

        file.Samples = Enumerable.Repeat(0, samplesCount).Select(s => new SdbRecord()).ToArray();
        file.SamplesCount = samplesCount;
    }

    /// <summary>
    /// Leaves an empty array rather than null, so loops over Samples and SaveFile's count check
    /// keep working.
    /// </summary>
    private void ClearSamples(int fileIndex)
    {
        var file = this.Files[fileIndex];

        file.Samples = Array.Empty<SdbRecord>();
        file.SamplesCount = 0;
    }

    /// <summary>
    /// Turns each group's bitset into FileIndex entries; Files must already be complete.
    /// </summary>
    private void LoadFileInfoTogroups()
    {
        for (var i = 0; i < this.GroupsCount; i++)
        {
            this.LoadGroup(i);
        }
    }
    /// <summary>
    /// Closes through whichever source was read: the image reader when one is given, otherwise the
    /// device file.
    /// </summary>
    private void CloseFile(Operation? fsUtil)
    {
        if (fsUtil != null)
        {
            fsUtil.FsClose();
        }
        else
        {
            this.FileClose();
        }
    }

    /// <summary>
    /// Reads one group record from the image or the device. A missing Info or a size other than
    /// groupSize throws ArgumentException rather than returning false. A read failure returns false
    /// after the helper has closed the file.
    /// </summary>
    private bool LoadGroupData(ref GroupEntry group, int groupSize, Operation? fsUtil = null)
    {
        if (group.Info == null)
        {
            throw new ArgumentException($"Parameter: {group} is not initialized");
        }

        if (group.Info.Info.FileSize != groupSize)
        {
            throw new ArgumentException("Wrong data size");
        }

        // Load file
        var buffer = fsUtil != null ?
            LoadGroupFromData(group.Info.Handle, groupSize, fsUtil) :
            this.LoadGroupFromScale(group.Info.Handle, groupSize);

        if (buffer == null)
        {
            return false;
        }

        group.Group = Group.Parse(buffer);
        // Closed here on the success path; the failure paths close inside the helpers.
        CloseFile(fsUtil);

        return true;
    }

    private static byte[]? LoadGroupFromData(ushort groupHandle, int groupSize, Operation fsUtil)
    {
        // The handle is narrowed to a byte for the image reader, and the record is read from the
        // start of the file.
        fsUtil.FsOpen((byte)groupHandle, true);

        var buffer = new byte[groupSize];
        if (!fsUtil.FsRead(ref buffer, groupSize))
        {
            fsUtil.FsClose();
            return null;
        }

        return buffer;
    }

    /// <summary>
    /// On an open or read failure the device file is closed and null is returned, so the caller
    /// only has to return false.
    /// </summary>
    private byte[]? LoadGroupFromScale(ushort groupHandle, int groupSize)
    {
        if (!this.FileOpen(groupHandle))
        {
            this.FileClose();
            return null;
        }

        if (!this.FileRead(out var buffer, groupSize))
        {
            this.FileClose();
            return null;
        }

        return buffer;
    }

    /// <summary>
    /// Splits a file of FileSize bytes into its weighing record and 9-byte samples. Example for FW
    /// 8.0: 695 minus 668 leaves 27, which is 3 samples, while 690 would leave 22 and throw. A size
    /// of 0 gets a clone of the global weighing config and no samples, and nothing is opened. A
    /// size below weighingSize, or a remainder that is not a whole number of records, throws
    /// ArgumentException.
    /// </summary>
    private bool LoadFileData(ref FileEntry file, int weighingSize, int fileIndex, bool readSamples, Operation? fsUtil = null)
    {
        if (file.Info == null)
        {
            throw new ArgumentException($"Parameter: {file} is not initialized");
        }

        var samplesSize = file.Info.Info.FileSize;

        if (samplesSize == 0)
        {
            file.SamplesCount = 0;
            // Current is true when the handle matches the configuration's LastFile, the value
            // SaveDevice keeps in step.
            file.Current = file.Info.Handle == this.Config.LastFile;
            file.Config = this.Config.Weighing.DeepClone();

            return true;
        }

        samplesSize -= weighingSize;

        if (samplesSize < 0)
        {
            throw new ArgumentException("Wrong file configuration size");
        }

        var recordSize = 9;

        if ((samplesSize % recordSize) != 0)
        {
            throw new ArgumentException("Wrong file size");
        }

        // Alloc samples

        var samplesCount = samplesSize / recordSize;

        // With readSamples false the count is zero, but the weighing record is still read below,
        // so the file's settings are available without its sample data.
        if (!readSamples)
        {
            samplesCount = 0;
        }

        file.SamplesCount = samplesCount;
        file.Current = file.Info.Handle == this.Config.LastFile;
        this.AllocSamples(fileIndex, samplesCount);

        // Load weighing configuration

        if (!this.LoadWeighingConfiguration(file.Info.Handle, out var weighing, weighingSize, fsUtil))
        {
            return false;
        }

        // The weighing record is read first because it opens the file; the sample read then
        // continues from the position after it without opening again.
        file.Config = weighing;

        // Load samples

        if (samplesCount > 0)
        {
            if (!this.LoadSamples(out var samples, samplesCount, fsUtil))
            {
                return false;
            }

            file.Samples = samples;
        }

        // Reached with or without samples; the file opened by the weighing read is closed here.
        this.CloseFile(fsUtil);

        return true;
    }

    /// <summary>
    /// Reads weighingSize bytes from the start of the file and parses them. On failure, weighing is
    /// left null and false is returned.
    /// </summary>
    private bool LoadWeighingConfiguration(ushort fileHandle, out WeighingBase weighing, int weighingSize, Operation? fsUtil)
    {
        weighing = null!;

        // Load file
        var buffer = fsUtil != null ?
            LoadWeighingConfigurationFromData(fileHandle, weighingSize, fsUtil) :
           this.LoadWeighingConfigurationFromScale(fileHandle, weighingSize);

        if (buffer == null)
        {
            return false;
        }

        // Parse file

        var reader = new SpanReader(buffer, 0);
        // The parser is picked by length: exactly 0x29C bytes (the FW 8.0 weighing size) means
        // Weighing80, and any other length means Weighing74.
        weighing = buffer.Length != 0x29C ? Weighing74.Read(ref reader) : Weighing80.Read(ref reader);

        return true;
    }

    /// <summary>
    /// Image variant: allocates the buffer, opens the file by its handle narrowed to a byte, and
    /// reads; a failed read closes the file and returns null.
    /// </summary>
    private static byte[]? LoadWeighingConfigurationFromData(ushort fileHandle, int weighingSize, Operation fsUtil)
    {
        var buffer = new byte[weighingSize];
        fsUtil.FsOpen((byte)fileHandle, true);

        if (!fsUtil.FsRead(ref buffer, weighingSize))
        {
            fsUtil.FsClose();
            return null;
        }

        return buffer;
    }

    /// <summary>
    /// On success the device file is left open, so LoadSamplesFromScale can keep reading from it.
    /// </summary>
    private byte[]? LoadWeighingConfigurationFromScale(ushort fileHandle, int weighingSize)
    {
        if (!this.FileOpen(fileHandle))
        {
            this.FileClose();
            return null;
        }

        if (!this.FileRead(out var buffer, weighingSize))
        {
            this.FileClose();
            return null;
        }

        return buffer;
    }

    /// <summary>
    /// Reads samplesCount 9-byte records from the current position of the file that is already
    /// open, then converts pound values; for example, 3 records need 27 bytes.
    /// </summary>
    private bool LoadSamples(out SdbRecord[] samples, int samplesCount, Operation? fsUtil)
    {
        samples = null!;

        var samplesSize = 9;
        samplesSize *= samplesCount;

        // Load file
        var buffer = fsUtil != null ?
            LoadSamplesFromData(samplesSize, fsUtil) :
            this.LoadSamplesFromScale(samplesSize);

        if (buffer == null)
        {
            return false;
        }

        // Parse file
        samples = SdbRecord.Parse(buffer, samplesCount);
        this.CheckUnits(ref samples);

        return true;
    }

    /// <summary>
    /// For a device set to pounds, each raw value is divided by 1000 and converted to grams in
    /// place; raw 1500 becomes 1.5 lb before conversion. In-memory weights for pound devices are
    /// therefore grams, and SaveFile applies the reverse. Other units are left as read.
    /// </summary>
    private void CheckUnits(ref SdbRecord[] samples)
    {
        // Samples in pounds are converted to grams
        if(this.Config.UnitsInfo.Units == Syvilin.Bat.Common.Units.WeightUnits.Pound)
        {
            foreach (var sample in samples)
            {
                sample.Weight = Syvilin.Bat.Common.Units.Conversion.ConvertWeight.Convert(sample.Weight / weightMultiplierCorrection, Syvilin.Bat.Common.Units.WeightUnits.Pound, Syvilin.Bat.Common.Units.WeightUnits.Gram);
            }
        }
    }

    /// <summary>
    /// No FsOpen here: it continues reading the file that LoadWeighingConfigurationFromData opened.
    /// </summary>
    private static byte[]? LoadSamplesFromData(int samplesSize, Operation fsUtil)
    {
        var buffer = new byte[samplesSize];

        if (!fsUtil.FsRead(ref buffer, samplesSize))
        {
            fsUtil.FsClose();
            return null;
        }

        return buffer;
    }

    /// <summary>
    /// No FileOpen here: it continues reading the device file that
    /// LoadWeighingConfigurationFromScale opened.
    /// </summary>
    private byte[]? LoadSamplesFromScale(int samplesSize)
    {
        if (!this.FileRead(out var buffer, samplesSize))
        {
            this.FileClose();
            return null;
        }

        return buffer;
    }

    /// <summary>
    /// Parses the configuration from an image, always slicing 0x2E4 bytes from configurationOffset
    /// whatever the version. Slice throws ArgumentOutOfRangeException if the buffer ends before
    /// 0x3074. Marking the configuration dirty makes a later SaveDevice write this configuration to
    /// the device.
    /// </summary>
    private ConfigBase LoadConfiguration(ReadOnlySpan<byte> buffer)
    {
        // Load configuration
        var config = ConfigBase.Parse(buffer.Slice(configurationOffset, 0x2E4));

        this.IsConfigDirty = true;
        return config;
    }

    // Helpers

    private int GetWeighingSize()
    {
        // Size of each file's weighing record for Config.FirmwareVersion: 0x29C for 8.0 and 0x1C
        // for 7.3 or 7.4; anything else throws NotSupportedException. LoadWeighingConfiguration
        // relies on 0x29C to recognise a Weighing80 record.
        if ((this.Config.FirmwareVersion.Major == 8) && (this.Config.FirmwareVersion.Minor == 0))
        {
            return 0x29C;
        }

        if (this.Config.FirmwareVersion.Major == 7)
        {
            if ((this.Config.FirmwareVersion.Minor == 4) || (this.Config.FirmwareVersion.Minor == 3))
            {
                return 0x1C;
            }
        }

        throw new NotSupportedException(
            string.Format(global::System.Globalization.CultureInfo.InvariantCulture, Resources.FwNotSupported, this.Config.FirmwareVersion));
    }

    /// <summary>
    /// Base disposal runs first, then CleanDevice empties the model; LoadDevice calls this to start
    /// from a blank state.
    /// </summary>
    public void Dispose()
    {
        base.Dispose();

        this.CleanDevice();
    }

    /// <summary>
    /// Calculate configuration CRC.
    /// </summary>
    /// <param name="data">File contents without CRC.</param>
    /// <returns>Calculated CRC.</returns>
    protected static ushort CalculateConfigurationCrc(byte[] data)
    {
        // Adds every byte except the last two into a ushort, which wraps in the default unchecked
        // context, then inverts the bits. For example, bytes 01 02 03 followed by the two checksum
        // bytes sum to 6, and ~6 gives 0xFFF9. Input shorter than two bytes gives 0xFFFF.
        ushort sum = 0;

        for (var i = 0; i < (data.Length - sizeof(ushort)); i++)
        {
            sum += data[i];
        }

        return (ushort)~sum;
    }

    /// <summary>
    /// Appends the index of each file whose handle bit is set, in Files order, starting at the
    /// group's current FilesCount without resetting it.
    /// </summary>
    protected void LoadGroup(int groupIndex)
    {
        var group = this.Groups[groupIndex];

        for (byte fileIndex = 0; fileIndex < this.FilesCount; fileIndex++)
        {
            if (GroupContains(group.Group, this.Files[fileIndex].Info.Handle))
            {
                group.FileIndex[group.FilesCount] = fileIndex;
                group.FilesCount++;
            }
        }
    }

    /// <summary>
    /// Inverse of LoadGroup. It reads the current handles, so during SaveDevice it must run after
    /// SaveFile has assigned them.
    /// </summary>
    protected void SaveGroup(int groupIndex)
    {
        var group = this.Groups[groupIndex];
        // The bitset is rebuilt from the file list, so bits of old handles and removed files go.
        Array.Clear(group.Group.DataSet);

        for (var fileIndex = 0; fileIndex < group.FilesCount; fileIndex++)
        {
            GroupAdd(group.Group, this.Files[group.FileIndex[fileIndex]].Info.Handle);
        }
    }

    /// <summary>
    /// Bit handle % 8 of byte handle / 8; for example, handle 10 sets mask 0x04 in byte 1. The
    /// handle must fall within DataSet, or the array index throws.
    /// </summary>
    protected static void GroupAdd(Group group, int handle)
    {
        if (group == null)
        {
            throw new ArgumentNullException(nameof(group));
        }

        group.DataSet[handle / 8] |= (byte)(1 << (handle % 8));
    }

    /// <summary>
    /// Same addressing as GroupAdd; handle 10 tests mask 0x04 in byte 1.
    /// </summary>
    protected static bool GroupContains(Group group, int handle)
    {
        if (group == null)
        {
            throw new ArgumentNullException(nameof(group));
        }

        return (group.DataSet[handle / 8] & (byte)(1 << (handle % 8))) != 0;
    }

    /// <summary>
    /// Accepts 0 through Range inclusive; with Range 30000, a value of 30000 passes and 30001 or -1
    /// throws ArgumentOutOfRangeException. Every limit setter, file-level ones included, checks
    /// against the global Range before changing anything.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void CheckSortingLimitRange(int limit)
    {
        if(limit < 0 || limit > this.Config.UnitsInfo.Range)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), $"Limit: {limit} must be in range: <0; {this.Config.UnitsInfo.Range}> grams!");
        }
    }

    /// <summary>
    /// Marks the configuration dirty only after the action returns; if the action throws, the flag
    /// keeps its previous value.
    /// </summary>
    private void DirtyConfigurationAction(Action action)
    {
        action.Invoke();

        this.IsConfigDirty = true;
    }

    public Version GetFirmwareVersion()
    {
        return this.Config.FirmwareVersion;
    }

    public Version GetHardwareVersion()
    {
        return this.Config.HardwareVersion;
    }

    public string GetScaleName()
    {
        return this.Config.ScaleName;
    }

    public void SetScaleName(string name)
    {
        this.DirtyConfigurationAction(() => this.Config.ScaleName = name);
    }

    /// <summary>
    /// An all-zero 4-byte password is what IsPasswordInUse reports as not in use.
    /// </summary>
    public void ClearPassword()
    {
        this.DirtyConfigurationAction(() =>
        {
            byte[] password = new byte[4];
            Array.Clear(password, 0, 4);
            this.Config.SetPassword(password);
        });
    }

    /// <summary>
    /// Only the first byte decides; an empty array also counts as not in use, because
    /// FirstOrDefault yields 0.
    /// </summary>
    public bool IsPasswordInUse()
    {
        return this.Config.GetPassword().FirstOrDefault() != 0;
    }

    public byte[] GetPassword()
    {
        return this.Config.GetPassword();
    }

    /// <summary>
    /// Exactly 4 bytes are accepted; null or any other length throws before the configuration is
    /// touched.
    /// </summary>
    public void SetPassword(byte[] password)
    {
        if (password == null)
        {
            throw new ArgumentNullException(nameof(password));
        }

        if (password.Length != 4)
        {
            throw new ArgumentOutOfRangeException($"Password has incorrect length. Expected is: {4}, actual is: {password.Length}");
        }

        this.DirtyConfigurationAction(() => this.Config.SetPassword(password));
    }

    // Service menu 6.2.

    public Country GetCountry()
    {
        return this.Config.LocaleInfo.Country;
    }

    /// <summary>
    /// The locale, unit, sound, display, printer and timeout setters below share one pattern: write
    /// the Config field inside DirtyConfigurationAction, so SaveDevice writes the block.
    /// </summary>
    public void SetCountry(Country country)
    {
        this.DirtyConfigurationAction(() => this.Config.LocaleInfo.Country = country);
    }

    public Language GetLanguage()
    {
        return this.Config.LocaleInfo.Language;
    }

    public void SetLanguage(Language language)
    {
        this.DirtyConfigurationAction(() => this.Config.LocaleInfo.Language = language);
    }

    public CodePage GetCodePage()
    {
        return this.Config.LocaleInfo.CodePage;
    }

    public void SetCodePage(CodePage codePage)
    {
        this.DirtyConfigurationAction(() => this.Config.LocaleInfo.CodePage = codePage);
    }

    public DateFormat GetDeviceDateFormat()
    {
        return this.Config.LocaleInfo.DateFormat;
    }

    public void SetDeviceDateFormat(DateFormat format)
    {
        this.DirtyConfigurationAction(() => this.Config.LocaleInfo.DateFormat = format);
    }

    public Char GetDateSeparator1()
    {
        return this.Config.LocaleInfo.DateSeparator1;
    }

    public void SetDateSeparator1(char separator)
    {
        this.DirtyConfigurationAction(() => this.Config.LocaleInfo.DateSeparator1 = separator);
    }

    public Char GetDateSeparator2()
    {
        return this.Config.LocaleInfo.DateSeparator2;
    }

    public void SetDateSeparator2(char separator)
    {
        this.DirtyConfigurationAction(() => this.Config.LocaleInfo.DateSeparator2 = separator);
    }

    public TimeFormat GetDeviceTimeFormat()
    {
        return this.Config.LocaleInfo.TimeFormat;
    }

    public void SetDeviceTimeFormat(TimeFormat format)
    {
        this.DirtyConfigurationAction(() => this.Config.LocaleInfo.TimeFormat = format);
    }

    public Char GetTimeSeparator()
    {
        return this.Config.LocaleInfo.TimeSeparator;
    }

    public void SetTimeSeparator(char separator)
    {
        this.DirtyConfigurationAction(() => this.Config.LocaleInfo.TimeSeparator = separator);
    }

    public DstType GetDaylightSavingType()
    {
        return this.Config.LocaleInfo.DstType;
    }

    public void SetDaylightSavingType(DstType dstType)
    {
        this.DirtyConfigurationAction(() => this.Config.LocaleInfo.DstType = dstType);
    }

    public Syvilin.Bat.Common.Units.WeightUnits GetWeighingUnits()
    {
        return this.Config.UnitsInfo.Units;
    }

    public void SetWeighingUnits(Syvilin.Bat.Common.Units.WeightUnits units)
    {
        this.DirtyConfigurationAction(() => this.Config.UnitsInfo.Units = units);
    }

    /// <summary>
    /// Top only when Range equals the top value for the unit: 50000 for kilograms and grams, 99999
    /// for pounds. For example, grams with Range 30000 give Standard; any other unit always gives
    /// Standard.
    /// </summary>
    public WeighingCapacity GetWeighingCapacity()
    {
        switch (this.Config.UnitsInfo.Units)
        {
            case Syvilin.Bat.Common.Units.WeightUnits.Kilogram:
                if (this.Config.UnitsInfo.Range == 50000)
                {
                    return WeighingCapacity.Top;
                }

                break;
            case Syvilin.Bat.Common.Units.WeightUnits.Gram:
                if (this.Config.UnitsInfo.Range == 50000)
                {
                    return WeighingCapacity.Top;
                }

                break;
            case Syvilin.Bat.Common.Units.WeightUnits.Pound:
                if (this.Config.UnitsInfo.Range == 99999)
                {
                    return WeighingCapacity.Top;
                }

                break;

            default:
                return WeighingCapacity.Standard;
        }

        return WeighingCapacity.Standard;
    }

    /// <summary>
    /// Sets Range by unit: kilograms and grams get 50000 or 30000, pounds get 99999 or 60000. For
    /// any other unit, Range is unchanged but the configuration is still marked dirty. It reads the
    /// current units, so units should be set first, and the new Range also bounds the limits
    /// accepted by CheckSortingLimitRange.
    /// </summary>
    public void SetWeighingCapacity(WeighingCapacity capacity)
    {
        this.DirtyConfigurationAction(() =>
        {
            switch (this.Config.UnitsInfo.Units)
            {
                case Syvilin.Bat.Common.Units.WeightUnits.Kilogram:
                    this.Config.UnitsInfo.Range = (uint)(capacity == WeighingCapacity.Top ? 50000 : 30000);
                    break;
                case Syvilin.Bat.Common.Units.WeightUnits.Gram:
                    this.Config.UnitsInfo.Range = (uint)(capacity == WeighingCapacity.Top ? 50000 : 30000);
                    break;
                case Syvilin.Bat.Common.Units.WeightUnits.Pound:
                    this.Config.UnitsInfo.Range = (uint)(capacity == WeighingCapacity.Top ? 99999 : 60000);
                    break;
            }
        });
    }

    public uint GetWeighingRange()
    {
        return this.Config.UnitsInfo.Range;
    }

    public byte GetWeighingDecimals()
    {
        return this.Config.UnitsInfo.Decimals;
    }

    public ushort GetWeighingMaxDivision()
    {
        return this.Config.UnitsInfo.MaxDivision;
    }

    public int GetWeighingDivision()
    {
        return this.Config.UnitsInfo.Division;
    }

    /// <summary>
    /// Stored as given, with no check against MaxDivision.
    /// </summary>
    public void SetWeighingDivision(int division)
    {
        this.DirtyConfigurationAction(() => this.Config.UnitsInfo.Division = division);
    }

    public BeepTone GetToneDefault()
    {
        return this.Config.Sounds.ToneDefault;
    }

    public void SetToneDefault(BeepTone tone)
    {
        this.DirtyConfigurationAction(() => this.Config.Sounds.ToneDefault = tone);
    }

    public BeepTone GetToneLight()
    {
        return this.Config.Sounds.ToneLight;
    }

    public void SetToneLight(BeepTone tone)
    {
        this.DirtyConfigurationAction(() => this.Config.Sounds.ToneLight = tone);
    }

    public BeepTone GetToneOk()
    {
        return this.Config.Sounds.ToneOk;
    }

    public void SetToneOk(BeepTone tone)
    {
        this.DirtyConfigurationAction(() => this.Config.Sounds.ToneOk = tone);
    }

    public BeepTone GetToneHeavy()
    {
        return this.Config.Sounds.ToneHeavy;
    }

    public void SetToneHeavy(BeepTone tone)
    {
        this.DirtyConfigurationAction(() => this.Config.Sounds.ToneHeavy = tone);
    }

    public BeepTone GetToneKeyboard()
    {
        return this.Config.Sounds.ToneKeyboard;
    }

    public void SetToneKeyboard(BeepTone tone)
    {
        this.DirtyConfigurationAction(() => this.Config.Sounds.ToneKeyboard = tone);
    }

    public bool GetEnableSpecialSounds()
    {
        return this.Config.Sounds.EnableSpecial;
    }

    public void SetEnableSpecialSounds(bool enable)
    {
        this.DirtyConfigurationAction(() => this.Config.Sounds.EnableSpecial = enable);
    }

    public byte GetVolumeSaving()
    {
        return this.Config.Sounds.VolumeSaving;
    }

    public void SetVolumeSaving(byte volume)
    {
        this.DirtyConfigurationAction(() => this.Config.Sounds.VolumeSaving = volume);
    }

    public byte GetVolumeKeyboard()
    {
        return this.Config.Sounds.VolumeKeyboard;
    }

    public void SetVolumeKeyboard(byte volume)
    {
        this.DirtyConfigurationAction(() => this.Config.Sounds.VolumeKeyboard = volume);
    }

    public DisplayMode GetDisplayMode()
    {
        return this.Config.Display.DisplayMode;
    }

    public void SetDisplayMode(DisplayMode mode)
    {
        this.DirtyConfigurationAction(() => this.Config.Display.DisplayMode = mode);
    }

    public byte GetDisplayContrast()
    {
        return this.Config.Display.DisplayContrast;
    }

    public void SetDisplayContrast(byte contrast)
    {
        this.DirtyConfigurationAction(() => this.Config.Display.DisplayContrast = contrast);
    }

    public BacklightMode GetBacklightMode()
    {
        return this.Config.Display.BacklightMode;
    }

    public void SetBacklightMode(BacklightMode mode)
    {
        this.DirtyConfigurationAction(() => this.Config.Display.BacklightMode = mode);
    }

    public byte GetBacklightIntensity()
    {
        return this.Config.Display.BacklightIntensity;
    }

    public void SetBacklightIntensity(byte intensity)
    {
        this.DirtyConfigurationAction(() => this.Config.Display.BacklightIntensity = intensity);
    }

    public ushort GetBacklightDuration()
    {
        return this.Config.Display.BacklightDuration;
    }

    public void SetBacklightDuration(ushort duration)
    {
        this.DirtyConfigurationAction(() => this.Config.Display.BacklightDuration = duration);
    }

    public byte GetPrinterPaperWidth()
    {
        return this.Config.Printer.PaperWidth;
    }

    public void SetPrinterPaperWidth(byte width)
    {
        this.DirtyConfigurationAction(() => this.Config.Printer.PaperWidth = width);
    }

    public ComPortSettings GetPrinterCommunicationFormat()
    {
        return this.Config.Printer.CommunicationFormat;
    }

    public void SetPrinterCommunicationFormat(ComPortSettings format)
    {
        this.DirtyConfigurationAction(() => this.Config.Printer.CommunicationFormat = format);
    }

    public ushort GetPrinterCommunicationSpeed()
    {
        return this.Config.Printer.CommunicationSpeed;
    }

    public void SetPrinterCommunicationSpeed(ushort speed)
    {
        this.DirtyConfigurationAction(() => this.Config.Printer.CommunicationSpeed = speed);
    }

    public ushort GetKeyboardTimeout()
    {
        return this.Config.KeyboardTimeout;
    }

    public void SetKeyboardTimeout(ushort timeout)
    {
        this.DirtyConfigurationAction(() => this.Config.KeyboardTimeout = timeout);
    }

    public ushort GetPowerOffTimeout()
    {
        return this.Config.PowerOffTimeout;
    }

    public void SetPowerOffTimeout(ushort timeout)
    {
        this.DirtyConfigurationAction(() => this.Config.PowerOffTimeout = timeout);
    }

    public bool GetEnableFileParameters()
    {
        return this.Config.EnableFileParameters;
    }

    public void SetEnableFileParameters(bool enable)
    {
        this.DirtyConfigurationAction(() => this.Config.EnableFileParameters = enable);
    }

    /// <summary>
    /// The weighing settings below change the global weighing section, which FileCreate and
    /// CreateDefaultFile copy from; files that already exist keep their own copy.
    /// </summary>
    public bool GetEnableMoreBirds()
    {
        return this.Config.Weighing.EnableMoreBirds;
    }

    public void SetEnableMoreBirds(bool enable)
    {
        this.DirtyConfigurationAction(() => this.Config.Weighing.EnableMoreBirds = enable);
    }

    public ushort GetNumberOfBirds()
    {
        return this.Config.Weighing.NumberOfBirds;
    }

    public void SetNumberOfBirds(ushort numberOfBirds)
    {
        this.DirtyConfigurationAction(() => this.Config.Weighing.NumberOfBirds = numberOfBirds);
    }

    /// <summary>
    /// Sorting is reached through the concrete weighing type; any other type throws
    /// NotSupportedException.
    /// </summary>
    public SortingMode GetWeightSortingMode()
    {
        SortingMode result;

        switch (this.Config.Weighing)
        {
            case Weighing74 weighing74:
                result = weighing74.Sorting.Mode;
                break;

            case Weighing80 weighing80:
                result = weighing80.Sorting.Mode;
                break;

            default:
                throw new NotSupportedException($"Unsupported weighing type!");
        }

        return result;
    }

    /// <summary>
    /// The type switch runs before DirtyConfigurationAction, so an unsupported type throws without
    /// marking the configuration dirty.
    /// </summary>
    public void SetWeightSortingMode(SortingMode mode)
    {
        switch (this.Config.Weighing)
        {
            case Weighing74 weighing74:
                this.DirtyConfigurationAction(() => weighing74.Sorting.Mode = mode);
                break;

            case Weighing80 weighing80:
                this.DirtyConfigurationAction(() => weighing80.Sorting.Mode = mode);
                break;

            default:
                throw new NotSupportedException($"Unsupported weighing type!");
        }
    }

    public SavingMode GetSavingMode()
    {
        return this.Config.Weighing.Saving.Mode;
    }

    public void SetSavingMode(SavingMode mode)
    {
        this.DirtyConfigurationAction(() => this.Config.Weighing.Saving.Mode = mode);
    }

    public byte GetFilter()
    {
        return this.Config.Weighing.Saving.Filter;
    }

    public void SetFilter(byte filter)
    {
        this.DirtyConfigurationAction(() => this.Config.Weighing.Saving.Filter = filter);
    }

    public byte GetStabilisationTime()
    {
        return this.Config.Weighing.Saving.StabilisationTime;
    }

    public void SetStabilisationTime(byte stabilisationTime)
    {
        this.DirtyConfigurationAction(() => this.Config.Weighing.Saving.StabilisationTime = stabilisationTime);
    }

    public int GetMinimumWeight()
    {
        return this.Config.Weighing.Saving.MinimumWeight;
    }

    public void SetMinimumWeight(int weight)
    {
        this.DirtyConfigurationAction(() => this.Config.Weighing.Saving.MinimumWeight = weight);
    }

    public ushort GetStabilisationRange()
    {
        return this.Config.Weighing.Saving.StabilisationRange;
    }

    public void SetStabilisationRange(ushort range)
    {
        this.DirtyConfigurationAction(() => this.Config.Weighing.Saving.StabilisationRange = range);
    }

    public int GetLowLimit()
    {
        int result;

    switch (this.Config.Weighing)
        {
            case Weighing74 weighing74:
                result = weighing74.Sorting.LowLimit;
                break;

            case Weighing80 weighing80:
                result = weighing80.Sorting.LowLimit;
                break;

            default:
                throw new NotSupportedException($"Unsupported weighing type!");
        }

        return result;
    }

    /// <summary>
    /// The range check comes first, then the type dispatch; either one throws before anything is
    /// changed.
    /// </summary>
    public void SetLowLimit(int limit)
    {
        this.CheckSortingLimitRange(limit);

        switch(this.Config.Weighing)
        {
            case Weighing74 weighing74:
                this.DirtyConfigurationAction(() => weighing74.Sorting.LowLimit = limit);
                break;

            case Weighing80 weighing80:
                this.DirtyConfigurationAction(() => weighing80.Sorting.LowLimit = limit);
                break;

            default:
                throw new NotSupportedException($"Unsupported weighing type!");
        }
    }

    public int GetHighLimit()
    {
        int result;

        switch (this.Config.Weighing)
        {
            case Weighing74 weighing74:
                result = weighing74.Sorting.HighLimit;
                break;

            case Weighing80 weighing80:
                result = weighing80.Sorting.HighLimit;
                break;

            default:
                throw new NotSupportedException($"Unsupported weighing type!");
        }

        return result;
    }

    public void SetHighLimit(int limit)
    {
        this.CheckSortingLimitRange(limit);

        switch (this.Config.Weighing)
        {
            case Weighing74 weighing74:
                this.DirtyConfigurationAction(() => weighing74.Sorting.HighLimit = limit);
                break;

            case Weighing80 weighing80:
                this.DirtyConfigurationAction(() => weighing80.Sorting.HighLimit = limit);
                break;

            default:
                throw new NotSupportedException($"Unsupported weighing type!");
        }
    }

    /// <summary>
    /// Fixed limit returned to callers; SetCategoryName stores names as given.
    /// </summary>
    public int GetMaximumCategoryNameSize()
    {
        return 15;
    }

    public char[] GetCategoryNamePermittedCharacters()
    {
        return Syvilin.Bat.Common.Constants.PermittedInputLeters;
    }

    /// <summary>
    /// 16 entries, the same bound used by the loops in DeleteAllCategories and
    /// DeleteAllFleshingScores.
    /// </summary>
    public int GetMaximumCategoriesCount()
    {
        return 16;
    }

    /// <summary>
    /// Categories exist only in Weighing80. For other configs the as-cast yields null and
    /// NotSupportedException is thrown, and the index goes straight to the Categories indexer.
    /// </summary>
    public int GetCategoryLowLimit(int categoryIndex)
    {
        var weighing80 = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");
        return weighing80.Sorting.Categories[categoryIndex].LowLimit;
    }

    /// <summary>
    /// The limit is checked before the version, so an out-of-range value throws
    /// ArgumentOutOfRangeException even on 7.x firmware.
    /// </summary>
    public void SetCategoryLowLimit(int categoryIndex, int lowLimit)
    {
        this.CheckSortingLimitRange(lowLimit);

        var weighing = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");
        this.DirtyConfigurationAction(() => weighing.Sorting.Categories[categoryIndex].LowLimit = lowLimit);
    }

    public int GetCategoryHighLimit(int categoryIndex)
    {
        var weighing80 = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");
        return weighing80.Sorting.Categories[categoryIndex].HighLimit;
    }

    public void SetCategoryHighLimit(int categoryIndex, int highLimit)
    {
        this.CheckSortingLimitRange(highLimit);

        var weighing = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");
        this.DirtyConfigurationAction(() => weighing.Sorting.Categories[categoryIndex].HighLimit = highLimit);
    }

    public string GetCategoryName(int categoryIndex)
    {
        var weighing80 = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");
        return weighing80.Sorting.Categories[categoryIndex].Name;
    }

    public void SetCategoryName(int categoryIndex, string name)
    {
        var weighing = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");
        this.DirtyConfigurationAction(() => weighing.Sorting.Categories[categoryIndex].Name = name);
    }

    /// <summary>
    /// Clears categories 1 through 15 only; category 0 keeps its limits and name.
    /// </summary>
    public void DeleteAllCategories()
    {
        var weighing = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");

        this.DirtyConfigurationAction(
            () =>
            {
                for (var i = 1; i < 16; i++)
                {
                    weighing.Sorting.Categories[i].LowLimit = 0;
                    weighing.Sorting.Categories[i].HighLimit = 0;
                    weighing.Sorting.Categories[i].Name = string.Empty;
                }
            });
    }

    public int GetMaximumFleshingScoreNameSize()
    {
        return 15;
    }

    public char[] GetFleshingScoreNamePermittedCharacters()
    {
        return Syvilin.Bat.Common.Constants.PermittedInputLeters;
    }

    public int GetMaximumFleshingScoresCount()
    {
        return 16;
    }

    public string GetFleshingScoreName(int fleshingScoreIndex)
    {
        var weighing80 = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Fleshing score is supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");
        return weighing80.Sorting.FleshingScores[fleshingScoreIndex].Name;
    }

    public void SetFleshingScoreName(int fleshingScoreIndex, string name)
    {
        var weighing = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Fleshing score is supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");
        this.DirtyConfigurationAction(() => weighing.Sorting.FleshingScores[fleshingScoreIndex].Name = name);
    }

    /// <summary>
    /// Unlike categories, all 16 fleshing score names are cleared, starting at index 0.
    /// </summary>
    public void DeleteAllFleshingScores()
    {
        var weighing = this.Config.Weighing as Weighing80 ?? throw new NotSupportedException($"Fleshing score is supported from version of FW 8.0, you have: {this.Config.FirmwareVersion}");
        this.DirtyConfigurationAction(
            () =>
            {
                for (var i = 0; i < 16; i++)
                {
                    weighing.Sorting.FleshingScores[i].Name = string.Empty;
                }
            });
    }

    // Service Bat.1

    public DateTime GetExceptionTimestamp()
    {
        // Reflects the last LoadCrashInfo or ParseEep; the getters below read the same stored
        // records.
        return this.ExceptionInfo.TimeStamp;
    }

    public uint GetExceptionAddress()
    {
        return this.ExceptionInfo.Address;
    }

    public ushort GetExceptionType()
    {
        return this.ExceptionInfo.Type;
    }

    public ushort GetExceptionStatus()
    {
        return this.ExceptionInfo.Status;
    }

    public DateTime GetWatchDogTimestamp()
    {
        return this.WatchdogInfo.TimeStamp;
    }

    public uint GetWatchDogStatus()
    {
        return this.WatchdogInfo.Status;
    }


    /// <summary>
    /// Loads the model from a raw image instead of the device, in a fixed order. CleanDevice runs
    /// first, then ParseEep sets the configuration needed for record sizes. The image is stored
    /// next, and LoadFiles reads it last. The image must reach at least 0x30C0, or the Span
    /// constructors in ParseEep throw.
    /// </summary>
    public bool DeviceByEeprom(byte[] buffer)
    {
        this.CleanDevice();
        this.ParseEep(buffer);
        this.eeprom = buffer;

        return this.LoadFiles();
    }

    public int GetEepromSize()
    {
        // 128 KB
        return 0x020000;
    }

    public int GetLogoAddress()
    {
        return 0x0800;
    }

    public int GetLogoSize()
    {
        return 9600;
    }

    // Private methods

    private void ParseEep(byte[] buffer)
    {
        // Also raises IsConfigDirty.
        this.Config = this.LoadConfiguration(buffer);

        var serialInfoBuffer = new Span<byte>(buffer, serialInfoOffset, 0x18);
        this.SerialInfo = SerialInfo.Parse(serialInfoBuffer);

        // A block that fails validation for this firmware is replaced with SerialInfo.Empty rather
        // than rejected.
        if (!this.SerialInfo.IsValid(this.Config.FirmwareVersion))
        {
            this.SerialInfo = SerialInfo.Empty;
        }

        var exceptionInfoBuffer = new Span<byte>(buffer, exceptionInfoOffset, 0x0C);
        this.ExceptionInfo = ExceptionInfo.Parse(exceptionInfoBuffer);

        var watchdoginfoDataBffer = new Span<byte>(buffer, watchdogInfoDataOffset, 0x08);
        this.WatchdogInfo = WatchdogInfo.Parse(watchdoginfoDataBffer);
    }

    /// <summary>
    /// Builds a reader over the stored image and walks its directory the same way LoadDevice walks
    /// the device's. Samples are always read, and passing the reader sends every load helper down
    /// its image path. Entries other than class 0x01 or 0x02 end the load with false.
    /// </summary>
    private bool LoadFiles()
    {
        // Throws ArgumentNullException if no image was stored; DeviceByEeprom stores one just
        // before calling this.
        var usbFs = new Operation(this.eeprom ?? throw new ArgumentNullException(nameof(this.eeprom)));
        usbFs.FsInit();

        // Find files
        usbFs.FdSetClass(0xFF);
        // FdCount and FdFindBegin are called after FdSetClass and before the loop;
        // GetNextDirectory then yields one entry per iteration.
        var filesCount = usbFs.FdCount();
        usbFs.FdFindBegin();
        var weighingSize = this.GetWeighingSize();
        var groupSize = 25;

        // Iterate files
        for (var i = 0; i < filesCount; i++)
        {
            var item = usbFs.GetNextDirectory();

            // Product file
            if (item.Class == 0x01)
            {
                var file = new FileEntry { Info = item };
                // FilesCount is the index this file will take once it is added.
                if (!this.LoadFileData(ref file, weighingSize, this.FilesCount, true, usbFs))
                {
                    return false;
                }

                this.Files.Add(file);
            }

            // Group file
            else if (item.Class == 0x02)
            {
                var group = new GroupEntry { Info = item };

                if (!this.LoadGroupData(ref group, groupSize, usbFs))
                {
                    return false;
                }

                this.Groups.Add(group);
            }
            else
            {
                return false;
            }
        }

        // An image with any entries leaves the file system dirty, so a later SaveDevice formats
        // the device and writes these files and groups to it.
        this.IsFilesystemDirty = filesCount > 0;

        // Mirror members
        this.LoadFileInfoTogroups();

        return true;
    }

    /// <summary>
    /// Same pattern as DirtyConfigurationAction, for edits stored in device files rather than in
    /// the configuration block.
    /// </summary>
    private void DirtyFilesystemAction(Action action)
    {
        action.Invoke();

        this.IsFilesystemDirty = true;
    }

    // Data files configuration

    public int GetFilesCount()
    {
        return this.FilesCount;
    }

    public void FilesDeleteAll()
    {
        this.DirtyFilesystemAction(() => this.FilesDelete());
    }

    /// <summary>
    /// Adds a data file with its creation time and a private clone of the global weighing config,
    /// not marked current. Returns its index, which is the last position in Files.
    /// </summary>
    public int FileCreate()
    {
        this.DirtyFilesystemAction(() => this.Files.Add(new FileEntry
        {
            Info = new ()
            {
                Class = 0x01,
                Info = new ()
                {
                    Created = DateTime.Now,
                },
            },
            Config = this.Config.Weighing.DeepClone(),
        }));

        return this.FilesCount - 1;
    }

    public string GetFileName(int index)
    {
        return this.Files[index].Info.Info.Name;
    }

    public void SetFileName(int index, string name)
    {
        this.DirtyFilesystemAction(()=>this.Files[index].Info.Info.Name = name);
    }

    public string GetFileNote(int index)
    {
        return this.Files[index].Info.Info.Note;
    }

    public void SetFileNote(int index, string note)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Info.Info.Note = note);
    }

    public DateTime GetFileCreation(int index)
    {
        return this.Files[index].Info.Info.Created;
    }

    /// <summary>
    /// Size recorded in the directory entry when the file was loaded; edits made here do not update
    /// it.
    /// </summary>
    public int GetFileRawSize(int index)
    {
        return this.Files[index].Info.Info.FileSize;
    }

    public bool IsCurrentFile(int index)
    {
        return this.Files[index].Current;
    }

    /// <summary>
    /// Leaves exactly one file current. An index out of range throws inside the action after every
    /// flag has already been cleared, and the dirty flag is not set.
    /// </summary>
    public void SetCurrentFile(int index)
    {
        this.DirtyFilesystemAction(() =>
        {
            foreach (var file in this.Files)
            {
                file.Current = false;
            }

            this.Files[index].Current = true;
        });
    }

    /// <summary>
    /// File-level settings change that file's own weighing config and mark the file system dirty,
    /// not the configuration, because they are stored in the file.
    /// </summary>
    public bool GetFileEnableMoreBirds(int index)
    {
        return this.Files[index].Config.EnableMoreBirds;
    }

    public void SetFileEnableMoreBirds(int index, bool enable)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Config.EnableMoreBirds = enable);
    }

    public ushort GetFileNumberOfBirds(int index)
    {
        return this.Files[index].Config.NumberOfBirds;
    }

    public void SetFileNumberOfBirds(int index, ushort numberOfBirds)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Config.NumberOfBirds = numberOfBirds);
    }

    /// <summary>
    /// Dispatches on the file's own config type, which can differ from the global one for files
    /// loaded from the device.
    /// </summary>
    public SortingMode GetFileWeightSortingMode(int index)
    {
        SortingMode result;

        switch (this.Files[index].Config)
        {
            case Weighing80 weighing80:
                result = weighing80.Sorting.Mode;
                break;

            case Weighing74 weighing74:
                result = weighing74.Sorting.Mode;
                break;

            default:
                throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
        }

        return result;
    }

    public void SetFileWeightSortingMode(int index, SortingMode mode)
    {
        switch (this.Files[index].Config)
        {
            case Weighing80 weighing80:
                this.DirtyFilesystemAction(() => weighing80.Sorting.Mode = mode);
                break;

            case Weighing74 weighing74:
                this.DirtyFilesystemAction(() => weighing74.Sorting.Mode = mode);
                break;

            default:
                throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
        }
    }

    public int GetFileLowLimit(int index)
    {
        int result;

        switch (this.Files[index].Config)
        {
            case Weighing80 weighing80:
                result = weighing80.Sorting.LowLimit;
                break;

            case Weighing74 weighing74:
                result = weighing74.Sorting.LowLimit;
                break;

            default:
                throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
        }

        return result;
    }

    /// <summary>
    /// Checked against the global configuration's Range, not against anything stored in the file.
    /// </summary>
    public void SetFileLowLimit(int index, int lowLimit)
    {
        this.CheckSortingLimitRange(lowLimit);

        switch (this.Files[index].Config)
        {
            case Weighing80 weighing80:
                this.DirtyFilesystemAction(() => weighing80.Sorting.LowLimit = lowLimit);
                break;

            case Weighing74 weighing74:
                this.DirtyFilesystemAction(() => weighing74.Sorting.LowLimit = lowLimit);
                break;

            default:
                throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
        }
    }

    public int GetFileHighLimit(int index)
    {
        int result;

        switch (this.Files[index].Config)
        {
            case Weighing80 weighing80:
                result = weighing80.Sorting.HighLimit;
                break;

            case Weighing74 weighing74:
                result = weighing74.Sorting.HighLimit;
                break;

            default:
                throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
        }

        return result;
    }

    public void SetFileHighLimit(int index, int highLimit)
    {
        this.CheckSortingLimitRange(highLimit);

        switch (this.Files[index].Config)
        {
            case Weighing80 weighing80:
                this.DirtyFilesystemAction(() => weighing80.Sorting.HighLimit = highLimit);
                break;

            case Weighing74 weighing74:
                this.DirtyFilesystemAction(() => weighing74.Sorting.HighLimit = highLimit);
                break;

            default:
                throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
        }
    }

    public SavingMode GetFileSavingMode(int index)
    {
        return this.Files[index].Config.Saving.Mode;
    }

    public void SetFileSavingMode(int index, SavingMode mode)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Config.Saving.Mode = mode);
    }

    public byte GetFileFilter(int index)
    {
        return this.Files[index].Config.Saving.Filter;
    }

    public void SetFileFilter(int index, byte filter)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Config.Saving.Filter = filter);
    }

    public byte GetFileStabilisationTime(int index)
    {
        return this.Files[index].Config.Saving.StabilisationTime;
    }

    public void SetFileStabilisationTime(int index, byte stabilisationTime)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Config.Saving.StabilisationTime = stabilisationTime);
    }

    public int GetFileMinimumWeight(int index)
    {
        return this.Files[index].Config.Saving.MinimumWeight;
    }

    public void SetFileMinimumWeight(int index, int weight)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Config.Saving.MinimumWeight = weight);
    }

    public ushort GetFileStabilisationRange(int index)
    {
        return this.Files[index].Config.Saving.StabilisationRange;
    }

    public void SetFileStabilisationRange(int index, ushort range)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Config.Saving.StabilisationRange = range);
    }

    /// <summary>
    /// Zero for files loaded with readSamples false, even when the device file holds samples.
    /// </summary>
    public int GetFileSamplesCount(int index)
    {
        return this.Files[index].SamplesCount;
    }

    public void FileClearSamples(int index)
    {
        this.DirtyFilesystemAction(() => this.ClearSamples(index));
    }

    /// <summary>
    /// ClearSamples runs before AllocSamples, so an index past the end throws there rather than
    /// being skipped by AllocSamples's own check. The file ends up with samplesCount default
    /// records.
    /// </summary>
    public void FileAllocSamples(int index, int samplesCount)
    {
        this.DirtyFilesystemAction(() =>
        {
            this.ClearSamples(index);
            this.AllocSamples(index, samplesCount);
        });
    }

    public DateTime GetSampleTimestamp(int index, int sampleIndex)
    {
        return this.Files[index].Samples[sampleIndex].TimeStamp;
    }

    public void SetSampleTimestamp(int index, int sampleIndex, DateTime timeStamp)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Samples[sampleIndex].TimeStamp = timeStamp);
    }

    /// <summary>
    /// For devices set to pounds this value is in grams, because loading converted it; SaveFile
    /// converts it back.
    /// </summary>
    public double GetSampleWeight(int index, int sampleIndex)
    {
        return this.Files[index].Samples[sampleIndex].Weight;
    }

    /// <summary>
    /// Stored as given; on a pound device it has to be in grams to round-trip correctly through
    /// SaveFile.
    /// </summary>
    public void SetSampleWeight(int index, int sampleIndex, double weight)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Samples[sampleIndex].Weight = weight);
    }

    public SampleDesignation GetSampleFlag(int index, int sampleIndex)
    {
        return this.Files[index].Samples[sampleIndex].Flag;
    }

    public void SetSampleFlag(int index, int sampleIndex, SampleDesignation flag)
    {
        this.DirtyFilesystemAction(() => this.Files[index].Samples[sampleIndex].Flag = flag);
    }

    // Data groups configuration

    public int GetGroupsCount()
    {
        return this.GroupsCount;
    }

    public void GroupsDeleteAll()
    {
        this.DirtyFilesystemAction(() => this.GroupsDelete());
    }

    /// <summary>
    /// New group with an empty Group record and its creation time; its index, the last in Groups,
    /// is returned.
    /// </summary>
    public int GroupCreate()
    {
        this.DirtyFilesystemAction(() => this.Groups.Add(new GroupEntry
        {
            Info = new ()
            {
                Class = 0x02,
                Info = new ()
                {
                    Created = DateTime.Now,
                },
            },
            Group = new (),
        }));

        return this.GroupsCount - 1;
    }

    public string GetGroupName(int index)
    {
        return this.Groups[index].Info.Info.Name;
    }

    public void SetGroupName(int index, string name)
    {
        this.DirtyFilesystemAction(() => this.Groups[index].Info.Info.Name = name);
    }

    public string GetGroupNote(int index)
    {
        return this.Groups[index].Info.Info.Note;
    }

    public void SetGroupNote(int index, string note)
    {
        this.DirtyFilesystemAction(() => this.Groups[index].Info.Info.Note = note);
    }

    public DateTime GetGroupCreation(int index)
    {
        return this.Groups[index].Info.Info.Created;
    }

    public int GetGroupFilesCount(int index)
    {
        return this.Groups[index].FilesCount;
    }

    /// <summary>
    /// Only the FileIndex list is cleared; SaveGroup rebuilds the bitset from it during SaveDevice.
    /// </summary>
    public void GroupClearFiles(int index)
    {
        this.DirtyFilesystemAction(() =>
        {
            this.Groups[index].FilesCount = 0;
            Array.Clear(this.Groups[index].FileIndex, 0, this.Groups[index].FileIndex.Length);
        });
    }

    public int GetGroupFile(int index, int fileIndex)
    {
        return this.Groups[index].FileIndex[fileIndex];
    }

    /// <summary>
    /// Appends at FilesCount with no duplicate or range check, narrowing the index to a byte. A
    /// duplicate entry only sets the same bit again at save.
    /// </summary>
    public void AddGroupFile(int index, int fileIndex)
    {
        this.DirtyFilesystemAction(() =>
        {
            this.Groups[index].FileIndex[this.Groups[index].FilesCount] = (byte)fileIndex;
            this.Groups[index].FilesCount++;
        });
    }

    /// <summary>
    /// The file-level category and fleshing-score getters below throw NotSupportedException for
    /// files whose config is not Weighing80.
    /// </summary>
    public int GetFileCategoryLowLimit(int fileIndex, int categoryIndex)
    {
        var weighing80 = this.Files[fileIndex].Config as Weighing80;
        if (weighing80 != null)
        {
            return weighing80.Sorting.Categories[categoryIndex].LowLimit;
        }

        throw new NotSupportedException($"Cannot get Categories. File at index: {fileIndex} has no weighing version 8.0");
    }

    public int GetFileCategoryHighLimit(int fileIndex, int categoryIndex)
    {
        var weighing80 = this.Files[fileIndex].Config as Weighing80;
        if (weighing80 != null)
        {
            return weighing80.Sorting.Categories[categoryIndex].HighLimit;
        }

        throw new NotSupportedException($"Cannot get Categories. File at index: {fileIndex} has no weighing version 8.0");
    }

    /// <summary>
    /// The range check runs before the type check, so an out-of-range limit throws
    /// ArgumentOutOfRangeException even for a 7.x file.
    /// </summary>
    public void SetFileCategoryLowLimit(int fileIndex, int categoryIndex, int lowLimit)
    {
        this.CheckSortingLimitRange(lowLimit);

        var weighing = this.Files[fileIndex].Config as Weighing80;
        if (weighing == null)
        {
            throw new NotSupportedException($"Cannot set Categories. File at index: {fileIndex} has no weighing version 8.0");
        }

        this.DirtyFilesystemAction(() => weighing.Sorting.Categories[categoryIndex].LowLimit = lowLimit);
    }

    public void SetFileCategoryHighLimit(int fileIndex, int categoryIndex, int highLimit)
    {
        this.CheckSortingLimitRange(highLimit);

        var weighing = this.Files[fileIndex].Config as Weighing80;
        if (weighing == null)
        {
            throw new NotSupportedException($"Cannot set Categories. File at index: {fileIndex} has no weighing version 8.0");
        }

        this.DirtyFilesystemAction(() => weighing.Sorting.Categories[categoryIndex].HighLimit = highLimit);
    }

    public string GetFileCategoryName(int fileIndex, int categoryIndex)
    {
        var weighing80 = this.Files[fileIndex].Config as Weighing80;
        if (weighing80 != null)
        {
            return weighing80.Sorting.Categories[categoryIndex].Name;
        }

        throw new NotSupportedException($"Cannot get Categories. File at index: {fileIndex} has no weighing version 8.0");
    }

    public void SetFileCategoryName(int fileIndex, int categoryIndex, string name)
    {
        var weighing = this.Files[fileIndex].Config as Weighing80;
        if (weighing == null)
        {
            throw new NotSupportedException($"Cannot set Categories. File at index: {fileIndex} has no weighing version 8.0");
        }

        this.DirtyFilesystemAction(() => weighing.Sorting.Categories[categoryIndex].Name = name);
    }

    /// <summary>
    /// Clears categories 1 through 15 in every file. The first non-8.0 file throws from inside the
    /// action, which leaves earlier files already cleared and the dirty flag unset.
    /// </summary>
    public void DeleteAllFilesCategories()
    {
        this.DirtyFilesystemAction(() =>
        {
            foreach (var entry in this.Files)
            {
                var weighing80 = entry.Config as Weighing80 ?? throw new NotSupportedException($"Categories are supported from version of FW 8.0");
                for (var i = 1; i < 16; i++)
                {
                    weighing80.Sorting.Categories[i].LowLimit = 0;
                    weighing80.Sorting.Categories[i].HighLimit = 0;
                    weighing80.Sorting.Categories[i].Name = string.Empty;
                }
            }
        });
    }

    public string GetFileFleshingScoreName(int fileIndex, int fleshingScoreIndex)
    {
        var weighing80 = this.Files[fileIndex].Config as Weighing80;
        if (weighing80 != null)
        {
            return weighing80.Sorting.FleshingScores[fleshingScoreIndex].Name;
        }

        throw new NotSupportedException($"Cannot get Fleshing Score. File at index: {fileIndex} has no weighing version 8.0");
    }

    public void SetFileFleshingScoreName(int fileIndex, int fleshingScoreIndex, string name)
    {
        var weighing = this.Files[fileIndex].Config as Weighing80;
        if (weighing == null)
        {
            throw new NotSupportedException($"Cannot set Fleshing Score. File at index: {fileIndex} has no weighing version 8.0");
        }

        this.DirtyFilesystemAction(() => weighing.Sorting.FleshingScores[fleshingScoreIndex].Name = name);
    }

    /// <summary>
    /// Clears all 16 names in every file; a non-8.0 file throws partway through, as in
    /// DeleteAllFilesCategories.
    /// </summary>
    public void DeleteAllFilesFleshingScores()
    {
        this.DirtyFilesystemAction(() =>
        {
            foreach (var entry in this.Files)
            {
                var weighing80 = entry.Config as Weighing80 ?? throw new NotSupportedException($"Fleshing score is supported from version of FW 8.0");
                for (var i = 0; i < 16; i++)
                {
                    weighing80.Sorting.FleshingScores[i].Name = string.Empty;
                }
            }
        });
    }

    /// <summary>
    /// Statistic parameters belong to the global configuration, so their setters mark IsConfigDirty
    /// rather than the file system.
    /// </summary>
    public byte GetUniformityRange()
    {
        return this.Config.StatisticParameters.UniformityRange;
    }

    public void SetUniformityRange(byte range)
    {
        this.DirtyConfigurationAction(() => this.Config.StatisticParameters.UniformityRange = range);
    }
    public HistogramMode GetHistogramMode()
    {
        return this.Config.StatisticParameters.Histogram.Mode;
    }

    public void SetHistogramMode(HistogramMode mode)
    {
        this.DirtyConfigurationAction(() => this.Config.StatisticParameters.Histogram.Mode = mode);
    }

    public byte GetHistogramRange()
    {
        return this.Config.StatisticParameters.Histogram.Range;
    }

    public void SetHistogramRange(byte range)
    {
        this.DirtyConfigurationAction(() => this.Config.StatisticParameters.Histogram.Range = range);
    }

    public int GetHistogramStep()
    {
        return this.Config.StatisticParameters.Histogram.Step;
    }

    public void SetHistogramStep(int histogramStep)
    {
        this.DirtyConfigurationAction(() => this.Config.StatisticParameters.Histogram.Step = histogramStep);
    }
}
