using System.Collections.Generic;

using ISerialMP;

namespace G70xSystem
{
    public enum Product : int
    {
        UNKNOWN,
        SOUL,
        G709,
        G708,
        G709BTP7
    }

    public partial class G70xSys
    {
        public const string SnapshotName = "SoulSnapshotRC3.txt";
        public G70xSys()
        {
            isStarted = false;
            Startable = false;

            isUpdating = false;
            Updateable = false;

            isStopped = true;
            Stopable = false;
        }
        public ISerial Port { get; protected set; } = ISerial.Dummy;
        protected List<Tank> Tanks { get; set; } = new List<Tank>();
        protected void createTanks()
        {
            Tanks.Clear();
            Tanks.Add(new Tank(1, Communication.Normal));
            Tanks.Add(new Tank(2, Communication.Normal));
            Tanks.Add(new Tank(3, Communication.Normal));
            Tanks.Add(new Tank(4, Communication.Normal));
            Tanks.Add(new Tank(5, Communication.Normal));
            Tanks.Add(new Tank(6, Communication.Normal));
            Tanks.Add(new Tank(7, Communication.Normal));
            Tanks.Add(new Tank(8, Communication.Undefined));
        }
        public Product ProductID { get; protected set; }

        public List<bool> OutputSwitchNC { get; set; } = new List<bool>();

        public List<bool> OutputPolarity { get; set; } = new List<bool>();

        public byte SaveKey { get; set; } = 0;
        public ushort Exp { get; set; } = 0;

        public byte Brightness { get; set; } = 0;

        public bool AlwaysOnDisplay { get; set; } = false;

        public bool SecondaryDisplay { get; set; } = false;

        public bool C4PMode { get; set; } = false;
        public string Serial { get; protected set; } = "000000000";

        public virtual string GetSerial() { return Serial; }

        public byte Maj { get; protected set; } = 0;
        public byte Min { get; protected set; } = 0;
        public byte Build { get; protected set; } = 0;

        public string VerStr { get; protected set; } = "W.W.W";
        public static List<string> TankDefaultsKeys = new List<string> { "SENID", "LIMW", "LIMWO", "LIMS", "LIMSO",
            "PWR", "CHKS", "LQ", "ENA", "INVA", "TNK", "CAW", "CAS", "PWH", "PWW", "MODE", "BATL", "BATH", };

        public static List<string> GenericKeys = new List<string> { "EXP", "BTPWR", "BATMIN", "BATMAX" };

        public static List<string> LPGKeys = new List<string> {"LPGON", "LPGH", "LPGOH",
            "LPGHP", "LPGHPO", "LPGFP", "LPGFPO", "LPGETO", "LPGSD", "LPGOP" };


        public static List<string> OutputsKeys = new List<string> {"SG", "SGO", "RLO", "RLOO", "EPWR", "BPWR", "SMP",
            "SMN", "SMNO", "NXC1", "NXC2", "NXC3", "NXC4", "NXCO1", "NXCO2", "NXCO3", "NXCO4" };


        public static List<string> LCDKeys = new List<string> {"BRT", "AOD", "RTA", "RTL", "RTV", "RTD", "GMT", "SEC", "DISM",
            "DISD", "BTEN", "RLPG", "LQ", "P4C", "2DISP", "P4CC", "P4CT", "MST", "MSO"};
    }
}
