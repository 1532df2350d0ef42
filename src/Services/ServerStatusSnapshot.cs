/*
 * Holds a server's availability and, optionally, its player count and capacity.
 */
using System.Net.Sockets;

namespace SelsaTor.Services;

public sealed record ServerStatusSnapshot(
    ServerAvailability Availability,
    int? Players = null,
    int? MaxPlayers = null);
