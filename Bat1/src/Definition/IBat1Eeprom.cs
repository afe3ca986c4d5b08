/*
 * Raw EEPROM access by address and size, plus size and logo-location queries.
 */
namespace Bat1.Definition
{
    public interface IBat1Eeprom
    {
        /// <summary>
        /// Returns success as a bool and hands the data back through the out buffer.
        /// </summary>
        bool ReadEeprom(uint address, out byte[] buffer, int size);
        bool WriteEeprom(uint address, byte[] buffer, int size);
        bool DeviceByEeprom(byte[] buffer);
        int GetEepromSize();
        int GetLogoSize();
        int GetLogoAddress();
    }
}
