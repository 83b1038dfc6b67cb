/*
 * Gives the GPIO settings an XML config file with a GPIO root element.
 */
namespace Zalrafen.Kernel.Sys
{
    [Config.Config("GpioConfig", "xml", false), System.Xml.Serialization.XmlRoot("GPIO")]
    public sealed class GpioConfigFile : GPIO.GpioConfig
    {

    }
}
