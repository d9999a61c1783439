/*
 * Immutable value pairing an integer Size with an optional Trim that defaults to zero.
 */
using System.Diagnostics.CodeAnalysis;

namespace NATS.Client.Core.Commands;

[SuppressMessage("ReSharper", "NotAccessedPositionalProperty.Local", Justification = "Used internally")]
internal readonly record struct QueuedCommand(int Size, int Trim = 0);
