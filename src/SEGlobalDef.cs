/*
 * Holds only constant values and enums, with no behavior of its own. The values are frame flag
 * bytes, start-byte masks, length limits, command and response codes, output bit masks and timer
 * intervals. TransmitUDPPacketToCoordinator uses some of them to build packets. The enums number
 * parser states, acknowledgement types, operation results and firmware or boot steps. Many members
 * take implicit values, so inserting or reordering one renumbers those after it.
 */
using System;
using log4net;

namespace PelvaZa.BaseComm
{
    #region Enumerators

    /// <summary>
    /// The nested enums here are reached through the class name, as in SEDefinition.EnumAckType,
    /// unlike the top-level enums further down.
    /// </summary>
    public static class SEDefinition
    {
        public const Int32 kCentralStationImOKCheck = 0x10;
        public const Int32 kMaxMessageQueueSize = 100;

        /// <summary>
        /// These intervals are written as seconds times 1000, while k6Seconds is a bare count of 6
        /// with no such factor.
        /// </summary>
        public const int k1SecTimerInterval = 1 * 1000;
        public const int k10SecTimerInterval = 10 * 1000;
        public const int k6Seconds = 6;

        [Serializable]
        public enum EnumAckType : int
        {
            /// <summary>
            /// The members after kSendAck take the implicit values 1 to 4, so reordering them
            /// changes the numbers they stand for.
            /// </summary>
            kSendAck = 0,
            kSendAckEventTag,
            kSendAckNoEventTag,
            kSendAckOKResponse,
            kSendEventAck,
        }
        public const Int32 kTroubleAcknowledge = 0x30;
        public const Int32 kChangeStrobeOn = 0x22;
        /// <summary>
        /// In .NET format patterns, hh is the 12-hour hour, MMM the culture's abbreviated month
        /// name and ffff four fractional-second digits.
        /// </summary>
        public const String kCommonDateTimeFormat = "dd/MMM/yyyy hh:mm:ss:ffff";
        public const Int32 kReceiversTransmitterID = 0x09fffffc;
        public const Int32 kBuddyCheckLevel = 0xff;
        public const Int32 kMaxRecvForTestConsider = 2;

        [Serializable]
        public enum EnumRxOpResponse : int
        {
            /// <summary>
            /// kRxOpAck through kRxFwUploadFinished run 0 to 9 implicitly. The last two members are
            /// pinned to 0x10 and 0x11, leaving 10 to 15 unused.
            /// </summary>
            kRxOpAck = 0,
            kRxOpIdle,
            kRxOpNack,
            kRxFwUploadIdle,
            kRxFwUploadAck,
            kRxFwUploadCRCError,
            kRxFwUploadNack,
            kRxFwUploadBusy,
            kRxFwUploadUpdated,
            kRxFwUploadFinished,
            kRxFwUploadReqNextPkt = 0x10,
            kManualIPConflict = 0x11,            
        }

        public const Int32 kImOKAcknowledge = 0x3E;
        /// <summary>
        /// Several command codes equal response codes below, so a byte value alone cannot tell them
        /// apart. 0x60 matches kDeviceStatusMapResponse, 0x70 matches kTransponderEventAcknowledge,
        /// 0x90 matches kTransReadConfigurationData and 0xB0 matches kTransReadOutputData.
        /// </summary>
        public const Int32 kDeviceStatusMapCommand = 0x60;
        public const Int32 kReceivedTransmissionResetCmd = 0x70;
        public const Int32 kResetTransponderCmd = 0x71;
        public const Int32 kOutputDeviceCommand = 0x20;
        public const Int32 kImOKAckOutputRelease = 0x11;
        public const Int32 kRequestTransTroublesMessage = 0x50;
        public const Int32 kRequestReadConfigDataMessage = 0x90;
        public const Int32 kRequestWriteConfigDataMessage = 0xa0;
        public const Int32 kBusPointTransmission = 0xB0;
        public const Int32 kResetBusPoint = 0xB1;
        public const Int32 kReadTransponderOutputState = 0xB2;

        public const Int32 kTransponderDebugMessage = 0xD0;
        public const Int32 kCoordinatorSubMessage = 0xc0;

        public const Int32 kReleaseOutputControl = 0x01;
        public const Int32 kBusPointInService = 0x00;
        public const Int32 kBusPointOutOfService = 0x01;
        public const Int32 kTransponderSirenOutput = 0x02;
        public const Int32 kTransponderStrobeOutput = 0x01;
        public const Int32 kTranspondersOutputAddress = 0xff;        
        public const Int32 kMaxAlarmsSupported = 30;
        public const Int32 kSecondsDelayPerCount = 15;

        public const Int32 kMaxTranspondersAlarm = 6;
        public const Int32 kNewMaxMUXPointsAlarm = 15;
        public const Int32 kMaxOutputsAlarm = 15;
        public const Int32 kAlarmUpdateTimeDifferential = 2;
        public const Int32 kMaxAlarmResoundDelay = 10;
        public const Int32 kVerticalIconStackOffset = 14;
        public const Int32 kMaxSupervisionSamples = 3;
        public const Int32 kMaxSupervisionSupported = 60;
        public const Int32 kAlarmDotSize = 38;
        public const Int32 kNewSetDataReceived = 0x55;

        /// <summary>
        /// kFlagValue 0x7eff is these two flag bytes read as one 16-bit value, with kFirstFlagByte
        /// as the high byte.
        /// </summary>
        public const Int32 kFirstFlagByte = 0x7e;
        public const Int32 kSecondFlagByte = 0xff;
        /// <summary>
        /// Under a test of the form (b &amp; mask) == fixed bits, 0xe8/0xe0 passes all four
        /// TransactionDirection values; for example, 0xf4 &amp; 0xe8 = 0xe0. The pair 0xf8/0xf0
        /// passes only 0xf0 and 0xf4.
        /// </summary>
        public const Int32 kBothStartByteMask = 0xe8;
        public const Int32 kBothStartByteFixedBits = 0xe0;
        public const Int32 kStartByteMask = 0xf8;
        public const Int32 kStartByteFixedBits = 0xf0;
        public const Int32 kMaxBadBytesAllowed = 1000;
        public const ushort kFlagValue = 0x7eff;
        public const Int32 kMaxReceiveMessageLength = 220;
        /// <summary>
        /// 4 is the 0x04 by which each retransmit TransactionDirection value exceeds its plain
        /// value, as in 0xe0 to 0xe4.
        /// </summary>
        public const Int32 kRetransmitBit = 4;
        public const Int32 kMaxSubMsgLength = 240;
        public const Int32 kMessageHeaderLength = 7;
        public const Int32 kMaxSubMsgLengthToTransponder = 28;

        /// <summary>
        /// Equals TransactionDirection.CS_to_Coordinator, and TransmitUDPPacketToCoordinator writes
        /// it as the start byte after the two flag bytes.
        /// </summary>
        public const Int32 kMsgToTransponder = 0xe0;
   
        /// <summary>
        /// With kTroubleMask this splits a byte into nibbles: 0x23 &amp; 0xf0 gives 0x20
        /// (kTransponderTrouble), and 0x23 &amp; 0x0f gives 3.
        /// </summary>
        public const Int32 kMessageTypeBit = 0xf0;
        public const Int32 kTroubleMask = 0x0f;
        /// <summary>
        /// kTransponderOKResponse and kTransponderImOKCheck are both 0x00, so they cannot be told
        /// apart by value.
        /// </summary>
        public const Int32 kTransponderOKResponse = 0x00;
        public const Int32 kTransponderImOKCheck = 0x00;
        public const Int32 kTransponderTrouble = 0x20;
        public const Int32 kTransponderTroubleRestored = 0x30;
        public const Int32 kMUXBusPointTrouble = 0x40;
        public const Int32 kMUXBusPointTroubleRestored = 0x50;
        public const Int32 kTransponderEventAcknowledge = 0x70;
        public const Int32 kDeviceStatusMapResponse = 0x60;
        public const Int32 kRequestTransTroublesResponse = 0xA0;
        public const Int32 kMaintenanceLevelMap = 0x80;
        public const Int32 kAllowAlarmSilenceAck = 0x0E;
        public const Int32 kTransReadConfigurationData = 0x90;
        public const Int32 kTransReadOutputData = 0xB0;

        public const Int32 kDefaultRadioId = 0x00;
        /// <summary>
        /// 247 is kMaxSubMsgLength (240) plus kMessageHeaderLength (7), written as a literal, so it
        /// does not follow changes to either one.
        /// </summary>
        public const Int32 kTotalSubMsgLen = 247;
        public const Int32 kBitsPerByte = 8;
        public const Int32 kBytesPerInt = 4;
        public const Int32 kOutputChangeShiftBit = 4;
        /// <summary>
        /// The change masks are 0x04 for siren, 0x02 for strobe and 0x01 for green LED. The siren
        /// and strobe masks differ from kTransponderSirenOutput (0x02) and kTransponderStrobeOutput
        /// (0x01).
        /// </summary>
        public const Int32 kChangeSirenStateMask = 1 << 2;
        public const Int32 kChangeStrobeStateMask = 1 << 1;
        public const Int32 kChangeGreenLEDStateMask = 1 << 0;

        public const Int32 SetValue = 1;

        public const Int32 kMaxEvtTag = 0xff;
        /// <summary>
        /// 0x10 is also the value of kCentralStationImOKCheck.
        /// </summary>
        public const Int32 kAlarmTestMessage = 0x10; //Short version.
        public const Int32 kVerboseAlarmTestMessage = 0xe0;  //Longer version of Alarm Test message.
    }

    public enum FirmwareUpdateResponse : int
    {
        ACK,
        CRC_ERROR,
        NACK,
        BUSY,
        UPDATED,
    }

    public enum ManualIpConfigStatus : int
    {
        /// <summary>
        /// Manual IP Config of the Coordinator
        /// </summary>
        Failed = 0,
        Success,
        IPConflict,
    }

    public enum AddDeleteReceiverStatus : int
    {
        Failed = 0,
        Success,
    }

    public enum SetCoordinatorValuesStatus : int
    {
        Failed = 0,
        InvalidIPAddress,
        InvalidGateway,
        InvalidSubnetMask,
        InvalidTCPPortNumber,
        NetworkNameTooLong,
        SerialNumberTooLong,
        IpAddressNotInvalidSubnet,
        /// <summary>
        /// Success sits at 100, apart from the failure codes 0 to 7, so failure codes added after
        /// them leave its value unchanged.
        /// </summary>
        Success = 100,
    }       

    public enum TransactionDirection : int
    {
        /// <summary>
        /// The high nibble separates the two directions, 0xe0 for CS_to_Coordinator and 0xf0 for
        /// Coordinator_to_CS, and adding 0x04 gives each one's retransmit value.
        /// </summary>
        CS_to_Coordinator = 0xe0,
        Coordinator_to_CS = 0xf0,
        CS_to_Coordinator_Retransmit = 0xe4,
        Coordinator_to_CS_Retransmit = 0xf4,
    }

    [Serializable]
    public enum EnumPointType : int
    {
        None = 0,
        Receiver = 1,
        VirtualReceiver = 2,
        AlertUnit = 3,
    }

    public enum TransmitterTypes : int
    {
        User = 0,
        Security,
        Maintenance,
        ManDown,
        /// <summary>
        /// Asset_Tracking is pinned to 10, leaving 4 to 9 unassigned.
        /// </summary>
        Asset_Tracking = 10,
    }

    public enum ModelTypes : int
    {
        Transmitter = 0,
        SE3_TRM_Series,
        SEC_3402_Series,
    }

    public enum EnumTransmitterVer : int
    {
        kVersionSE1 = 0,
        kVersionSE2,
    }

    public enum FirmwareUploadStatus : int
    {
        /// <summary>
        /// enum members for firmware version upload
        /// </summary>
        CoordinatorBootSuccessfull,
        ReceiverBootSuccessfull,
        TransmitterBootSuccessfull,
        CoordinatorBootFailed,
        ReceiverBootFailed,
        TransmitterBootFailed,
        PktSendSuccessForCoordinator,
        PktSendSuccessForReceiver,
        PktSendSuccessForTransmitter,
        PktSendFailedForCoordinator,
        PktSendFailedForReceiver,
        PktSendFailedForTransmitter,
        ConnectionFailed,
        VersionsIdenticalForCoordinator,
        VersionsIdenticalForReceiver,
        VersionsIdenticalForTransmitter,
        SendException
    }

    public enum EnumRxMsgState : int
    {
        /// <summary>
        /// EnumRcvMsgState_old has these states without kGetCoordinator_ID. From kGetSubMessages
        /// onward the two enums therefore differ by one, with 7 here against 6 there.
        /// </summary>
        kGetFlagFirstByte = 0,
        kGetFlagSecondByte,
        kGetStartByte,
        kGetRadioID,
        kGetMessageLength,
        kGetTransponder_ID,
        kGetCoordinator_ID,
        kGetSubMessages,
        kGetCRC_MSB,
        kGetCRC_LSB
    }

    public enum EnumRcvMsgState_old : int
    {
        kGetFlagFirstByte = 0,
        kGetFlagSecondByte,
        kGetStartByte,
        kGetRadioID,
        kGetMessageLength,
        kGetTransponder_ID,
        kGetSubMessages,
        kGetCRC_MSB,
        kGetCRC_LSB
    }

    public enum EnumRcvMsgState : int
    {
        /// <summary>
        /// Values are implicit, from 0 for flagFirstByte through 30 for batchNumber, so inserting a
        /// member renumbers every member after it.
        /// </summary>
        flagFirstByte,
        flagSecondByte,
        startByte,
        radioID,
        messageLength,
        transponder_ID,
        coordinator_ID,
        command_ID,
        ip,
        mac,
        subnetMask,
        gateway,
        tcpPortNumber,
        version,
        nameLength,
        name,
        serialLength,
        serial,
        numOfReceivers,
        receiverAddrStatus,
        receiverRadioId,
        encryptionState,
        tag,
        cRC_MSB,
        cRC_LSB,
        bootLoaderMajor,
        bootLoaderMinor,
        applicationMajor,
        applicationMinor,
        acknowledgementType,
        batchNumber
    }

    public enum EnumMsgDirection : int
    {
        MsgFromTransponder = 0,
        MsgToTransponder = 1,
    }

    public enum EnumMsgDecodeResult : int
    {
        /// <summary>
        /// kMessageDecodeErrors is 0, so a default-initialized EnumMsgDecodeResult reads as a
        /// decode error.
        /// </summary>
        kMessageDecodeErrors = 0,
        kMessageDecodeSuccessful,
        kMessageDecodeShed,
        kTransponderIsInCommFail,
    }

    /// <summary>
    /// Firmware Uploader
    /// </summary>
    public enum TransmitterFWPacketType : int
    {

        InitStart = 0x00,
        SendAddress = 0x01,
        SendData = 0x02,
        SendSettings = 0x03,
        SendSettingEOF = 0x04,
        SendBootCommand = 0x05,

    }

    /// <summary>
    /// Added for Coordinator boot loader
    /// </summary>
    public enum BootStatus : int 
    {
        Ongoing = 0,
        Started = 1,
        Completed = 2,
        Cancel = 3,
        Run = 4,
        Error = 5,
    }

    /// <summary>
    /// BootType Enum added to handle Boot loader for mutiple Devices..
    /// </summary>
    public enum BootType : int{
        Coordinator = 0,
        Receiver = 1,
        Transmitter = 2,
    }

    #endregion
}
