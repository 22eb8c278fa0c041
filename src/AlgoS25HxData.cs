/*
 * Wraps the tester API with register-level helpers for one device under test. After Init stores
 * the API and the settings object, each read or write helper builds a command parameter set whose
 * lane widths follow the settings' interface mode: 1 for SPI, 4 for QPI. The class caches whether
 * the API currently adds the address to status checks, and it only calls the API to toggle that
 * setting when a helper needs the other state. A change made directly on the API therefore leaves
 * the cache stale. EnableQpiMode and DisableQpiMode read-modify-write bit 0x40 of a volatile
 * configuration register and then update the shared interface mode that later commands read. The
 * remaining members format byte buffers for logging and shift byte arrays by one bit.
 */
using System;
using System.Text;
using System.Threading;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

using AlgoApi;
using AlgoFoundation;


namespace WellaVia
{
    public class AlgoS25HxData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null until Init runs; every device-access helper dereferences both fields.
        /// </summary>
        AlgoFpgaApiv04 _api;
        AlgoS25HxAlgorithmSettings _parms;

        /// <summary>
        /// Holds the last value this class passed to EnableAddressingInStatusCheck, so repeated
        /// calls needing the same state skip the API call. Init sets it to false without calling
        /// the API.
        /// </summary>
        bool _StatusCheckWithAddressEnabled { get; set; }

        public AlgoS25HxData() { }

        /// <summary>
        /// Must be called before any helper that talks to the device.
        /// </summary>
        public void Init(AlgoFpgaApiv04 api, AlgoS25HxAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;

            _StatusCheckWithAddressEnabled = false;
        }


        /// <summary>
        /// Sets the API and the cached flag unconditionally, so it can also bring the two back in
        /// step.
        /// </summary>
        public void SetStatusCheck(bool status)
        {
            _api.EnableAddressingInStatusCheck(status);
            _StatusCheckWithAddressEnabled = status;
        }

        // Regular Write Register, command code 0x71, 4 byte
        public void WriteAnyRegister4(uint address, byte value, string info, bool reportError = true, bool logInfo = false)
        {
            // Plain writes need status addressing off. WriteAnyRegister_0x65 turns it on, so
            // alternating between the two helpers toggles the API setting on every call.
            if (_StatusCheckWithAddressEnabled == true)
            {
                _api.EnableAddressingInStatusCheck(false);
                _StatusCheckWithAddressEnabled = false;
            }

            //According to protocol address 3-0 is sent over in little Endian, e.g. LSB first as it seems address are sent in Big Endian
            //however, the convention in this tester is to create a buffer and then write Most significant first,
            //so we do not use the Mask and CLock settings the tester offers for writes.

            SQspiCommandParameters writeParameters = new SQspiCommandParameters("Write Any Register", 0x71, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0u, 0xFFFFFF9Fu);

            // Same command with opcode, address and data on 4 lanes instead of 1; every other
            // field stays as in the single-lane set.
            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                writeParameters = new SQspiCommandParameters("Write Any Register", 0x71, 4, 4, 4, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0u, 0xFFFFFF9Fu);
            }

            if (logInfo)
            {
                Logger.Info("   DUT{0} - Write Any Register: Address 0x{1:X8}, Value 0x{2:X2}, {3} ", _parms.DutId, address, value, info);
            }

            spiApiResponse result = _api.WriteRegister(writeParameters, address, value, 5);
            // With reportError false, a failed write is ignored and never throws.
            if (result.Fail == true && reportError == true)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ApiError, string.Format(" Failed to write Register: Address 0x{0:X8} - Value: 0x{1:X2} - Status: 0x{2:X8}  ", address, value, result.ResponseValue));
            }

            //Added 20200313
            //Configuration register write has a delay
            if (reportError == false)
            {
                // The pause depends only on reportError being false, not on the register written.
                // Both EnableQpiMode and DisableQpiMode pass false, so they always wait 100 ms
                // here.
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Address-qualified write: turns status addressing on if needed, sends the same 0x71
        /// opcode but passes 101 where WriteAnyRegister4 passes 5, and accepts caller-given dummy
        /// clocks. It always logs and never sleeps.
        /// </summary>
        public void WriteAnyRegister_0x65(uint address, byte value, string info, bool reportError = true, uint dummyClocks = 0)
        {
            if (_StatusCheckWithAddressEnabled == false)
            {
                _api.EnableAddressingInStatusCheck(true);
                _StatusCheckWithAddressEnabled = true;
            }

            SQspiCommandParameters writeParameters = new SQspiCommandParameters("Write Any Register", 0x71, 1, 1, 1, 4, 0, dummyClocks, 101, 6, 0xFFFFFFFE, 0u, 0xFFFFFF9Fu);
            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                writeParameters = new SQspiCommandParameters("Write Any Register", 0x71, 4, 4, 4, 4, 0, dummyClocks, 101, 6, 0xFFFFFFFE, 0u, 0xFFFFFF9Fu);
            }

            Logger.Info("   DUT{0} - Write Any Register: Address 0x{1:X8}, Value 0x{2:X2}, {3} ", _parms.DutId, address, value, info);

            spiApiResponse result = _api.WriteRegister(writeParameters, address, value, 5);
            if (result.Fail == true && reportError == true)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ApiError, string.Format(" Failed to write Register: Address 0x{0:X8} - Value: 0x{1:X2} - Status: 0x{2:X8}  ", address, value, result.ResponseValue));
            }
        }

        // Read Any Register, command code 0x65, 4 byte
        // Delay is the requirement from the system temp sensor time to read. (milli sec from SPI Spec)
        public byte ReadAnyRegister4(uint address, string info, bool printInfo = false, int delay = 0)
        {
            // Reads need status addressing off, like WriteAnyRegister4.
            if (_StatusCheckWithAddressEnabled == true)
            {
                _api.EnableAddressingInStatusCheck(false);
                _StatusCheckWithAddressEnabled = false;
            }

            // In QPI mode the read uses the FIFO path with 4 lanes and 8 dummy clocks. The delay
            // argument is not used on this path.
            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                SQspiCommandParameters _readAnyRegister4Quad = new SQspiCommandParameters("Read Any Register", 0x65, 4, 4, 4, 4, 0, 8);

                _api.ReadDataFifo(_readAnyRegister4Quad, address, 1, 16, out byte[] readValueQuad);

                if (printInfo == true)
                {
                    Logger.Info($"{info} at Address: 0x{address:X8} - Value 0x{readValueQuad[15]:X2}");
                }

                // The register value is the 16th byte of the 16 requested. A shorter buffer throws
                // IndexOutOfRangeException.
                return readValueQuad[15];
            }
            else
            {
                uint data_mask = 1;
                // Opcode followed by the 32-bit address, most significant byte first; for example,
                // address 0x00800003 gives 65 00 80 00 03.
                byte[] regAddress = new byte[5];
                regAddress[0] = 0x65;
                regAddress[1] = (byte)((address >> 24) & 0xFF);
                regAddress[2] = (byte)((address >> 16) & 0xFF);
                regAddress[3] = (byte)((address >> 8) & 0xFF);
                regAddress[4] = (byte)((address >> 0) & 0xFF);

                /* bits to read            dummy cycles       delay              mask */
                apiResponseDetails response = _api.ReadSpecialMemory(regAddress, 16u, 10u, delay, data_mask);

                if (printInfo == true)
                {
                    Logger.Info("{0} at address: 0x{1:X8} value 0x{2:X2}", info, address, response.ResponseData[15]);
                }


                // As in the QPI branch, the value is taken from byte 15 of the 16 bits-to-read
                // result.
                return response.ResponseData[15];
            }
        }

        //Added 20200313
        //Quad mode write  (device entered into quad mode after S25HxxS_NVCONFIG4_DEVICE_MODE_QUAD is written), so use quad write

        public void WriteAnyRegister4Quad(uint address, byte value, string info, bool reportError = true)
        {
            // Always 4 lanes, 16 dummy clocks and 101, whatever the interface mode. It leaves both
            // the cached status-addressing flag and the API setting as they are.
            SQspiCommandParameters writeParameters = new SQspiCommandParameters("Write Any NV Register QUAD", 0x71, 4, 4, 4, 4, 0, 16, 101, 6, 0xFFFFFFFE, 0u, 0xFFFFFF9Fu);

            spiApiResponse result = _api.WriteRegister(writeParameters, address, value, 5);
            if (result.Fail == true && reportError == true)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ApiError, string.Format(" Failed to write Register: Address 0x{0:X8} - Value: 0x{1:X2} - Status: 0x{2:X8}  ", address, value, result.ResponseValue));
            }
        }

        /// <summary>
        /// Sends opcode 0x04 with no address or data: on the quad bus width in QPI mode, otherwise
        /// as a single-width command. A true return from the API counts as failure and throws.
        /// </summary>
        public void ResetWren()
        {
            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                if (_api.SendCommandFlexWidth(out uint ret, 4, 0, 0, DataBusWidth.QuadWidth, 0))
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.StateVerify, string.Format(" Failed to reset WREN - QPI: {0} ", ret));
                }
            }
            else
            {
                if (_api.SendCommand(out uint ret, 4, 0, 0, 0))
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.StateVerify, string.Format(" Failed to reset WREN - QUAD/Serial: {0} ", ret));
                }
            }
        }

        /// <summary>
        /// Sends opcode 0xB7 the same way ResetWren sends its opcode, with a true API return
        /// treated as failure.
        /// </summary>
        public void Set4ByteAddressing(bool logInfo = false)
        {
            if (logInfo == true)
            {
                Logger.Info(" DUT{0} - Set 4Byte Addressing Mode", _parms.DutId);
            }

            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                if (_api.SendCommandFlexWidth(out uint ret, 0xB7, 0, 0, DataBusWidth.QuadWidth, 0) == true)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.StateVerify, string.Format(" Failed to set 4 BYTE ADDRESSING Status: {0} ", ret));
                }
            }
            else
            {
                if (_api.SendCommand(out uint ret, 0xB7, 0, 0, 0) == true)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.StateVerify, string.Format(" Failed to set 4 BYTE ADDRESSING Status: {0} ", ret));
                }
            }
        }

        public void EnableQpiMode()
        {
            Logger.Info("Placing the device into QPI Mode");

            // The read uses the current, still single-lane mode, so _parms must not switch until
            // after the write. OR-ing keeps the other bits; for example, 0x08 read becomes 0x48.
            byte config2 = ReadAnyRegister4(RegisterAddress.Config2V, "Volatile Configuration Register 2");

            WriteAnyRegister4(RegisterAddress.Config2V, (byte)(config2 | 0x40UL), "Volatile Configuration Register 2", false);
            // Set after the write so later commands use 4 lanes. Because the write passes
            // reportError false, the mode changes even if the device rejected the write.
            _parms.InterfaceMode = S25XInterfaceMode.Qpi;

        }

        public void DisableQpiMode()
        {
            Logger.Info("Placing the device into SPI Mode");

            byte config2 = ReadAnyRegister4(RegisterAddress.Config2V, "Volatile Configuration Register 2");

            // ~0x40UL is a 64-bit mask, and the byte cast keeps only the low eight bits; for
            // example, 0xC8 becomes 0x88.
            WriteAnyRegister4(RegisterAddress.Config2V, (byte)(config2 & ~0x40UL), "Volatile Configuration Register 2", false);
            _parms.InterfaceMode = S25XInterfaceMode.Spi;
        }

        /// <summary>
        /// Each byte becomes a space plus two hex digits; for example, {0x0A, 0xFF} gives " 0A FF".
        /// A null buffer throws in the foreach.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            StringBuilder stringBuffer = new StringBuilder();
            foreach (byte val in buffer)
            {
                stringBuffer.Append(String.Format(" {0:X2}", val));
            }

            return stringBuffer.ToString();
        }

        /// <summary>
        /// Keeps bits 0-7; for example, 0x12345 gives 0x45.
        /// </summary>
        public byte LowByte(long value)
        {
            return (byte)(value & 0x00FF);
        }

        /// <summary>
        /// Keeps bits 8-15; for example, 0x12345 gives 0x23.
        /// </summary>
        public byte SecondByte(long value)
        {
            return (byte)((value & 0x00FF00) >> 8);
        }

        // for debug....
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            // Unlike ConvertByteToString, the space follows each byte. A null buffer logs only
            // startText.
            StringBuilder stringBuffer = new StringBuilder();

            stringBuffer.Append(startText);
            if (buffer != null)
            {
                foreach (byte val in buffer)
                {
                    stringBuffer.Append(String.Format("{0:X2} ", val));
                }
            }

            Logger.Info(stringBuffer.ToString());
        }

        // <summary>
        // Shift array left (byte 1 bit 7 will go into byte 0 bit 0)
        // The carry bit out of byte 0 is dropped
        // </summary>
        public byte[] RotateLeft(byte[] bytes)
        {
            // Shifts the caller's array in place and returns that same array, discarding
            // ShiftLeft's carry.
            ShiftLeft(bytes);

            return bytes;
        }

        // <summary>
        // Shift array left (bit 7 of each byte will go into bit 0 of the byte before it)
        // Bit 7 of byte 0 is returned as carry
        // </summary>
        public bool ShiftLeft(byte[] bytes)
        {
            bool carry = false;
            for (int i = 0; i < bytes.Length; i++)
            {
                // Walks from the last byte to byte 0, so each byte receives the top bit saved from
                // the byte after it. For example, {0x01, 0x80} becomes {0x03, 0x00} and the method
                // returns false. An empty array returns false.
                int index = bytes.Length - 1 - i;
                bool newBit = (bytes[index] & 0x80) > 0;

                bytes[index] = (byte)(bytes[index] << 1);
                if (i > 0)
                {
                    if (carry) bytes[index] |= 0x01;
                }

                carry = newBit;
            }

            return carry;
        }

        // <summary>
        // Shift array right (bit 0 of each byte will go into bit 7 of the next byte)
        // Bit 0 of the last byte is returned as carry
        // </summary>
        public bool ShiftRight(byte[] bytes)
        {
            bool carry = false;
            // For an empty array len is -1, the loop never runs, and the method returns false.
            int len = bytes.Length - 1;
            for (int i = len; i >= 0; i--)
            {
                bool newBit = (bytes[i] & 0x01) > 0;

                if (i < len)
                {
                    // Byte i+1 was already shifted in the previous iteration, so its bit 7 is free
                    // for this byte's bit 0. For example, {0x01, 0x03} becomes {0x00, 0x81} and
                    // the method returns true.
                    if (newBit) bytes[i + 1] |= 0x80;
                }
                else
                {
                    carry = newBit;
                }

                bytes[i] = (byte)(bytes[i] >> 1);
            }

            return carry;
        }
    }
}
