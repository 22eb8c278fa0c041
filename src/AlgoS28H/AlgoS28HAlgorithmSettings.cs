using DataIO.Viper.DriverInterface.Driver;
using WellaVia.AlgoS28H;

namespace WellaVia.AlgoS28H
{
    public class AlgoS28HAlgorithmSettings : AlgoS25HxAlgorithmSettings
    {
        /// <summary>
        /// Typed back-reference to the owning S28H class, kept next to the base's own reference.
        /// </summary>
        public AlgoS28Hx Ref;                       // S28H Base class Reference

        // Algorithm Commmand Parameters
        public byte[] EnduranceFlexArchitecture = {0x03, 0x01, 0x02, 0x00, 0x07, 0xF1, 0x07, 0xFF, 0x07};    // EFA tables, in stream rather than structure generate tables
        /// <summary>
        /// Gives the usable bits for each byte of EnduranceFlexArchitecture, position by position.
        /// </summary>
        public byte[] EnduranceFlexArchitectureMasks = {0x03, 0xFF, 0x07, 0xFF, 0x07, 0xFF, 0x07, 0xFF, 0x07};  

        public byte[] AutoBootMask = {0xFF, 0xFF, 0xFF, 0xFF};                                              // Enable/Disable for AutoBoot flag

        public AlgoS28HAlgorithmSettings(AlgoS28Hx classRef) : base(classRef)
        {
            Ref = classRef;
        }
    }
}
