using ApiDigitalSilo.Controllers;

namespace ApiDigitalSilo.Services
{
    public class LogsService : ILogsService
    {
        private readonly ILogger<LogsService> logger;

        public LogsService(ILogger<LogsService> logger)
        {
            this.logger = logger;
        }

        public void LogError(string message)
        {
            logger.LogError("{Message}", message);
        }
    }
}
