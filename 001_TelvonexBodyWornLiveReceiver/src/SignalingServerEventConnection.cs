using log4net;
using System.Threading.Tasks;

using System.Net.WebSockets;
using System.Threading;
using System.Net.Http.Json;
using System.Text.Json;
using Telvonex.Acs.ServiceApi.Configuration;
using Microsoft.Extensions.Configuration;
using Telvonex.BodyWorn.Signaling.RealtimeMediaTransport.Constants;
using Telvonex.BodyWorn.Signaling.RealtimeMediaTransport.Models;
using Telvonex.BodyWorn.Signaling.RealtimeMediaTransport.Models.Messages;
using Telvonex.BodyWorn.Live.Common;

namespace Telvonex.BodyWorn.LiveReceiver;

/// <summary>
/// Pairs a device's running event connection task with the token source that cancels it; record
/// equality compares both by reference.
/// </summary>
internal record SignalingServerEventConnection(Task ConnectionTask, CancellationTokenSource CancellationTokenSource, string DeviceId);
