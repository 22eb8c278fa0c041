using Newtonsoft.Json;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Utils;
using AlgoApi;
using ViperExceptions;

namespace WellaVia
{
    /// <summary>
    /// The enum is implicitly numbered from 0, so inserting a member shifts the values of the
    /// members after it.
    /// </summary>
    public enum S25XInterfaceMode
    {
        Spi = 0,
        Quad,
        Qpi,
        Opi,
        OpiDdr
    }

    /// <summary>
    /// Only BottomHybridConfiguration and TopHybridConfiguration are used in the code shown.
    /// </summary>
    public enum S25XSectorStructureType
    {
        UniForm256K = 0,
        BottomHybridConfiguration, //4KB Parameter sectors and 508KB Main array Sectors
        TopHybridConfiguration,    //508Kb Main array Sectors and 4KB Parameter sectors
        HybridConfiguration        //4KB Sub-sector at Top and Bottom, 1024K at Middle
    }
}
