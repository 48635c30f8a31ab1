/*
 * Names the three states a web service can be in: running, paused or crashed.
 */
namespace WebServicesManagement.Models
{
    public enum WebServiceStatus {RUNNING, PAUSED, CRASHED}
}
