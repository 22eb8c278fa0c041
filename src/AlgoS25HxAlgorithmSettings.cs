using AlgoBase;
using AlgoDioBase;
using DataIO.Viper.DriverInterface.Driver;


namespace WellaVia
{
    /// <summary>
    /// Settings shared by the S25Hx operations. InterfaceMode and SectorSetup[0] are written by the
    /// operations at run time.
    /// </summary>
    public class AlgoS25HxAlgorithmSettings : StdSpiAlgorithmSettings
    {
        public AlgoS25Hx Ref;

        #region Public-Properties
        /// <summary>
        /// Gets or sets Die Count When MultiDie Support in Quad or SPI mode is not possible
        /// </summary>
        public byte DieCount { get; set; }
        /// <summary>
        /// Gets or sets Address Offset for Each Die
        /// </summary>
        public uint DieOffset { get; set; }

        /// <summary>
        /// Gets or sets what configuration bits will be checked
        /// TRUE = bit will be checked
        /// FALSE = bit will not be checked
        /// index[0] = Configuration Register 1 (ADDR:02h)
        /// index[1] = Configuration Register 2 (ADDR:03h)
        /// index[2] = Configuration Register 3 (ADDR:04h)
        /// index[3] = Configuration Register 4 (ADDR:05h)
        /// index[4] = Configuration Register 5 (ADDR:06h)
        /// index[5] = boolean to check the sector setup returned
        /// </summary>
        public byte[] ConfigurationRegisterMask1 { get; set; }
        /// <summary>
        /// Per-register bit masks, laid out in the same order as ConfigurationRegisterMask1.
        /// </summary>
        public byte[] ConfigurationRegisterMask2 { get; set; }
        public byte[] ConfigurationRegisterMask3 { get; set; }
        public byte[] ConfigurationRegisterMask4 { get; set; }
        public byte[] ConfigurationRegisterMask5 { get; set; }

        public byte[] ChipIdMask { get; set; }
        public byte[] ConfigurationClearRegisterMask { get; set; }
        public ushort ConfRegisterMask { get; set; }
        public S25XSectorStructureType[] SectorSetup { get; set; }
        public byte[][] NonVolatileConfRegister { get; set; }
        /// <summary>
        /// Gets or sets the SPI FPGA mode setting.
        /// </summary>
        public S25XInterfaceMode InterfaceMode { get; set; }
        #endregion

        #region constructor
        /// <summary>
        /// Default constructor.
        /// </summary>
        public AlgoS25HxAlgorithmSettings() { }

        public AlgoS25HxAlgorithmSettings(AlgoS25Hx classRef)
        {
            Ref = classRef;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the start address of a sector for the given layout. An unlisted layout returns
        /// 0.
        /// </summary>
        public static uint GetSectorAddress(uint sector, S25XSectorStructureType sectorSetup, uint numberOfSectors)
        {
            // 544 sectors gives a hybrid region base of 0x7FC0000; any other count gives
            // 0x3FC0000.
            uint HybridSize = (numberOfSectors == 544) ? (uint)0X7FC0000 : (uint)0X3FC0000;//no of sectors for 1G,512 and for 256
            uint taddress = 0;
            switch(sectorSetup)
            {
                case S25XSectorStructureType.UniForm256K:
                    // Example: sector 3 maps to 3 * 0x40000 = 0xC0000.
                    taddress = sector * 0X40000;
                    break;
                case S25XSectorStructureType.BottomHybridConfiguration:
                    // Sectors 0..31 are 4 KB each (sector 31 is at 0x1F000), sector 32 is at
                    // 0x20000 and sector 33 is at 0x40000.
                    if (sector < 0x20)
                        taddress = sector * 0X1000;
                    else if (sector == 0x20)
                        taddress = 0X20000;
                    else if (sector > 0x20)
                        taddress = 0X40000 + ((sector - 0x21) * 0x40000);
                    break;
                case S25XSectorStructureType.TopHybridConfiguration:
                    // With 544 sectors, sector 510 is at 0x7F80000 and sector 511 at 0x7FC0000.
                    // Sector 512 is at 0x7FE0000 and sector 543 at 0x7FFF000.
                    if (sector < (numberOfSectors - 0x21))
                        taddress = sector * 0X40000;
                    else if (sector == (numberOfSectors - 0x21))
                        taddress = HybridSize;
                    else if (sector > (numberOfSectors - 0x21))
                        taddress = HybridSize + 0X20000 + ((sector - numberOfSectors + 0x20) * 0x1000);
                    break;
                case S25XSectorStructureType.HybridConfiguration:
                    // Sixteen 4 KB sectors sit at the bottom, sector 16 at 0x10000 and sector 17
                    // at 0x40000. At the top, sector N-17 is at HybridSize and sector N-16 at
                    // HybridSize + 0x30000.
                    if (sector < 0X10)
                        taddress = sector * 0X1000;
                    else if (sector == 0X10)
                        taddress = 0X10000;
                    else if ((sector > 0X10) & (sector < (numberOfSectors - 0X11)))
                        taddress = 0X40000 + ((sector - 0x11) * 0x40000);
                    else if (sector == (numberOfSectors - 0X11))
                        taddress = HybridSize;
                    else if (sector > (numberOfSectors - 0X11))
                        taddress = HybridSize + 0X30000 + ((sector - numberOfSectors + 0x10) * 0x1000);
                    break;
            }
            return taddress;
        }
        #endregion
    }
}
