/*
 * Programs and reads back an MPC03 over USB HID, with a confirmation dialog, up to three attempts
 * and a message box for each outcome. A write sends a 0x10 command carrying the checksum of the
 * whole image, waits for an 0x11 acknowledgement, then streams the data eight bytes per report,
 * checking each acknowledgement. A read sends a 0x20 request, takes a checksum and byte count from
 * the reply, pulls the data eight bytes at a time, and reports pass or fail back to the device
 * after comparing checksums. Every report goes through the shared IOBuffer and the single usb
 * object, which holds one device handle between Find and TerminateUSBThread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SCProgrammerDotNetHelpers.USB;
using System.Windows.Forms;
using SCProgrammerDotNetHelpers.CheckSum;


namespace SCProgrammerDotNetHelpers.MPC03
{
    //Interface for COM
    public interface IMPC03Functions
    {
        int WriteBLKFile(ref Byte[] data);
        Byte[] ReadBLKFile();
    }

    //Class for COM
    [ClassInterface(ClassInterfaceType.None)]
    public class MPC03Functions : IMPC03Functions
    {
        //ReadCommand used to simplify BuildReadCommand() and create more descriptive code
        private enum ReadCommand 
        {
            /// <summary>
            /// Initial, ReadStatusFail, BufferReadyFalse and SendNextFalse all build the same
            /// all-zero command in BuildReadCommand. The names differ only in which flag they leave
            /// clear.
            /// </summary>
            Initial,
            ReadStatusPass,
            ReadStatusFail,
            BufferReadyTrue,
            BufferReadyFalse,
            SendNextTrue,
            SendNextFalse,
            BufferReadyAndSendNext
        };

        /// <summary>
        /// Nine bytes: byte 0 is 0x00 and bytes 1 to 8 carry the command or payload. It is shared,
        /// so the last acknowledgement read by writePackets is still here when WriteBLKFile
        /// inspects it.
        /// </summary>
        private Byte[] IOBuffer = new byte[9];
        private const ushort VID = 0x107C;
        private const ushort PID = 0x0003;
        /// <summary>
        /// Holds the handle opened by Find. Each attempt ends with TerminateUSBThread so the next
        /// Find starts from a closed handle.
        /// </summary>
        private USBFunctions usb = new USBFunctions();
        private const int BLK_READ_WRITE_TIME = 500; //Time (in mS) to wait for target
        private const int BLK_ERASE_TIME = 500;

        /// <summary>
        /// Returns 0 once the device confirms the write, and 1 if the user cancels or all three
        /// attempts fail. The data must be non-null, since its checksum and length are used before
        /// anything is sent.
        /// </summary>
        public int WriteBLKFile(ref Byte[] data)
        {
            // The pre-decrement loop runs at most three times: after the third attempt the counter
            // reaches 0 and the loop stops. A success on that attempt clears runningWrite, so 0 is
            // still returned.
            int writeRetryCount = 3;
            bool runningWrite = true;
            if (MessageBox.Show("You are about to program an MPC03.\nMake sure you have a USB connection between it and this computer.\nPress OK when ready.\n\nNOTE: The MPC03 does NOT require power be applied to program.", "Program MPC03", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            {
                return 1;
            }

            do
            {
                if (usb.Find(VID, PID) == true)
                {
                    if (sendWriteCommand(ref data) == true)
                    {
                        if (usb.Read(IOBuffer) == true)
                        {
                            // The device answers the write command with 0x11 and 0x01 in bytes 1
                            // and 2 before any data is sent; any other reply is reported as a
                            // failed erase.
                            if (IOBuffer[1] == 0x11 && IOBuffer[2] == 0x01)
                            {
                                // writePackets returns true when a packet failed after its
                                // retries, so true leads to the error path.
                                if (writePackets(ref data) == true)
                                {
                                    MessageBox.Show("Could not write data packet.", "Write Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    usb.TerminateUSBThread();
                                }
                                else
                                {
                                    // IOBuffer now holds the reply to the last data packet, so
                                    // bytes 1 and 2 give the device's final write status.
                                    if (IOBuffer[1] == 0x11)
                                    {
                                        if (IOBuffer[2] == 0x01)
                                        {
                                            MessageBox.Show("Configuration written to MPC03.", "Write Command", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            usb.TerminateUSBThread();
                                            runningWrite = false;
                                        }
                                        else
                                        {
                                            MessageBox.Show("MPC03 could not write data.", "Write Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            usb.TerminateUSBThread();
                                        }
                                    }
                                    else
                                    {
                                        MessageBox.Show("Incorrect response returned from MPC03. Data may not have been written.", "Write Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        usb.TerminateUSBThread();
                                    }
                                }
                            }
                            else
                            {
                                MessageBox.Show("Could not erase MPC03.", "Write Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                usb.TerminateUSBThread();
                            }
                        }
                        else
                        {
                            MessageBox.Show("Did not recieve response to write command.", "Write Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            usb.TerminateUSBThread();
                        }

                    }
                    else
                    {
                        MessageBox.Show("Could not send write command to MPC03.", "Write Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        usb.TerminateUSBThread();
                    }
                }
                else
                {
                    MessageBox.Show("Can't find MPC03.", "Write Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    usb.TerminateUSBThread();
                }
            } while ((--writeRetryCount > 0) && (runningWrite));

            if (writeRetryCount == 0 && runningWrite)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Returns the bytes read, or an empty array on cancel, after three failed attempts, or
        /// when the device reports zero bytes.
        /// </summary>
        public Byte[] ReadBLKFile()
        {
            int readRetryCount = 3;
            int chkSumFromData = 0;
            int byteCount = 0;
            bool running = true;
            Byte[] data = null;

            if (MessageBox.Show("You are about to read from MPC03.\nMake sure you have a USB connection between it and this computer.\nPress OK when ready.\n\nNOTE: The MPC03 does NOT require power be applied to read.", "Read MPC03", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            {
                return new Byte[0];
            }

            do
            {

                if (usb.Find(VID, PID) == true)
                {
                    // The results of this write and read are not checked; only the 0x21 marker in
                    // byte 1 decides whether the reply is accepted.
                    usb.Write(BuildReadCommand(ReadCommand.Initial));
                    usb.Read(IOBuffer);
                    if (IOBuffer[1] == 0x21)
                    {
                        // Checksum and byte count arrive big-endian in bytes 2 to 5. For example,
                        // bytes 4 and 5 of 0x01 and 0x20 give 288 data bytes.
                        chkSumFromData = IOBuffer[2] << 8;
                        chkSumFromData |= IOBuffer[3] & 0xFF;
                        byteCount = IOBuffer[4] << 8;
                        byteCount |= IOBuffer[5] & 0xFF;
                        data = new byte[byteCount];
                        // With a zero count nothing is read and running stays true, so the loop
                        // makes another attempt.
                        if (data.Length > 0)
                        {
                            readPackets(byteCount).CopyTo(data, 0);
                            CumCRC16 chksum = new CumCRC16();
                            // On a mismatch the device is told 0x00 in byte 2 and the loop
                            // retries; on a match it is told 0x01 and the loop ends.
                            if (chkSumFromData != chksum.CalculateCRC(ref data))
                            {
                                MessageBox.Show("Check sum mismatch.", "Read Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                usb.Write(BuildReadCommand(ReadCommand.ReadStatusFail));                                
                            }
                            else
                            {
                                MessageBox.Show("Configuration read from MPC03.", "Read Command", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                usb.Write(BuildReadCommand(ReadCommand.ReadStatusPass));
                                usb.TerminateUSBThread();
                                running = false;
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("Incorrect response recieved to read command.", "Read Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // The handle is closed after every attempt that found the device, whatever the
                    // reply was.
                    usb.TerminateUSBThread();
                }
                else
                {
                    MessageBox.Show("Can't find MPC03", "Read Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    usb.TerminateUSBThread();
                }
            } while ((--readRetryCount > 0) && (running));

            // data is null only if no attempt got a 0x21 reply, and this check also turns
            // exhausted retries into an empty result.
            if (data == null || (readRetryCount == 0 && running))
            {
                return new Byte[0];
            }

            return data;
        }

        /// <summary>
        /// Builds the write command in IOBuffer and returns true only if the whole report was
        /// written.
        /// </summary>
        private bool sendWriteCommand(ref byte[] data)
        {           
            CumCRC16 checkSum = new CumCRC16();
            int checkSumIn = checkSum.CalculateCRC(ref data);
            //Send 0x0 0x10 [checksum] 0x2 0x0
            IOBuffer[0] = 0x00;
            IOBuffer[1] = 0x10;
            // The checksum goes high byte first. A checksum of 0xC0C1 puts 0xC0 in byte 2 and 0xC1
            // in byte 3.
            IOBuffer[2] = (byte)((checkSumIn >> 8) & 0xFF);
            IOBuffer[3] = (byte)(checkSumIn & 0xFF);
            IOBuffer[4] = 0x02;
            IOBuffer[5] = 0x00;
            if (usb.Write(IOBuffer) == true)
            {
                return true;
            }
            
            return false;
            
        }

        /// <summary>
        /// Builds a 0x20 command where byte 2 is the read status, byte 3 the buffer-ready flag and
        /// byte 4 the send-next flag. All other bytes are zero.
        /// </summary>
        private Byte[] BuildReadCommand(ReadCommand command) //Create read commands for MPC03
        {
            Byte[] commandArray = new Byte[9];
            commandArray[0] = 0x00;
            commandArray[1] = 0x20;
            switch (command)
            {
                case ReadCommand.Initial:
                    for (int x = 2; x < 9; x++)
                    {
                        commandArray[x] = 0x00;
                    }
                    break;
                case ReadCommand.ReadStatusFail:
                    commandArray[2] = 0x00;
                    for (int x = 3; x < 9; x++)
                    {
                        commandArray[x] = 0x00;
                    }
                    break;
                case ReadCommand.ReadStatusPass:
                    commandArray[2] = 0x01;
                    for (int x = 3; x < 9; x++)
                    {
                        commandArray[x] = 0x00;
                    }
                    break;
                case ReadCommand.BufferReadyFalse:
                    commandArray[2] = 0x00;
                    commandArray[3] = 0x00;
                    for (int x = 4; x < 9; x++)
                    {
                        commandArray[x] = 0x00;
                    }
                    break;
                case ReadCommand.BufferReadyTrue:
                    commandArray[2] = 0x00;
                    commandArray[3] = 0x01;
                    for (int x = 4; x < 9; x++)
                    {
                        commandArray[x] = 0x00;
                    }
                    break;
                case ReadCommand.SendNextFalse:
                    commandArray[2] = 0x00;
                    commandArray[3] = 0x00;
                    commandArray[4] = 0x00;
                    for (int x = 5; x < 9; x++)
                    {
                        commandArray[x] = 0x00;
                    }
                    break;
                case ReadCommand.SendNextTrue:
                    commandArray[2] = 0x00;
                    commandArray[3] = 0x00;
                    commandArray[4] = 0x01;
                    for (int x = 5; x < 9; x++)
                    {
                        commandArray[x] = 0x00;
                    }
                    break;
                case ReadCommand.BufferReadyAndSendNext:
                    commandArray[2] = 0x00;
                    commandArray[3] = 0x01;
                    commandArray[4] = 0x01;
                    for (int x = 5; x < 9; x++)
                    {
                        commandArray[x] = 0x00;
                    }
                    break;
            }
            return commandArray;
        }

        /// <summary>
        /// Sends the data as consecutive 8-byte reports and returns true if any report failed three
        /// times. It closes the handle before returning in both cases.
        /// </summary>
        private bool writePackets(ref byte[] data)
        {
            bool running = false;
            
            int retryCounter = 0;
            int index = 0;
            // A 20-byte image goes out as three reports carrying 8, 8 and 4 bytes. The loop body
            // runs once even for empty data.
            do //Each packet is 8-bytes
            {
                IOBuffer[0] = 0x00;
                //Filling packets
                for (int x = 1; x < 9 && index < data.Length; x++)
                {
                    IOBuffer[x] = data[index++];
                }
                do
                {
                    if (usb.Write(IOBuffer) == true)
                    {
                        if (usb.Read(IOBuffer) == true)
                        {
                            // Unlike the command acknowledgement, a data packet counts as accepted
                            // when byte 3, not byte 2, is 0x01.
                            if (IOBuffer[1] == 0x11 && IOBuffer[3] == 0x01)
                            {
                                retryCounter = 0;
                                running = false;
                                break;
                            }
                            else
                            {
                                retryCounter++;
                                running = true;
                            }
                        }
                        else
                        {
                            retryCounter++;
                            running = true;
                        }
                    }
                    else
                    {
                        retryCounter++;
                        running = true;
                    }

                } while (running == true && retryCounter < 3);
                                      

            } while (index < data.Length && running == false);
            usb.TerminateUSBThread();
            return running;
        }

        /// <summary>
        /// Requests the first report once, then asks for the next after every report received,
        /// including the last. It stops when exactly arraySize bytes are copied, so a 20-byte read
        /// takes three reports and uses only 4 bytes of the last.
        /// </summary>
        private Byte[] readPackets(int arraySize)
        {
            int writeLocation = 0;
            Byte[] data = new Byte[arraySize];
            usb.Write(BuildReadCommand(ReadCommand.BufferReadyAndSendNext));
            do
            {
                usb.Read(IOBuffer);
                for (int x = 1; x < 9; x++)
                {
                    if (writeLocation < arraySize)
                        data[writeLocation++] = IOBuffer[x];
                }
                usb.Write(BuildReadCommand(ReadCommand.SendNextTrue));
            } while (writeLocation != arraySize);


            return data;
        }
               
        /// <summary>
        /// Joins two bytes high first, the same way ReadBLKFile decodes the checksum: 0xC0 and 0xC1
        /// give 0xC0C1.
        /// </summary>
        private int getCheckSum(int hByte, int lByte)
        {
            int readCheckSum = 0;
            readCheckSum = hByte << 8;
            readCheckSum |= lByte & 0xFF;
            return readCheckSum;
        }

        /// <summary>
        /// Joins two bytes high first, the same way ReadBLKFile decodes the byte count: 0x01 and
        /// 0x20 give 288.
        /// </summary>
        private int getByteCount(int hByte, int lByte)
        {
            int readByteCount = 0;
            readByteCount = hByte << 8;
            readByteCount |= lByte & 0xFF;
            return readByteCount;
        }
    }
}
