/*
 * Moves device messages from the shared Controller queue into a local batch and decodes each one
 * by the type bits of its first sub-message byte. Decoding sends the matching acknowledgement
 * through Controller.SendAcknowledge and updates Controller state. ProcessReceivedMsgFromQueue
 * drives the flow. IsDataPresent moves a batch while holding the shared queue's lock, then each
 * DeviceMessage goes to ProcessSubMessage. ProcessSubMessage looks up the transponder's SETrpBuff
 * record, marks it connected and timestamps it before decoding. SETrpBuff also keeps a static list
 * of sent commands that event acknowledgements prune by event tag, and SETrpStatus counts traffic
 * per transponder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace PelvaZa.BaseComm
{
    /// <summary>
    /// Each instance owns a private batch queue and its own SEMainBuffer. Everything else it reads
    /// or changes lives in static members of Controller, so decoding a message has effects beyond
    /// this object.
    /// </summary>
    public class MessageProcessor
    {
        // define log file
        private static readonly ILog s_Log = log4net.LogManager.GetLogger(typeof(MessageProcessor));

        /// <summary>
        /// local message queue
        /// </summary>
        private MessageQueue localMsgQueue = new MessageQueue(SEDefinition.kMaxMessageQueueSize);

        /// <summary>
        /// Source of the SETrpBuff records looked up by transponder id in ProcessSubMessage,
        /// ProcessTransponderOkResponse and the two sent-command helpers. Each of them treats a
        /// null result as an unknown transponder.
        /// </summary>
        private SEMainBuffer seMainBuff = new SEMainBuffer();

        /// <summary>
        /// message processor
        /// </summary>
        public MessageProcessor()
        {
            // Starts with an empty batch; IsDataPresent clears the queue again at the start of
            // every call.
            localMsgQueue.Clear();
        }


        /// <summary>
        /// process data at the message queue of messages
        /// </summary>
        public bool IsDataPresent()
        {
            // Clearing first discards anything left from the previous batch.
            // ProcessReceivedMsgFromQueue empties the local queue before it calls back here, so on
            // that path no undecoded message is dropped.
            localMsgQueue.Clear();
            
            // Dequeue all messages from the message queue and bring all message to local
            // queue to do process
            lock (Controller.m_MsgQueue.SyncRoot)
            {
                // Code that locks the same SyncRoot is held off until the drain ends, so one call
                // moves a consistent snapshot. An exception ends the drain early: messages already
                // moved stay in the local batch, the rest stay on the shared queue, and the lock
                // is released when the block exits.
                try
                {
                    while (Controller.m_MsgQueue.Count > 0)
                    {
                        // The cast throws InvalidCastException for an item that is not a
                        // DeviceMessage. That lands in the catch below and stops the drain. Null
                        // items are dequeued and skipped, not forwarded.
                        DeviceMessage dev = (DeviceMessage)Controller.m_MsgQueue.Dequeue();
                        if (dev != null)
                            localMsgQueue.Enqueue(dev);
                    }
                }
                catch (Exception e)
                {
                    s_Log.Error(e.ToString());
                }
            }

            // True when at least one non-null message was moved. It is false when the shared queue
            // was empty, or when an exception hit before the first move.
            return localMsgQueue.Count > 0;

        }


        /// <summary>
        /// checking if it is IS IN TIME using timestarted
        /// timer started
        /// </summary>
        /// <param name="startedTime">started time</param>
        private bool IsInTime(DateTime startedTime)
        {
            // Elapsed time uses local wall-clock time, so a clock adjustment during processing
            // changes the result.
            DateTime now = DateTime.Now;
            // The comparison is strictly greater than: 10.0 seconds elapsed still counts as in
            // time, 10.5 seconds does not.
            if (((now - startedTime).TotalSeconds) > 10)
            {
                // quit if the process time has lasted 10 seconds
                return false;
            }
            return true;
        }
 

        /// <summary>
        /// process message on the queue of messages
        /// </summary>
        public void ProcessReceivedMsgFromQueue()
        {
            // The 10-second budget is checked only between batches, so a batch already moved to
            // the local queue is decoded in full even past the limit. IsInTime is evaluated before
            // IsDataPresent, so once time runs out the shared queue is not drained and its
            // messages wait for the next call.
            DateTime start = DateTime.Now;
            // doing the process within some duration
            while (IsInTime(start) && IsDataPresent())
            {
                // if the message queue doesn't has data, then break and exist while () loop
                while (localMsgQueue.Count > 0)
                {
                    // The inner loop empties localMsgQueue before IsDataPresent is called again.
                    // This matters because IsDataPresent clears the local queue first.
                    DeviceMessage dev = (DeviceMessage)localMsgQueue.Dequeue();
                    if (dev != null)
                    {
                        // got a device message to process
                        ProcessSubMessage(dev);
                    }
                }
            }
        }

        /// <summary>
        /// Decodes one DeviceMessage by the type bits of the byte at iSubMsgIdx, sends the matching
        /// acknowledgement and updates Controller state. Every branch of the switch either sets
        /// transponderFound or leaves enumResult at kMessageDecodeErrors. The loop body therefore
        /// runs at most once per call, with iSubMsgIdx and iTypicalEntry both 0. A message from a
        /// transponder without a record is logged and is neither acknowledged nor decoded.
        /// </summary>
        public void ProcessSubMessage(DeviceMessage devMsg)
        {
            // Any value other than kMessageDecodeErrors lets the loop condition pass on the first
            // pass.
            EnumMsgDecodeResult enumResult = EnumMsgDecodeResult.kMessageDecodeShed;
            int iSubMsgIdx = 0;

            int iMsg;
            int iTransponderId = devMsg.m_yTransponderId;

            // Only the alarm branches read this, and both of them set it before use.
            int iExtendedEntriesFlag = 2;
            int iAudioEntries;
            int iLength;
            int iOutputState;
            int iTypicalEntry = 0;
            int iEventTag = 0;
            int iRemainingLength;
            int iInputState;
            bool transponderFound = false;

            SETrpBuff devTrpBuff = seMainBuff.GetTransponderRecord(devMsg.m_yTransponderId);

            if (devTrpBuff == null)
            {
                s_Log.Error("Record not found in database for transponder " + devMsg.m_yTransponderId.ToString());
            }
            else
            {
                // Any message marks the transponder connected again and refreshes its
                // last-received time. This happens before decoding and stays in effect even if
                // decoding later fails.
                if (!devTrpBuff.Connected)
                {
                    devTrpBuff.ConnectionUp();
                }
                devTrpBuff.m_LastMessageReceivedTime = DateTime.Now;

                while (iSubMsgIdx < devMsg.GetSubMsgLen()  &&
                    (enumResult != EnumMsgDecodeResult.kMessageDecodeErrors) &&
                    (!transponderFound))
                {
                    bool newInput = true;

                    // kMessageTypeBit keeps only the type bits. Several branches then read other
                    // bits of the same byte, most often its low nibble, as flags or an operation
                    // code.
                    iMsg = devMsg.m_ySubMessages[iSubMsgIdx] & SEDefinition.kMessageTypeBit;
                    switch (iMsg)
                    {
                        case SEDefinition.kAlarmTestMessage:
                        case SEDefinition.kVerboseAlarmTestMessage: // New Status Byte for CH5
                            // The event tag echoed in acknowledgements is always read from the
                            // fixed offset 4, not relative to iSubMsgIdx.
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            if (iSubMsgIdx > devMsg.GetSubMsgLen())
                            {
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            }
                            // A low nibble of 0x0F in the first byte selects the extended layout.
                            // That layout adds two bytes to the length and moves the new-input
                            // flag to bit 0x20 of byte 1. Otherwise the flag is bit 0x02 of the
                            // first byte.
                            if ((devMsg.m_ySubMessages[iSubMsgIdx + iTypicalEntry] & 
                                0x0F) == 0x0f)
                            {
                                iExtendedEntriesFlag = 0x02;
                                newInput = ((devMsg.m_ySubMessages[iSubMsgIdx + iTypicalEntry + 1] &
                                    0x20) == 0x20);
                            }
                            else
                            {
                                iExtendedEntriesFlag = 0x00;
                                newInput = ((devMsg.m_ySubMessages[iSubMsgIdx + iTypicalEntry] &
                                    0x02) == 0x02);
                            }
                            // With iTypicalEntry at 0, the entry count is the low nibble of byte 3
                            // in the extended layout and of byte 1 otherwise.
                            iAudioEntries = devMsg.m_ySubMessages[iSubMsgIdx + iTypicalEntry + 
                                1 + iExtendedEntriesFlag] & 0x0F;
                            if (iMsg == SEDefinition.kVerboseAlarmTestMessage)
                            {
                                iInputState = 4; // 4 Typical Entries
                            }
                            else
                            {
                                iInputState = 2; // Default
                            }
                            iOutputState = 2;
                            // Example: extended layout, verbose type and byte 3 = 0x03 give 7 + 2
                            // + 3*4 + 2 = 23. Plain layout, non-verbose type and byte 1 = 0x03
                            // give 7 + 0 + 3*2 + 2 = 15. The value only advances iTypicalEntry.
                            iLength = 7 + iExtendedEntriesFlag + (iAudioEntries * iInputState) + iOutputState;
                            // Every acknowledgement passes the last byte of the sub-message back
                            // as the receive-error byte. A length of 0 never reaches this read,
                            // because the loop is not entered.
                            int iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                            // The acknowledgement goes out before the test-message check, so it is
                            // sent whether or not the message is parsed as a test message.
                            Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, 0x31, (byte)iRxError, iEventTag);

                            // Identify Test Messages
                            if ((devMsg.m_ySubMessages[1] & 0x20) != 0 &&
                                devMsg.m_ySubMessages[3] > 0 &&
                                11 + (devMsg.m_ySubMessages[3] * 2) < devMsg.m_ySubMessages.Length)
                            {
                                // Reached only when bit 0x20 of byte 1 is set, byte 3 holds a
                                // receiver count n > 0, and 11 + 2n is a valid index. That bound
                                // covers the last byte read below, the model byte at 4 + 2n + 2 +
                                // 5 = 11 + 2n.
                                TransmitterInformation transmitterInfo = new TransmitterInformation();
                                // The low five bits of byte 1 select the transmitter type. Values
                                // other than 0x00, 0x01, 0x02, 0x03 and 0x0A leave Type at its
                                // default.
                                int iTestByte = devMsg.m_ySubMessages[1] & 0x1F;
                                int iVersionHex0 = 0;
                                int iVersionHex1 = 0;

                                byte[] TXIDBytes = new byte[3];
                                int iDataLocation = 0;

                                transmitterInfo.UpdatedDateTime = DateTime.Now;
                                transmitterInfo.NoOfReceiverReporting = devMsg.m_ySubMessages[3];
                                // The array has room for n receivers, but only slot 0 is filled,
                                // from byte 4.
                                transmitterInfo.ReceiverAddress = new int[transmitterInfo.NoOfReceiverReporting];
                                transmitterInfo.ReceiverAddress[0] = devMsg.m_ySubMessages[4];

                                // The three ID bytes follow the 2n receiver bytes. For n = 1 they
                                // are bytes 6, 7 and 8, which leaves iDataLocation at 8 for the
                                // pre-increments below.
                                for (int i = 0; i < 3; i++)
                                {
                                    iDataLocation = 4 + (transmitterInfo.NoOfReceiverReporting * 2) + 
                                        i;
                                    TXIDBytes[i] = devMsg.m_ySubMessages[iDataLocation];
                                }
                                // The ID is assembled big-endian: bytes 0x01, 0x02, 0x03 give
                                // 0x010203 = 66051.
                                transmitterInfo.TransmitterID = (TXIDBytes[0] << 16) + (TXIDBytes[1] << 8) + TXIDBytes[2];
                                s_Log.Info("Test Message Received from Coordinator ID : " + devMsg.m_yTransponderId);
                                s_Log.Info("Transmitter ID: " + transmitterInfo.TransmitterID);

                                if (iTestByte == 0x02)
                                {
                                    transmitterInfo.Type = TransmitterTypes.Maintenance;
                                    s_Log.Info("Transmitter Type: Maintenance");
                                }
                                else if (iTestByte == 0x01)
                                {
                                    transmitterInfo.Type = TransmitterTypes.Security;
                                    s_Log.Info("Transmitter Type: Security");
                                }
                                else if (iTestByte == 0x00)
                                {
                                    transmitterInfo.Type = TransmitterTypes.User;
                                    s_Log.Info("Transmitter Type: User");
                                }
                                else if (iTestByte == 0x03)
                                {
                                    transmitterInfo.Type = TransmitterTypes.ManDown;
                                    s_Log.Info("Transmitter Type: Mandown");
                                }
                                else if (iTestByte == 0x0A)
                                {
                                    transmitterInfo.Type = TransmitterTypes.Asset_Tracking;
                                    s_Log.Info("Transmitter Type: Asset_Tracking");
                                }

                                // Each pre-increment steps to the next byte after the ID. With n =
                                // 1, ageing is byte 9, configuration byte 10, the two version
                                // bytes 11 and 12, and the model byte 13.
                                transmitterInfo.Ageing = devMsg.m_ySubMessages[++iDataLocation];
                                transmitterInfo.ConfigurationByte = devMsg.m_ySubMessages[++iDataLocation];
                                iVersionHex0 = devMsg.m_ySubMessages[++iDataLocation];
                                iVersionHex1 = devMsg.m_ySubMessages[++iDataLocation];

                                String sHex0 = "";
                                String sHex1 = "";
                                // Version bytes are written in decimal and zero-padded only below
                                // 10: bytes 3 and 12 give "03.12", and a byte of 100 or more gives
                                // three digits.
                                if (iVersionHex0 < 10) sHex0 = "0";
                                if (iVersionHex1 < 10) sHex1 = "0";
                                transmitterInfo.Version = sHex0 + iVersionHex0 + "." + sHex1 + iVersionHex1;
                                // The raw byte is cast to ModelTypes. A byte with no named member
                                // still yields a value, which is logged as its number.
                                transmitterInfo.Model = (ModelTypes)devMsg.m_ySubMessages[++iDataLocation];
                                s_Log.Info("Ageing Byte : " + transmitterInfo.Ageing);
                                s_Log.Info("Configuration Byte : " + transmitterInfo.ConfigurationByte);
                                s_Log.Info("Version Byte : " + transmitterInfo.Version);
                                s_Log.Info("Model Byte : " + transmitterInfo.Model);

                                // Recorded only while a transmitter scan runs and the
                                // configuration byte is non-zero. Both branches below take the
                                // same three steps: notify through the delegate, append to
                                // gTransmitterInformation, then call
                                // SendProlongDelayAndStartTransmitter.
                                if (Controller.ScanTransmitterStarted)
                                {
                                    if (transmitterInfo.ConfigurationByte != 0)
                                    {
                                        if (Controller.gTransmitterInformation.Count == 0)
                                        {
                                            Controller.addTxTestMessageDelegate.Invoke(transmitterInfo);
                                            Controller.gTransmitterInformation.Add(transmitterInfo);
                                            // retries are performed in processmanager.
                                            Controller.SendProlongDelayAndStartTransmitter();
                                        }
                                        else
                                        {
                                            Controller.addTxTestMessageDelegate.Invoke(transmitterInfo);
                                            Controller.gTransmitterInformation.Add(transmitterInfo);
                                            Controller.SendProlongDelayAndStartTransmitter();
                                        }
                                    }
                                }
                            }
                            iTypicalEntry += iLength;
                            transponderFound = true;
                            break;
                        case SEDefinition.kTransponderOKResponse:
                            int iAckresult = 0;
                            // The OK response is decoded from the byte at iSubMsgIdx. The check
                            // that follows replaces the returned result, and iAckresult receives
                            // GetSubMsgLen().
                            enumResult = ProcessTransponderOkResponse(devMsg, iSubMsgIdx, out iAckresult);
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            if (iSubMsgIdx > devMsg.GetSubMsgLen())
                            {
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            }
                            else
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                // Only this type is acknowledged with kSendAckOKResponse. The
                                // other fixed-length status types use kSendAck with the same 0x30
                                // argument.
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAckOKResponse, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            iTypicalEntry++;
                            transponderFound = true;
                            break;
                        // The fixed-length status types from here to kRequestTransTroublesResponse
                        // differ only in the amount added to iTypicalEntry. It is 2 for
                        // transponder trouble and restore, 3 for bus-point trouble, restore and
                        // the troubles response, and 9 for the status map.
                        case SEDefinition.kTransponderTrouble:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            if (iSubMsgIdx > devMsg.GetSubMsgLen())
                            {
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            }
                            else
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            iTypicalEntry += 2;
                            transponderFound = true;
                            break;
                        case SEDefinition.kTransponderTroubleRestored:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            if (iSubMsgIdx > devMsg.GetSubMsgLen())
                            {
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            }
                            else
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            iTypicalEntry += 2;
                            transponderFound = true;
                            break;
                        case SEDefinition.kMUXBusPointTrouble:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            if (iSubMsgIdx > devMsg.GetSubMsgLen())
                            {
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            }
                            else
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            iTypicalEntry += 3;
                            transponderFound = true;
                            break;
                        case SEDefinition.kMUXBusPointTroubleRestored:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            if (iSubMsgIdx > devMsg.GetSubMsgLen())
                            {
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            }
                            else
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            iTypicalEntry += 3;
                            transponderFound = true;
                            break;
                        case SEDefinition.kTransponderEventAcknowledge:
                            // The byte at index 1 is looked up as an event tag in the shared
                            // sent-command list, and a matching entry is removed. A miss is only
                            // logged.
                            int iAckResult = HandleEventAcknowledge(devMsg, iSubMsgIdx + 1);
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            // The post-increment leaves iSubMsgIdx at 1, so the tag check compares
                            // byte 1 with SentCommandEventTagId. A low nibble of 0 sets kRxOpAck.
                            // Any other value sends the same acknowledgement and sets kRxOpNack.
                            // bRxOpStatus changes only when byte 1 matches the tag of the command
                            // last sent.
                            if ((devMsg.m_ySubMessages[iSubMsgIdx++] & 
                                0x0F) == 0)
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendEventAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                                if (devMsg.m_ySubMessages[iSubMsgIdx++] == Controller.SentCommandEventTagId)
                                    Controller.bRxOpStatus = SEDefinition.EnumRxOpResponse.kRxOpAck;
                            }
                            else
                            {
                                // iSubMsgIdx - 1 rereads the byte tested above. Status 2 and every
                                // other non-zero status take identical steps.
                                if ((devMsg.m_ySubMessages[iSubMsgIdx - 1] & 
                                    0x0F) == 2)
                                {
                                    iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                    Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendEventAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                    enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                                    if (devMsg.m_ySubMessages[iSubMsgIdx++] == Controller.SentCommandEventTagId)
                                        Controller.bRxOpStatus = SEDefinition.EnumRxOpResponse.kRxOpNack;
                                }
                                else
                                {
                                    iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                    Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendEventAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                    enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                                    if (devMsg.m_ySubMessages[iSubMsgIdx++] == Controller.SentCommandEventTagId)
                                        Controller.bRxOpStatus = SEDefinition.EnumRxOpResponse.kRxOpNack;
                                }
                            }
                            iTypicalEntry += 4;
                            transponderFound = true;
                            break;
                        case SEDefinition.kDeviceStatusMapResponse:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            if (iSubMsgIdx > devMsg.GetSubMsgLen())
                            {
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            }
                            else
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            iTypicalEntry += 9;
                            transponderFound = true;
                            break;
                        case SEDefinition.kRequestTransTroublesResponse:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            if (iSubMsgIdx > devMsg.GetSubMsgLen())
                            {
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            }
                            else
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            iTypicalEntry += 3;
                            transponderFound = true;
                            break;
                        case SEDefinition.kMaintenanceLevelMap:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            // The entry count is byte 1, giving a length of 5 + 2 * count; a count
                            // of 4 gives 13. This type is acknowledged with kSendAckNoEventTag and
                            // 0x3F.
                            iAudioEntries = devMsg.m_ySubMessages[iSubMsgIdx + iTypicalEntry + 1];
                            iLength = 5 + (iAudioEntries * 2);
                            iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                            Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAckNoEventTag, iTransponderId, 0x3F, (byte)iRxError, iEventTag);
                            iTypicalEntry += iLength;
                            enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            transponderFound = true;
                            break;
                        case SEDefinition.kTransReadConfigurationData:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            // Any bit of SEDefault.LSBMask set in the first byte is a decode
                            // error, which ends the loop without an acknowledgement. Otherwise the
                            // last byte is passed both as the third argument and as the
                            // receive-error byte.
                            if ((devMsg.m_ySubMessages[iSubMsgIdx++] & SEDefault.LSBMask) != 0)
                            {
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            }
                            else
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, iRxError, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                                iTypicalEntry += 17;
                                transponderFound = true;
                            }
                            break;
                        case SEDefinition.kTransReadOutputData:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            // Only a first byte exactly equal to 0xB2 is acknowledged. Any other
                            // value advances iSubMsgIdx and leaves enumResult unchanged, and the
                            // loop still ends through transponderFound.
                            if (devMsg.m_ySubMessages[iSubMsgIdx] == 0xB2)
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, iRxError, (byte)iRxError, iEventTag);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            else
                            {
                                iSubMsgIdx++;
                            }
                            iTypicalEntry += 2;
                            transponderFound = true;
                            break;
                        case SEDefinition.kTransponderDebugMessage:
                            // iRemainingLength is the sub-message length minus its first byte.
                            // Only a low nibble of 0x03 in the first byte triggers version
                            // parsing, and this type sends no acknowledgement.
                            iRemainingLength = devMsg.GetSubMsgLen() - 1;
                            int iActualLength = devMsg.m_ySubMessages[iSubMsgIdx + iTypicalEntry] &
                                0x0F;
                            if (iActualLength == 0x03)
                            {
                                for (int iLoop = 1; iLoop <= 0x40 && iLoop + 3 < devMsg.GetSubMsgLen(); iLoop += 4)
                                {
                                    Controller.gsVersion.Add(devMsg.m_ySubMessages[iLoop] + "." +
                                        devMsg.m_ySubMessages[iLoop + 1] + "." +
                                        devMsg.m_ySubMessages[iLoop + 2] + "." +
                                        devMsg.m_ySubMessages[iLoop + 3]);
                                }
                            }
                            iTypicalEntry += iRemainingLength;
                            enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            transponderFound = true;
                            break;
                        case SEDefinition.kCoordinatorSubMessage:
                            iEventTag = devMsg.m_ySubMessages[0x04];
                            iRemainingLength = devMsg.GetSubMsgLen() - 1;
                            // The low nibble of the first byte selects the coordinator operation.
                            // A value not handled below is a decode error.
                            int iReceiverReceivedOperation = devMsg.m_ySubMessages[iSubMsgIdx + iTypicalEntry] &
                                0x0F;
                            if (iReceiverReceivedOperation == 0x04)
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, 0x30, (byte)iRxError, iEventTag);
                                iTypicalEntry += iRemainingLength;
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            else if (iReceiverReceivedOperation == 0x06)
                            {
                                //Receiver Load Setting
                                Array.Clear(Controller.ReceiverOpStatus, 0, 5);
                                // Bytes 1 to 5 are copied into the first five cleared slots of
                                // ReceiverOpStatus, and no acknowledgement is sent. Array.Copy
                                // throws ArgumentException if either array is too short for five
                                // elements from those offsets.
                                Array.Copy(devMsg.m_ySubMessages, 1, Controller.ReceiverOpStatus, 0, 5);
                                Controller.bRxOpStatus = SEDefinition.EnumRxOpResponse.kRxOpAck;
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            else if (iReceiverReceivedOperation == 0x07)
                            {
                                //Receiver Load Setting - Failure
                                Array.Clear(Controller.ReceiverOpStatus, 0, 5);
                                Array.Copy(devMsg.m_ySubMessages, 1, Controller.ReceiverOpStatus, 0, 5);
                                // This is the same copy as for 0x06; only the resulting status
                                // differs, kRxOpNack instead of kRxOpAck.
                                Controller.bRxOpStatus = SEDefinition.EnumRxOpResponse.kRxOpNack;
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            else if (iReceiverReceivedOperation == 0x0C)
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                // Acknowledged with 0xCC. When byte 2 is 0x04, byte 1 is passed to
                                // Controller.ipConflictResponse after the acknowledgement is sent.
                                Controller.SendAcknowledge(SEDefinition.EnumAckType.kSendAck, iTransponderId, 0xCC, (byte)iRxError, iEventTag);
                                iTypicalEntry += iRemainingLength;
                                if (devMsg.m_ySubMessages[2] == 0x04) Controller.ipConflictResponse(devMsg.m_ySubMessages[1]);
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            //For Firmware Update Event Tag
                            else if (iReceiverReceivedOperation == 0x0F)
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                iTypicalEntry += iRemainingLength;
                                // The status byte is read at index 1 while the tag is compared at
                                // byte 4. The status is forwarded only when that tag matches
                                // SentFwEventTagId, and no acknowledgement is sent.
                                iSubMsgIdx = 1;
                                if (devMsg.m_ySubMessages[4] == Controller.SentFwEventTagId)
                                {
                                    SEDefinition.EnumRxOpResponse rxResponse = SEDefinition.EnumRxOpResponse.kRxFwUploadIdle;
                                    SEDefinition.EnumRxOpResponse enumStatus = SEDefinition.EnumRxOpResponse.kRxFwUploadIdle;

                                    // Status bytes 0x00 to 0x04 map to Ack, CRC error, Nack, Busy
                                    // and Updated in that order. 0x05, 0x08, 0x09 and 0x0A all
                                    // mean finished. Any other value forwards kRxFwUploadIdle.
                                    if (devMsg.m_ySubMessages[iSubMsgIdx] == 0x00)
                                        rxResponse = SEDefinition.EnumRxOpResponse.kRxFwUploadAck;
                                    else if (devMsg.m_ySubMessages[iSubMsgIdx] == 0x01)
                                        rxResponse = SEDefinition.EnumRxOpResponse.kRxFwUploadCRCError;
                                    else if (devMsg.m_ySubMessages[iSubMsgIdx] == 0x02)
                                        rxResponse = SEDefinition.EnumRxOpResponse.kRxFwUploadNack;
                                    else if (devMsg.m_ySubMessages[iSubMsgIdx] == 0x03)
                                        rxResponse = SEDefinition.EnumRxOpResponse.kRxFwUploadBusy;
                                    else if (devMsg.m_ySubMessages[iSubMsgIdx] == 0x04)
                                        rxResponse = SEDefinition.EnumRxOpResponse.kRxFwUploadUpdated;
                                    else if ((devMsg.m_ySubMessages[iSubMsgIdx] == 0x08) ||
                                        (devMsg.m_ySubMessages[iSubMsgIdx] == 0x05) ||
                                        (devMsg.m_ySubMessages[iSubMsgIdx] == 0x09) ||
                                        (devMsg.m_ySubMessages[iSubMsgIdx] == 0x0A))
                                        rxResponse = SEDefinition.EnumRxOpResponse.kRxFwUploadFinished;

                                    int evtId = Controller.SentFwEventTagId;
                                    // All three values are passed by reference, so
                                    // UpdateFirmwareTransmitterResponse may change them. evtId
                                    // holds the tag's value, so changes made through it affect
                                    // only this local.
                                    Controller.UpdateFirmwareTransmitterResponse(ref rxResponse, ref enumStatus, ref evtId);
                                }

                                // Writes a receive timestamp to the console with 12-hour hours,
                                // minutes, seconds and six fractional digits, whether or not the
                                // tag matched.
                                System.Console.WriteLine(DateTime.Now.ToString("hh.mm.ss.ffffff") + " RX ");

                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            //For Firmware Request Next Packet Event Tag
                            else if (iReceiverReceivedOperation == 0x08)
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                iTypicalEntry += iRemainingLength;
                                // For the next-packet request the tag is compared at byte 3, not
                                // byte 4. The current enumFwOpStatus is passed along with
                                // kRxFwUploadReqNextPkt and an event id of -1.
                                if (devMsg.m_ySubMessages[0x03] == Controller.SentFwEventTagId)
                                {
                                    int commandEvtId = -1;
                                    SEDefinition.EnumRxOpResponse rxResponse = Controller.enumFwOpStatus;
                                    SEDefinition.EnumRxOpResponse enumStatus = SEDefinition.EnumRxOpResponse.kRxFwUploadReqNextPkt;

                                    //Update Firmware Operation Status
                                    Controller.UpdateFirmwareTransmitterResponse(ref rxResponse, ref enumStatus, ref commandEvtId);
                                }
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            else if (iReceiverReceivedOperation == 0x01)
                            {
                                iRxError = devMsg.m_ySubMessages[devMsg.GetSubMsgLen() - 1];
                                iTypicalEntry += iRemainingLength;
                                // Byte 1 selects the receive response: 0x00 is an ack, 0x01 a
                                // manual IP conflict, and any other value a nack.
                                if (devMsg.m_ySubMessages[1] == 0x00)
                                {
                                    SEDefinition.EnumRxOpResponse rxResponse = SEDefinition.EnumRxOpResponse.kRxOpAck;
                                    Controller.UpdateReceiveResponse(ref rxResponse);
                                }
                                else if (devMsg.m_ySubMessages[1] == 0x01)
                                {
                                    SEDefinition.EnumRxOpResponse rxResponse = SEDefinition.EnumRxOpResponse.kManualIPConflict;
                                    Controller.UpdateReceiveResponse(ref rxResponse);
                                }
                                else
                                {
                                    SEDefinition.EnumRxOpResponse rxResponse = SEDefinition.EnumRxOpResponse.kRxOpNack;
                                    Controller.UpdateReceiveResponse(ref rxResponse);
                                }
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            else if (iReceiverReceivedOperation == 0x09)
                            {
                                // Firmware Version
                                Controller.gsVersion.Add(devMsg.m_ySubMessages[2] + "." +
                                    devMsg.m_ySubMessages[3] + "." +
                                    devMsg.m_ySubMessages[4] + "." +
                                    devMsg.m_ySubMessages[5]);
                                iTypicalEntry += iRemainingLength;
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            else if (iReceiverReceivedOperation == 0x05)
                            {
                                // Byte 1 holds the receiver count, and each receiver takes a
                                // seven-byte record from byte 2 on. The loop stops at the stated
                                // count or at the end of the array, whichever comes first.
                                // Example: a count of 2 reads records at 2 and 9 and stops at 16,
                                // which is beyond 2 * 7 = 14.
                                int numOfDetectedReceivers = devMsg.m_ySubMessages[0x01];
                                // Both ID arrays are reused across records, and only their first
                                // three bytes are written. The fourth byte stays 0 in every call
                                // to GetReceiverID.
                                byte[] ySubReceiverID = new byte[4];
                                byte[] yPrimaryReceiverID = new byte[4];

                                for (int i = 2; i <= numOfDetectedReceivers * 7 && i + 6 < devMsg.m_ySubMessages.Length; i += 7)
                                {
                                    int iSignalStrength = 0;
                                    int iCommunicationMethod = 0;
                                    int iReceiverStatus = 0;
                                    // Byte i packs three fields. For 0xA7: signal strength 0xA7 &
                                    // 0x1F = 7, method (0xA7 & 0xC0) >> 6 = 2, and status (0xA7 &
                                    // 0x20) >> 5 = 1.
                                    iSignalStrength = devMsg.m_ySubMessages[i] & 0x1F;
                                    iCommunicationMethod = (devMsg.m_ySubMessages[i] & 0xC0) >> 6;
                                    ySubReceiverID[0] = devMsg.m_ySubMessages[i + 1];
                                    ySubReceiverID[1] = devMsg.m_ySubMessages[i + 2];
                                    ySubReceiverID[2] = devMsg.m_ySubMessages[i + 3];
                                    yPrimaryReceiverID[0] = devMsg.m_ySubMessages[i + 4];
                                    yPrimaryReceiverID[1] = devMsg.m_ySubMessages[i + 5];
                                    yPrimaryReceiverID[2] = devMsg.m_ySubMessages[i + 6];
                                    iReceiverStatus = (devMsg.m_ySubMessages[i] & 0x20) >> 5;
                                    // Each entry is one dash-joined string: sub receiver ID,
                                    // primary receiver ID, strength, method and status.
                                    Controller.gsAvailableReceivers.Add(Controller.GetReceiverID(ySubReceiverID).ToString() + "-" +
                                        Controller.GetReceiverID(yPrimaryReceiverID).ToString() + "-" + iSignalStrength + "-" +
                                        iCommunicationMethod + "-" + iReceiverStatus);
                                }
                                iTypicalEntry += iRemainingLength;
                                enumResult = EnumMsgDecodeResult.kMessageDecodeSuccessful;
                            }
                            else
                                enumResult = EnumMsgDecodeResult.kMessageDecodeErrors;
                            iTypicalEntry += iRemainingLength;
                            transponderFound = true;
                            break;
                        default:
                            // An unknown type advances the index and ends the loop without an
                            // acknowledgement, leaving enumResult unchanged.
                            iSubMsgIdx++;
                            transponderFound = true;
                            break;
                    }

                }
            }

        }

        /// <summary>
        /// processing 
        /// </summary>
        /// <param name="devMsg">a device message</param>
        public EnumMsgDecodeResult ProcessTransponderOkResponse(DeviceMessage devMsg, 
            int iSubMsgIdx, out int iNewSubMsgIdx)
        {
            // The out value is assigned before any return, so every path leaves it at
            // GetSubMsgLen().
            iNewSubMsgIdx = devMsg.GetSubMsgLen();
            // Indexes from 0 up to and including GetSubMsgLen() pass this check.
            if (iSubMsgIdx < 0 || iSubMsgIdx > devMsg.GetSubMsgLen())
            {
                return EnumMsgDecodeResult.kMessageDecodeErrors;
            }

            // get the device configuration info from database
            SETrpBuff devTrpBuff = seMainBuff.GetTransponderRecord(devMsg.m_yTransponderId);
            if (devTrpBuff == null)
            {
                s_Log.Error("Record not found in database for transponder " + devMsg.m_yTransponderId.ToString());
                return EnumMsgDecodeResult.kMessageDecodeErrors;
            }

            bool transponderFound = false;
            // A count above zero means an earlier OK response took control; it is reset here.
            // Example: a takeover sets the count to 1. A following OK with byte 0 resets it
            // silently, and the next OK with byte 0 is logged as unrequested.
            if (devTrpBuff.m_okMsgCount > 0)
            {
                devTrpBuff.m_okMsgCount = 0;
                transponderFound = true;
            }

            // Only a byte exactly equal to 1 counts as a takeover. Any other value leaves
            // m_holdingControl as it was; nothing here clears it.
            bool isHolderCtrl = (devMsg.m_ySubMessages[iSubMsgIdx++] == 1);

            if (isHolderCtrl)
            {
                // process is taking over IO board control
                devTrpBuff.m_holdingControl = true;
                s_Log.Info("PelvaZa Core process is taking over of transponder control " + devMsg.m_yTransponderId);
                devTrpBuff.m_okMsgCount++;
            }
            else
            {
                // don't care message
                if (!transponderFound)
                {
                    s_Log.Info("Received OK Response from Transponder without request " + devMsg.m_yTransponderId);
                }
            }

            return EnumMsgDecodeResult.kMessageDecodeSuccessful;
        }

        /// <summary>
        /// Reads the byte at iSubMsgIdx and matches it against event tags in the shared sent list,
        /// removing the match. Returns the index of the byte after it.
        /// </summary>
        public int HandleEventAcknowledge(DeviceMessage devMsg, int iSubMsgIdx)
        {
            int iTxRxCmdId = devMsg.m_ySubMessages[iSubMsgIdx++];
            RemoveCommandSentFromTransponderRecord(devMsg.m_yTransponderId, iTxRxCmdId);
            return iSubMsgIdx;
        }

        /// <summary>
        /// The record lookup only confirms that the transponder is known. The command goes into the
        /// static list shared by all transponders, and a command whose event tag is already present
        /// is ignored, with the false result not passed on.
        /// </summary>
        public void AddCommandSentToTransponderRecord(int trpid, int cmdid, int evttag)
        {
            // get the device configuration info from database
            SETrpBuff devTrpBuff = seMainBuff.GetTransponderRecord(trpid);
            if (devTrpBuff == null)
            {
                s_Log.Error("Record not present to add command list for transponder " + trpid);
                return;
            }
            
            SETrpBuff.AddCommandToSentList(cmdid, evttag);
        }

        /// <summary>
        /// Removal matches on event tag alone across the shared list, so the removed entry may have
        /// been added for a different transponder id.
        /// </summary>
        private void RemoveCommandSentFromTransponderRecord(int trpid, int evttag)
        {
            // get the device configuration info from database
            SETrpBuff devTrpBuff = seMainBuff.GetTransponderRecord(trpid);
            if (devTrpBuff == null)
            {
                s_Log.Error("Record not present to remove command list for transponder " + trpid);
                return;
            }
            devTrpBuff.RemoveCommandFromSentList(evttag);
        }

    }

    /// <summary>
    /// Records one command sent to a transponder. Lookups match it by event tag only, and the
    /// command id appears only in ToString.
    /// </summary>
    public class TransponderCommandSent
    {
        int commandid;
        int eventtag;

        public TransponderCommandSent(int cmdid, int evttag)
        {
            commandid = cmdid;
            eventtag = evttag;
        }
 
        public bool IsExist(int evttag)
        {
            return eventtag == evttag;
        }

        public override string ToString()
        {
            return "Command id " + commandid + " Event tag " + eventtag; 
        }
    }

    public class SETrpStatus
    {
        public string m_TrpCompId;
        public int TransponderId;

        public uint ulSuccessfulIncomingCommunications;		// Number of messages received successfully from transponder.
        public uint ulTotalOutgoingCommunications;
        public uint ulOutgoingRetries;
        public uint ulIncomingRetries;
        public uint ulOutgoingFailedMessages;

        /// <summary>
        /// Resets all five counters; both constructors call it, so a new status starts at zero.
        /// </summary>
        public void ClearStatistics()
        {
            ulSuccessfulIncomingCommunications = 0;
            ulIncomingRetries = 0;
            ulTotalOutgoingCommunications = 0;
            ulOutgoingFailedMessages = 0;
            ulOutgoingRetries = 0;
        }

        /// <summary>
        /// A successful send counts toward ulTotalOutgoingCommunications and a failed one only
        /// toward ulOutgoingFailedMessages, so the total counts successes, not attempts. The uint
        /// counters wrap to zero past uint.MaxValue unless arithmetic is checked.
        /// </summary>
        public void DataSent(bool success)
        {
            if (success)
            {
                ulTotalOutgoingCommunications++;
            }
            else
            {
                ulOutgoingFailedMessages++;
            }
        }

        public void DataOutRetry()
        {
            ulOutgoingRetries++;
        }

        /// <summary>
        /// A retransmitted message counts only as an incoming retry, never also as a successful
        /// receipt.
        /// </summary>
        public void DataReceived(bool retransmit)
        {
            if (retransmit)
            {
                ulIncomingRetries++;
            }
            else
            {
                ulSuccessfulIncomingCommunications++;
            }
        }

        public SETrpStatus(string cmptid, int trpid)
        {
            m_TrpCompId = cmptid;
            TransponderId = trpid;
            ClearStatistics();
        }

        /// <summary>
        /// With this constructor, m_TrpCompId stays null.
        /// </summary>
        public SETrpStatus(int trpid)
        {
            TransponderId = trpid;
            ClearStatistics();
        }
    }


    /// <summary>
    /// Per-transponder record: connection flag, control state, OK-message count and last-received
    /// time. It also holds a static sent-command list shared by every instance.
    /// </summary>
    public class SETrpBuff
    {
        public int m_TrpId;
        public string m_TrpName;
        public string m_componentId;
        public string m_IPAddr;
        public int m_IPPort;
        public bool m_holdingControl = false;		// Indicates whether core process is
        // the Primary process for the transponder
        // processing against it
        public int m_okMsgCount = 0;	// Keep track of the number of OK messages
        // transponder has been sent. 
        // Only one should be alive and if more than that
        // transponder should be told to stop
        public bool Connected = true;
        /// <summary>
        /// Set when the record is created and refreshed by ProcessSubMessage on every message from
        /// the transponder.
        /// </summary>
        public DateTime m_LastMessageReceivedTime = DateTime.Now;

        public SETrpStatus Status;
        private static readonly ILog s_Log;

        //key=command_id+event_tag
        public static List<TransponderCommandSent> m_commandsSentList = new List<TransponderCommandSent>();

        /// <summary>
        /// Runs once, before the first use of SETrpBuff. It applies BasicConfigurator and then
        /// XmlConfigurator to log4net, and only then creates this type's logger.
        /// </summary>
        static SETrpBuff()
        {
            log4net.Config.BasicConfigurator.Configure();
            log4net.Config.XmlConfigurator.Configure();
            s_Log = log4net.LogManager.GetLogger(typeof(SETrpBuff));
        }

        /// <summary>
        /// ConnectionDown and ConnectionUp only set the Connected flag, so a repeated call in the
        /// same state has no further effect.
        /// </summary>
        public void ConnectionDown()
        {
            if (this.Connected)
            {
                this.Connected = false;
            }
        }

        public void ConnectionUp()
        {
            if (!this.Connected)
            {
                this.Connected = true;
            }
        }

        /// <summary>
        /// Returns the first entry whose event tag equals evtid, or null when none does, as
        /// List.Find returns the default for a reference type.
        /// </summary>
        private static TransponderCommandSent IsCommandSentExist(int evtid)
        {
            return m_commandsSentList.Find(
                delegate(TransponderCommandSent tmpcmd)
                {
                    return tmpcmd.IsExist(evtid);
                });
        }

        /// <summary>
        /// add command to the sent list
        /// </summary>
        public static bool AddCommandToSentList(int cmdid, int evtid)
        {
            // Uniqueness is by event tag only. A new command with a different id but a tag already
            // in the list is rejected with false.
            TransponderCommandSent tpcSent = IsCommandSentExist(evtid);
            if (tpcSent != null)
            {
                //the element exists in list, don't do anything
                return false;
            }

            tpcSent = new TransponderCommandSent(cmdid, evtid);
            m_commandsSentList.Add(tpcSent);
            return true;
        }

        /// <summary>
        /// Removes only the first entry with the tag; AddCommandToSentList keeps tags unique, so
        /// there is at most one. A miss logs the tag as two-digit hex, such as 0A for 10.
        /// </summary>
        public bool RemoveCommandFromSentList(int evtid)
        {
            TransponderCommandSent tpcmdsent = IsCommandSentExist(evtid);
            if (tpcmdsent != null)
            {
                m_commandsSentList.Remove(tpcmdsent);
                s_Log.Debug("Response received for command sent to transponder, removing it from list " + tpcmdsent.ToString());
                return true;
            }
            else
            {
                s_Log.Info("Transponder command not present in list, already removed or not added - event tag " + evtid.ToString("X2"));
                return false;
            }
        }


    }
}
