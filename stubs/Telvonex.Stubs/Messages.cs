// Stand-in for the Telvonex.Acs.ServiceApi body-worn live receiver messages: the two channels and
// the messages with the members that the receiver reads or sets. On the bus each is JSON.

namespace Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver
{
    /// <summary>
    /// Commands to the receiver.
    /// </summary>
    public interface ILiveStreamingCommandChannel
    {
    }

    /// <summary>
    /// Events from the receiver.
    /// </summary>
    public interface ILiveStreamingEventChannel
    {
    }

    public class LiveStreamingDeviceId
    {
        public string SystemId { get; set; } = "";

        public string Serial { get; set; } = "";
    }

    public class WearerInfo
    {
        public string? Id { get; set; }

        public string? Name { get; set; }
    }

    /// <summary>
    /// Wearer is null for a device that is not a body-worn camera.
    /// </summary>
    public class LiveStreamingDevice
    {
        public LiveStreamingDeviceId Id { get; set; } = new();

        public WearerInfo? Wearer { get; set; }
    }
}

namespace Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.DeviceStreamAvailable.V1
{
    public class DeviceStreamAvailableEventV1
    {
        public LiveStreamingDevice Device { get; set; } = new();

        public DateTimeOffset Timestamp { get; set; }
    }
}

namespace Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.DeviceStreamUnavailable.V1
{
    public class DeviceStreamUnavailableEventV1
    {
        public LiveStreamingDevice Device { get; set; } = new();

        public DateTimeOffset Timestamp { get; set; }
    }
}

namespace Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.DeviceStreamActive.V1
{
    public class DeviceStreamActiveEventV1
    {
        public LiveStreamingDevice Device { get; set; } = new();

        public DateTimeOffset Timestamp { get; set; }

        public string SessionId { get; set; } = "";

        public string? TriggerType { get; set; }
    }
}

namespace Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.Position.V1
{
    public class PositionEventV1
    {
        public LiveStreamingDevice Device { get; set; } = new();

        public DateTimeOffset Timestamp { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}

namespace Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.StreamServerInfo.V1
{
    public class StreamServerInfoEventV1
    {
        public int TcpPort { get; set; }
    }
}

namespace Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.UseSignalingServers.V2
{
    /// <summary>
    /// The ids of the signaling servers whose events the receiver takes; any other is dropped.
    /// </summary>
    public class UseSignalingServersCommandV2
    {
        public IReadOnlyList<string> SignalingServers { get; set; } = [];
    }
}

namespace Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.ActivateDeviceStream.V1
{
    public class ActivateDeviceStreamCommandV1
    {
        public LiveStreamingDeviceId DeviceId { get; set; } = new();
    }
}

namespace Telvonex.Acs.ServiceApi.Services.BodyWornLiveReceiver.PublishStreamServerInfo.V1
{
    public class PublishStreamServerInfoCommandV1
    {
    }
}
