/*
 * Carries the device details a client posts. It is serialized unchanged to JSON as the body of
 * each function call.
 */
namespace AutopilotManager.Core.Models
{
    public class SystemInformation
    {
        public string SerialNumber { get; set; }
        public string HardwareHash { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string GroupTag { get; set; }
        public string Action { get; set; }
        public string Comment { get; set; }
        public string RequestTime { get; set; }
    }
}
