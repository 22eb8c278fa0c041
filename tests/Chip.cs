using System;
using System.IO;
using System.Linq;
using AlgoApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A simulated chip kept in a file, and the example's runner run against it.</summary>
    public sealed class Chip : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("wellavia").FullName;

        public string File => Path.Combine(_folder, "chip.json");

        public string Output { get; private set; }

        /// <summary>Runs the example's command line on this chip; returns its exit code.</summary>
        public int Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                return Example.Runner.Run(args.Concat(new[] { "--chip", File }).ToArray());
            }
            finally
            {
                Console.SetOut(console);
                Output = output.ToString();
            }
        }

        /// <summary>Writes test data made from a seed to a file and returns its path.</summary>
        public string Data(string name, int length, int seed = 1)
        {
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            string path = Path.Combine(_folder, name);
            System.IO.File.WriteAllBytes(path, data);
            return path;
        }

        public AlgoFpgaApiv04 Load() => AlgoFpgaApiv04.Load(File);

        /// <summary>Puts a new chip for the driver in the socket, as the runner would.</summary>
        public void Create(string driverName, Action<AlgoFpgaApiv04> change)
        {
            Type type = typeof(WellaVia.AlgoS25Hx).Assembly.GetTypes().First(t => t.Name == driverName);
            var driver = (AlgoDioBase.BaseAlgo)Activator.CreateInstance(type);
            var chip = new AlgoFpgaApiv04(driver.ChipId, Example.Runner.ChipUniqueId, driver.NumUserPages * driver.PageSize);
            change(chip);
            chip.Save(File);
        }

        /// <summary>Changes the saved chip.</summary>
        public void Change(Action<AlgoFpgaApiv04> change)
        {
            AlgoFpgaApiv04 chip = Load();
            change(chip);
            chip.Save(File);
        }

        public void Dispose() => Directory.Delete(_folder, true);
    }
}
