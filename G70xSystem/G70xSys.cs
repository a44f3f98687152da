/*
 * Declares the product identifiers and the shared part of the G70xSys base: the snapshot file
 * name, a product ID that only derived classes can set, an Exp value, and static lists of setting
 * key strings grouped by area.
 */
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
        public Product ProductID { get; protected set; }

        public ushort Exp { get; set; } = 0;

        /// <summary>
        /// Returns Serial, which the Soul classes fill in from device replies; it is virtual so a
        /// subclass can replace it.
        /// </summary>
        public virtual string GetSerial() { return Serial; }

        /// <summary>
        /// These key lists are static and mutable, so every instance shares them; "LQ" appears both
        /// here and in LCDKeys.
        /// </summary>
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
