/*
 * Declares a factory that creates a live streamer for a given device id.
 */
using Telvonex.BodyWornLive;

namespace Telvonex.BodyWorn.LiveReceiver
{
    internal interface ILiveStreamerProvider
    {
        ILiveStreamer CreateLiveStreamer(string deviceId);
    }
}
