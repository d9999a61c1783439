using System;
using System.Text.Json.Serialization;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// A device known to a signaling server. A device sent with "type":"BodyWornCamera" is read as
    /// a BodyWornCamera; one without a type, or with another, stays a plain Device.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type", IgnoreUnrecognizedTypeDiscriminators = true)]
    [JsonDerivedType(typeof(BodyWornCamera), "BodyWornCamera")]
    public class Device
    {
        public string SystemId { get; init; } = "";

        public string Serial { get; init; } = "";
    }

    /// <summary>
    /// A camera worn by a person, who is named by the wearer fields.
    /// </summary>
    public class BodyWornCamera : Device
    {
        public string? WearerId { get; init; }

        public string? WearerName { get; init; }
    }

    /// <summary>
    /// An event sent by a signaling server about one device.
    /// </summary>
    public abstract class LiveEvent
    {
        public DateTimeOffset Time { get; init; }

        public Device Device { get; init; } = new Device();
    }

    public class StreamAvailableEvent : LiveEvent
    {
    }

    public class StreamUnavailableEvent : LiveEvent
    {
    }

    public class StreamActiveEvent : LiveEvent
    {
        public string SessionId { get; init; } = "";

        public string? TriggerType { get; init; }
    }

    public class PositionEvent : LiveEvent
    {
        public double Latitude { get; init; }

        public double Longitude { get; init; }

        public double? Eph { get; init; }
    }
}
