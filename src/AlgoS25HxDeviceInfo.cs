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
