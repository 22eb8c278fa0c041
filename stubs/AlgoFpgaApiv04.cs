// Stand-in for the programmer's FPGA and the flash chip in the socket: a simulated chip that
// keeps its registers, Secure Silicon Region, memory array, pins and supply, and answers the
// commands the drivers send from that state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace AlgoApi
{
    /// <summary>The simulated chip behind the FPGA API.</summary>
    public class AlgoFpgaApiv04 : IAlgoFpgaV04
    {
        private const uint BlockSize = 0x1000;
        private const uint VolatileBit = 0x800000;

        /// <summary>Everything the chip keeps; saved and loaded with --chip.</summary>
        public class ChipState
        {
            public byte[] ChipId;
            public byte[] UniqueId;
            public long Size;
            public Dictionary<uint, byte> Registers = new Dictionary<uint, byte>();
            public byte[] Ssr;
            public Dictionary<uint, byte[]> Blocks = new Dictionary<uint, byte[]>();
            public Dictionary<uint, byte> Ppb = new Dictionary<uint, byte>();
            public Dictionary<uint, byte> Dyb = new Dictionary<uint, byte>();
            public Dictionary<string, bool> Pins = new Dictionary<string, bool>();
            public string Supply = "Nominal";
        }

        public ChipState State { get; private set; }

        public AlgoFpgaApiv04(byte[] chipId, byte[] uniqueId, long size)
        {
            State = new ChipState { ChipId = chipId, UniqueId = uniqueId, Size = size, Ssr = Enumerable.Repeat((byte)0xFF, 1024).ToArray() };
            // Page 0 of the SSR holds factory bytes (0x00-0x0F); the region lock bytes follow.
            for (int i = 0; i < 16; i++) State.Ssr[i] = (byte)(uniqueId[i % uniqueId.Length] ^ i);
        }

        public static AlgoFpgaApiv04 Load(string file)
        {
            var chip = new AlgoFpgaApiv04(new byte[1], new byte[1], 0);
            chip.State = JsonConvert.DeserializeObject<ChipState>(File.ReadAllText(file));
            return chip;
        }

        public void Save(string file) => File.WriteAllText(file, JsonConvert.SerializeObject(State));

        public ClockFrequency ClockSpeed { get; set; }

        public string Supply
        {
            get => State.Supply;
            set => State.Supply = value;
        }

        #region registers
        /// <summary>Factory value of a register, by its address inside the die's window.</summary>
        private static byte FactoryDefault(uint address)
        {
            switch (address & 0x7FFFFF)
            {
                case 0x03: case 0x05: return 0x08;
                case 0x06: return 0x40;
                case 0x9B: return 0x01;
                case uint a when (a >= 0x20 && a <= 0x31) || (a >= 0x50 && a <= 0x59): return 0xFF;
                default: return 0x00;
            }
        }

        public byte ReadReg(uint address)
        {
            if (State.Registers.TryGetValue(address, out byte value)) return value;
            // The PPB lock bit comes up clear while the chip is in password protection mode.
            if (address == PpbLock) return (byte)((ReadReg(0x30) & 0x04) != 0 ? 1 : 0);
            return (address & VolatileBit) != 0 ? ReadReg(address & ~VolatileBit) : FactoryDefault(address);
        }

        /// <summary>Stores a register; a non-volatile register also sets its volatile copy. The
        /// PPB lock bit can only be cleared by a register write.</summary>
        public void WriteReg(uint address, byte value)
        {
            if (address == PpbLock) value &= ReadReg(PpbLock);
            State.Registers[address] = value;
            if ((address & VolatileBit) == 0) State.Registers[address | VolatileBit] = value;
        }

        private const uint PpbLock = 0x80009B;

        private bool Qpi => (ReadReg(0x800003) & 0x40) != 0;

        /// <summary>Octal mode from CFR5V: bit 0 octal, bit 1 double data rate.</summary>
        private bool Octal => (ReadReg(0x800006) & 0x01) != 0;

        private bool OctalDdr => (ReadReg(0x800006) & 0x03) == 0x03;

        /// <summary>Whether a frame sent on that many lanes reaches the chip in its bus mode.</summary>
        private bool Accepts(uint lanes) => Octal ? !OctalDdr && lanes == 8 : lanes != 8;

        /// <summary>Power-down: the volatile registers are lost.</summary>
        public void PowerDown()
        {
            foreach (uint address in State.Registers.Keys.Where(a => (a & VolatileBit) != 0).ToList()) State.Registers.Remove(address);
        }

        /// <summary>Power-up: the volatile registers load from the non-volatile ones.</summary>
        public void PowerUp() => PowerDown();
        #endregion

        #region memory array
        public byte[] ReadArray(uint address, long length)
        {
            byte[] data = Enumerable.Repeat((byte)0xFF, (int)length).ToArray();
            for (long offset = 0; offset < length;)
            {
                uint absolute = (uint)((address + offset) % State.Size);
                uint inBlock = absolute % BlockSize;
                int count = (int)Math.Min(BlockSize - inBlock, length - offset);
                if (State.Blocks.TryGetValue(absolute / BlockSize, out byte[] block)) Array.Copy(block, inBlock, data, offset, count);
                offset += count;
            }
            return data;
        }

        /// <summary>Programming only clears bits.</summary>
        public void ProgramArray(uint address, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                uint absolute = (uint)((address + i) % State.Size);
                if (!State.Blocks.TryGetValue(absolute / BlockSize, out byte[] block))
                {
                    if (data[i] == 0xFF) continue;
                    State.Blocks[absolute / BlockSize] = block = Enumerable.Repeat((byte)0xFF, (int)BlockSize).ToArray();
                }
                block[absolute % BlockSize] &= data[i];
            }
        }

        public void EraseArray(uint address, uint length)
        {
            for (uint offset = 0; offset < length;)
            {
                uint absolute = (uint)((address + offset) % State.Size);
                uint inBlock = absolute % BlockSize;
                uint count = Math.Min(BlockSize - inBlock, length - offset);
                if (count == BlockSize) State.Blocks.Remove(absolute / BlockSize);
                else if (State.Blocks.TryGetValue(absolute / BlockSize, out byte[] block)) Array.Fill(block, (byte)0xFF, (int)inBlock, (int)count);
                offset += count;
            }
        }
        #endregion

        private byte[] IdBytes(uint length, bool qpiFrame)
        {
            byte[] data = Enumerable.Repeat((byte)0xFF, (int)length).ToArray();
            if (qpiFrame == Qpi) Array.Copy(State.ChipId, data, Math.Min(length, State.ChipId.Length));
            return data;
        }

        private byte[] UniqueIdFrame(uint length, bool qpiFrame)
        {
            byte[] data = Enumerable.Repeat((byte)0xFF, (int)length).ToArray();
            Array.Copy(State.UniqueId, 0, data, qpiFrame ? 16 : 4, State.UniqueId.Length);
            return data;
        }

        private static uint Address(byte[] bytes) => bytes.Aggregate(0u, (a, b) => (a << 8) | b);

        private static apiResponseDetails Details(byte[] data) => new apiResponseDetails { Status = spiApiResponseStatus.Success, ResponseData = data };

        private static spiApiResponse Failed(string reason) => new spiApiResponse { Fail = true, ResponseValue = 0x40, ResponseString = reason };

        /// <summary>A sector address inside the array, the key of its PPB and DYB.</summary>
        private uint Sector(uint address) => (uint)(address % State.Size);

        private static spiApiResponse Ok(uint value = 0) => new spiApiResponse { Fail = false, ResponseValue = value, ResponseString = "OK" };

        private byte[] Repeat(byte value, uint length) => Enumerable.Repeat(value, (int)length).ToArray();

        public apiResponseDetails ReadSpecialData(byte command, uint length, uint dummyCycles = 0, int delay = 0)
        {
            return ReadSpecialData(new SQspiCommandParameters("", command, 1, 1, 1), length, dummyCycles, delay);
        }

        public apiResponseDetails ReadSpecialData(SQspiCommandParameters command, uint length, uint dummyCycles = 0, int delay = 0)
        {
            bool qpiFrame = command.Cycle == 4;
            if (!Accepts(command.Cycle)) return Details(Repeat(0xFF, length));
            switch (command.CommandCode)
            {
                case 0x9F: return Details(IdBytes(length, qpiFrame));
                case 0x4C: return Details(UniqueIdFrame(length, qpiFrame));
                case 0x05: return Details(Repeat(ReadReg(0x800000), length));
                default: return Details(Repeat(0xFF, length));
            }
        }

        public apiResponseDetails ReadSpecialMemory(byte[] command, uint length, uint dummyCycles = 0, int delay = 0, uint mask = 0, uint commandModeCollection = 0)
        {
            if (command.Length == 0 || !Accepts(1)) return Details(Repeat(0xFF, length));
            switch (command[0])
            {
                case 0x9F: return Details(IdBytes(length, false));
                case 0x65: return Details(Repeat(ReadReg(Address(command.Skip(1).Take(4).ToArray())), length));
                case 0x4B: return Details(ReadSsr(Address(command.Skip(1).Take(command.Length - 2).ToArray()), length));
                default: return Details(Repeat(0xFF, length));
            }
        }

        private byte[] ReadSsr(uint address, uint length) => Enumerable.Range(0, (int)length).Select(i => State.Ssr[(address + i) % 1024]).ToArray();

        private void ProgramSsr(uint address, byte[] data)
        {
            for (int i = 0; i < data.Length; i++) State.Ssr[(address + i) % 1024] &= data[i];
        }

        public void WriteSpecialMemory(byte[] command, byte[] data, int arg3, int arg4)
        {
            if (command[0] == 0x42 && Accepts(1)) ProgramSsr(Address(command.Skip(1).ToArray()), data);
        }

        public bool SendCommand(out uint status, byte command, uint arg2 = 0, uint arg3 = 0, uint arg4 = 0)
        {
            status = 0;
            if (command == 0xB7 && Accepts(1)) WriteReg(0x800003, (byte)(ReadReg(0x800003) | 0x80));
            return false;
        }

        public bool SendCommandFlexWidth(out uint status, byte command, uint arg2, uint arg3, DataBusWidth width, uint arg5)
        {
            return SendCommand(out status, command);
        }

        public void EnableAddressingInStatusCheck(bool enable) { }

        public spiApiResponse WriteRegister(SQspiCommandParameters command, uint address, byte value, int arg4)
        {
            if (Accepts(command.Cycle)) WriteReg(address, value);
            return Ok();
        }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint arg3, uint length, out byte[] data)
        {
            if (!Accepts(command.Cycle))
            {
                data = Repeat(0xFF, length);
                return Ok();
            }
            switch (command.CommandCode)
            {
                case 0x9F: data = IdBytes(length, command.Cycle == 4); break;
                case 0x4C: data = State.UniqueId.Take((int)length).ToArray(); break;
                case 0x05: data = Repeat(ReadReg(0x800000), length); break;
                case 0x65: data = Repeat(ReadReg(address), length); break;
                case 0x4B: data = ReadSsr(address, length); break;
                case 0xE2: data = Repeat(State.Ppb.TryGetValue(Sector(address), out byte ppb) ? ppb : (byte)0xFF, length); break;
                case 0xFA: data = Repeat(State.Dyb.TryGetValue(Sector(address), out byte dyb) ? dyb : (byte)0xFF, length); break;
                default: data = ReadArray(address, length); break;
            }
            return Ok();
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool arg4 = false, bool arg5 = false)
        {
            if (!Accepts(command.Cycle)) return Ok();
            switch (command.CommandCode)
            {
                case 0x02: case 0x12: ProgramArray(address, data); break;
                case 0x42: ProgramSsr(address, data); break;
                // An octal frame carries the opcode again, four address bytes and the value.
                case 0x71 when command.Cycle == 8: WriteReg(Address(data.Skip(1).Take(4).ToArray()), data[5]); break;
                case 0x71: WriteReg(address, data[0]); break;
                case 0xE3: State.Ppb[Sector(address)] = 0x00; break;
                case 0xE4:
                    if ((ReadReg(PpbLock) & 1) == 0) return Failed("PPB lock bit is clear");
                    State.Ppb.Clear();
                    break;
                case 0xFB: State.Dyb[Sector(address)] = data[0]; break;
                case 0xE9:
                    if (!data.SequenceEqual(Enumerable.Range(0x20, 8).Select(a => ReadReg((uint)a)))) return Failed("wrong password");
                    State.Registers[PpbLock] = 1;
                    break;
            }
            return Ok();
        }

        public void EraseDevice(SQspiCommandParameters command, uint count, uint sectorSize, uint startAddress, uint step)
        {
            if (!Accepts(command.Cycle)) return;
            for (uint k = 0; k < count; k++) EraseArray(startAddress + k * step, sectorSize);
        }

        public spiApiResponse EndVerifyData(int timeoutMs) => Ok();

        private List<byte> _pinFrame;

        /// <summary>Drives a pin. EX1 is chip select (low selects); every edge of EX18, the clock,
        /// latches the byte on EX9..EX16. A register write frame (opcode 0x71 twice, four address
        /// bytes, the value) takes effect when the chip is deselected.</summary>
        public void SetPin(string pin, bool level)
        {
            bool previous = ReadPin(pin);
            State.Pins[pin] = level;
            if (pin == "EX1" && !level) _pinFrame = new List<byte>();
            if (pin == "EX18" && level != previous && _pinFrame != null)
                _pinFrame.Add((byte)Enumerable.Range(0, 8).Sum(n => ReadPin("EX" + (9 + n)) ? 1 << n : 0));
            if (pin == "EX1" && level && _pinFrame != null)
            {
                if (_pinFrame.Count == 7 && _pinFrame[0] == 0x71 && _pinFrame[1] == 0x71) WriteReg(Address(_pinFrame.Skip(2).Take(4).ToArray()), _pinFrame[6]);
                _pinFrame = null;
            }
        }

        public bool ReadPin(string pin) => State.Pins.TryGetValue(pin, out bool level) && level;

        public string CreateStringFromBuffer(string prefix, byte[] buffer)
        {
            return prefix + (buffer == null ? string.Empty : string.Concat(buffer.Select(b => b.ToString("X2"))));
        }

        public void ResetCommandInterface() { }
    }
}
