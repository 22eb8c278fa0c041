/*
 * Builds an OTP memory region on MemoryRegionV4, handing the base class the name, fixed arguments,
 * the OTP page size twice and the region features. It then attaches the OTP write, read and verify
 * operations and a blank-check operation, all sharing the same API and settings.
 */
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using System.Collections.Generic;

namespace WellaVia
{
    public class AlgoS25HxSsr : MemoryRegionV4
    {
        /// <summary>
        /// AlgoS25HxSsr class constructor.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="regionFeature"></param>
        public AlgoS25HxSsr(string name, IDictionary<string, string> regionFeature, IAlgoApi api, AlgoS25HxAlgorithmSettings parameters)
            : base(name, 32, parameters.OtpPageSize, 0x00000000, 0xFF, parameters.OtpPageSize, false, 0, regionFeature)
        {
            // Add all needed operations.
            Operations.Add(new OtpWriteOperation(api, parameters, this));
            // The write and verify operations get a reference to this region, while the read
            // operation gets only the API and settings.
            Operations.Add(new OtpReadOperation(api, parameters));
            Operations.Add(new OtpVerifyOperation(api, parameters, this));
            // Blank checking goes into its own list, separate from the other operations.
            BlankCheckOperation.Add(new OtpBlankCheckOperation(api, parameters));
        }

    }
}
