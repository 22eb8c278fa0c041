namespace WellaVia
{
    /// <summary>
    /// Device information that CollectDeviceInfo serialises to JSON: the manufacturer part and
    /// the protocol part.
    /// </summary>
    public class ManufacturerAndProtocol<TManufacturer, TProtocol>
    {
        public TManufacturer Manufacturer { get; }
        public TProtocol Protocol { get; }

        public ManufacturerAndProtocol(TManufacturer manufacturer, TProtocol protocol)
        {
            Manufacturer = manufacturer;
            Protocol = protocol;
        }
    }

    /// <summary>
    /// The unique device ID read by the ID check.
    /// </summary>
    public class UniqueDeviceId<T>
    {
        public T UniqueId { get; }

        public UniqueDeviceId(T uniqueId)
        {
            UniqueId = uniqueId;
        }
    }

    /// <summary>
    /// The device's protection states; none are reported.
    /// </summary>
    public class ProtectionStates
    {
    }
}

namespace WellaVia.S25HL02GT.Tools
{
    /// <summary>
    /// Device information of the two-die part that CollectDeviceInfo serialises to JSON: the
    /// one-time-programmable part and the SFDP part.
    /// </summary>
    public class DeviceInformation<TOtp, TSfdp>
    {
        public TOtp Otp { get; }
        public TSfdp Sfdp { get; }

        public DeviceInformation(TOtp otp, TSfdp sfdp)
        {
            Otp = otp;
            Sfdp = sfdp;
        }
    }

    /// <summary>
    /// The unique device ID read by the ID check.
    /// </summary>
    public class Otp<T>
    {
        public T UniqueId { get; }

        public Otp(T uniqueId)
        {
            UniqueId = uniqueId;
        }
    }

    /// <summary>
    /// The SFDP information; none is reported.
    /// </summary>
    public class Sfdp
    {
    }
}
