using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;
using SqlServerStandIn;

namespace ApiDigitalSilo.Tests;

/// <summary>The API as Program joins it, on the SQL Server stand-in started in-process on a free port.</summary>
public class ApiFixture : WebApplicationFactory<Program>
{
    public readonly ErrorLog Errors = new();

    private readonly int port = TdsServer.Start(0, Path.Combine(AppContext.BaseDirectory, "DigitalSilo.sql"));

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:conexion", $"Server=127.0.0.1,{port};Database=DigitalSilo;User Id=sa;Password=x;Encrypt=False");
        builder.ConfigureLogging(logging => logging.AddProvider(Errors));
    }
}

/// <summary>Keeps what the application logs as errors.</summary>
public sealed class ErrorLog : ConcurrentQueue<string>, ILoggerProvider, ILogger
{
    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (IsEnabled(logLevel)) Enqueue(formatter(state, exception));
    }

    public void Dispose()
    {
    }
}
