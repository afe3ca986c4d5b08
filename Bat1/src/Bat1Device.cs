/*
 * Keeps an in-memory model of a scale: its configuration, its weighing files (class SDB) and its
 * file groups (class GRP). It moves that model to and from the device. Data comes in either over
 * the connection through the inherited directory, file and EEPROM calls (LoadDevice), or from a
 * raw EEPROM image walked with Operation (DeviceByEeprom). The public getters and setters edit
 * only the model, and each setter raises IsConfigDirty or IsFilesystemDirty. SaveDevice then
 * reformats and rewrites the files and groups when the filesystem is dirty, and writes the
 * checksummed configuration block when the configuration is dirty. The firmware version in Config
 * selects the 8.0 or 7.4/7.3 layout of the configuration and of each file's weighing header, and
 * pound sample weights are held in grams between load and save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Bat1.Config;
using Bat1.Connection;
using Bat1.Definition;
using Bat1.Diagnostic;
using Bat1.Exceptions;
using Bat1.Filesystem;
using Bat1.Properties;
using Bat1.Utils;
using Bat1.Whitelabeling;
using SpanDex;
using Syvilin.Bat.Common;
using Syvilin.Bat.Common.Units;
using Syvilin.Bat.Common.Units.Conversion;

namespace Bat1
{
	/// <summary>
	/// Config is null after construction and is first set by NewDevice, LoadDevice, DeviceByEeprom
	/// or Dispose, all of which go through CleanDevice or a parse. Nearly every member reads
	/// Config, so one of those must run first.
	/// </summary>
	public class Bat1Device : BatDevice, IBat1RwAction, IBat1Eeprom, IBat1Configuration, IBat1Statistics, IBat1Diagnostic, IBat1Filesystem
	{
		/// <summary>
		/// Set by every configuration setter through DirtyConfigurationAction and by loading an
		/// EEPROM image. It is cleared by CleanDevice, and SaveDevice reads it to decide whether
		/// the configuration block is written.
		/// </summary>
		public bool IsConfigDirty { get; internal set; }
		/// <summary>
		/// Set by every file, sample and group edit through DirtyFilesystemAction. When set,
		/// SaveDevice formats the device filesystem and writes every entry of Files and Groups
		/// again.
		/// </summary>
		public bool IsFilesystemDirty { get; internal set; }

		/// <summary>
		/// Indices into this list are what groups store and what the public file methods take, so
		/// removing or reordering entries changes which file a group refers to.
		/// </summary>
		public List<FileEntry> Files { get; private set; } = new List<FileEntry>();

		/// <summary>
		/// Each entry keeps both a membership bitset keyed by file handle (Group) and a list of
		/// indices into Files. LoadGroup builds the index list from the bitset, and SaveGroup
		/// rebuilds the bitset from the index list.
		/// </summary>
		public List<GroupEntry> Groups { get; private set; } = new List<GroupEntry>();

		public ConfigBase Config { get; private set; }
		public SerialInfo SerialInfo { get; private set; }
		public ExceptionInfo ExceptionInfo { get; private set; }
		public WatchdogInfo WatchdogInfo { get; private set; }

		private int FilesCount => Files.Count;
		private int GroupsCount => Groups.Count;

		/// <summary>
		/// Byte address in the EEPROM where the configuration block begins. It is used both for
		/// device reads and writes and for slicing an EEPROM image.
		/// </summary>
		private const int configurationOffset = 0x2D90;
		private const int serialInfoOffset = 0x3094;
		/// <summary>
		/// The serial, exception and watchdog blocks lie back to back, each starting where the
		/// previous block's Size ends.
		/// </summary>
		private const int exceptionInfoOffset = serialInfoOffset + SerialInfo.Size;
		private const int watchdogInfoDataOffset = exceptionInfoOffset + ExceptionInfo.Size;

		/// <summary>
		/// Pound samples are stored raw as thousandths of a pound. For example, a raw 2500 is
		/// divided to 2.5 lb before conversion to grams, and multiplied back on save.
		/// </summary>
		private const double weightMultiplierCorrection = 1000.0;

		/// <summary>
		/// Raw EEPROM image kept by DeviceByEeprom so LoadFiles can build an Operation over it.
		/// CleanDevice drops it again.
		/// </summary>
		private byte[] eeprom;

		public Bat1Device(IPacketAdapter adapter) : base(adapter)
		{
		}

		#region other functions

		/// <summary>
		/// The new file starts with the name Constants.Bat1DefaultFile, is marked current, and
		/// takes its weighing settings from Config.Weighing through DeepClone.
		/// </summary>
		private FileEntry CreateDefaultFile()
		{
			return new FileEntry
			{
				Info = new UsbDirectoryItem { Class = (ushort)ClassType.SDB, Info = new DirectoryInfo { Created = DateTime.Now, Name = Constants.Bat1DefaultFile } },
				Config = Config.Weighing.DeepClone(),
				Current = true
			};
		}

		private void CleanDevice()
		{
			// Both lists are emptied in place rather than replaced, because the properties have
			// private setters and callers may hold the list instances.
			FilesDelete();
			GroupsDelete();

			IsConfigDirty = false;
			IsFilesystemDirty = false;

			// A default 8.0 configuration replaces whatever was loaded. From here on, the version
			// checks in GetWeighingSize and SerializeConfiguration take the 8.0 branch until a
			// device or image is loaded.
			Config = Config80.CreateDefaultConfig();
			eeprom = null;
		}
		/// <summary>
		/// Resets to the default configuration and leaves exactly one file, which is current. Both
		/// dirty flags stay false, so SaveDevice writes nothing until something is edited.
		/// </summary>
		public void NewDevice()
		{
			CleanDevice();
			Files.Add(CreateDefaultFile());
		}
		#endregion

		#region configuration functions

		/// <summary>
		/// Only 8.0 and 7.4/7.3 are accepted. A version such as 7.2 or 8.1 throws
		/// NotSupportedException instead of returning a size.
		/// </summary>
		private static int GetConfigurationSize(Version firmwareVersion)
		{
			if (firmwareVersion.Major == 8 && firmwareVersion.Minor == 0)
				return Config80.Size;

			if (firmwareVersion.Major == 7 && (firmwareVersion.Minor == 4 || firmwareVersion.Minor == 3))
			{
				return Config74.Size;
			}

			throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, Resources.FwNotSupported, firmwareVersion));
		}

		/// <summary>
		/// Asks the device for its firmware version, then reads exactly the configuration size for
		/// that version from configurationOffset and parses it. Either failed read returns false
		/// and leaves Config unchanged, while an unsupported version throws from
		/// GetConfigurationSize.
		/// </summary>
		public bool LoadConfiguration()
		{
			if (!GetDeviceVersion(out var firmwareVersion))
			{
				return false;
			}

			var cfgSize = GetConfigurationSize(firmwareVersion);
			if (!ReadEeprom(configurationOffset, out var data, cfgSize))
			{
				return false;
			}

			Config = ConfigBase.Parse(data);
			return true;
		}

		/// <summary>
		/// Starts with Dispose(), whose override below runs CleanDevice, so the lists and flags are
		/// empty before directory items are appended. On a false return the lists keep whatever was
		/// loaded before the failure.
		/// </summary>
		public bool LoadDevice(bool readSamples)
		{
			Dispose();

			if (!LoadConfiguration())
				return false;

			// The weighing header size depends on the firmware version of the configuration just
			// loaded, so it must be taken after LoadConfiguration.
			var weighingSize = GetWeighingSize();

			if (!DirectoryBegin(out var directoryItemsCount))
			{
				return false;
			}

			int groupSize = Group.Size;

			for (var i = 0; i < directoryItemsCount; i++)
			{
				if (!DirectoryNext(out var item))
					return false;

				if (item.Class == (ushort)ClassType.SDB)
				{
					var file = new FileEntry { Info = item };
					// FilesCount is the index this file will get once it is added. AllocSamples
					// returns at once for that index because the file is not yet in Files, so the
					// samples come from LoadSamples instead.
					if (!LoadFileData(ref file, weighingSize, FilesCount, readSamples))
						return false;

					Files.Add(file);
				}
				else if (item.Class == (ushort)ClassType.GRP)
				{
					GroupEntry group = new GroupEntry { Info = item };

					// A group whose data fails to load is skipped and the load goes on, whereas a
					// failed file ends the whole load with false.
					if (LoadGroupData(ref group, groupSize, null))
						Groups.Add(group);
				}
				else
				{
					// A directory item that is neither a file nor a group stops the load and
					// reports failure.
					return false;
				}
			}

			// Group index lists are resolved against file handles, so this has to run after every
			// file is in Files.
			LoadFileInfoTogroups();
			return true;
		}

		/// <summary>
		/// The serializer is chosen once from the type of the global weighing configuration and
		/// then applied to each file's own Config during SaveFiles.
		/// </summary>
		private Func<WeighingBase, byte[]> GetWeighingConfigSerializer()
		{
			if (Config.Weighing is Weighing74)
				return o => Weighing74.Serialize(o as Weighing74);

			if (Config.Weighing is Weighing80)
				return o => Weighing80.Serialize(o as Weighing80);

			throw new ArgumentOutOfRangeException($"Unsupported version of weighing configuration: {Config.Weighing.GetType()}");
		}

		/// <summary>
		/// The filesystem is written first because SaveFile stores the handles the device assigns.
		/// The loop that follows compares the first current file's new handle with Config.LastFile
		/// and marks the configuration dirty when they differ, so the configuration write that
		/// follows records the current file. If no file is current, LastFile is left as it was.
		/// </summary>
		public bool SaveDevice()
		{
			if (IsFilesystemDirty)
			{
				if (!FormatFilesystem())
					return false;

				if (!SaveFiles())
					return false;
			}

			for (var i = 0; i < FilesCount; i++)
			{
				if (Files[i].Current)
				{
					if (Config.LastFile == Files[i].Info.Handle)
						break;

					// Handles are narrowed to a byte here, so LastFile holds only the low eight
					// bits of the handle.
					Config.LastFile = (byte)Files[i].Info.Handle;
					IsConfigDirty = true;
					break;
				}
			}

			if (IsConfigDirty)
			{
				if (!SaveConfiguration())
					return false;
				// Runs after a successful configuration write. Its result is not checked, and
				// SaveDevice still returns true.
				ReloadConfiguration();
			}
			return true;
		}

		/// <summary>
		/// Files are written before groups because SaveFileGroup rebuilds each group's bitset from
		/// the handles that SaveFile has just assigned. Any failure stops at that entry and returns
		/// false, leaving later entries unwritten.
		/// </summary>
		private bool SaveFiles()
		{
			var weighingSize = GetWeighingSize();
			Func<WeighingBase, byte[]> weighingConfigSerializer = GetWeighingConfigSerializer();

			for (var i = 0; i < FilesCount; i++)
			{
				if (!SaveFile(i, weighingConfigSerializer, weighingSize))
					return false;
			}

			for (var i = 0; i < GroupsCount; i++)
			{
				if (!SaveFileGroup(i))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Each file is written as a weighing header of weighingSize bytes followed by all samples
		/// in one buffer of SamplesCount times SdbRecord.Size. For example, 3 samples make a buffer
		/// of 3 × SdbRecord.Size bytes. Every failure path closes the file before returning false.
		/// </summary>
		private bool SaveFile(int fileIndex, Func<WeighingBase, byte[]> weighingConfigSerializer, int weighingSize)
		{
			if (!FileCreate(Files[fileIndex].Info.Info.Name, Files[fileIndex].Info.Info.Note, (ushort)ClassType.SDB, out int fileHandle))
			{
				FileClose();
				return false;
			}

			if (!FileWrite(weighingConfigSerializer(Files[fileIndex].Config), weighingSize))
			{
				FileClose();
				return false;
			}

			var samplesCount = Files[fileIndex].SamplesCount;
			if (samplesCount > 0)
			{
				var sampleSize = SdbRecord.Size;
				var bufferSize = samplesCount * sampleSize;
				var writer = new SpanWriter(bufferSize);
				foreach (var sample in Files[fileIndex].GetSamples())
				{
					// Pound samples are held in grams, so they are written back as the scale's raw pounds.
					var weight = sample.Weight;
					if (Config.UnitsInfo.Units == WeightUnits.lb)
						sample.Weight = ConvertWeight.Convert(weight, WeightUnits.g, WeightUnits.lb) * weightMultiplierCorrection;
					SdbRecord.Write(sample, ref writer);
					// Restoring the gram value keeps the in-memory sample in grams, so a later
					// save or read does not convert it a second time.
					sample.Weight = weight;
				}

				if (!FileWrite(writer.ToArray(), bufferSize))
				{
					FileClose();
					return false;
				}
			}

			FileClose();
			// The handle returned by FileCreate replaces the old one in memory, so later group
			// saves and the LastFile check use the new handle.
			Files[fileIndex].Info.Handle = (ushort)fileHandle;
			return true;
		}

		private bool SaveFileGroup(int groupIndex)
		{
			// Rebuilding the bitset first means the written group reflects the current file index
			// list and the handles just assigned by SaveFile.
			SaveGroup(groupIndex);

			if (!FileCreate(Groups[groupIndex].Info.Info.Name, Groups[groupIndex].Info.Info.Note, (ushort)ClassType.GRP, out int fileHandle))
			{
				FileClose();
				return false;
			}

			var groupSize = Group.Size;
			var group = Group.Serialize(Groups[groupIndex].Group);

			if (!FileWrite(@group, groupSize))
			{
				FileClose();
				return false;
			}

			FileClose();
			Groups[groupIndex].Info.Handle = (ushort)fileHandle;
			return true;
		}

		/// <summary>
		/// The serialized configuration is padded first and the checksum is then written into the
		/// last two bytes of the padded buffer. The checksum therefore sits at the end of the
		/// padding, not right after the data, and the whole padded buffer is written from
		/// configurationOffset.
		/// </summary>
		private bool SaveConfiguration()
		{
			var configData = AddSpareToConfiguration(SerializeConfiguration());

			var cs = CalculateConfigurationCrc(configData);
			AddCheckSum(ref configData, cs);

			return WriteEeprom(configurationOffset, configData, configData.Length);
		}

		/// <summary>
		/// Stores the checksum little-endian in the final two bytes. For example, 0x1234 becomes
		/// 0x34 followed by 0x12.
		/// </summary>
		private static void AddCheckSum(ref byte[] configSpare, ushort checkSum)
		{
			const int checkSumSize = sizeof(ushort);

			var csData = new byte[]
			{
				(byte)(checkSum & 0xFF),
				(byte)(checkSum >> 8)
			};

			Array.Copy(csData, 0, configSpare, configSpare.Length - checkSumSize, checkSumSize);
		}

		/// <summary>
		/// Pads so that data plus the two checksum bytes fill a whole number of 0x100-byte blocks.
		/// For 300 bytes: (300 + 2) % 256 = 46, spare = 210, total = 512. When data plus two is
		/// already a multiple of 256 (for example 254 bytes), the spare is a full 256 and the total
		/// grows to 512.
		/// </summary>
		private static byte[] AddSpareToConfiguration(byte[] configurationData)
		{
			var configDataLen = configurationData.Length;
			var cfgSpareBufLen = 0x100 - (configDataLen + 2) % 0x100;
			var res = new byte[configDataLen + 2 + cfgSpareBufLen];
			Array.Clear(res, 0, res.Length);
			Array.Copy(configurationData, 0, res, 0, configDataLen);

			return res;
		}

		/// <summary>
		/// Uses the same version rule as GetConfigurationSize and casts Config to the matching
		/// concrete type. A Config of the other type would throw InvalidCastException from the
		/// cast.
		/// </summary>
		private byte[] SerializeConfiguration()
		{
			SpanWriter rawConfig;
			if (Config.FirmwareVersion.Major == 8 && Config.FirmwareVersion.Minor == 0)
			{
				rawConfig = new SpanWriter(Config80.Size);
				Config80.Write((Config80)Config, ref rawConfig);
			}
			else if (Config.FirmwareVersion.Major == 7 && (Config.FirmwareVersion.Minor == 4 || Config.FirmwareVersion.Minor == 3))
			{
				rawConfig = new SpanWriter(Config74.Size);
				Config74.Write((Config74)Config, ref rawConfig);
			}
			else
			{
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, Resources.FwNotSupported, Config.FirmwareVersion));
			}

			return rawConfig.ToArray();
		}

		#endregion configuration functions

		#region samples functions

		/// <summary>
		/// Counts on-device usage by summing the file sizes of SDB directory items only; groups are
		/// not counted. The result is in thousandths of FilesystemCapacity and truncated by integer
		/// division, so a total of a quarter of the capacity gives 250.
		/// </summary>
		public bool LoadEstimation(ref int promile)
		{
			const int estimatedCurrentSize = FSConstants.FilesystemCapacity;

			int size = 0;

			if (!DirectoryBegin(out var directoryItemsCount))
			{
				return false;
			}

			for (var i = 0; i < directoryItemsCount; i++)
			{
				if (!DirectoryNext(out var item))
					return false;

				if (item.Class == (ushort)ClassType.SDB)
				{
					size += item.Info.FileSize;
				}
			}

			promile = size * 1000 / estimatedCurrentSize;
			return true;
		}

		/// <summary>
		/// Estimates the space the in-memory files would take, without contacting the device:
		/// SamplesCount times SdbRecord.Size plus one weighing header per file. For example, files
		/// with 10 and 0 samples give 10 × SdbRecord.Size + 2 × weighingSize; groups are not
		/// counted.
		/// </summary>
		public void SaveEstimation(ref int promile)
		{
			var sampleSize = SdbRecord.Size;

			const int estimatedCurrentSize = FSConstants.FilesystemCapacity;
			var weighingSize = GetWeighingSize();

			var size = 0;
			for (var i = 0; i < FilesCount; i++)
			{
				size += Files[i].SamplesCount * sampleSize + weighingSize;
			}

			promile = size * 1000 / estimatedCurrentSize;
		}

		/// <summary>
		/// Reads the exception block and then the watchdog block from the EEPROM. If the first read
		/// fails neither property changes; if only the second read fails, ExceptionInfo is already
		/// updated.
		/// </summary>
		public bool LoadCrashInfo()
		{
			if (!ReadEeprom(exceptionInfoOffset, out var excBuf, ExceptionInfo.Size))
				return false;
			ExceptionInfo = ExceptionInfo.Parse(excBuf);

			if (!ReadEeprom(watchdogInfoDataOffset, out var watchdogBuf, WatchdogInfo.Size))
				return false;

			WatchdogInfo = WatchdogInfo.Parse(watchdogBuf);
			return true;
		}

		#endregion samples functions

		#region file actions

		private void FilesDelete()
		{
			Files.Clear();
		}

		private void GroupsDelete()
		{
			Groups.Clear();
		}

		/// <summary>
		/// An index past the end is ignored. Otherwise the file gets samplesCount new, separate
		/// SdbRecord objects, since Select creates one object per element, and SamplesCount is set
		/// to match.
		/// </summary>
		private void AllocSamples(int fileIndex, int samplesCount)
		{
			if (fileIndex >= FilesCount)
				return;

			ClearSamples(fileIndex);
			var file = Files[fileIndex];
			file.SetSamples(Enumerable.Repeat(0, samplesCount).Select(s => new SdbRecord()).ToArray());
			file.SamplesCount = samplesCount;
		}

		private void ClearSamples(int fileIndex)
		{
			var file = Files[fileIndex];
			file.SetSamples(Array.Empty<SdbRecord>());
			file.SamplesCount = 0;
		}

		/// <summary>
		/// LoadGroup appends to each group's existing index list, so this is meant to run once
		/// right after groups are loaded.
		/// </summary>
		private void LoadFileInfoTogroups()
		{
			for (var i = 0; i < GroupsCount; i++)
			{
				LoadGroup(i);
			}
		}

		/// <summary>
		/// The EEPROM-image path closes through the Operation instance, while the connection path
		/// closes the device file.
		/// </summary>
		private void CloseFile(Operation fsUtil)
		{
			if (fsUtil != null)
			{
				fsUtil.FsClose();
				return;
			}

			FileClose();
		}

		/// <summary>
		/// The stored file size must equal Group.Size exactly, otherwise the group is rejected
		/// after closing. An empty buffer from a loader also means failure, and the loader has
		/// already closed in that case.
		/// </summary>
		private bool LoadGroupData(ref GroupEntry group, int groupSize, Operation fsUtil)
		{
			if (group.Info == null)
				throw new ArgumentException($"Parameter: {group} is not initialized");

			if (group.Info.Info.FileSize != groupSize)
			{
				CloseFile(fsUtil);
				return false;
			}

			byte[] groupBuffer = fsUtil != null ? LoadGroupFromData(group.Info.Handle, groupSize, fsUtil) : LoadGroupFromScale(group.Info.Handle, groupSize);
			if (groupBuffer == null || groupBuffer.Length == 0)
				return false;

			group.Group = Group.Parse(groupBuffer);
			CloseFile(fsUtil);
			return true;
		}

		private static byte[] LoadGroupFromData(ushort groupHandle, int groupSize, Operation fsUtil)
		{
			// The handle is narrowed to a byte for the image filesystem. A failed read closes the
			// file and returns an empty array, which LoadGroupData treats as failure.
			fsUtil.FsOpen((byte)groupHandle, true);
			var res = new byte[groupSize];
			if (!fsUtil.FsRead(ref res, groupSize))
			{
				fsUtil.FsClose();
				return Array.Empty<byte>();
			}
			return res;
		}

		/// <summary>
		/// Opens and reads the group over the connection. Either failure closes the device file and
		/// returns an empty array.
		/// </summary>
		private byte[] LoadGroupFromScale(ushort groupHandle, int groupSize)
		{
			if (!FileOpen(groupHandle))
			{
				FileClose();
				return Array.Empty<byte>();
			}

			if (!FileRead(out var res, groupSize))
			{
				FileClose();
				return Array.Empty<byte>();
			}

			return res;
		}

		/// <summary>
		/// A file of size zero gets no samples and a DeepClone of the global weighing settings, and
		/// nothing is opened, so there is nothing to close. Otherwise the size minus the header
		/// must be a whole number of records. For example, weighingSize + 3 × SdbRecord.Size gives
		/// 3 samples. A negative remainder throws ArgumentException, and a partial record throws
		/// CorruptedFilesystemException.
		/// </summary>
		private bool LoadFileData(ref FileEntry file, int weighingSize, int fileIndex, bool readSamples, Operation fsUtil = null)
		{
			if (file.Info == null)
				throw new ArgumentException($"Parameter: {file} is not initialized");

			var dataSize = file.Info.Info.FileSize;

			if (dataSize == 0)
			{
				file.SamplesCount = 0;
				file.Current = file.Info.Handle == Config.LastFile;
				file.Config = Config.Weighing.DeepClone();
				return true;
			}

			dataSize -= weighingSize;
			if (dataSize < 0)
				throw new ArgumentException($"Wrong file configuration size");

			const int sampleSize = SdbRecord.Size;

			if (dataSize % sampleSize != 0)
				throw new CorruptedFilesystemException("Wrong file size");

			var samples = dataSize / sampleSize;
			// With readSamples false the header is still read, but SamplesCount stays 0 and no
			// sample bytes are fetched. The raw size remains available through GetFileRawSize.
			if (!readSamples)
				samples = 0;

			file.SamplesCount = samples;
			file.Current = file.Info.Handle == Config.LastFile;

			AllocSamples(fileIndex, samples);

			// This opens the file and reads the header. The file is left open so that LoadSamples
			// continues reading right after the header, and the file is closed only at the end of
			// this method.
			if (!LoadWeighingConfiguration(file.Info.Handle, out var weighing, weighingSize, fsUtil))
				return false;

			file.Config = weighing;

			if (samples > 0)
			{
				if (!LoadSamples(out var fileSamples, samples, fsUtil))
					return false;

				file.SetSamples(fileSamples);
			}

			CloseFile(fsUtil);
			return true;
		}

		/// <summary>
		/// The header layout is chosen by buffer length: exactly Weighing80.Size bytes parse as
		/// 8.0, and any other length as 7.4. Because weighingSize comes from GetWeighingSize, the
		/// firmware version decides which layout is used.
		/// </summary>
		private bool LoadWeighingConfiguration(ushort fileHandle, out WeighingBase weighing, int weighingSize, Operation fsUtil)
		{
			weighing = null;

			byte[] buffer = fsUtil != null ? LoadWeighingConfigurationFromData(fileHandle, weighingSize, fsUtil) : LoadWeighingConfigurationFromScale(fileHandle, weighingSize);
			if (buffer == null || buffer.Length == 0)
				return false;

			var reader = new SpanReader(buffer);
			weighing = buffer.Length != Weighing80.Size ? (WeighingBase)Weighing74.Read(ref reader) : Weighing80.Read(ref reader);
			return true;
		}

		/// <summary>
		/// The FsOpen result is not checked, and only a failed FsRead is reported, as an empty
		/// array after closing.
		/// </summary>
		private static byte[] LoadWeighingConfigurationFromData(ushort fileHandle, int weighingSize, Operation fsUtil)
		{
			var weighingData = new byte[weighingSize];
			fsUtil.FsOpen((byte)fileHandle, true);

			if (!fsUtil.FsRead(ref weighingData, weighingSize))
			{
				fsUtil.FsClose();
				return Array.Empty<byte>();
			}
			return weighingData;
		}

		/// <summary>
		/// Opens the file over the connection and reads its header. The file stays open on success
		/// so that the sample bytes can be read next.
		/// </summary>
		private byte[] LoadWeighingConfigurationFromScale(ushort fileHandle, int weighingSize)
		{
			if (!FileOpen(fileHandle))
			{
				FileClose();
				return Array.Empty<byte>();
			}

			if (!FileRead(out var weighingData, weighingSize))
			{
				FileClose();
				return Array.Empty<byte>();
			}

			return weighingData;
		}

		/// <summary>
		/// Reads samplesCount records from the current position of the already open file, parses
		/// them, then converts pound weights to grams through CheckUnits.
		/// </summary>
		private bool LoadSamples(out SdbRecord[] samples, int samplesCount, Operation fsUtil)
		{
			samples = null;

			const int sampleSize = SdbRecord.Size;

			int samplesSize = sampleSize * samplesCount;

			byte[] samplesBuf = fsUtil != null ? LoadSamplesFromData(samplesSize, fsUtil) : LoadSamplesFromScale(samplesSize);
			if (samplesBuf == null || samplesBuf.Length == 0)
				return false;

			samples = SdbRecord.Parse(samplesBuf, samplesCount);
			CheckUnits(ref samples);
			return true;
		}

		/// <summary>
		/// Applies only when the configured units are pounds: each raw value is divided by
		/// weightMultiplierCorrection and converted from pounds to grams. This is the inverse of
		/// the conversion in SaveFile.
		/// </summary>
		private void CheckUnits(ref SdbRecord[] samples)
		{
			if (Config.UnitsInfo.Units != WeightUnits.lb)
				return;

			foreach (var sample in samples)
				sample.Weight = ConvertWeight.Convert(sample.Weight / weightMultiplierCorrection, WeightUnits.lb, WeightUnits.g);
		}

		private static byte[] LoadSamplesFromData(int samplesSize, Operation fsUtil)
		{
			var samplesBuf = new byte[samplesSize];
			if (!fsUtil.FsRead(ref samplesBuf, samplesSize))
			{
				fsUtil.FsClose();
				return Array.Empty<byte>();
			}

			return samplesBuf;
		}

		private byte[] LoadSamplesFromScale(int samplesSize)
		{
			if (!FileRead(out var samplesBuf, samplesSize))
			{
				FileClose();
				return Array.Empty<byte>();
			}

			return samplesBuf;
		}

		private ConfigBase LoadConfiguration(ReadOnlySpan<byte> buffer)
		{
			// Always slices Config80.Size bytes at configurationOffset, whatever the firmware, and
			// leaves ConfigBase.Parse to work out the version. The image must extend past
			// configurationOffset + Config80.Size.
			var configData = buffer.Slice(configurationOffset, Config80.Size);
			var config = ConfigBase.Parse(configData);
			// DeviceByEeprom clears the flag in CleanDevice before parsing, so this leaves it set
			// and the next SaveDevice writes the image's configuration to the device.
			IsConfigDirty = true; // no reset first time reconnect!
			return config;
		}

		// ReSharper disable once CyclomaticComplexity
		private int GetWeighingSize()
		{
			// Same version rule as GetConfigurationSize, applied to the loaded Config. The result
			// is the byte length of the weighing header at the start of every file.
			if (Config.FirmwareVersion.Major == 8 && Config.FirmwareVersion.Minor == 0)
			{
				return Weighing80.Size;
			}

			if (Config.FirmwareVersion.Major == 7 && (Config.FirmwareVersion.Minor == 4 || Config.FirmwareVersion.Minor == 3))
				return Weighing74.Size;

			throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, Resources.FwNotSupported, Config.FirmwareVersion));
		}

		/// <summary>
		/// Sums every byte except the last two, the checksum slot, into a ushort that wraps past
		/// 65535, then inverts the bits. For bytes 01 02 plus the slot, the sum is 3 and the result
		/// is 0xFFFC. An array of two bytes or fewer sums nothing and gives 0xFFFF.
		/// </summary>
		protected static ushort CalculateConfigurationCrc(byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			ushort cs = 0;
			for (var i = 0; i < data?.Length - 2; i++)
			{
				cs += data[i];
			}

			return (ushort)~cs;
		}

		/// <summary>
		/// Walks Files in order and appends the index of each file whose handle has its bit set in
		/// the group's bitset. For example, with file handles 3 and 9 and only bit 9 set, index 1
		/// is appended.
		/// </summary>
		protected void LoadGroup(int groupIndex)
		{
			var group = Groups[groupIndex];

			for (byte i = 0; i < FilesCount; i++)
			{
				if (GroupContains(group.Group, Files[i].Info.Handle))
				{
					group.SetFileIndex(group.FilesCount, i);
					group.FilesCount++;
				}
			}
		}

		protected void SaveGroup(int groupIndex)
		{
			var group = Groups[groupIndex];
			// The bitset is rebuilt from the file list, so bits of old handles and removed files go.
			group.Group.SetDataSet(new byte[Group.Size]);

			// These are indices into Files, not handles, so each one is turned into its file's
			// current handle before its bit is set.
			byte[] fileIndex = group.GetFileIndex();
			for (var i = 0; i < group.FilesCount; i++)
			{
				GroupAdd(group.Group, Files[fileIndex[i]].Info.Handle);
			}
		}

		/// <summary>
		/// Sets bit handle % 8 of byte handle / 8 and keeps the other bits. For example, handle 10
		/// ORs 0x04 into byte 1.
		/// </summary>
		protected static void GroupAdd(Group group, int handle)
		{
			if (group == null)
				throw new ArgumentNullException(nameof(group));

			var bitmask = handle / 8; // how many times 8 bit item is launched 256 bit
			byte fileSet = group.GetDataSet()[bitmask];
			group.SetDataSet(bitmask, (byte)(fileSet | 1 << handle % 8));
		}

		/// <summary>
		/// Uses the same byte and bit mapping as GroupAdd. A handle at or beyond eight times the
		/// bitset length throws IndexOutOfRangeException.
		/// </summary>
		protected static bool GroupContains(Group group, int handle)
		{
			if (group == null)
				throw new ArgumentNullException(nameof(group));

			return (group.GetDataSet()[handle / 8] & (1 << (handle % 8))) != 0;
		}

		/// <summary>
		/// Accepts 0 through Config.UnitsInfo.Range inclusive. With a range of 30000, for example,
		/// 30000 passes and 30001 throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void CheckSortingLimitRange(int limit)
		{
			if (limit < 0 || limit > Config.UnitsInfo.Range)
				throw new ArgumentOutOfRangeException(nameof(limit), $"Limit: {limit} must be in range: <0; {Config.UnitsInfo.Range}> grams!");
		}
		#endregion file actions

		#region device methods

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// CleanDevice leaves a fresh default configuration rather than null, so members
				// that read Config still work after disposal.
				CleanDevice();
			}
			base.Dispose(disposing);
		}

		#endregion

		#region dirty helper

		/// <summary>
		/// Calls action and sets dirty flag
		/// </summary>
		/// <param name="action">Action to perform on <see cref="ConfigBase"/></param>
		private void DirtyConfigurationAction(Action action)
		{
			// The flag is raised only after the action returns, so a setter that throws leaves
			// IsConfigDirty as it was.
			action();
			IsConfigDirty = true;
		}

		#endregion

		/*****************************
		 * 
		 *  c o n f i g u r a t i o n
		 * 
		 *****************************/
		#region configuration

		public Version GetFirmwareVersion()
		{
			// The configuration getters below read only the in-memory Config, and each setter
			// changes it and marks it dirty. Nothing reaches the device until SaveDevice.
			return Config.FirmwareVersion;
		}
		public Version GetHardwareVersion()
		{
			return Config.HardwareVersion;
		}
		public string GetScaleName()
		{
			return Config.ScaleName;
		}
		public void SetScaleName(string name)
		{
			DirtyConfigurationAction(() => Config.ScaleName = name);
		}
		public void ClearPassword()
		{
			// Writes four zero bytes as the password. IsPasswordInUse reads that as no password.
			DirtyConfigurationAction(() =>
			{
				const int size = sizeof(uint);
				var pass = new byte[size];
				Array.Clear(pass, 0, size);
				Config.SetPassword(pass);
			});
		}
		public bool IsPasswordInUse()
		{
			// Only the first byte is examined, so a password whose first byte is zero counts as
			// not in use. An empty array also returns false.
			return Config.GetPassword().FirstOrDefault() != 0;
		}
		public byte[] GetPassword()
		{
			return Config.GetPassword();
		}

		/// <summary>
		/// The password must be exactly four bytes. null throws ArgumentNullException and any other
		/// length throws ArgumentOutOfRangeException, both before the flag is set.
		/// </summary>
		public void SetPassword(byte[] password)
		{
			if (password == null)
				throw new ArgumentNullException(nameof(password));

			const int size = sizeof(uint);

			if (password.Length != size)
				throw new ArgumentOutOfRangeException($"Password has incorrect length. Expected is: {size}, actual is: {password.Length}");

			DirtyConfigurationAction(() => Config.SetPassword(password));
		}

		public Country GetCountry()
		{
			return Config.LocaleInfo.Country;
		}
		public void SetCountry(Country country)
		{
			DirtyConfigurationAction(() => Config.LocaleInfo.Country = country);
		}
		public Language GetLanguage()
		{
			return Config.LocaleInfo.Language;
		}
		public void SetLanguage(Language language)
		{
			DirtyConfigurationAction(() => Config.LocaleInfo.Language = language);
		}
		public CodePage GetCodePage()
		{
			return Config.LocaleInfo.CodePage;
		}
		public void SetCodePage(CodePage codePage)
		{
			DirtyConfigurationAction(() => Config.LocaleInfo.CodePage = codePage);
		}

		public DateFormat GetDeviceDateFormat()
		{
			return Config.LocaleInfo.DateFormat;
		}

		public void SetDeviceDateFormat(DateFormat format)
		{
			DirtyConfigurationAction(() => Config.LocaleInfo.DateFormat = format);
		}

		public char GetDateSeparator1()
		{
			return Config.LocaleInfo.DateSeparator1;
		}
		public void SetDateSeparator1(char separator)
		{
			DirtyConfigurationAction(() => Config.LocaleInfo.DateSeparator1 = separator);
		}
		public char GetDateSeparator2()
		{
			return Config.LocaleInfo.DateSeparator2;
		}
		public void SetDateSeparator2(char separator)
		{
			DirtyConfigurationAction(() => Config.LocaleInfo.DateSeparator2 = separator);
		}

		public TimeFormat GetDeviceTimeFormat()
		{
			return Config.LocaleInfo.TimeFormat;
		}

		public void SetDeviceTimeFormat(TimeFormat format)
		{
			DirtyConfigurationAction(() => Config.LocaleInfo.TimeFormat = format);
		}

		public char GetTimeSeparator()
		{
			return Config.LocaleInfo.TimeSeparator;
		}
		public void SetTimeSeparator(char separator)
		{
			DirtyConfigurationAction(() => Config.LocaleInfo.TimeSeparator = separator);
		}

		public DstType GetDaylightSavingType()
		{
			return Config.LocaleInfo.DstType;
		}
		public void SetDaylightSavingType(DstType dstType)
		{
			DirtyConfigurationAction(() => Config.LocaleInfo.DstType = dstType);
		}

		public WeightUnits GetWeighingUnits()
		{
			return Config.UnitsInfo.Units;
		}
		public void SetWeighingUnits(WeightUnits units)
		{
			// Changing units does not adjust Range. Call SetWeighingCapacity after this so that
			// Range matches the constants for the new units.
			DirtyConfigurationAction(() => Config.UnitsInfo.Units = units);
		}

		/// <summary>
		/// Reports Two only when Range equals the extended constant for the current units. Any
		/// other Range, including one that matches no constant, reports One.
		/// </summary>
		public WeighingCapacity GetWeighingCapacity()
		{
			if ((Config.UnitsInfo.Units == WeightUnits.g && Config.UnitsInfo.Range == Constants.UnitsGramExtendedRange) ||  // capacity: 50 kg
				(Config.UnitsInfo.Units == WeightUnits.kg && Config.UnitsInfo.Range == Constants.UnitsKilogramExtendedRange) ||
				(Config.UnitsInfo.Units == WeightUnits.lb && Config.UnitsInfo.Range == Constants.UnitsPoundExtendedRange))
				return WeighingCapacity.Two;

			return WeighingCapacity.One;
		}

		public void SetWeighingCapacity(WeighingCapacity capacity)
		{
			DirtyConfigurationAction(() =>
			{
				// Units not listed here leave Range unchanged, but the configuration is still
				// marked dirty.
				switch (Config.UnitsInfo.Units)
				{
					case WeightUnits.g: // 30kg or 50kg
						Config.UnitsInfo.Range = capacity == WeighingCapacity.Two ? Constants.UnitsGramExtendedRange : Constants.UnitsGramRange;
						break;
					case WeightUnits.kg: // 30kg or 50kg
						Config.UnitsInfo.Range = capacity == WeighingCapacity.Two ? Constants.UnitsKilogramExtendedRange : Constants.UnitsKilogramRange;
						break;
					case WeightUnits.lb: // 60lb or 100lb
						Config.UnitsInfo.Range = capacity == WeighingCapacity.Two ? Constants.UnitsPoundExtendedRange : Constants.UnitsPoundRange;
						break;
				}
			});
		}

		public uint GetWeighingRange()
		{
			return Config.UnitsInfo.Range;
		}

		public byte GetWeighingDecimals()
		{
			return Config.UnitsInfo.Decimals;
		}

		public ushort GetWeighingMaxDivision()
		{
			return Config.UnitsInfo.MaxDivision;
		}

		public int GetWeighingDivision()
		{
			return Config.UnitsInfo.Division;
		}

		public void SetWeighingDivision(int division)
		{
			DirtyConfigurationAction(() => Config.UnitsInfo.Division = division);
		}
		public BeepTone GetToneDefault()
		{
			return Config.Sounds.ToneDefault;
		}
		public void SetToneDefault(BeepTone tone)
		{
			DirtyConfigurationAction(() => Config.Sounds.ToneDefault = tone);
		}
		public BeepTone GetToneLight()
		{
			return Config.Sounds.ToneLight;
		}
		public void SetToneLight(BeepTone tone)
		{
			DirtyConfigurationAction(() => Config.Sounds.ToneLight = tone);
		}
		public BeepTone GetToneOk()
		{
			return Config.Sounds.ToneOk;
		}
		public void SetToneOk(BeepTone tone)
		{
			DirtyConfigurationAction(() => Config.Sounds.ToneOk = tone);
		}
		public BeepTone GetToneHeavy()
		{
			return Config.Sounds.ToneHeavy;
		}
		public void SetToneHeavy(BeepTone tone)
		{
			DirtyConfigurationAction(() => Config.Sounds.ToneHeavy = tone);
		}
		public BeepTone GetToneKeyboard()
		{
			return Config.Sounds.ToneKeyboard;
		}
		public void SetToneKeyboard(BeepTone tone)
		{
			DirtyConfigurationAction(() => Config.Sounds.ToneKeyboard = tone);
		}
		public bool GetEnableSpecialSounds()
		{
			return Config.Sounds.EnableSpecial;
		}
		public void SetEnableSpecialSounds(bool enable)
		{
			DirtyConfigurationAction(() => Config.Sounds.EnableSpecial = enable);
		}
		public byte GetVolumeSaving()
		{
			return Config.Sounds.VolumeSaving;
		}
		public void SetVolumeSaving(byte volume)
		{
			DirtyConfigurationAction(() => Config.Sounds.VolumeSaving = volume);
		}
		public byte GetVolumeKeyboard()
		{
			return Config.Sounds.VolumeKeyboard;
		}
		public void SetVolumeKeyboard(byte volume)
		{
			DirtyConfigurationAction(() => Config.Sounds.VolumeKeyboard = volume);
		}
		public DisplayMode GetDisplayMode()
		{
			return Config.Display.DisplayMode;
		}
		public void SetDisplayMode(DisplayMode mode)
		{
			DirtyConfigurationAction(() => Config.Display.DisplayMode = mode);
		}
		public byte GetDisplayContrast()
		{
			return Config.Display.DisplayContrast;
		}
		public void SetDisplayContrast(byte contrast)
		{
			DirtyConfigurationAction(() => Config.Display.DisplayContrast = contrast);
		}
		public BacklightMode GetBacklightMode()
		{
			return Config.Display.BacklightMode;
		}
		public void SetBacklightMode(BacklightMode mode)
		{
			DirtyConfigurationAction(() => Config.Display.BacklightMode = mode);
		}
		public byte GetBacklightIntensity()
		{
			return Config.Display.BacklightIntensity;
		}
		public void SetBacklightIntensity(byte intensity)
		{
			DirtyConfigurationAction(() => Config.Display.BacklightIntensity = intensity);
		}
		public ushort GetBacklightDuration()
		{
			return Config.Display.BacklightDuration;
		}
		public void SetBacklightDuration(ushort duration)
		{
			DirtyConfigurationAction(() => Config.Display.BacklightDuration = duration);
		}
		public byte GetPrinterPaperWidth()
		{
			return Config.Printer.PaperWidth;
		}
		public void SetPrinterPaperWidth(byte width)
		{
			DirtyConfigurationAction(() => Config.Printer.PaperWidth = width);
		}
		public ComPortSettings GetPrinterCommunicationFormat()
		{
			return Config.Printer.CommunicationFormat;
		}
		public void SetPrinterCommunicationFormat(ComPortSettings format)
		{
			DirtyConfigurationAction(() => Config.Printer.CommunicationFormat = format);
		}
		public ushort GetPrinterCommunicationSpeed()
		{
			return Config.Printer.CommunicationSpeed;
		}
		public void SetPrinterCommunicationSpeed(ushort speed)
		{
			DirtyConfigurationAction(() => Config.Printer.CommunicationSpeed = speed);
		}

		public ushort GetKeyboardTimeout()
		{
			return Config.KeyboardTimeout;
		}
		public void SetKeyboardTimeout(ushort timeout)
		{
			DirtyConfigurationAction(() => Config.KeyboardTimeout = timeout);
		}
		public ushort GetPowerOffTimeout()
		{
			return Config.PowerOffTimeout;
		}
		public void SetPowerOffTimeout(ushort timeout)
		{
			DirtyConfigurationAction(() => Config.PowerOffTimeout = timeout);
		}

		public bool GetEnableFileParameters()
		{
			return Config.EnableFileParameters;
		}
		public void SetEnableFileParameters(bool enable)
		{
			DirtyConfigurationAction(() => Config.EnableFileParameters = enable);
		}
		public bool GetEnableMoreBirds()
		{
			return Config.Weighing.EnableMoreBirds;
		}
		public void SetEnableMoreBirds(bool enable)
		{
			DirtyConfigurationAction(() => Config.Weighing.EnableMoreBirds = enable);
		}
		public ushort GetNumberOfBirds()
		{
			return Config.Weighing.NumberOfBirds;
		}
		public void SetNumberOfBirds(ushort numberOfBirds)
		{
			DirtyConfigurationAction(() => Config.Weighing.NumberOfBirds = numberOfBirds);
		}

		/// <summary>
		/// Sorting is declared separately on each concrete weighing type, so the type is matched
		/// before the field is read. Any other type throws.
		/// </summary>
		public SortingMode GetWeightSortingMode()
		{
			switch (Config.Weighing)
			{
				case Weighing74 w74:
					return w74.Sorting.Mode;
				case Weighing80 w80:
					return w80.Sorting.Mode;
				default:
					throw new NotSupportedException($"Unsupported weighing type!");
			}
		}
		public void SetWeightSortingMode(SortingMode mode)
		{
			switch (Config.Weighing)
			{
				case Weighing74 w74:
					DirtyConfigurationAction(() => w74.Sorting.Mode = mode);
					break;
				case Weighing80 w80:
					DirtyConfigurationAction(() => w80.Sorting.Mode = mode);
					break;
				default:
					throw new NotSupportedException($"Unsupported weighing type!");
			}
		}
		public SavingMode GetSavingMode()
		{
			return Config.Weighing.Saving.Mode;
		}
		public void SetSavingMode(SavingMode mode)
		{
			DirtyConfigurationAction(() => Config.Weighing.Saving.Mode = mode);
		}
		public byte GetFilter()
		{
			return Config.Weighing.Saving.Filter;
		}
		public void SetFilter(byte filter)
		{
			DirtyConfigurationAction(() => Config.Weighing.Saving.Filter = filter);
		}
		public byte GetStabilisationTime()
		{
			return Config.Weighing.Saving.StabilisationTime;
		}
		public void SetStabilisationTime(byte stabilisationTime)
		{
			DirtyConfigurationAction(() => Config.Weighing.Saving.StabilisationTime = stabilisationTime);
		}
		public int GetMinimumWeight()
		{
			return Config.Weighing.Saving.MinimumWeight;
		}
		public void SetMinimumWeight(int weight)
		{
			DirtyConfigurationAction(() => Config.Weighing.Saving.MinimumWeight = weight);
		}
		public ushort GetStabilisationRange()
		{
			return Config.Weighing.Saving.StabilisationRange;
		}
		public void SetStabilisationRange(ushort range)
		{
			DirtyConfigurationAction(() => Config.Weighing.Saving.StabilisationRange = range);
		}
		public int GetLowLimit()
		{
			switch (Config.Weighing)
			{
				case Weighing74 w74:
					return w74.Sorting.LowLimit;
				case Weighing80 w80:
					return w80.Sorting.LowLimit;
				default:
					throw new NotSupportedException($"Unsupported weighing type!");
			}
		}
		public void SetLowLimit(int limit)
		{
			// The range check runs before the type match. No check keeps LowLimit below HighLimit.
			CheckSortingLimitRange(limit);
			switch (Config.Weighing)
			{
				case Weighing74 w74:
					DirtyConfigurationAction(() => w74.Sorting.LowLimit = limit);
					break;
				case Weighing80 w80:
					DirtyConfigurationAction(() => w80.Sorting.LowLimit = limit);
					break;
				default:
					throw new NotSupportedException($"Unsupported weighing type!");
			}
		}
		public int GetHighLimit()
		{
			switch (Config.Weighing)
			{
				case Weighing74 w74:
					return w74.Sorting.HighLimit;
				case Weighing80 w80:
					return w80.Sorting.HighLimit;
				default:
					throw new NotSupportedException($"Unsupported weighing type!");
			}
		}
		public void SetHighLimit(int limit)
		{
			CheckSortingLimitRange(limit);
			switch (Config.Weighing)
			{
				case Weighing74 w74:
					DirtyConfigurationAction(() => w74.Sorting.HighLimit = limit);
					break;
				case Weighing80 w80:
					DirtyConfigurationAction(() => w80.Sorting.HighLimit = limit);
					break;
				default:
					throw new NotSupportedException($"Unsupported weighing type!");
			}
		}

		public int GetMaximumCategoryNameSize()
		{
			return Constants.WeighingSortingCategoryNameSize;
		}

		public char[] GetCategoryNamePermittedCharacters()
		{
			return Constants.PermittedInputLeters;
		}

		public int GetMaximumCategoriesCount()
		{
			return Constants.WeighingSortingCategoriesCount;
		}
		/// <summary>
		/// Categories exist only in the 8.0 weighing layout. categoryIndex is passed straight to
		/// the Categories indexer without its own bounds check.
		/// </summary>
		public int GetCategoryLowLimit(int categoryIndex)
		{
			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			return w80.Sorting.Categories[categoryIndex].LowLimit;
		}
		public void SetCategoryLowLimit(int categoryIndex, int lowLimit)
		{
			CheckSortingLimitRange(lowLimit);

			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			DirtyConfigurationAction(() => w80.Sorting.Categories[categoryIndex].LowLimit = lowLimit);
		}

		public int GetCategoryHighLimit(int categoryIndex)
		{
			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			return w80.Sorting.Categories[categoryIndex].HighLimit;
		}
		public void SetCategoryHighLimit(int categoryIndex, int highLimit)
		{
			CheckSortingLimitRange(highLimit);

			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			DirtyConfigurationAction(() => w80.Sorting.Categories[categoryIndex].HighLimit = highLimit);
		}
		public string GetCategoryName(int categoryIndex)
		{
			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			return w80.Sorting.Categories[categoryIndex].Name;
		}
		public void SetCategoryName(int categoryIndex, string name)
		{
			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			DirtyConfigurationAction(() => w80.Sorting.Categories[categoryIndex].Name = name);
		}
		/// <summary>
		/// The loop starts at 1, so the first category keeps its limits and name. Slots 1 up to
		/// WeighingSortingCategoriesCount − 1 are cleared.
		/// </summary>
		public void DeleteAllCategories()
		{
			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Categories are supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			DirtyConfigurationAction(() =>
			{
				for (var i = 1; i < Constants.WeighingSortingCategoriesCount; i++)
				{
					w80.Sorting.Categories[i].LowLimit = 0;
					w80.Sorting.Categories[i].HighLimit = 0;
					w80.Sorting.Categories[i].Name = string.Empty;
				}
			});
		}
		public int GetMaximumFleshingScoreNameSize()
		{
			return 15;
		}

		public char[] GetFleshingScoreNamePermittedCharacters()
		{
			return Constants.PermittedInputLeters;
		}

		/// <summary>
		/// This count matches the 16 names DeleteAllFleshingScores clears.
		/// </summary>
		public int GetMaximumFleshingScoresCount()
		{
			return 16;
		}

		public string GetFleshingScoreName(int fleshingScoreIndex)
		{
			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Fleshing score is supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			return w80.Sorting.FleshingScores[fleshingScoreIndex].Name;
		}
		public void SetFleshingScoreName(int fleshingScoreIndex, string name)
		{
			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Fleshing score is supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			DirtyConfigurationAction(() => w80.Sorting.FleshingScores[fleshingScoreIndex].Name = name);
		}
		/// <summary>
		/// Clears all 16 fleshing score names in the global 8.0 weighing settings. The limit is the
		/// same number GetMaximumFleshingScoresCount reports.
		/// </summary>
		public void DeleteAllFleshingScores()
		{
			if (!(Config.Weighing is Weighing80 w80))
				throw new NotSupportedException($"Fleshing score is supported from version of FW 8.0, you have: {Config.FirmwareVersion}");

			DirtyConfigurationAction(() =>
			{
				for (var i = 0; i < 16; i++)
				{
					w80.Sorting.FleshingScores[i].Name = string.Empty;
				}
			});
		}
		#endregion

		/*****************************
		 * 
		 *  d i a g n o s t i c 
		 * 
		 *****************************/
		#region diagnostic

		public DateTime GetExceptionTimestamp()
		{
			// ExceptionInfo and WatchdogInfo are filled only by LoadCrashInfo or DeviceByEeprom.
			// Before that these getters dereference null.
			return ExceptionInfo.TimeStamp;
		}

		public uint GetExceptionAddress()
		{
			return ExceptionInfo.Address;
		}

		public ushort GetExceptionType()
		{
			return ExceptionInfo.Type;
		}

		public ushort GetExceptionStatus()
		{
			return ExceptionInfo.Status;
		}

		public DateTime GetWatchDogTimestamp()
		{
			return WatchdogInfo.TimeStamp;
		}

		public uint GetWatchDogStatus()
		{
			return WatchdogInfo.Status;
		}

		#endregion

		/*****************************
		 * 
		 *  d e v i c e
		 * 
		 *****************************/
		#region device

		public bool DeviceByEeprom(byte[] buffer)
		{
			// Order matters here. CleanDevice resets the model, ParseEep sets Config, which
			// GetWeighingSize and the LastFile check need, and eeprom must be set before LoadFiles
			// builds an Operation over it.
			CleanDevice();
			ParseEep(buffer);
			eeprom = buffer;
			return LoadFiles();
		}

		#endregion
		/*****************************
		 * 
		 *  e e p r o m (test & diag)
		 * 
		 *****************************/
		#region eeprom
		public int GetEepromSize()
		{
			return Constants.EepromSize;
		}

		#endregion
		/*****************************
		 * 
		 *  l o g o
		 * 
		 *****************************/
		#region logo
		public int GetLogoAddress()
		{
			return 0x0800;
		}
		public int GetLogoSize()
		{
			return Logo.Size;
		}
		#endregion

		#region eeprom

		private void ParseEep(byte[] buffer)
		{
			// Each block is sliced at its fixed offset, so the image must reach
			// watchdogInfoDataOffset + WatchdogInfo.Size, or the Span constructor throws
			// ArgumentOutOfRangeException.
			Config = LoadConfiguration(buffer);
			var bufSerial = new Span<byte>(buffer, serialInfoOffset, SerialInfo.Size);
			SerialInfo = SerialInfo.Parse(bufSerial);
			// A serial block that fails validation for this firmware version is replaced by
			// SerialInfo.Empty rather than kept.
			if (!SerialInfo.IsValid(Config.FirmwareVersion))
				SerialInfo = SerialInfo.Empty;
			var bufExc = new Span<byte>(buffer, exceptionInfoOffset, ExceptionInfo.Size);
			ExceptionInfo = ExceptionInfo.Parse(bufExc);
			var bufWd = new Span<byte>(buffer, watchdogInfoDataOffset, WatchdogInfo.Size);
			WatchdogInfo = WatchdogInfo.Parse(bufWd);
		}

		private bool LoadFiles()
		{
			// Same loop as LoadDevice but over the image, always reading samples. Each file or
			// group load opens and closes its own entry through fsUtil, and the directory is
			// walked with GetNextDirectory.
			var fsUtil = new Operation(eeprom);
			fsUtil.FsInit();
			// ClassNone, which matches every class, is set before counting and iterating the directory.
			fsUtil.FdSetClass((byte)Constants.ClassNone);
			var filesCount = fsUtil.FdCount();
			fsUtil.FdFindBegin();

			var weighingSize = GetWeighingSize();
			int groupSize = Group.Size;

			for (var i = 0; i < filesCount; i++)
			{
				var item = fsUtil.GetNextDirectory();
				if (item.Class == (ushort)ClassType.SDB)
				{
					var file = new FileEntry { Info = item };
					if (!LoadFileData(ref file, weighingSize, FilesCount, true, fsUtil))
						return false;

					Files.Add(file);
				}
				else if (item.Class == (ushort)ClassType.GRP)
				{
					var group = new GroupEntry { Info = item };

					if (LoadGroupData(ref group, groupSize, fsUtil))
						Groups.Add(group);
				}
				else
				{
					return false;
				}
			}

			// Marking a non-empty image dirty makes a following SaveDevice format the connected
			// filesystem and write these files and groups. An image with no entries leaves the
			// flag false.
			IsFilesystemDirty = filesCount > 0;
			LoadFileInfoTogroups();
			return true;
		}

		#endregion eeprom

		/*****************************
		 * 
		 *  f i l e s
		 * 
		 *****************************/
		#region files
		/// <summary>
		/// Calls action and sets dirty flag
		/// </summary>
		/// <param name="action">Function to perform</param>
		private void DirtyFilesystemAction(Action action)
		{
			// As with configuration edits, the flag is raised only if the action finishes without
			// throwing.
			action();
			IsFilesystemDirty = true;
		}

		public int GetFilesCount()
		{
			return FilesCount;
		}

		public void FilesDeleteAll()
		{
			DirtyFilesystemAction(()=>
			{
				FilesDelete();
			});
			
		}
		/// <summary>
		/// The new file has no name or samples, is not current, and takes its weighing settings
		/// from Config.Weighing through DeepClone. The return value is its index in Files.
		/// </summary>
		public int FileCreate()
		{
			DirtyFilesystemAction(() =>
			{
				Files.Add(new FileEntry
				{
					Info = new UsbDirectoryItem { Class = (ushort)ClassType.SDB, Info = new DirectoryInfo { Created = DateTime.Now } },
					Config = Config.Weighing.DeepClone()
				});
			});
			return FilesCount - 1;
		}
		public string GetFileName(int index)
		{
			return Files[index].Info.Info.Name;
		}
		public void SetFileName(int index, string name)
		{
			DirtyFilesystemAction(() => Files[index].Info.Info.Name = name);
		}
		public string GetFileNote(int index)
		{
			return Files[index].Info.Info.Note;
		}
		public void SetFileNote(int index, string note)
		{
			DirtyFilesystemAction(() => Files[index].Info.Info.Note = note);
		}
		public DateTime GetFileCreation(int index)
		{
			return Files[index].Info.Info.Created;
		}
		public int GetFileRawSize(int index)
		{
			return Files[index].Info.Info.FileSize;
		}
		public bool IsCurrentFile(int index)
		{
			return Files[index].Current;
		}
		/// <summary>
		/// Every file is cleared before the chosen one is set, so at most one file is current. An
		/// invalid index throws after all files have been cleared, and the dirty flag is then left
		/// as it was.
		/// </summary>
		public void SetCurrentFile(int index)
		{
			DirtyFilesystemAction(() =>
			{
				foreach (var file in Files)
					file.Current = false;

				Files[index].Current = true;
			});
		}
		public bool GetFileEnableMoreBirds(int index)
		{
			return Files[index].Config.EnableMoreBirds;
		}
		/// <summary>
		/// The per-file weighing setters change only that file's Config, which is saved inside the
		/// file, so they mark the filesystem dirty rather than the configuration.
		/// </summary>
		public void SetFileEnableMoreBirds(int index, bool enable)
		{
			DirtyFilesystemAction(() => Files[index].Config.EnableMoreBirds = enable);
		}
		public ushort GetFileNumberOfBirds(int index)
		{
			return Files[index].Config.NumberOfBirds;
		}
		public void SetFileNumberOfBirds(int index, ushort numberOfBirds)
		{
			DirtyFilesystemAction(() => Files[index].Config.NumberOfBirds = numberOfBirds);
		}
		public SortingMode GetFileWeightSortingMode(int index)
		{
			switch (Files[index].Config)
			{
				case Weighing80 weighing80:
					return weighing80.Sorting.Mode;
				case Weighing74 weighing74:
					return weighing74.Sorting.Mode;
				default:
					throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
			}
		}
		public void SetFileWeightSortingMode(int index, SortingMode mode)
		{
			// Each file's Config may be an 8.0 or a 7.4 layout, so sorting fields are reached
			// through a type match. Any other type throws with the file index.
			switch (Files[index].Config)
			{
				case Weighing80 weighing80:
					DirtyFilesystemAction(() => weighing80.Sorting.Mode = mode);
					break;
				case Weighing74 weighing74:
					DirtyFilesystemAction(() => weighing74.Sorting.Mode = mode);
					break;
				default:
					throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
			}
		}
		public int GetFileLowLimit(int index)
		{
			switch (Files[index].Config)
			{
				case Weighing80 weighing80:
					return weighing80.Sorting.LowLimit;
				case Weighing74 weighing74:
					return weighing74.Sorting.LowLimit;
				default:
					throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
			}
		}
		public void SetFileLowLimit(int index, int lowLimit)
		{
			// Limits are checked against the global Config.UnitsInfo.Range, not anything stored in
			// the file.
			CheckSortingLimitRange(lowLimit);

			switch (Files[index].Config)
			{
				case Weighing80 weighing80:
					DirtyFilesystemAction(() => weighing80.Sorting.LowLimit = lowLimit);
					break;
				case Weighing74 weighing74:
					DirtyFilesystemAction(() => weighing74.Sorting.LowLimit = lowLimit);
					break;
				default:
					throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
			}

		}
		public int GetFileHighLimit(int index)
		{
			switch (Files[index].Config)
			{
				case Weighing80 weighing80:
					return weighing80.Sorting.HighLimit;
				case Weighing74 weighing74:
					return weighing74.Sorting.HighLimit;
				default:
					throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
			}
		}
		public void SetFileHighLimit(int index, int highLimit)
		{
			CheckSortingLimitRange(highLimit);

			switch (Files[index].Config)
			{
				case Weighing80 weighing80:
					DirtyFilesystemAction(() => weighing80.Sorting.HighLimit = highLimit);
					break;
				case Weighing74 weighing74:
					DirtyFilesystemAction(() => weighing74.Sorting.HighLimit = highLimit);
					break;
				default:
					throw new NotSupportedException($"File at index: {index} has unsupported weighing version.");
			}
		}
		public SavingMode GetFileSavingMode(int index)
		{
			return Files[index].Config.Saving.Mode;
		}
		public void SetFileSavingMode(int index, SavingMode mode)
		{
			DirtyFilesystemAction(() => Files[index].Config.Saving.Mode = mode);
		}
		public byte GetFileFilter(int index)
		{
			return Files[index].Config.Saving.Filter;
		}
		public void SetFileFilter(int index, byte filter)
		{
			DirtyFilesystemAction(() => Files[index].Config.Saving.Filter = filter);
		}
		public byte GetFileStabilisationTime(int index)
		{
			return Files[index].Config.Saving.StabilisationTime;
		}
		public void SetFileStabilisationTime(int index, byte stabilisationTime)
		{
			DirtyFilesystemAction(() => Files[index].Config.Saving.StabilisationTime = stabilisationTime);
		}
		public int GetFileMinimumWeight(int index)
		{
			return Files[index].Config.Saving.MinimumWeight;
		}
		public void SetFileMinimumWeight(int index, int weight)
		{
			DirtyFilesystemAction(() => Files[index].Config.Saving.MinimumWeight = weight);
		}
		public ushort GetFileStabilisationRange(int index)
		{
			return Files[index].Config.Saving.StabilisationRange;
		}
		public void SetFileStabilisationRange(int index, ushort range)
		{
			DirtyFilesystemAction(() => Files[index].Config.Saving.StabilisationRange = range);
		}
		public int GetFileSamplesCount(int index)
		{
			return Files[index].SamplesCount;
		}

		public void FileClearSamples(int index)
		{
			DirtyFilesystemAction(() => ClearSamples(index));
		}
		/// <summary>
		/// ClearSamples runs first and throws for an index past the end, before AllocSamples could
		/// ignore it. The new samples are blank records.
		/// </summary>
		public void FileAllocSamples(int index, int samplesCount)
		{
			DirtyFilesystemAction(() =>
			{
				ClearSamples(index);
				AllocSamples(index, samplesCount);
			});
		}
		public DateTime GetSampleTimestamp(int index, int sampleIndex)
		{
			return Files[index].GetSample(sampleIndex).TimeStamp;
		}
		public void SetSampleTimestamp(int index, int sampleIndex, DateTime timeStamp)
		{
			DirtyFilesystemAction(() => Files[index].GetSample(sampleIndex).TimeStamp = timeStamp);
		}
		/// <summary>
		/// In pound units this is grams, produced by CheckUnits; in other units it is the value as
		/// SdbRecord parsed it.
		/// </summary>
		public double GetSampleWeight(int index, int sampleIndex)
		{
			return Files[index].GetSample(sampleIndex).Weight;
		}
		/// <summary>
		/// In pound units the weight must be given in grams, because SaveFile converts from grams
		/// to raw pounds on write.
		/// </summary>
		public void SetSampleWeight(int index, int sampleIndex, double weight)
		{
			DirtyFilesystemAction(() => Files[index].GetSample(sampleIndex).Weight = weight);
		}
		public SampleDesignation GetSampleFlag(int index, int sampleIndex)
		{
			return Files[index].GetSample(sampleIndex).Flag;
		}
		public void SetSampleFlag(int index, int sampleIndex, SampleDesignation flag)
		{
			DirtyFilesystemAction(() => Files[index].GetSample(sampleIndex).Flag = flag);
		}
		#endregion

		/*****************************
		 * 
		 *  g r o u p s
		 * 
		 *****************************/
		#region groups

		public int GetGroupsCount()
		{
			return GroupsCount;
		}

		public void GroupsDeleteAll()
		{
			DirtyFilesystemAction(GroupsDelete);
		}

		/// <summary>
		/// The group starts with a new, empty Group bitset. The return value is its index in
		/// Groups.
		/// </summary>
		public int GroupCreate()
		{
			DirtyFilesystemAction(() =>
			{
				Groups.Add(new GroupEntry
				{
					Info = new UsbDirectoryItem { Class = (ushort)ClassType.GRP, Info = new DirectoryInfo { Created = DateTime.Now } },
					Group = new Group()
				});
			});
			return GroupsCount - 1;
		}
		public string GetGroupName(int index)
		{
			return Groups[index].Info.Info.Name;
		}
		public void SetGroupName(int index, string name)
		{
			DirtyFilesystemAction(() => Groups[index].Info.Info.Name = name);
		}
		public string GetGroupNote(int index)
		{
			return Groups[index].Info.Info.Note;
		}
		public void SetGroupNote(int index, string note)
		{
			DirtyFilesystemAction(() => Groups[index].Info.Info.Note = note);
		}
		public DateTime GetGroupCreation(int index)
		{
			return Groups[index].Info.Info.Created;
		}
		public int GetGroupFilesCount(int index)
		{
			return Groups[index].FilesCount;
		}
		/// <summary>
		/// Resets the count and zeroes every index slot. The bitset itself is rebuilt from this
		/// list by SaveGroup on the next save.
		/// </summary>
		public void GroupClearFiles(int index)
		{
			DirtyFilesystemAction(() =>
			{
				Groups[index].FilesCount = 0;
				var fileIndexCount = Groups[index].GetFileIndex().Length;

				for (var i = 0; i < fileIndexCount; i++)
				{
					Groups[index].SetFileIndex(i, 0);
				}
			});
		}
		public int GetGroupFile(int index, int fileIndex)
		{
			// Returns an index into Files, not a device file handle.
			return Groups[index].GetFileIndex()[fileIndex];
		}
		/// <summary>
		/// Appends at position FilesCount without checking for duplicates. The index is stored as a
		/// byte, so only file indices 0 to 255 can be recorded.
		/// </summary>
		public void AddGroupFile(int index, int fileIndex)
		{
			DirtyFilesystemAction(() =>
			{
				Groups[index].SetFileIndex(Groups[index].FilesCount, (byte)fileIndex);
				Groups[index].FilesCount++;
			});

		}
		#endregion


		#region file categories & fleshing scores

		public int GetFileCategoryLowLimit(int fileIndex, int categoryIndex)
		{
			if (!(Files[fileIndex].Config is Weighing80 w80))
				throw new NotSupportedException($"Cannot get Categories. File at index: {fileIndex} has no weighing version 8.0");

			return w80.Sorting.Categories[categoryIndex].LowLimit;
		}
		public int GetFileCategoryHighLimit(int fileIndex, int categoryIndex)
		{
			if (!(Files[fileIndex].Config is Weighing80 w80))
				throw new NotSupportedException($"Cannot get Categories. File at index: {fileIndex} has no weighing version 8.0");

			return w80.Sorting.Categories[categoryIndex].HighLimit;
		}
		/// <summary>
		/// Only files whose own weighing settings use the 8.0 layout have categories. Other files
		/// throw NotSupportedException after the range check.
		/// </summary>
		public void SetFileCategoryLowLimit(int fileIndex, int categoryIndex, int lowLimit)
		{
			CheckSortingLimitRange(lowLimit);

			var config = Files[fileIndex].Config;

			if (!(config is Weighing80 w80))
				throw new NotSupportedException($"Cannot set Categories. File at index: {fileIndex} has no weighing version 8.0");

			DirtyFilesystemAction(() => w80.Sorting.Categories[categoryIndex].LowLimit = lowLimit);
		}
		public void SetFileCategoryHighLimit(int fileIndex, int categoryIndex, int highLimit)
		{
			CheckSortingLimitRange(highLimit);

			var config = Files[fileIndex].Config;

			if (!(config is Weighing80 w80))
				throw new NotSupportedException($"Cannot set Categories. File at index: {fileIndex} has no weighing version 8.0");

			DirtyFilesystemAction(() => w80.Sorting.Categories[categoryIndex].HighLimit = highLimit);
		}
		public string GetFileCategoryName(int fileIndex, int categoryIndex)
		{
			if (!(Files[fileIndex].Config is Weighing80 w80))
				throw new NotSupportedException($"Cannot get Categories. File at index: {fileIndex} has no weighing version 8.0");

			return w80.Sorting.Categories[categoryIndex].Name;
		}
		public void SetFileCategoryName(int fileIndex, int categoryIndex, string name)
		{
			var config = Files[fileIndex].Config;

			if (!(config is Weighing80 w80))
				throw new NotSupportedException($"Cannot set Categories. File at index: {fileIndex} has no weighing version 8.0");

			DirtyFilesystemAction(() => w80.Sorting.Categories[categoryIndex].Name = name);
		}
		/// <summary>
		/// Throws at the first file not in the 8.0 layout. Files before it are already cleared and
		/// the dirty flag is not raised. As with the global version, category 0 of each file is
		/// kept.
		/// </summary>
		public void DeleteAllFilesCategories()
		{
			DirtyFilesystemAction(() =>
			{
				foreach (var file in Files)
				{
					if (!(file.Config is Weighing80 w80))
						throw new NotSupportedException("Categories are supported from version of FW 8.0");

					for (var i = 1; i < Constants.WeighingSortingCategoriesCount; i++)
					{
						w80.Sorting.Categories[i].LowLimit = 0;
						w80.Sorting.Categories[i].HighLimit = 0;
						w80.Sorting.Categories[i].Name = string.Empty;
					}
				}
			});
		}
		public string GetFileFleshingScoreName(int fileIndex, int fleshingScoreIndex)
		{
			if (!(Files[fileIndex].Config is Weighing80 w80))
				throw new NotSupportedException($"Cannot get Fleshing Score. File at index: {fileIndex} has no weighing version 8.0");

			return w80.Sorting.FleshingScores[fleshingScoreIndex].Name;
		}
		public void SetFileFleshingScoreName(int fileIndex, int fleshingScoreIndex, string name)
		{
			var config = Files[fileIndex].Config;

			if (!(config is Weighing80 w80))
				throw new NotSupportedException($"Cannot set Fleshing Score. File at index: {fileIndex} has no weighing version 8.0");

			DirtyFilesystemAction(() => w80.Sorting.FleshingScores[fleshingScoreIndex].Name = name);
		}
		/// <summary>
		/// Clears all 16 fleshing score names of each file in turn. It throws at the first file not
		/// in the 8.0 layout, leaving earlier files cleared and the flag unchanged.
		/// </summary>
		public void DeleteAllFilesFleshingScores()
		{
			DirtyFilesystemAction(() =>
			{
				foreach (var file in Files)
				{
					if (!(file.Config is Weighing80 w80))
						throw new NotSupportedException("Fleshing score is supported from version of FW 8.0");

					for (var i = 0; i < 16; i++)
					{
						w80.Sorting.FleshingScores[i].Name = string.Empty;
					}
				}
			});
		}

		#endregion

		/*****************************
		 * 
		 *  s t a t i s t i c s
		 * 
		 *****************************/
		#region statistics

		public byte GetUniformityRange()
		{
			// Statistics parameters belong to the global configuration, so their setters mark
			// IsConfigDirty, and the values are written with the configuration block.
			return Config.StatisticParameters.UniformityRange;
		}
		public void SetUniformityRange(byte range)
		{
			DirtyConfigurationAction(() => Config.StatisticParameters.UniformityRange = range);
		}
		public HistogramMode GetHistogramMode()
		{
			return Config.StatisticParameters.Histogram.Mode;
		}
		public void SetHistogramMode(HistogramMode mode)
		{
			DirtyConfigurationAction(() => Config.StatisticParameters.Histogram.Mode = mode);
		}
		public byte GetHistogramRange()
		{
			return Config.StatisticParameters.Histogram.Range;
		}
		public void SetHistogramRange(byte range)
		{
			DirtyConfigurationAction(() => Config.StatisticParameters.Histogram.Range = range);
		}
		public int GetHistogramStep()
		{
			return Config.StatisticParameters.Histogram.Step;
		}
		public void SetHistogramStep(int histogramStep)
		{
			DirtyConfigurationAction(() => Config.StatisticParameters.Histogram.Step = histogramStep);
		}

		#endregion
	}

}
