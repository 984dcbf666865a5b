/*
 * Drives a firmware update over a byte-stream link: it frames protobuf DfuMessage requests, writes
 * them to the current CommunicationType and waits for the device's reply. A background thread
 * reads the device's ring buffer and rebuilds frames byte by byte with a state machine. It checks
 * each frame's checksum and parses the payload into response_data, then sets
 * incoming_packet_auto_reset_event. Every request goes through Write_packet, which resets that
 * event first, so the caller's next WaitOne returns only for a reply that arrives after the write.
 * Download_to_flash_buffer selects the target, starts DFU, compares versions, sets up both
 * transfers and streams the file into the flash buffer block by block. It then calls
 * Upload_to_target, which polls until the target copy is complete and checks its CRC. The request
 * message, the latest response and the per-block CRC state are static and shared by all callers.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Server.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static Server.RkSoftwareProgrammer;
using static Server.Packer;

namespace Server
{
    public class RkSoftwareProgrammer
    {
        /// <summary>
        /// Outcome of one target's update; Prepare_user_result_info turns each value into the text
        /// shown to the user.
        /// </summary>
        public enum RkSoftwareProgrammerResultType
        {
            Success,
            Version_is_current,
            No_response,
            Crc_validation_error,
            Download_to_target_failed,
        }

        /// <summary>
        /// Set by the constructor as well as by Instance; volatile so the unlocked null check in
        /// Instance sees a fully published reference.
        /// </summary>
        private static volatile RkSoftwareProgrammer instance;

        public const int COM_PACKET_INDEX_START_BYTE = 0;
        public const int COM_PACKET_INDEX_MESSAGE_TYPE = 2;
        public const int COM_PACKET_INDEX_MESSAGE_ID = 3;
        public const int COM_PACKET_INDEX_INDICATION_1 = 4;
        public const int COM_PACKET_INDEX_INDICATION_2 = 5;

        public static int Receive_buffer_cyclic_index = 0;
        public static byte[] Incomming_buffer;

        private const int MAX_CONNECTION_RETRY = 5;
        /// <summary>
        /// The receive loop wraps its read index at this size, so it must equal the length of the
        /// device's ring buffer.
        /// </summary>
        public const int COM_INCOMING_BUFFER_BYTES_NUMBER_MAX = 1024;
        private const int COM_INCOMMING_BUFFER_BYTES_NUMBER_MAX = 28;


        /// <summary>
        /// Request being built. The steps reuse it, and assigning a different oneof member, such as
        /// GetFwInfo after StartDfu, replaces the message type that ToByteArray sends.
        /// </summary>
        private static DfuMessage Dfu_message;
        /// <summary>
        /// Rebuilt with one entry for each parsed reply, so ElementAt(0) is always the most recent
        /// response; request methods read it after WaitOne returns.
        /// </summary>
        private static Dictionary<DfuMessage.MessageTypeOneofCase, DfuMessage> response_data;

        /// <summary>
        /// Last flash-buffer transfer status polled by Download_to_flash_buffer.
        /// </summary>
        private static FwTransferStatus fwXstatus;

        private static Thread incoming_communication_buffer_handler_thread;

        /// <summary>
        /// Set by the receive thread once a reply has been parsed; each request step waits on it
        /// with its own timeout.
        /// </summary>
        public static AutoResetEvent incoming_packet_auto_reset_event;
        /// <summary>
        /// Shared with the communication device, which sets it when new bytes are in its ring
        /// buffer; the receive thread waits on it.
        /// </summary>
        public AutoResetEvent Incoming_auto_reset_event;

        /// <summary>
        /// Per-block CRC state: crc_calc holds the file's 4-byte words read so far, crc_place the
        /// number of bytes already turned into words, and crc_at_offset the CRC over them.
        /// </summary>
        private static List<int> crc_calc;
        private static int crc_place;
        private static uint crc_at_offset;


        public CommunicationType Communication_device;

        private static readonly object lockObj = new object();

        /// <summary>
        /// Returns the single shared programmer, creating it under the lock on first use. Later
        /// calls swap in the given communication device and keep the receive thread and events
        /// already made.
        /// </summary>
        public static RkSoftwareProgrammer Instance(ref CommunicationType communication_device)
        {
            if (instance == null)
            {
                lock (lockObj)
                {
                    // Check again once inside the lock
                    if (instance == null)
                    {
                        instance = new RkSoftwareProgrammer(ref communication_device);
                    }
                }
            }
            else
            {
                instance.Set_Communication_Type(ref communication_device);
            }

            return instance;
        }

        /// <summary>
        /// Points the device at this instance's existing event, so the receive thread already
        /// running wakes for the new device's bytes. The thread's read index is not reset.
        /// </summary>
        public void Set_Communication_Type(ref CommunicationType communication_device)
        {
            // The device then sets the event that the receive loop waits on.
            communication_device.Incoming_byte_software_programmer_auto_reset_event = Incoming_auto_reset_event;
            Communication_device = communication_device;
        }


        public RkSoftwareProgrammer(ref CommunicationType communication_device)
        {
            // The thread starts before the events and the device below are assigned; its loop does
            // nothing until Communication_device and Incoming_auto_reset_event are both non-null.
            incoming_communication_buffer_handler_thread = new Thread(Incoming_communication_handler);
            // A background thread, so it does not keep the process alive.
            incoming_communication_buffer_handler_thread.IsBackground = true;
            incoming_communication_buffer_handler_thread.Start();
            incoming_packet_auto_reset_event = new AutoResetEvent(false);


            // A fresh event is made for the device and kept as Incoming_auto_reset_event, so the
            // device's Set wakes the receive thread.
            communication_device.Incoming_byte_software_programmer_auto_reset_event = new AutoResetEvent(false);
            Incoming_auto_reset_event = communication_device.Incoming_byte_software_programmer_auto_reset_event;

            Communication_device = communication_device;
            // Also published here, so a direct constructor call replaces the shared instance.
            instance = this;
        }



        /// <summary>
        /// Runs forever on the background thread. The state machine expects 0xAA, two length bytes,
        /// three id bytes of which the last must be 50, the payload, and one checksum byte. State
        /// persists across wake-ups, so a frame may be split over several reads.
        /// </summary>
        public void Incoming_communication_handler()
        {
            byte byte_value = 0;
            // Read position in the device's ring buffer; it is local to this thread and is not
            // reset when Set_Communication_Type swaps the device.
            int inComingBufferIndex = 0;

            // 505 bytes hold the 6 header bytes, at most 498 payload bytes and the checksum byte.
            byte[] messageData = new byte[505];

            byte process_state = 0;
            int packet_index = 0;
            int payload_len = 0;
            int incoming_message_type = 0;
            int incoming_message_type_counter = 0;

            while (true)
            {
                if (Communication_device != null && Incoming_auto_reset_event != null)
                {
                    Incoming_auto_reset_event.WaitOne();
                    // Drains until the read index reaches the device's write index. An
                    // AutoResetEvent set several times before WaitOne wakes the thread only once,
                    // so all pending bytes are handled on each wake-up.
                    while (Communication_device.Receive_buffer_cyclic_index != inComingBufferIndex)
                    {
                        byte_value = Communication_device.Incomming_buffer[inComingBufferIndex];
                        inComingBufferIndex = (inComingBufferIndex + 1) % COM_INCOMING_BUFFER_BYTES_NUMBER_MAX;

                        switch (process_state)
                        {
                            case 0:
                                // 0xAA
                                if (byte_value == 0xAA)
                                {
                                    // A fresh buffer per frame, so bytes left from an earlier
                                    // frame never show up in this one.
                                    messageData = new byte[505];

                                    packet_index = 0;
                                    payload_len = 0;
                                    incoming_message_type = 0;
                                    incoming_message_type_counter = 0;

                                    messageData[COM_PACKET_INDEX_START_BYTE] = byte_value;
                                    process_state = 1;
                                    packet_index++;
                                }
                                break;

                            case 1:
                                // length, high byte
                                messageData[1] = byte_value;
                                process_state = 2;
                                packet_index++;
                                // Only the high byte so far; case 2 replaces it with the full
                                // length.
                                payload_len = byte_value;
                                break;

                            case 2:
                                // length, low byte
                                process_state = 3;
                                messageData[packet_index] = byte_value;
                                // Reads the bytes at indexes 1 and 2 as one ushort in that
                                // helper's byte order; build_message_packet must write them in the
                                // same order.
                                payload_len = GlobalFunctions.Convert_byte_array_to_ushort_value(messageData, 1);
                                packet_index++;
                                break;

                            case 3:
                                //id
                                process_state = 4;
                                messageData[packet_index] = byte_value;
                                packet_index++;
                                break;

                            // The first two id bytes are stored without checking; only the third
                            // is tested.
                            case 4:
                                process_state = 5;
                                messageData[packet_index] = byte_value;
                                packet_index++;
                                break;
                            case 5:
                                messageData[packet_index] = byte_value;
                                // The third id byte must be 50, the value Get_id puts last. Any
                                // other value drops the frame, and this byte is not rescanned as a
                                // start byte.
                                if (byte_value == 50)
                                {
                                    packet_index++;
                                    process_state = 6;
                                    incoming_message_type = byte_value;
                                }
                                else
                                {
                                    process_state = 0;
                                }
                                break;

                            case 6:
                                // A frame that would need more than 505 bytes is dropped once the
                                // buffer fills; a payload of 498 is the largest that completes
                                // (498 + 7 = 505).
                                if (packet_index < 505)
                                {
                                    messageData[packet_index] = byte_value;
                                    packet_index++;

                                    // all data recevied
                                    if (packet_index == payload_len + 7)
                                    {
                                        process_state = 0;
                                        packet_index = 0;
                                        // A frame is 6 header bytes, the payload and 1 checksum
                                        // byte. For payload_len 3, bytes 6 to 8 are the payload
                                        // and index 9 holds the checksum, checked when
                                        // packet_index reaches 10.
                                        List<byte> message_parameter = messageData.Skip(6).Take(payload_len).ToList();

                                        // A checksum mismatch drops the frame without a signal, so
                                        // the waiting request times out.
                                        if (messageData[payload_len + 6] == RkSoftwareProgrammerCrc.Encode(incoming_message_type, message_parameter))
                                        {
                                            Analyze_incoming_communication_packet(messageData, message_parameter);
                                        }

                                        // Clears the device's separate byte event after each
                                        // completed frame, whether or not the checksum matched.
                                        Communication_device.Incoming_byte_auto_reset_event.Reset();
                                    }
                                }
                                else
                                {
                                    process_state = 0;
                                    Communication_device.Incoming_byte_auto_reset_event.Reset();
                                }
                                break;
                            default:
                                process_state = 0;
                                packet_index = 0;
                                break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Runs on the receive thread. It replaces response_data with only this reply before
        /// setting the event, so the waiting request sees a single entry.
        /// </summary>
        public static void Analyze_incoming_communication_packet(byte[] data, List<byte> parameters)
        {

            response_data = new Dictionary<DfuMessage.MessageTypeOneofCase, DfuMessage>();
            DfuMessage df;
            try
            {
                df = DfuMessage.Parser.ParseFrom(parameters.ToArray());
            }
            catch (InvalidProtocolBufferException error)
            {
                // A frame that passes the checksum but is no DfuMessage is dropped, so the
                // waiting sender times out.
                Manager.Catch_exception(error, "Analyze_incoming_communication_packet");
                return;
            }
            response_data.Add(df.MessageTypeCase, df);
            incoming_packet_auto_reset_event.Set();
        }

        /// <summary>
        /// Sends StartDfu with Nop set up to 10 times. Each try waits 1 s for a reply and then
        /// sleeps 1 s, so a silent device fails after about 20 s. A parsed reply of any type counts
        /// as success.
        /// </summary>
        public bool Start_dfu()
        {
            bool is_response = false;

            Dfu_message = new DfuMessage();
            Dfu_message.StartDfu = new StartDfu();

            Dfu_message.StartDfu.Nop = true;

            for (int i = 0; i < 10; i++)
            {
                Write_packet(build_message_packet(Dfu_message.ToByteArray()));

                if (incoming_packet_auto_reset_event.WaitOne(1000))
                {
                    is_response = true;
                    break;
                }

                Thread.Sleep(1000);
            }

            return is_response;
        }

        /// <summary>
        /// Sends StartDfu with Nop cleared and waits 1 s; the outcome is not passed back to the
        /// caller.
        /// </summary>
        public void Finish_dfu()
        {
            Dfu_message = new DfuMessage();
            Dfu_message.StartDfu = new StartDfu();

            Dfu_message.StartDfu.Nop = false;

            Write_packet(build_message_packet(Dfu_message.ToByteArray()));

            if (incoming_packet_auto_reset_event.WaitOne(1000))
            {
                // finish dfu success
            }
            else
            {
                // fail to activate new software
            }
        }

        /// <summary>
        /// Runs the steps in a fixed order, each waiting for a reply before the next: select the
        /// target, start DFU, read the current version, and write pending info. It then sets up the
        /// flash-buffer and target transfers and streams blocks until the device reports the full
        /// size with the file's CRC. Any missed reply returns No_response at once. Replies to the
        /// setup steps are waited for, but their content is not checked.
        /// </summary>
        public RkSoftwareProgrammerResultType Download_to_flash_buffer(Fw_file file, byte[] file_data, bool force = false, bool check_crc_per_block = false)
        {
            // Clears the per-block CRC state left by any earlier file.
            crc_calc = new List<int>();
            crc_place = 0;

            bool current = false;

            Dfu_message = new DfuMessage();
            Dfu_message.SetDfuTarget = new SetDfuTarget();

            Dfu_message.SetDfuTarget.WhichFw = (FwType)file.target;
            Write_packet(build_message_packet(Dfu_message.ToByteArray()));

            if (incoming_packet_auto_reset_event.WaitOne(2000))
            {
                // got response
            }
            else
            {
                // packet not receive in time allotted
                return RkSoftwareProgrammerResultType.No_response;
            }

            // dfu start page
            if (!Start_dfu())
                return RkSoftwareProgrammerResultType.No_response;

            // Assigning GetFwInfo replaces the StartDfu that Start_dfu left in Dfu_message.
            Dfu_message.GetFwInfo = new GetFwInfo();
            Dfu_message.GetFwInfo.WhichFw = (FwType)file.target;
            Dfu_message.GetFwInfo.Type = InfoType.Current;
            Write_packet(build_message_packet(Dfu_message.ToByteArray()));
            if (incoming_packet_auto_reset_event.WaitOne(1000))
            {
                // got response
                if (response_data.ElementAt(0).Key == DfuMessage.MessageTypeOneofCase.FwInfo)
                {
                    // Version counts as current only if major, minor and patch all match; a reply
                    // of another type leaves current false, so the update goes ahead.
                    if (file.major == response_data.ElementAt(0).Value.FwInfo.Major &&
                        file.minor == response_data.ElementAt(0).Value.FwInfo.Minor &&
                        file.patch == response_data.ElementAt(0).Value.FwInfo.Patch)
                    {
                        // in case of response contain current release information
                        current = true;
                    }
                }
            }
            else
            {
                // packet not receive in time allotted
                return RkSoftwareProgrammerResultType.No_response;
            }

            // set software informition in flash
            if (!current || force)
            {
                // Writes the file's size, CRC and version as the target's pending info.
                Dfu_message = new DfuMessage();
                Dfu_message.SetFwInfo = new SetFwInfo();
                Dfu_message.SetFwInfo.Info = new FwInfo();
                Dfu_message.SetFwInfo.Type = InfoType.Pending;
                Dfu_message.SetFwInfo.Info.Target = (FwType)file.target;
                Dfu_message.SetFwInfo.Info.Size = (uint)file.size;
                Dfu_message.SetFwInfo.Info.Crc = file.crc;
                Dfu_message.SetFwInfo.Info.Major = (uint)file.major;
                Dfu_message.SetFwInfo.Info.Minor = (uint)file.minor;
                Dfu_message.SetFwInfo.Info.Patch = (uint)file.patch;

                Write_packet(build_message_packet(Dfu_message.ToByteArray()));
                if (incoming_packet_auto_reset_event.WaitOne(2000))
                {
                    // got response
                }
                else
                {
                    // packet not receive in time allotted
                    return RkSoftwareProgrammerResultType.No_response;
                }
            }
            else
            {
                // Reached only when the versions match and force is false; nothing more is sent to
                // the device.
                return RkSoftwareProgrammerResultType.Version_is_current;
            }


            // Sets up the flash-buffer transfer at fbuff_offset with 4096-byte blocks, offset 0
            // and CrcAtOffset uint.MaxValue; the BlockSize of 0 set first is overwritten below.
            Dfu_message.SetFwXstatus = new SetFwTransferStatus();
            Dfu_message.SetFwXstatus.Status = new FwTransferStatus();
            Dfu_message.SetFwXstatus.Status.BlockSize = 0;
            Dfu_message.SetFwXstatus.WhichFw = (FwType)file.target;
            Dfu_message.SetFwXstatus.Type = TransferType.Fbuff;
            Dfu_message.SetFwXstatus.Status.BlockSize = 4096;
            Dfu_message.SetFwXstatus.Status.StartAddr = (uint)file.fbuff_offset;
            Dfu_message.SetFwXstatus.Status.Offset = 0;
            Dfu_message.SetFwXstatus.Status.CrcAtOffset = uint.MaxValue;

            Write_packet(build_message_packet(Dfu_message.ToByteArray()));
            if (incoming_packet_auto_reset_event.WaitOne(2000))
            {
                // got response
            }
            else
            {
                // packet not receive in time allotted
                return RkSoftwareProgrammerResultType.No_response;
            }

            // Same setup for the target transfer at target_offset; Upload_to_target later polls
            // this transfer.
            Dfu_message.SetFwXstatus = new SetFwTransferStatus();
            Dfu_message.SetFwXstatus.Status = new FwTransferStatus();
            Dfu_message.SetFwXstatus.WhichFw = (FwType)file.target;
            Dfu_message.SetFwXstatus.Type = TransferType.Target;
            Dfu_message.SetFwXstatus.Status.BlockSize = 4096;
            Dfu_message.SetFwXstatus.Status.StartAddr = (uint)file.target_offset;
            Dfu_message.SetFwXstatus.Status.Offset = 0;
            Dfu_message.SetFwXstatus.Status.CrcAtOffset = uint.MaxValue;
            Write_packet(build_message_packet(Dfu_message.ToByteArray()));
            if (incoming_packet_auto_reset_event.WaitOne(2000))
            {
                // got response
            }
            else
            {
                // packet not receive in time allotted
                return RkSoftwareProgrammerResultType.No_response;
            }

            // ff_repeate_counter counts polls whose offset equals the previous one. Because
            // last_offset starts at 0, a device still at offset 0 counts as a repeat on the first
            // poll.
            bool is_downloaded = false;
            int ff_repeate_counter = 0;
            int data_counter = 0;
            int remaining_data = 0;
            int packet_counter = 0;
            int current_data_size = 0;
            uint last_offset = 0;

            double progress_bar;

            while (!is_downloaded)
            {
                // Each round polls the flash-buffer status, then either rewinds, sends one block
                // or finishes.
                Dfu_message.GetFwXstatus = new GetFwTransferStatus();
                Dfu_message.GetFwXstatus.WhichFw = (FwType)file.target;
                Dfu_message.GetFwXstatus.Type = TransferType.Fbuff;
                Write_packet(build_message_packet(Dfu_message.ToByteArray()));

                if (incoming_packet_auto_reset_event.WaitOne(4000))
                {
                    if (response_data.ElementAt(0).Key == DfuMessage.MessageTypeOneofCase.FwXstatus)
                    {
                        fwXstatus = response_data.ElementAt(0).Value.FwXstatus;


                        // Four polls in a row at the same offset fail the download: offsets 0, 0,
                        // 0, 0 give counts 1 to 4, and the fourth returns
                        // Download_to_target_failed.
                        if (last_offset == fwXstatus.Offset)
                        {
                            ff_repeate_counter++;
                            if (ff_repeate_counter > 3)    
                            {
                                return RkSoftwareProgrammerResultType.Download_to_target_failed;
                            }
                        }
                        else
                        {
                            last_offset = fwXstatus.Offset;
                            ff_repeate_counter = 0;
                        }


                        // There is remaining bytes
                        if (fwXstatus.Offset < file.size || fwXstatus.CrcAtOffset != file.crc)
                        {
                            // Data is still needed while the offset is below the size or the
                            // device CRC differs from the file's. If the offset has reached the
                            // size but the CRC differs and per-block checking is off, the block
                            // size below is zero or less. Nothing is sent, and the stall counter
                            // ends the loop. Progress is the offset as a percentage of the size;
                            // for example, 2048 of 8192 gives 25.
                            progress_bar = (fwXstatus.Offset * 100) / (double)file.size;
                            Manager.Publish(new UpdateProgressBarEvent(GlobalVariables.ProcesState.burn, progress_bar, "Download burning file to " + ((FwType)file.target).ToString()));

                            if (check_crc_per_block)
                            {
                                // Computes the CRC over the first Offset bytes of the image from
                                // start_addr. crc_place and crc_calc carry the words already read,
                                // so only new words are added. Only files with STM32 == 1 are
                                // computed here; otherwise crc_at_offset keeps its previous value.
                                RkSoftwareProgrammerCrc crc = new RkSoftwareProgrammerCrc(0x04c11db7, 0xffffffff);

                                byte[] temp = file_data.Skip(file.start_addr).Take((int)fwXstatus.Offset).ToArray();

                                if (file.STM32 == 1)
                                    crc_at_offset = crc.Crc_compute(temp, ref crc_place, ref crc_calc, "stm32fast", "big");

                            }


                            // A mismatch clears the CRC state, so the next check starts again from
                            // the image's first word, and rewinds the flash-buffer transfer.
                            if (crc_at_offset != fwXstatus.CrcAtOffset && check_crc_per_block)
                            {
                                crc_place = 0;
                                crc_calc = new List<int>();

                                // Restart download
                                Dfu_message.SetFwXstatus = new SetFwTransferStatus();
                                Dfu_message.SetFwXstatus.Status = new FwTransferStatus();
                                Dfu_message.SetFwXstatus.Status.Offset = 0;
                                // Rewinds to one block before the last full block boundary. With
                                // BlockSize 4096 and Offset 10000, the result is 4096 × 2 − 4096 =
                                // 4096; any Offset below 4096 rewinds to 0.
                                if (fwXstatus.BlockSize > fwXstatus.Offset)
                                    Dfu_message.SetFwXstatus.Status.Offset = 0;
                                else
                                    Dfu_message.SetFwXstatus.Status.Offset = fwXstatus.BlockSize * (fwXstatus.Offset / fwXstatus.BlockSize) - fwXstatus.BlockSize;
                                Dfu_message.SetFwXstatus.WhichFw = (FwType)file.target;
                                Dfu_message.SetFwXstatus.Type = TransferType.Fbuff;
                                Dfu_message.SetFwXstatus.Status.StartAddr = (uint)file.fbuff_offset;
                                Dfu_message.SetFwXstatus.Status.CrcAtOffset = uint.MaxValue;
                                Dfu_message.SetFwXstatus.Status.BlockSize = fwXstatus.BlockSize;
                                Write_packet(build_message_packet(Dfu_message.ToByteArray()));
                                if (incoming_packet_auto_reset_event.WaitOne(300))
                                {
                                    // got response
                                }
                                else
                                {
                                    // packet not receive in time allotted
                                    return RkSoftwareProgrammerResultType.No_response;
                                }

                                // The same rewind request is sent a second time, and each send
                                // must be answered within 300 ms.
                                Write_packet(build_message_packet(Dfu_message.ToByteArray()));
                                if (incoming_packet_auto_reset_event.WaitOne(300))
                                {
                                    // got response
                                }
                                else
                                {
                                    // packet not receive in time allotted
                                    return RkSoftwareProgrammerResultType.No_response;
                                }
                            }
                            else
                            {
                                // Sends one block as Data messages of at most 256 bytes each. The
                                // block runs from the offset for BlockSize bytes, or for whatever
                                // is left of the file if that is less.
                                const int BUFFER_COUNT = 256;

                                data_counter = (int)fwXstatus.Offset;
                                packet_counter = (int)fwXstatus.BlockSize;
                                remaining_data = file.size - data_counter;
                                // Example: size 10000, offset 8192 and block 4096 leave 1808
                                // bytes, sent as seven 256-byte messages and one of 16.
                                if (remaining_data > packet_counter)
                                    current_data_size = packet_counter;
                                else
                                    current_data_size = remaining_data;


                                int sent_count = 0;

                                while (sent_count < current_data_size)
                                {
                                    int size_to_send_entire_message;
                                    if (current_data_size - sent_count > BUFFER_COUNT)
                                        size_to_send_entire_message = BUFFER_COUNT;
                                    else
                                        size_to_send_entire_message = current_data_size - sent_count;


                                    List<byte> temp = new List<byte>();

                                    for (int i = 0; i < size_to_send_entire_message; i++)
                                    {
                                        // Bytes are read from start_addr plus the transfer offset,
                                        // so the device's offset counts from the start of the
                                        // image, not from the start of file_data.
                                        temp.Add(file_data[(data_counter + file.start_addr) + i]);
                                    }
                                    Dfu_message.Data = new Data();
                                    Dfu_message.Data.Data_ = ByteString.CopyFrom(temp.ToArray());


                                    bool is_data_received = false;
                                    // Each message is sent up to 3 times with a 3 s wait. A parsed
                                    // reply of any type counts as acknowledgement; three silent
                                    // tries return No_response.
                                    for (int retry = 0; retry < 3; retry++)
                                    {
                                        Write_packet(build_message_packet(Dfu_message.ToByteArray()));
                                        if (incoming_packet_auto_reset_event.WaitOne(3000))
                                        {
                                            // got response
                                            is_data_received = true;
                                            break;
                                        }
                                    }

                                    if (!is_data_received)
                                        return RkSoftwareProgrammerResultType.No_response;


                                    sent_count += size_to_send_entire_message;
                                    data_counter += size_to_send_entire_message;
                                }
                            }
                        }
                        else
                        {
                            if (fwXstatus.CrcAtOffset == file.crc)
                            {
                                // Reached once the offset is at least the size and the CRC
                                // matches. The flash buffer is then copied to the target, and
                                // Upload_to_target's result is passed back.
                                RkSoftwareProgrammerResultType result = Upload_to_target(file);
                                if (result == RkSoftwareProgrammerResultType.Success)
                                {
                                    is_downloaded = true;
                                    return result;
                                }
                                else
                                    return result;
                            }
                            else
                                return RkSoftwareProgrammerResultType.Download_to_target_failed;
                        }
                    }
                    else
                    {
                        // A reply of another type ends the download: an error Response gives
                        // Download_to_target_failed, and anything else gives No_response.
                        if(response_data.ElementAt(0).Value.Response?.Val == ResponseType.Error)
                            return RkSoftwareProgrammerResultType.Download_to_target_failed;

                        return RkSoftwareProgrammerResultType.No_response;
                    }
                }
                else
                {
                    // packet not receive in time allotted
                    return RkSoftwareProgrammerResultType.No_response;
                }

            }

            return RkSoftwareProgrammerResultType.Download_to_target_failed;
        }

        /// <summary>
        /// Reads the pending info twice, asks the device to load the flash buffer into the target,
        /// then polls the target transfer every 700 ms until its offset reaches the file size.
        /// Success needs the last polled CrcAtOffset to equal the file's CRC; otherwise the result
        /// is Crc_validation_error. Replies to the info requests are waited for but not checked.
        /// </summary>
        public RkSoftwareProgrammerResultType Upload_to_target(Fw_file file)
        {
            // Assigning GetFwInfo replaces whatever oneof member Dfu_message held from the
            // download loop.
            Dfu_message.GetFwInfo = new GetFwInfo();
            Dfu_message.GetFwInfo.WhichFw = (FwType)file.target;
            Dfu_message.GetFwInfo.Type = InfoType.Pending;
            Write_packet(build_message_packet(Dfu_message.ToByteArray()));
            if (incoming_packet_auto_reset_event.WaitOne(300))
            {
                // got response
            }
            else
            {
                // packet not receive in time allotted
                return RkSoftwareProgrammerResultType.No_response;
            }


            Dfu_message.GetFwInfo = new GetFwInfo();
            Dfu_message.GetFwInfo.WhichFw = (FwType)file.target;
            Dfu_message.GetFwInfo.Type = InfoType.Pending;
            Write_packet(build_message_packet(Dfu_message.ToByteArray()));
            if (incoming_packet_auto_reset_event.WaitOne(300))
            {
                // got response
            }
            else
            {
                // packet not receive in time allotted
                return RkSoftwareProgrammerResultType.No_response;
            }

            Dfu_message = new DfuMessage();
            Dfu_message.LoadToTarget = new LoadToTarget();

            Dfu_message.LoadToTarget.WhichFw = (FwType)file.target;
            Write_packet(build_message_packet(Dfu_message.ToByteArray()));
            if (incoming_packet_auto_reset_event.WaitOne(1000))
            {
                // got response
            }
            else
            {
                // packet not receive in time allotted
                return RkSoftwareProgrammerResultType.No_response;
            }

            // offset and last_offset both start at 0, so the first pass counts as a repeat before
            // any poll has run.
            int ff_repeate_counter = 0;
            uint last_offset = 0;
            int offset = 0;

                while (offset < file.size)
                {
                // The stall counter compares the polled target offset. After 2000 polls in a row
                // with no move the upload fails.
                if (last_offset == offset)
                    ff_repeate_counter++;
                else
                {
                    last_offset = (uint)offset;
                    ff_repeate_counter = 0;
                }

                if (ff_repeate_counter > 2000)
                {
                    return RkSoftwareProgrammerResultType.Download_to_target_failed;
                }

                // Progress is the polled offset as a percentage of the size; the first pass always
                // publishes 0.
                double bar = (double)(offset * 100) / file.size;


                Manager.Publish(new UpdateProgressBarEvent(GlobalVariables.ProcesState.burn, bar, "Upload burning file to " + ((FwType)file.target).ToString()));


                Dfu_message.GetFwXstatus = new GetFwTransferStatus();
                Dfu_message.GetFwXstatus.WhichFw = (FwType)file.target;
                Dfu_message.GetFwXstatus.Type = TransferType.Target;

                Write_packet(build_message_packet(Dfu_message.ToByteArray()));

                if (incoming_packet_auto_reset_event.WaitOne(3000))
                {

                    if (response_data.ElementAt(0).Key == DfuMessage.MessageTypeOneofCase.FwXstatus)
                    {
                        offset = (int)response_data.ElementAt(0).Value.FwXstatus.Offset;
                    }
                    else
                    {
                        // invalid response
                        return RkSoftwareProgrammerResultType.No_response;
                    }
                }
                else
                {
                    // packet not receive in time allotted
                    return RkSoftwareProgrammerResultType.No_response;
                }

                // There is no sleep after the final poll, so a finished upload returns at once.
                if (offset < file.size)
                    Thread.Sleep(700);

            }

            // For a positive size, response_data here holds the FwXstatus poll that reached the
            // size, and its CRC decides the result.
            if (offset >= file.size)
            {
                if (response_data.ElementAt(0).Value.FwXstatus.CrcAtOffset == file.crc)
                {
                    return RkSoftwareProgrammerResultType.Success;
                }
                else
                    return RkSoftwareProgrammerResultType.Crc_validation_error;
            }
            else
            {
                return RkSoftwareProgrammerResultType.Crc_validation_error;
            }
        }




        /// <summary>
        /// Frames a payload in the layout the receive state machine expects. Example: payload 01 02
        /// 03 sums to 6, so the checksum is 6 ^ 0xFF = 0xF9 and the frame is 10 bytes long.
        /// </summary>
        public static byte[] build_message_packet(byte[] packet_data)
        {
            // The 50 passed here has no effect, since Encode uses only the payload bytes.
            int crc = RkSoftwareProgrammerCrc.Encode(50, packet_data.ToList());

            byte[] packet_len = GlobalFunctions.Convert_short_value_to_byte_array((short)packet_data.Count());
            byte[] packet_id = Get_id(3);

            List<byte> packet = new List<byte>();
            packet.Add(0xAA);
            packet.Add(packet_len[0]);
            packet.Add(packet_len[1]);
            packet.Add(packet_id[0]);
            packet.Add(packet_id[1]);
            packet.Add(packet_id[2]);
            foreach (byte bt in packet_data.ToList())
            {
                packet.Add(bt);
            }
            packet.Add((byte)crc);

            return packet.ToArray();
        }

        /// <summary>
        /// Writes the low boot_loader_id bytes of 0x32, most significant first. For 3, shifts of
        /// 16, 8 and 0 give 00 00 32; the receiver checks that last byte against 50 (0x32).
        /// </summary>
        public static byte[] Get_id(int boot_loader_id)
        {
            byte[] id_value_arr = new byte[3];
            int i, shift;
            int id = 0x32;

            for (i = 0; i < boot_loader_id; i++)
            {
                shift = (8 * ((boot_loader_id - i) - 1));
                id_value_arr[i] = (byte)(((id) >> (shift)) & 0xFF);
            }

            return id_value_arr;
        }


        /// <summary>
        /// Resets the reply event before writing, so a Set left over from an earlier reply cannot
        /// satisfy the caller's next WaitOne.
        /// </summary>
        public void Write_packet(byte[] arr)
        {
            incoming_packet_auto_reset_event.Reset();
            Communication_device.Write(arr, 0, arr.Length);
        }


        /// <summary>
        /// Builds one line per entry, each preceded by Environment.NewLine, so the text starts with
        /// a line break. For example, {Controller: Success} gives a line break followed by
        /// "Controller : upgarde success". A target type not listed gets no label.
        /// </summary>
        public string Prepare_user_result_info(Dictionary<GlobalVariables.PackerFile.PackerTargetType, RkSoftwareProgrammerResultType> result_from_rk_software_programmer)
        {
            string result_for_user = string.Empty;

            foreach (KeyValuePair<GlobalVariables.PackerFile.PackerTargetType, RkSoftwareProgrammerResultType> item in result_from_rk_software_programmer)
            {
                result_for_user += Environment.NewLine;
                switch (item.Key)
                {
                    case GlobalVariables.PackerFile.PackerTargetType.Controller:
                        result_for_user += "Controller : ";
                        break;
                    case GlobalVariables.PackerFile.PackerTargetType.Monitor:
                        result_for_user += "Monitor : ";
                        break;
                    case GlobalVariables.PackerFile.PackerTargetType.UI_loader:
                        result_for_user += "Ui loader : ";
                        break;
                    case GlobalVariables.PackerFile.PackerTargetType.UI_app:
                        result_for_user += "Ui app : ";
                        break;
                }

                switch (item.Value)
                {
                    case RkSoftwareProgrammerResultType.Success:
                        result_for_user += "upgarde success";
                        break;
                    case RkSoftwareProgrammerResultType.No_response:
                        result_for_user += "no response from robot";
                        break;
                    case RkSoftwareProgrammerResultType.Download_to_target_failed:
                        result_for_user += "download to target failed";
                        break;
                    case RkSoftwareProgrammerResultType.Version_is_current:
                        result_for_user += "version is current";
                        break;
                    case RkSoftwareProgrammerResultType.Crc_validation_error:
                        result_for_user += "Crc validation error";
                        break;
                }
            }
            return result_for_user;
        }
    }
}
