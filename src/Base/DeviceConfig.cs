namespace LorbeLio.Base
{
    /// <summary>
    /// Base of the entries in the device lists; each link type creates its device from one.
    /// </summary>
    public abstract class DeviceConfig
    {
    }
}
