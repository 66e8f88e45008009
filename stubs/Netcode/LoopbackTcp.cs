// Transport for the Netcode and Mirror stand-ins (compiled into both): one TCP link per peer,
// frames prefixed by their length, read on a background thread and handled when the main loop pumps.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StubNet
{
    internal sealed class TcpLink
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly ConcurrentQueue<byte[]> _frames = new ConcurrentQueue<byte[]>();
        private volatile bool _ended;
        private bool _closing;

        private TcpLink(TcpClient tcp)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
            new Thread(ReadLoop) { IsBackground = true, Name = "StubNet reader" }.Start();
        }

        internal static TcpLink Connect(string address, int port)
        {
            var tcp = new TcpClient();
            tcp.Connect(address, port);
            return new TcpLink(tcp);
        }

        internal static TcpLink Accept(TcpListener listener) => new TcpLink(listener.AcceptTcpClient());

        /// True once the peer is gone (or this side closed) and every frame it sent has been taken.
        internal bool Gone => _closing || (_ended && _frames.IsEmpty);

        internal bool TryReceive(out byte[] frame)
        {
            frame = null;
            return !_closing && _frames.TryDequeue(out frame);
        }

        internal void Send(byte[] frame, int length)
        {
            if (_closing || _ended) return;
            var head = BitConverter.GetBytes(length);
            if (!BitConverter.IsLittleEndian) Array.Reverse(head);
            try
            {
                lock (_stream)
                {
                    _stream.Write(head, 0, 4);
                    _stream.Write(frame, 0, length);
                }
            }
            catch (Exception) { _ended = true; }
        }

        /// Stops sending; what was sent still arrives, and the socket closes when the peer closes its end.
        internal void Close()
        {
            if (_closing) return;
            _closing = true;
            try { _tcp.Client.Shutdown(SocketShutdown.Send); }
            catch (Exception) { _tcp.Close(); }
        }

        private void ReadLoop()
        {
            var head = new byte[4];
            try
            {
                while (ReadExactly(head, 4))
                {
                    if (!BitConverter.IsLittleEndian) Array.Reverse(head);
                    int length = BitConverter.ToInt32(head, 0);
                    if (length < 0) break;
                    var frame = new byte[length];
                    if (!ReadExactly(frame, length)) break;
                    _frames.Enqueue(frame);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
            _ended = true;
            _tcp.Close();
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = _stream.Read(buffer, got, count - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }
    }

    /// Listens on the loopback address; new links are taken without blocking when pumped.
    internal sealed class TcpHost
    {
        private readonly TcpListener _listener;

        internal TcpHost(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }

        internal TcpLink TryAccept() => _listener.Pending() ? TcpLink.Accept(_listener) : null;

        internal int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        internal void Stop() => _listener.Stop();
    }
}
