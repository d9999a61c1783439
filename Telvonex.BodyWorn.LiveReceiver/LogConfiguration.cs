/*
 * Derives log paths from the component data folder and configures log4net from a config file in
 * that folder. ConfigureLog4Net creates the logs directory and publishes the debug and fatal log
 * file names as global context properties. It then loads the XML configuration, which can refer to
 * those properties.
 */
using System.IO;

using log4net;
using log4net.Config;

using Microsoft.Extensions.Options;

namespace Telvonex.BodyWorn.LiveReceiver;

internal class LogConfiguration
{
    public LogConfiguration(IOptions<AcsEnvironment> acsEnvironment)
    {
        this.acsEnvironment = acsEnvironment;
        LogDirectoryPath = Path.Combine(this.acsEnvironment.Value.AcsComponentDataPath, "logs");
    }

    IOptions<AcsEnvironment> acsEnvironment;

    public string LogDirectoryPath { get; }
    public string Log4NetConfigFilePath => Path.Combine(acsEnvironment.Value.AcsComponentDataPath, "log4net.config");

    public void ConfigureLog4Net()
    {
        // Ensure log directory exists
        Directory.CreateDirectory(LogDirectoryPath);

        var baseLogFileName = Path.Combine(LogDirectoryPath, AcsConstants.ComponentId);
        // The properties must be set before XmlConfigurator.Configure so the configuration can
        // resolve them when it builds its appenders.
        GlobalContext.Properties["DebugLogFileName"] = $"{baseLogFileName}.debugLog.log";
        GlobalContext.Properties["FatalLogFileName"] = $"{baseLogFileName}.FATAL.log";
        XmlConfigurator.Configure(new FileInfo(Log4NetConfigFilePath));
    }
}
#pragma warning restore CA1848
