using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoApi;
using AlgoDioBase;
using DataIO.Viper.DriverInterface.Driver;

namespace Example
{
    /// <summary>
    /// The host's part: creates a driver, gives it a simulated chip, applies the settings,
    /// validates, builds the operation queue for a flow and runs its steps.
    /// </summary>
    public static class Runner
    {
        public const string Usage = "usage: <Driver> <FlowType> [--job N] [--bce N] [--regions 0,1] [--set NAME=VALUE]... [--data REGION=FILE]... [--read REGION=FILE]... [--chip-id HEX] [--chip FILE]";

        /// <summary>The unique ID of a new simulated chip.</summary>
        public static readonly byte[] ChipUniqueId = { 0x5A, 0x17, 0x3C, 0x81, 0x02, 0xE4, 0x96, 0x4D };

        /// <summary>
        /// Returns 2 for too few arguments, an unknown option or an unknown driver, otherwise
        /// RunDriver's 0 or 1. A missing option value or a malformed number throws instead.
        /// </summary>
        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            var sets = new List<string>();
            var data = new Dictionary<int, string>();
            var reads = new Dictionary<int, string>();
            string job = null, bce = null, chipId = null, chipFile = null;
            int[] regions = new int[0];
            // Options start after the driver and flow names. Each option takes the next argument
            // as its value, and args[i++] steps over it, so i moves two per option.
            for (int i = 2; i < args.Length; i++)
            {
                // The value is fetched before the option is looked at, so even an unknown option
                // in the last position throws here rather than printing the usage.
                string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
                switch (args[i++])
                {
                    case "--job": job = value; break;
                    case "--bce": bce = value; break;
                    case "--regions": regions = value.Split(',').Select(int.Parse).ToArray(); break;
                    case "--set": sets.Add(value); break;
                    // The region index is the text before the first '=' and the file is everything
                    // after it, so "1=a=b.bin" names the file "a=b.bin". A repeated region keeps
                    // the last file.
                    case "--data": data[int.Parse(value.Split('=')[0])] = value.Substring(value.IndexOf('=') + 1); break;
                    case "--read": reads[int.Parse(value.Split('=')[0])] = value.Substring(value.IndexOf('=') + 1); break;
                    case "--chip-id": chipId = value; break;
                    case "--chip": chipFile = value; break;
                    default: Console.WriteLine(Usage); return 2;
                }
            }

            // Drivers are found by simple type name among the BaseAlgo types in the assembly of
            // WellaVia.AlgoS25Hx. If two namespaces share the name, the first one found is used.
            Type driverType = typeof(WellaVia.AlgoS25Hx).Assembly.GetTypes().FirstOrDefault(t => t.Name == args[0] && typeof(BaseAlgo).IsAssignableFrom(t));
            if (driverType == null)
            {
                Console.WriteLine($"unknown driver {args[0]}");
                return 2;
            }
            var driver = (BaseAlgo)Activator.CreateInstance(driverType);
            // An existing --chip file is loaded as it is, and --chip-id is then ignored. A --chip
            // file that does not exist yet gives a new chip, which is written to that file at the
            // end.
            AlgoFpgaApiv04 chip = chipFile != null && File.Exists(chipFile)
                ? AlgoFpgaApiv04.Load(chipFile)
                : new AlgoFpgaApiv04(chipId != null ? ParseBytes(chipId) : driver.ChipId, ChipUniqueId, driver.NumUserPages * driver.PageSize);
            // The socket is powered for the job, so the chip starts from its non-volatile state.
            chip.PowerUp();
            try
            {
                return RunDriver(driver, chip, args[1], job, bce, regions, sets, data, reads);
            }
            finally
            {
                // The chip is saved even when the run fails or throws, so the next run with the
                // same file starts from this state.
                if (chipFile != null) chip.Save(chipFile);
            }
        }

        private static int RunDriver(BaseAlgo driver, AlgoFpgaApiv04 chip, string flow, string job, string bce, int[] regions,
            List<string> sets, Dictionary<int, string> data, Dictionary<int, string> reads)
        {
            driver.FpgaApi = chip;
            driver.Init();
            // A --set may name a property of the driver or of any pre-region or post-region
            // operation in either set.
            var targets = new List<object> { driver };
            targets.AddRange(driver.PreRegionOperations.Concat(driver.PreRegionOperationsSet2).Concat(driver.PostRegionOperations).Concat(driver.PostRegionOperationsSet2));
            foreach (string set in sets)
            {
                // A --set without '=' throws here.
                string name = set.Substring(0, set.IndexOf('=')), value = set.Substring(set.IndexOf('=') + 1);
                // ToList runs SetConfigurable on every target before the check, so a name shared
                // by several targets is set on all of them. The name is an error only when no
                // target has it.
                if (!targets.Select(target => SetConfigurable(target, name, value)).ToList().Contains(true))
                {
                    Console.WriteLine($"no configurable {name}");
                    return 2;
                }
            }
            // These are applied after all --set values, so --job and --bce win over a --set of the
            // same property.
            if (job != null) driver.JobProcessEnum = (ProcessEnum)int.Parse(job);
            if (bce != null) driver.JobBceProcessEnum = (JobBlankCheckErase)int.Parse(bce);

            var errors = new Collection<DriverValidationError>();
            try
            {
                driver.Validate(ref errors);
            }
            catch (Exception exception)
            {
                // An exception from Validate counts as one error with code 0, so it fails the run
                // like a reported error.
                errors.Add(new DriverValidationError(0, exception.Message));
            }
            foreach (DriverValidationError error in errors) Console.WriteLine($"VALIDATION ERROR {error}");
            if (errors.Count > 0)
            {
                Console.WriteLine("FAIL");
                return 1;
            }

            bool passed = true;
            try
            {
                // The flow must match an ExecutionFlowType member name exactly. A wrong name
                // throws, is reported as FAILED below, and DeviceInfo is still printed.
                Queue<DriverOperation> queue = ((IDriverOperationQueue)driver).ConstructOperationQueue(Enum.Parse<ExecutionFlowType>(flow), regions);
                int number = 0;
                foreach (DriverOperation step in queue)
                {
                    number++;
                    string stepName = step.Operation != null ? step.Operation.GetType().Name : "region " + string.Join(",", step.Regions ?? new int[0]);
                    string role = Role(step);
                    try
                    {
                        if (!RunStep(driver, step, role, data))
                        {
                            Console.WriteLine($"{number} {role} {stepName} skipped (needs the host)");
                            continue;
                        }
                        Console.WriteLine($"{number} {role} {stepName} ok");
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine($"{number} {role} {stepName} FAILED: {exception.Message}");
                        passed = false;
                        // The first failing step stops the queue. The --read files below are still
                        // written, so they show the chip as the failure left it.
                        break;
                    }
                }
                foreach (KeyValuePair<int, string> read in reads) File.WriteAllBytes(read.Value, driver.MemoryRegions[read.Key].Read());
            }
            catch (Exception exception)
            {
                Console.WriteLine($"FAILED: {exception.Message}");
                passed = false;
            }

            try
            {
                // DeviceInfo is collected after a failure too. An error here is only printed and
                // does not change PASS or FAIL.
                Console.WriteLine($"DeviceInfo: {driver.CollectDeviceInfo()}");
            }
            catch (Exception exception)
            {
                Console.WriteLine($"DeviceInfo FAILED: {exception.Message}");
            }
            Console.WriteLine(passed ? "PASS" : "FAIL");
            return passed ? 0 : 1;
        }

        /// <summary>What a step does, by the value of its step type.</summary>
        private static string Role(DriverOperation step)
        {
            if (step.Operation != null) return "run";
            switch ((int)step.Type)
            {
                case 4: return "program";
                case 5: return "verify";
                case 9: return "blank-check";
                // Every other type is returned as region-step, which RunStep skips.
                default: return "region-step";
            }
        }

        /// <summary>Runs one step; false for a step that means nothing without the real host.</summary>
        private static bool RunStep(BaseAlgo driver, DriverOperation step, string role, Dictionary<int, string> data)
        {
            if (step.Operation != null)
            {
                step.Operation.Run();
                return true;
            }
            if (role == "region-step") return false;
            foreach (int index in step.Regions)
            {
                if (index >= driver.MemoryRegions.Count) throw new InvalidOperationException($"region {index} does not exist");
                IMemoryRegion region = driver.MemoryRegions[index];
                if (role == "blank-check")
                {
                    region.BlankCheck();
                    continue;
                }
                // Program and verify need a --data file for every region of the step, while
                // blank-check needs none. The file is read again for each region that uses it.
                if (!data.TryGetValue(index, out string file)) throw new InvalidOperationException($"no data file for region {index}");
                if (role == "program") region.Program(File.ReadAllBytes(file));
                else region.Verify(File.ReadAllBytes(file));
            }
            return true;
        }

        /// <summary>Sets every [Configurable] property of the target named by property name or label.</summary>
        private static bool SetConfigurable(object target, string name, string value)
        {
            // A property matches by its exact name or by the attribute's Name with leading and
            // trailing spaces ignored. When several properties match, the one declared deepest in
            // the class hierarchy is the only one set.
            PropertyInfo property = target.GetType().GetProperties()
                .Where(p => p.GetCustomAttribute<ConfigurableAttribute>() is ConfigurableAttribute c && (p.Name == name || c.Name.Trim() == name.Trim()))
                .OrderByDescending(p => Depth(p.DeclaringType)).FirstOrDefault();
            if (property == null) return false;
            property.SetValue(target, Parse(property.PropertyType, value));
            return true;
        }

        /// <summary>
        /// Counts the type and all its base types: object gives 1, and a class derived straight
        /// from object gives 2.
        /// </summary>
        private static int Depth(Type type) => type == null ? 0 : 1 + Depth(type.BaseType);

        private static object Parse(Type type, string value)
        {
            if (type == typeof(byte[])) return ParseBytes(value);
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value);
            // Numbers are read as ulong, in hex with a 0x prefix and in decimal otherwise, then
            // converted. For example, "0x1F" to byte gives 31, while "300" to byte or any negative
            // value throws.
            ulong number = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.Parse(value.Substring(2), NumberStyles.HexNumber)
                : ulong.Parse(value);
            return Convert.ChangeType(number, type);
        }

        /// <summary>A byte list: "0x01,0x02,3" or a hex string "0102".</summary>
        public static byte[] ParseBytes(string value)
        {
            // Each comma-separated item goes through Parse, so it may be decimal or 0x hex and
            // must fit in a byte.
            if (value.Contains(','))
                return value.Split(',').Select(v => (byte)Parse(typeof(byte), v.Trim())).ToArray();
            string hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value.Substring(2) : value;
            // Hex digits are taken in pairs and an odd last digit is dropped: "0x123" gives { 0x12
            // }. An empty string gives an empty array.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
