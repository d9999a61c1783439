namespace Telvonex.BodyWorn.LiveReceiver;

/// <summary>
/// Settings given by the station server, bound from the section AcsEnvironment.
/// </summary>
internal class AcsEnvironment
{
    /// <summary>
    /// The ports of the station's services are offsets from this base.
    /// </summary>
    public int AcsPortNumberBase { get; set; }

    public string AcsNatsBrokerAddress { get; set; } = "";

    public int AcsNatsBrokerPort { get; set; }

    public string AcsServerCertificatePath { get; set; } = "";

    public string AcsServerPrivateKeyPath { get; set; } = "";

    public string AcsClientCertificatePath { get; set; } = "";

    public string AcsClientPrivateKeyPath { get; set; } = "";

    /// <summary>
    /// The folder that holds log4net.config and the logs folder.
    /// </summary>
    public string AcsComponentDataPath { get; set; } = "";
}
