/*
 * Declares the logging contract that controllers use to record error messages.
 */
namespace ApiDigitalSilo.Controllers
{
    public interface ILogsService
    {
        void LogError(string message);
    }
}
