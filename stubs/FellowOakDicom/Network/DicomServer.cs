// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: the TCP listener that runs a DicomService per connection, and the types of its factory and service constructor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom.Network.Tls;
using Microsoft.Extensions.Logging;

namespace FellowOakDicom.Network.Tls
{
    public interface ITlsAcceptor
    {
        Stream AcceptTls(Stream encryptedStream, string remoteAddress, int localPort);
    }
}

namespace FellowOakDicom.Network
{
    public interface INetworkStream : IDisposable
    {
        string RemoteHost { get; }
        int RemotePort { get; }
        Stream AsStream();
    }

    public sealed class DicomServiceDependencies
    {
        internal DicomServiceDependencies() { }
    }

    public interface IDicomServer : IDisposable
    {
        bool IsListening { get; }
    }

    public static class DicomServerFactory
    {
        public static IDicomServer Create<T>(string ipAddress, int port, ITlsAcceptor tlsAcceptor = null, Encoding fallbackEncoding = null,
            ILogger logger = null, object userState = null) where T : DicomService, IDicomServiceProvider
        {
            ConstructorInfo ctor = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new[] { typeof(INetworkStream), typeof(Encoding), typeof(ILogger), typeof(DicomServiceDependencies) }, null)
                ?? throw new MissingMethodException(typeof(T).Name + " has no (INetworkStream, Encoding, ILogger, DicomServiceDependencies) constructor");
            return new DicomServer(ipAddress, port, tlsAcceptor,
                stream => (DicomService)ctor.Invoke(new object[] { stream, fallbackEncoding, logger, new DicomServiceDependencies() }), userState);
        }
    }

    internal sealed class TcpNetworkStream : INetworkStream
    {
        private readonly TcpClient mClient;
        private readonly Stream mStream;

        internal TcpNetworkStream(TcpClient client, Stream stream)
        {
            mClient = client;
            mStream = stream;
            var remote = client.Client.RemoteEndPoint as IPEndPoint;
            RemoteHost = remote?.Address.ToString();
            RemotePort = remote?.Port ?? 0;
        }

        public string RemoteHost { get; }
        public int RemotePort { get; }
        public Stream AsStream() => mStream;

        public void Dispose()
        {
            mStream.Dispose();
            mClient.Dispose();
        }
    }

    internal sealed class DicomServer : IDicomServer
    {
        private readonly TcpListener mListener;
        private readonly CancellationTokenSource mStop = new CancellationTokenSource();
        private readonly ITlsAcceptor mTls;
        private readonly Func<INetworkStream, DicomService> mCreate;
        private readonly object mUserState;
        private readonly int mPort;
        private readonly HashSet<DicomService> mLive = new HashSet<DicomService>();
        private volatile bool mListening;

        internal DicomServer(string ipAddress, int port, ITlsAcceptor tls, Func<INetworkStream, DicomService> create, object userState)
        {
            IPAddress address = string.IsNullOrWhiteSpace(ipAddress) || ipAddress == "*" ? IPAddress.Any
                : string.Equals(ipAddress, "localhost", StringComparison.OrdinalIgnoreCase) ? IPAddress.Loopback
                : IPAddress.Parse(ipAddress);
            mTls = tls;
            mCreate = create;
            mUserState = userState;
            mPort = port;
            mListener = new TcpListener(address, port);
            mListener.Start();
            mListening = true;
            _ = AcceptLoopAsync();
        }

        public bool IsListening => mListening;

        private async Task AcceptLoopAsync()
        {
            try
            {
                while (!mStop.IsCancellationRequested)
                {
                    TcpClient client = await mListener.AcceptTcpClientAsync(mStop.Token).ConfigureAwait(false);
                    _ = Task.Run(() => ServeAsync(client));
                }
            }
            catch (Exception)
            {
                // Stopped, or the listening socket failed.
            }
            finally
            {
                mListening = false;
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            DicomService service = null;
            try
            {
                client.NoDelay = true;
                Stream stream = client.GetStream();
                if (mTls != null) stream = mTls.AcceptTls(stream, (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString(), mPort);
                service = mCreate(new TcpNetworkStream(client, stream));
                service.UserState = mUserState;
                lock (mLive) mLive.Add(service);
                await service.RunAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                client.Dispose();
            }
            finally
            {
                if (service != null) lock (mLive) mLive.Remove(service);
            }
        }

        public void Dispose()
        {
            mListening = false;
            mStop.Cancel();
            mListener.Stop();
            List<DicomService> live;
            lock (mLive) live = new List<DicomService>(mLive);
            foreach (DicomService service in live) service.Close();
        }
    }
}
