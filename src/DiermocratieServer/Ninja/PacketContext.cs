/*
 * Dispatches incoming JSON text to typed handlers and serializes outgoing packets, keyed by a
 * packet's Type string. AddHandler registers a class under its type name. OnMessageAsync first
 * reads only the shared header to learn that name, then deserializes the full text as the
 * registered class and calls its handler. Names with no handler are queued in
 * UnhandledIncomingPackets rather than dropped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace DiermocratieServer.Ninja
{
    public abstract class PacketContext
    {
        /// <summary>
        /// Fields must be included because the packet classes expose public fields, not properties.
        /// </summary>
        private static readonly JsonSerializerOptions JSON_OPTIONS = new JsonSerializerOptions { IncludeFields = true };

        public class SenderNotInitializedException : Exception { }


        // Used for sending data via websocket
        public Func<string, Task> Sender;

        public readonly Queue<string> UnhandledIncomingPackets = new Queue<string>();
        private readonly Dictionary<Type, Func<object, Task>> mOnUntypedPacket = new Dictionary<Type, Func<object, Task>>();
        private readonly Dictionary<string, Type> mStaticPacketTypes = new Dictionary<string, Type>();

        protected PacketContext()
        {
        }

        // Adds a simple forwarding packet handler that attempts to re-cast incoming model as given type
        public void AddHandler<T>(Func<T, Task> action) where T : JsonPacket
        {
            Type type = typeof(T);
            // Dictionary.Add throws on a duplicate key, so each packet class can be registered
            // only once per context.
            mStaticPacketTypes.Add(type.Name, type);
            mOnUntypedPacket.Add(type, async packet =>
            {
                if (packet is T typedPacket)
                {
                    await action(typedPacket);
                }
            });
        }

        // Receiving callback for packets of unknown type
        public async Task OnMessageAsync(string str)
        {
            // Parse packet header to determine type
            JsonPacket incShell = JsonSerializer.Deserialize<JsonPacket>(str, JSON_OPTIONS);
            if (incShell.Type == null)
            {
                Logging.Debug($"Packet cannot be parsed: {str}");
                return;
            }

            if (mStaticPacketTypes.ContainsKey(incShell.Type))
            {
                Type pktType = mStaticPacketTypes[incShell.Type];
                object incPkt = JsonSerializer.Deserialize(str, pktType, JSON_OPTIONS);
                await mOnUntypedPacket[pktType](incPkt);
            }
            else
            {
                Logging.Debug($"Storing unhandled packet: {incShell.Type}");
                UnhandledIncomingPackets.Enqueue(str);
            }
        }

        // Sending packets of statically known type
        public virtual async Task SendAsync<T>(int contextID, T packet) where T : JsonPacket
        {
            packet.ContextID = contextID;
            // The name of the static type T becomes the wire Type, matching the key AddHandler
            // uses on the receiving side.
            packet.Type = typeof(T).Name;
            await Sender(JsonSerializer.Serialize(packet, JSON_OPTIONS));
        }
    }
}
