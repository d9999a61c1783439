namespace NATS.Client.ObjectStore.Internal
{
    using System.Text.Json.Serialization;
    using NATS.Client.ObjectStore.Models;

    [JsonSerializable(typeof(global::NATS.Client.ObjectStore.Models.ObjectMetadata))]
    [JsonSerializable(typeof(global::NATS.Client.ObjectStore.Models.MetaDataOptions))]
    [JsonSerializable(typeof(global::NATS.Client.ObjectStore.Models.NatsObjLink))]
    internal partial class NatsObjJsonSerializerContext : JsonSerializerContext
    {
    }
}
