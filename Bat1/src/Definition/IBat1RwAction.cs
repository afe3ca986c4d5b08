/*
 * Full device session: every access interface plus power, clock, whole-device load and save,
 * progress estimation and crash-info loading.
 */
using System;

namespace Bat1.Definition
{
    public interface IBat1RwAction : IDisposable, IBat1Eeprom, IBat1Configuration, IBat1Statistics, IBat1Diagnostic, IBat1Filesystem
    {
        /// <summary>
        /// Most operations report success as a bool instead of throwing.
        /// </summary>
        bool Check();
        bool DeviceIsOn(out bool powerOn);
        bool DevicePowerOff();
        bool ReloadConfiguration();
        bool GetTime(out DateTime dateTime);
        bool SetTime(DateTime dateTime);

        void NewDevice();
        bool LoadConfiguration();
        bool LoadDevice(bool readSamples);
        bool SaveDevice();

        /// <summary>
        /// Both estimation calls take the progress value by ref as a per-mille figure.
        /// </summary>
        bool LoadEstimation(ref int promile);
        void SaveEstimation(ref int promile);

        bool LoadCrashInfo();
    }
}
