/*
 * Pairs a task with a CancellationTokenSource and a device identifier as one immutable value.
 */
using log4net;
using System.Threading.Tasks;

using System.Net.WebSockets;
using System.Threading;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Telvonex.BodyWorn.LiveReceiver;

/// <summary>
/// Record equality compares all three members, so entries match only when task, source and DeviceId
/// all match.
/// </summary>
internal record SignalingServerEventConnection(Task ConnectionTask, CancellationTokenSource CancellationTokenSource, string DeviceId);
