/*
 * Holds a request id for an error view.
 */
namespace AutopilotManager.Server.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }
    }
}
