/*
 * Defines a packet as a type tag paired with a payload byte array.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PriveVel.Core;

public sealed record Packet(PacketType Type, byte[] Payload);
