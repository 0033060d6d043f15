/*
 * Declares shared data types: a device classification code, a hardware category, and a
 * serializable record with the fields of one Windows event log entry. Nothing here reads, fills or
 * converts them.
 */
using System;
using System.Net.NetworkInformation;

namespace ZALVERO.Objects
{
    public enum DeviceTypeEnum
    {
        /// <summary>
        /// The only negative value; a zeroed or default DeviceTypeEnum is UNKNOWN, so NORESPONSE
        /// must be set explicitly.
        /// </summary>
        NORESPONSE = -1,
        UNKNOWN = 0,
        WIN95 = 1,
        WIN98 = 2,
        WINME = 3,
        WINNT = 4,
        WIN2K = 5,
        WINXP = 6,
        NETWARE = 7,
        LINUX = 8,
        BSD = 9,
        SOLARIS = 10,
        HPUX = 11,
        AIX = 12,
        ULTRIX = 13,
        TRU64 = 14,
        OPENVMS = 15,
        OSX = 16,
        ROUTER = 17,
        SWITCH = 18,
        HUB = 19,
        PRINTER = 20,
        APPLE = 21,
        THINCLIENT = 22,
        ATTUNIX = 23,
        DGUX = 24,
        MVS = 25,
        OS400 = 26,
        MACHKernel = 27,
        Inferno = 28,
        QNX = 29,
        GNUHurd = 30,
        EPOC = 31,
        IxWorks = 32,
        VxWorks = 33,
        MiNT = 34,
        BeOS = 35,
        HPMPE = 36,
        NextStep = 37,
        PalmPilot = 38,
        Rhapsody = 39,
        OS2 = 40,
        JavaVM = 41,
        MSDOS = 42,
        WIN3x = 43,
        SunOS = 44,
        U6000 = 45,
        ASERIES = 46,
        Lynx = 47,
        XENIX = 48,
        VMESA = 49,
        InteractiveUNIX = 50,
        TandemNSK = 51,
        TandemNT = 52,
        BS2000 = 53,
        OSF = 54,
        DCOS = 55,
        ReliantUNIX = 56,
        SCOUnixWare = 57,
        SCOOpenServer = 58,
        Sequent = 59,
        IRIX = 60,
        WINCE = 61,
        NCR3000 = 62,
        WINNTServer = 63,
        WIN2KServer = 64,
        WINXPServer = 65,
        VMS = 66,
        DIGITAL = 67,
        MPE = 68,
        IPPHONE = 69,
        BRIDGE = 70,
        GENERICSNMP = 71,
        SPACER = 72
    }

    /// <summary>
    /// Values are implicit from 0, so the default is GENERIC and inserting a member shifts every
    /// later value.
    /// </summary>
    public enum HardwareClass { GENERIC, CORE, DEVICE, STORAGE, CONTROLLER, PERIPHERAL, POWER, SENSOR };



    /// <summary>
    /// As a struct it is copied on assignment, but copies still share the same string and array
    /// objects.
    /// </summary>
    [Serializable]
    public struct NTEventLog
    {
        public ushort Category;
        public string CategoryString;
        public string ComputerName;
        /// <summary>
        /// Null in a default instance, like InsertionStrings and every string field; both DateTime
        /// fields default to DateTime.MinValue.
        /// </summary>
        public byte[] Data;
        public ushort EventCode;
        public uint EventIdentifier;
        public byte EventType;
        public string[] InsertionStrings;
        public string Logfile;
        public string Message;
        public uint RecordNumber;
        public string SourceName;
        public DateTime TimeGenerated;
        public DateTime TimeWritten;
        public string Type;
        public string User;
    }
}
