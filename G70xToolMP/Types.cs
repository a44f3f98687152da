/*
 * Shared enums plus an interface for locking screen orientation.
 */
namespace G70xToolMP
{
    public enum ConnectionState
    {
        Disconnected,

        Connecting,

        Connected,

        Disconnecting
    }
}
namespace G70xToolMP
{
    public interface IOrientationService
    {
        void LockPortrait();
        void LockLandscape();
        void Unlock();
    }
}
namespace G70xToolMP
{
    /// <summary>
    /// Members run from 100 to 114, so the default value 0 matches no named member.
    /// </summary>
    public enum TankException
    {
        None = 100,
        SHT = 101,
        OPN = 102,
        BCE = 103,
        STA = 104,
        NTO = 105,
        NBO = 106,
        NCA = 107,
        CHK = 108,
        OUT = 109,
        DIS = 110,
        INI = 111,
        BID = 112,
        NA  = 113,
        UNK = 114
    }

    /// <summary>
    /// Values are fixed so a tank index from 0 to 7 maps directly to a member.
    /// </summary>
    public enum TankId
    {
        Fresh_1 = 0,
        Grey_1 = 1,
        Black_1 = 2,
        Fresh_2 = 3,
        Grey_2 = 4,
        Black_2 = 5,
        Grey_3 = 6,
        LPG = 7,
        /// <summary>
        /// 8 follows the eight named tanks and marks an unmatched tank.
        /// </summary>
        Unknown = 8,
    }
}
