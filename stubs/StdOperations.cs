// Stand-in for the programmer's host framework: the standard operations and memory regions
// that the drivers create. They do their work through the simulated chip (AlgoFpgaApiv04).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDioBase.StdOperations
{
    /// <summary>Base of the host's own IRun operations.</summary>
    public abstract class HostOperation : IRun
    {
        protected readonly AlgoFpgaApiv04 Api;

        protected HostOperation(AlgoFpgaApiv04 api)
        {
            Api = api;
        }

        public virtual string Name => GetType().Name;
        public bool Optional => false;
        public bool Enabled { get; set; } = true;
        public bool ModifiesDevice => false;
        public bool RunSerial => false;
        public abstract void Run();
        public bool Validate(Collection<DriverValidationError> errors) => false;
        public bool Test(Collection<DriverValidationError> errors) => false;
        public string Get(string msg) => string.Empty;
        public string Put(string cmd) => string.Empty;
        public byte[] GetData(byte[] dat) => dat;
        public byte[] PutData(byte[] dat) => dat;
    }

    public class PowerUpOperation : HostOperation
    {
        public PowerUpOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters) : base(api) { }
        public override void Run() => Api.PowerUp();
    }

    public class PowerDownOperation : HostOperation
    {
        public PowerDownOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters) : base(api) { }
        public override void Run() => Api.PowerDown();
    }

    public class SetSupplyLow : HostOperation
    {
        public SetSupplyLow(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters) : base(api) { }
        public override void Run() => Api.Supply = "Low";
    }

    public class SetSupplyHigh : HostOperation
    {
        public SetSupplyHigh(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters) : base(api) { }
        public override void Run() => Api.Supply = "High";
    }

    public class SetSupplyNominal : HostOperation
    {
        public SetSupplyNominal(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters) : base(api) { }
        public override void Run() => Api.Supply = "Nominal";
    }

    /// <summary>The flash array region: programs, verifies by CRC32, blank-checks and reads it
    /// through the chip with the read and program commands the driver gave it.</summary>
    public class FlashOperationCrc32 : IMemoryRegion
    {
        private readonly AlgoFpgaApiv04 _api;
        private readonly SQspiCommandParameters _read;
        private readonly SQspiCommandParameters _program;
        private readonly long _pageSize;
        private readonly long _maxSubRange;

        public string Name { get; }
        public long Size { get; }

        public FlashOperationCrc32(string name, long numPages, IDictionary<string, string> options, AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters,
            SQspiCommandParameters command1, SQspiCommandParameters command2, SQspiCommandParameters command3 = null)
        {
            Name = name;
            _api = api;
            _pageSize = parameters.PageSize;
            Size = numPages * parameters.PageSize;
            _read = command1;
            _program = command3 ?? command2;
            _maxSubRange = options != null && options.TryGetValue("MaxSubRangeSize", out string max) ? long.Parse(max) : 0x800000;
        }

        public void Program(byte[] data)
        {
            for (long address = 0; address < data.Length; address += _pageSize)
            {
                byte[] page = data.Skip((int)address).Take((int)_pageSize).ToArray();
                if (_api.WriteCmdFifoData(_program, (uint)address, page, true, true).Fail)
                    throw new ViperException(ErrorCodes.ProgramFailure, $"{Name}: program failed at 0x{address:X8}");
            }
        }

        public void Verify(byte[] data)
        {
            uint expected = Crc32.Compute(0, data, data.Length);
            uint actual = 0;
            ForEachPiece(data.Length, (address, piece) => actual = Crc32.Compute(actual, piece, piece.Length));
            if (expected != actual)
                throw new ViperException(ErrorCodes.VerificationError, $"{Name}: CRC32 mismatch - Expected:0x{expected:X8} - Actual:0x{actual:X8}");
        }

        public void BlankCheck()
        {
            ForEachPiece(Size, (address, piece) =>
            {
                int index = Array.FindIndex(piece, b => b != 0xFF);
                if (index >= 0)
                    throw new ViperException(ErrorCodes.OtpNotBlank, $"{Name}: not blank at 0x{address + index:X8}");
            });
        }

        public byte[] Read()
        {
            var result = new List<byte>();
            ForEachPiece(Size, (address, piece) => result.AddRange(piece));
            return result.ToArray();
        }

        private void ForEachPiece(long length, Action<long, byte[]> action)
        {
            for (long address = 0; address < length; address += _maxSubRange)
            {
                uint count = (uint)Math.Min(_maxSubRange, length - address);
                if (_api.ReadDataFifo(_read, (uint)address, 1, count, out byte[] piece).Fail)
                    throw new ViperException(ErrorCodes.ReadError, $"{Name}: read failed at 0x{address:X8}");
                action(address, piece);
            }
        }
    }

    /// <summary>CRC-32 (IEEE) used by the flash region.</summary>
    public static class Crc32
    {
        private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static uint Compute(uint crc, byte[] data, int length)
        {
            crc = ~crc;
            for (int i = 0; i < length; i++) crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>A region driven by its slice operations over pages of SliceSize bytes.</summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public string Name { get; }
        public long NumberOfPages { get; }
        public long PageSize { get; }
        public byte BlankValue { get; }
        public Collection<ISliceOperation> Operations { get; } = new Collection<ISliceOperation>();
        public Collection<ISliceOperation> BlankCheckOperation { get; } = new Collection<ISliceOperation>();

        public MemoryRegionV4(string name, long numberOfPages, long pageSize, uint startAddress, byte blankValue, long sliceSize, bool flag, int arg8,
            IDictionary<string, string> regionFeature)
        {
            Name = name;
            NumberOfPages = numberOfPages;
            PageSize = pageSize;
            BlankValue = blankValue;
        }

        public void Program(byte[] data)
        {
            foreach (IConsumeData operation in Operations.OfType<IConsumeData>())
                Consume(operation, Pad(data), operation.BeginWrite, operation.EndWrite);
        }

        public void Verify(byte[] data)
        {
            foreach (IConsumeDataV3 operation in Operations.OfType<IConsumeDataV3>())
                Consume(operation, Pad(data), operation.BeginWrite, operation.EndWrite);
        }

        public void BlankCheck()
        {
            foreach (IRepeatDataV3 operation in BlankCheckOperation.OfType<IRepeatDataV3>())
                Consume(operation, Pad(new byte[0]), operation.BeginWrite, operation.EndWrite);
        }

        public byte[] Read()
        {
            var slice = new MultiSlice(new byte[NumberOfPages * PageSize], NumberOfPages, 0);
            foreach (IProduceData operation in Operations.OfType<IProduceData>())
            {
                operation.BeginRange(this, 0);
                operation.Read(slice);
                operation.EndRange();
            }
            return slice.Data;
        }

        private void Consume(ISliceOperation operation, byte[] data, Action<IMultiSlice> begin, Action<IMultiSlice> end)
        {
            var slice = new MultiSlice(data, NumberOfPages, 0);
            operation.BeginRange(this, 0);
            begin(slice);
            end(slice);
            operation.EndRange();
        }

        private byte[] Pad(byte[] data)
        {
            byte[] padded = Enumerable.Repeat(BlankValue, (int)(NumberOfPages * PageSize)).ToArray();
            Array.Copy(data, padded, Math.Min(data.Length, padded.Length));
            return padded;
        }
    }

    /// <summary>Consecutive pages of a region handed to a slice operation.</summary>
    public class MultiSlice : IMultiSlice
    {
        public byte[] Data { get; }
        public long Length => Data.Length;
        public long NumberOfSlices { get; }
        public long SliceOffset { get; }

        public MultiSlice(byte[] data, long numberOfSlices, long sliceOffset)
        {
            Data = data;
            NumberOfSlices = numberOfSlices;
            SliceOffset = sliceOffset;
        }
    }
}
