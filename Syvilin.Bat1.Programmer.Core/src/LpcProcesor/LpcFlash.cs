/*
 * Programs, reads and verifies the flash of an LPC213x-family part through the in-system
 * programming calls of its base class, reporting Progress and Description as it goes.
 * GetDeviceInfo should run first: it stores the part id in fPartId, which GetLastSector,
 * GetFlashSize and so every range check depend on. WriteFlash erases the whole flash and then
 * hands one sector at a time to WriteFlashSector, which stages rounded-up chunks in target RAM and
 * copies them into flash. ReadFlash and CompareFlash fetch at most LpcReadChunk bytes per request.
 * fTotalSize and fDoneSize carry progress between WriteFlash and WriteFlashSector.
 */
using System;
using System.Threading;
using Syvilin.Bat1.Programmer.Core.LpcProcesor.Enums;

namespace Syvilin.Bat1.Programmer.Core.LpcProcesor
{
    public class LpcFlash : LpcIsp
    {
        /// <summary>
        /// Set false in the constructor and read only in WriteFlashSector, where it decides whether
        /// each copied chunk is compared against target RAM.
        /// </summary>
        private readonly bool enableFlashComparation;
        /// <summary>
        /// Starts at 0 and is filled by ReadPartId in GetDeviceInfo; any value outside the four
        /// smaller parts makes GetLastSector use the 27-sector layout.
        /// </summary>
        private int fPartId;
        private int fBootVersion;
        /// <summary>
        /// Progress counters: WriteFlashSector adds to fDoneSize and divides by fTotalSize, so
        /// WriteFlash must reset both before its first sector.
        /// </summary>
        private int fTotalSize;
        private int fDoneSize;
        /// <summary>
        /// Upper limit of one ReadMemory request; ReadFlash and CompareFlash size their buffers to
        /// it, so 2000 bytes are read as 900, 900 and 200.
        /// </summary>
        private const int LpcReadChunk = 900;

        public LpcFlash()
        {
            Version = "?";
            Device = "?";

            enableFlashComparation = false;
        }

        public string Device { get; private set; }

        public string Version { get; private set; }

        public bool GetDeviceInfo()
        {
            Description = "Initialization";
            Progress = 0.0;
            bool synchronized = false;
            bool entered = false;

            StartTime = DateTime.Now;

            // Up to three attempts, each needing both programming entry and synchronization, with
            // a 100 ms pause after a failed step.
            for (int i = 0; i < 3; i++)
            {
                if (!EnterProgramming())
                {
                    Thread.Sleep(100);
                    continue;
                }

                Progress = 0.45;
                entered = true;

                if (!Synchronize())
                {
                    Thread.Sleep(100);
                    continue;
                }
                Progress = 0.6;
                synchronized = true;

                break;
            }

            // Programming mode was never entered in any attempt, so there is nothing to reset.
            if (!entered)
            {
                return false;
            }
            // Programming mode was entered in some attempt but synchronization never succeeded, so
            // the target is reset before giving up.
            if (!synchronized)
            {
                ResetTarget();
                return false;
            }

            Progress = 0.75;
            if (!ReadPartId(ref fPartId))
            {
                return false;
            }

            Progress = 0.85;
            // An unrecognised id returns false but stays in fPartId, so later size queries use the
            // default layout.
            switch (fPartId)
            {
                case (int)PartIdentification.LPC2131:
                    Device = "LPC2131";
                    break;
                case (int)PartIdentification.LPC2132:
                    Device = "LPC2132";
                    break;
                case (int)PartIdentification.LPC2134:
                    Device = "LPC2134";
                    break;
                case (int)PartIdentification.LPC2136:
                    Device = "LPC2136";
                    break;
                case (int)PartIdentification.LPC2138:
                    Device = "LPC2138";
                    break;
                default:
                    return false;
            }

            Progress = 0.9;
            if (!ReadBootVersion(ref fBootVersion))
            {
                return false;
            }

            Progress = 1.0;
            // High nibble is the major number and low nibble the minor, so 0x23 becomes "2.3".
            Version = (fBootVersion >> 4) + "." + (fBootVersion & 0x0F);
            return true;
        }

        /// <summary>
        /// Accepts only address 0 and erases every sector up to GetLastSector before writing, so
        /// flash beyond the data is left blank.
        /// </summary>
        public bool WriteFlash(int address, byte[] data, int size)
        {
            Description = "Writing";
            Progress = 0.0;

            StartTime = DateTime.Now;

            if (address + size > GetFlashSize())
            {
                return false;
            }

            if (address != 0)
            {
                return false;
            }

            if (!Unlock())
            {
                return false;
            }

            int lastSector = GetLastSector();

            if (!PrepareSector(0, lastSector))
            {
                return false;
            }

            if (!EraseSector(0, lastSector))
            {
                return false;
            }

            if (!BlankCheck(0, lastSector))
            {
                return false;
            }

            fTotalSize = size;
            fDoneSize = 0;

            int buffIdx = 0;
            int dataIdx = 0;
            // Sized to the largest sector (32 KB), which also leaves room for WriteFlashSector's
            // rounded-up copies.
            var buff = new byte[32768];

            do
            {
                // Takes the smaller of the remaining bytes and the current sector's size; 40000
                // bytes on an LPC2138 fill sectors 0-7 with 4096 each, then 7232 go into sector 8.
                int n = size;

                if (n > GetSectorSize(buffIdx))
                {
                    n = GetSectorSize(buffIdx);
                }

                Array.Copy(data, dataIdx, buff, 0, n);
                // The rest stays erased, so a rounded-up last chunk writes no bytes of an earlier sector.
                Array.Fill(buff, (byte)0xFF, n, buff.Length - n);

                // The sector index doubles as buffIdx because writing always starts at sector 0.
                if (!WriteFlashSector(buffIdx, address, buff, n))
                {
                    return false;
                }

                address += n;
                dataIdx += n;
                size -= n;
                buffIdx++;
            }
            while (size > 0);
            return true;
        }

        /// <summary>
        /// The caller supplies data with room for size bytes; unlike WriteFlash and CompareFlash it
        /// leaves Description unchanged.
        /// </summary>
        public bool ReadFlash(int address, ref byte[] data, int size)
        {
            StartTime = DateTime.Now;

            if (address + size > GetFlashSize())
            {
                return false;
            }

            fTotalSize = size;
            fDoneSize = 0;
            Progress = 0.0;

            var buff = new byte[LpcReadChunk];
            int dataIdx = 0;

            do
            {
                int n = size;

                if (n > LpcReadChunk)
                {
                    n = LpcReadChunk;
                }

                if (!ReadMemory(address, ref buff, n))
                {
                    return false;
                }

                Array.Copy(buff, 0, data, dataIdx, n);
                address += n;
                dataIdx += n;
                size -= n;
                fDoneSize += n;
                Progress = (double)fDoneSize / fTotalSize;
            }
            while (size > 0);
            return true;
        }

        /// <summary>
        /// Bytes below LpcVectorSize are not compared; dataIdx starts at the skipped count, so
        /// data[k] is still matched with flash at the original address plus k.
        /// </summary>
        public bool CompareFlash(int address, byte[] data, int size)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            Description = "Validation";
            Progress = 0.0;
            StartTime = DateTime.Now;

            var buff = new byte[LpcReadChunk];

            if (address + size > GetFlashSize())
            {
                return false;
            }

            int vectOffs = 0;

            if (address < LpcVectorSize)
            {
                vectOffs = LpcVectorSize - address;
                address = LpcVectorSize;
                size -= vectOffs;
            }

            fTotalSize = size;
            fDoneSize = 0;

            int dataIdx = vectOffs;

            do
            {
                int n = size;

                if (n > LpcReadChunk)
                {
                    n = LpcReadChunk;
                }

                if (!ReadMemory(address, ref buff, n))
                {
                    return false;
                }

                for (int i = 0; i < n; i++)
                {
                    if (buff[i] != data[i + dataIdx])
                    {
                        return false;
                    }
                }

                address += n;
                size -= n;
                dataIdx += n;
                fDoneSize += n;
                Progress = (double)fDoneSize / fTotalSize;
            }
            while (size > 0);
            return true;
        }

        public bool Reset()
        {
            return ResetTarget();
        }

        /// <summary>
        /// The accepted parts number their sectors from 0: eight 4K, then up to fourteen 32K, then
        /// on the LPC2138 five 4K, 27 sectors in all. Until GetDeviceInfo has read the part, the
        /// LPC2138 is assumed.
        /// </summary>
        public int GetFlashSize()
        {
            int size = 0;
            for (int sector = 0; sector <= GetLastSector(); sector++)
            {
                size += GetSectorSize(sector);
            }
            return size;
        }

        /// <summary>
        /// Returns the highest sector index, so the count is one more: LPC2131 gives 8 sectors
        /// (32768 bytes), LPC2136 gives 15 (262144), and the default gives 27 (512000).
        /// </summary>
        public int GetLastSector()
        {
            switch (fPartId)
            {
                case (int)PartIdentification.LPC2131:
                    return 7;
                case (int)PartIdentification.LPC2132:
                    return 8;
                case (int)PartIdentification.LPC2134:
                    return 10;
                case (int)PartIdentification.LPC2136:
                    return 14;
                default:
                    return 26;
            }
        }

        public static int GetRamSize()
        {
            return 32768;
        }

        /// <summary>
        /// Indices 0-7 are 4 KB, 8-21 are 32 KB and 22 upward are 4 KB, without checking the index
        /// against any part.
        /// </summary>
        public static int GetSectorSize(int sector)
        {
            if (sector < 8)
            {
                return 4096;
            }
            if (sector < 22)
            {
                return 32768;
            }
            return 4096;
        }

        /// <summary>
        /// Rounds up to 256, 512, 1024 or 4096 bytes; 300 becomes 512, and anything above 1024,
        /// even beyond 4096, gives 4096.
        /// </summary>
        public static int GetCopySize(int size)
        {
            if (size <= 256)
            {
                return 256;
            }
            if (size <= 512)
            {
                return 512;
            }
            if (size <= 1024)
            {
                return 1024;
            }
            return 4096;
        }

        /// <summary>
        /// Each round copies GetCopySize(remaining) bytes to target RAM at LpcRamAddress, prepares
        /// the sector again and copies the RAM into flash at address; 7232 bytes take two 4096-byte
        /// rounds, the second padded with the 0xFF bytes WriteFlash left in data.
        /// </summary>
        public bool WriteFlashSector(int sector, int address, byte[] data, int size)
        {
            int n;
            // The first copy size is the largest, because the remaining count only shrinks.
            var buff = new byte[GetCopySize(size)];
            int dataIdx = 0;

            do
            {
                n = GetCopySize(size);
                Array.Copy(data, dataIdx, buff, 0, n);

                if (!WriteToRam(LpcRamAddress, buff, n))
                {
                    return false;
                }

                if (!PrepareSector(sector, sector))
                {
                    return false;
                }

                if (!CopyRamToFlash(address, LpcRamAddress, n))
                {
                    return false;
                }

                if (enableFlashComparation && !Compare(address, LpcRamAddress, n))
                {
                    return false;
                }

                address += n;
                dataIdx += n;

                // Only real bytes count toward progress, so the second round of the 7232-byte
                // example adds 3136, not 4096.
                if (size > n)
                {
                    size -= n;
                    fDoneSize += n;
                }
                else
                {
                    fDoneSize += size;
                    size = 0;
                }

                Progress = (double)fDoneSize / fTotalSize;
            }
            while (size > 0);
            return true;
        }
    }
}
