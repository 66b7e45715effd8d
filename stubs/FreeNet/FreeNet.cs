// Stand-in for the game's fork of the FreeNet socket library (CPacket, CPacketBufferManager, CNetworkService,
// CUserToken, NETWORK_EVENT) and FreeNetUnity's CFreeNetUnityService (not their code). A real TCP client with a
// framing of our own: each packet is [int32 length of the rest][int16 protocol_id][int32 seq_no]
// [int32 object count] then per object [int32 byte length][UTF-8 JSON], little-endian; push(object) adds one
// JSON object and pop_object<T>() reads the next. Received packets and status changes reach the game on the
// player loop (CFreeNetUnityService.Update).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FreeNet
{
    public enum NETWORK_EVENT
    {
        connected,
        disconnected,
    }

    public class CPacket
    {
        private readonly List<string> m_Objects = new List<string>();
        private int m_ReadIndex;

        public short protocol_id { get; private set; }
        public int seq_no { get; set; }

        public static CPacket create(short protocol_id)
        {
            return new CPacket { protocol_id = protocol_id };
        }

        public void push(object data)
        {
            m_Objects.Add(JsonConvert.SerializeObject(data));
        }

        /// <summary>The next pushed object, or default when none is left.</summary>
        public T pop_object<T>()
        {
            return m_ReadIndex < m_Objects.Count ? JsonConvert.DeserializeObject<T>(m_Objects[m_ReadIndex++]) : default(T);
        }

        public void Clear()
        {
            m_Objects.Clear();
            m_ReadIndex = 0;
            protocol_id = 0;
            seq_no = 0;
        }

        internal byte[] ToFrame()
        {
            using (var body = new MemoryStream())
            using (var writer = new BinaryWriter(body, Encoding.UTF8))
            {
                writer.Write(0);
                writer.Write(protocol_id);
                writer.Write(seq_no);
                writer.Write(m_Objects.Count);
                foreach (string json in m_Objects)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
                writer.Flush();
                byte[] frame = body.ToArray();
                BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), frame.Length - 4);
                return frame;
            }
        }

        /// <summary>Reads a packet from the bytes that follow a frame's length prefix.</summary>
        internal static CPacket FromBody(byte[] body)
        {
            using (var reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8))
            {
                var packet = new CPacket { protocol_id = reader.ReadInt16(), seq_no = reader.ReadInt32() };
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int length = reader.ReadInt32();
                    packet.m_Objects.Add(Encoding.UTF8.GetString(reader.ReadBytes(length)));
                }
                return packet;
            }
        }
    }

    /// <summary>Packets are ordinary objects here; Init only records the pool size asked for.</summary>
    public static class CPacketBufferManager
    {
        public static int Capacity { get; private set; }

        public static void Init(int capacity)
        {
            Capacity = capacity;
        }
    }

    /// <summary>Opens connections.</summary>
    public static class CNetworkService
    {
        public static event Action<string> NetworkServerLogEvent;

        internal static void Log(string message)
        {
            NetworkServerLogEvent?.Invoke(message);
        }

        internal static async Task<CUserToken> Connect(string host, int port)
        {
            var client = new TcpClient { NoDelay = true };
            try
            {
                await client.ConnectAsync(host, port).ConfigureAwait(false);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            Log("connected to " + host + ":" + port);
            return new CUserToken(client);
        }
    }

    /// <summary>One connection: writes frames and reads them on a background task.</summary>
    public sealed class CUserToken
    {
        public static event Action<string> UserTokenLogEvent;

        private readonly TcpClient m_Client;
        private readonly NetworkStream m_Stream;
        private readonly object m_SendLock = new object();
        private bool m_Closed;

        internal CUserToken(TcpClient client)
        {
            m_Client = client;
            m_Stream = client.GetStream();
        }

        internal bool IsConnected => !m_Closed && m_Client.Connected;

        internal void Send(CPacket packet)
        {
            byte[] frame = packet.ToFrame();
            try
            {
                lock (m_SendLock)
                {
                    // The frame is written synchronously under the lock, so send blocks the
                    // calling thread until the socket takes the bytes, whereas FreeNet queues
                    // outgoing packets and sends them asynchronously.
                    m_Stream.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                Log("send failed: " + e.Message);
                Close();
            }
        }

        /// <summary>Reads frames until the connection ends, then calls closed once.</summary>
        internal async Task ReceiveLoop(Action<CPacket> received, Action closed)
        {
            var prefix = new byte[4];
            try
            {
                while (true)
                {
                    await m_Stream.ReadExactlyAsync(prefix).ConfigureAwait(false);
                    int length = BitConverter.ToInt32(prefix, 0);
                    if (length < 10)
                    {
                        throw new InvalidDataException("bad frame length " + length);
                    }
                    var body = new byte[length];
                    await m_Stream.ReadExactlyAsync(body).ConfigureAwait(false);
                    received(CPacket.FromBody(body));
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException || e is SocketException || e is InvalidDataException)
            {
                Log("receive ended: " + e.Message);
            }
            Close();
            closed();
        }

        internal void Close()
        {
            if (m_Closed)
            {
                return;
            }
            m_Closed = true;
            m_Client.Dispose();
        }

        private static void Log(string message)
        {
            UserTokenLogEvent?.Invoke(message);
        }
    }
}

namespace FreeNetUnity
{
    using FreeNet;
    using UnityEngine;

    /// <summary>
    /// The game's connection component. current_state: 0 not connected, 1 connecting, 2 connected.
    /// connect takes the game's packet handler (its IPacketHandler): any object with void on_recv(CPacket).
    /// </summary>
    public class CFreeNetUnityService : MonoBehaviour
    {
        public delegate void StatusChangedHandler(NETWORK_EVENT status);

        public StatusChangedHandler appcallback_on_status_changed;

        private readonly ConcurrentQueue<Action> m_Events = new ConcurrentQueue<Action>();
        private CUserToken m_Token;
        private int m_State;

        public int current_state => m_State;

        public void connect(string host, int port, object handler)
        {
            if (m_State != 0)
            {
                return;
            }
            Action<CPacket> onRecv = PacketReceiver(handler);
            m_State = 1;
            CNetworkService.Connect(host, port).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    CNetworkService.Log("connect to " + host + ":" + port + " failed: " + task.Exception.GetBaseException().Message);
                    m_Events.Enqueue(() => SetDisconnected());
                    return;
                }
                CUserToken token = task.Result;
                m_Events.Enqueue(() =>
                {
                    if (m_State != 1)
                    {
                        token.Close();
                        return;
                    }
                    m_Token = token;
                    m_State = 2;
                    appcallback_on_status_changed?.Invoke(NETWORK_EVENT.connected);
                });
                _ = token.ReceiveLoop(
                    packet => m_Events.Enqueue(() => onRecv(packet)),
                    () => m_Events.Enqueue(() =>
                    {
                        if (ReferenceEquals(m_Token, token))
                        {
                            SetDisconnected();
                        }
                    }));
            });
        }

        public bool is_connected()
        {
            return m_State == 2 && m_Token != null && m_Token.IsConnected;
        }

        public void send(CPacket msg)
        {
            if (m_State == 2 && msg != null)
            {
                m_Token.Send(msg);
            }
        }

        public void disconnect()
        {
            m_Token?.Close();
            if (m_State == 1)
            {
                m_State = 0;
            }
        }

        private void Update()
        {
            while (m_Events.TryDequeue(out Action action))
            {
                action();
            }
        }

        private void OnDestroy()
        {
            m_Token?.Close();
            m_State = 0;
        }

        private void SetDisconnected()
        {
            bool wasConnected = m_State == 2;
            m_Token = null;
            m_State = 0;
            if (wasConnected)
            {
                appcallback_on_status_changed?.Invoke(NETWORK_EVENT.disconnected);
            }
        }

        private static Action<CPacket> PacketReceiver(object handler)
        {
            MethodInfo method = handler?.GetType().GetMethod("on_recv", new[] { typeof(CPacket) });
            if (method == null)
            {
                throw new ArgumentException("The packet handler needs a method void on_recv(CPacket).", nameof(handler));
            }
            return (Action<CPacket>)Delegate.CreateDelegate(typeof(Action<CPacket>), handler, method);
        }
    }
}
