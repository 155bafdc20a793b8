/*
 * Names of predefined mutexes; each member's ToString text becomes the mutex name that
 * MutexHandler uses.
 */
namespace SelnoTro.Mutex
{
    public enum MutexHandle
    {
        SelnoTro_A5,
        SelnoTro_A7,
        SelnoTro_P5,
        SelnoTro_P7,
        SelnoTro_T7,
        SelnoTro_Z2,
        SelnoTro_ZeppelinAir_LCM,
        SelnoTro_ZeppelinAir_30Pin,
        SelnoTro_ZeppelinWireless,
        BluetoothUtility,
        BluetoothUtilityInstaller,
        BluetoothUtilityUpdater,
    }
}
