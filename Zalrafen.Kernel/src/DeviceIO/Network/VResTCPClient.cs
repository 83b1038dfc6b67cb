/*
 * Holds one TCP connection to a host and port and sends byte messages over it from a dedicated
 * worker thread. Components call EnqueueSend, which only adds a message to a locked queue; the
 * worker takes one message per pass, connects on demand, writes the bytes and reports the outcome
 * through the owning component's events. Set tears down the previous worker, queue contents and
 * socket before starting a fresh thread, so reconfiguring drops unsent messages. The nested RG
 * generator creates or reconfigures the resource from a normalized PS parameter set.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Token = Zalrafen.Kernel.Tools.PerfMon.Token;
using System.Collections.Generic;
using System.Globalization;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.DeviceIO.Network
{
    using Nodes = Zalrafen.Kernel.MetaData.Nodes;
    //! TCP Client Resource, handling the TCP connection
    public class VResTcpClient : VResource
	{
        /// <summary>
        /// Exposes the socket client, which is null until the first send connects and again after
        /// Disconnect.
        /// </summary>
        public override object Value
        {
            get { return tcpClient; }
        }


        public VResTcpClient(VResourceManager resManager,string host, int port) : base(resManager, null)
		{
            Set(host, port);
		}

        /// <summary>
        /// Queued messages are discarded without events, because DisposeResource empties the queue
        /// and joins the old thread before the new one starts.
        /// </summary>
        public void Set(string host, int port)
		{
			DisposeResource();

            doSending = true;
            worker = new Thread(SendData);
            worker.Name = "TCPSendThread";
            worker.Start();

            this.host = host;
            this.port = port;
		}

        /// <summary>
        /// Both checks look only at the configuration, not at whether a connection is open.
        /// </summary>
        public override bool IsValid
        {
            get { return !string.IsNullOrEmpty(host) && port > 0; }
        }

        public override bool IsAlive
        {
            get { return !string.IsNullOrEmpty(host) && port > 0; }
        }


        protected override void DisposeResourceInternal()
        {
            if (worker != null)
            {
                // The flag is cleared first so the worker leaves its loop; Join then waits for any
                // send in progress to finish.
                doSending = false;
                lock (sendQueue)
                {
                    sendQueue.Clear();
                }
                worker.Join();
            }
            worker = null;

            if (sendQueue.Count > 0)
                sendQueue.Clear();

                Disconnect();
            base.DisposeResourceInternal();
        }

        /// <summary>
        /// Errors from closing are swallowed, and the fields are nulled in every case so the next
        /// Connect starts from nothing.
        /// </summary>
        public void Disconnect()
        {
			try
			{
                if (tcpClient != null && tcpClient.Connected)
                {
                    tcpClient.Close();
                    tcpClient.Dispose();
                }
            }
            catch
            {
            }
			tcpClient = null;
            stream = null;
        }

        /// <summary>
        /// Reuses an open connection; otherwise drops the old client and opens a new one
        /// synchronously on the calling worker thread. Failures are logged and reported as false.
        /// </summary>
        private bool Connect()
		{
            if (tcpClient != null && tcpClient.Connected)
                return true;

            if (string.IsNullOrEmpty(host) || port <= 0)
                return false;

            try
			{
                if (tcpClient != null)
                    Disconnect();

                tcpClient = new System.Net.Sockets.TcpClient(host, port);

                stream = tcpClient.GetStream();     // Get a stream object for reading and writing  

                if (VLog.IsDebugLevel)
                {
                    VLog.Debug(Nodes.VResTcpClient_TCP_Module,
                        String.Format(global::SR.E21115, host, port));
                }
            }
			catch (Exception ex)
			{
                VLog.Error(Nodes.VResTcpClient_TCP_Module,
                    String.Format(global::SR.E21116, host, port), ex);
            }

            return tcpClient != null && tcpClient.Connected;
		}

        /// <summary>
        /// Called from the component's thread; the lock keeps Enqueue from racing the worker's
        /// Dequeue.
        /// </summary>
        public void EnqueueSend(TcpClient comp, byte[] data, string msgName)
        {
            var t = new MsgTuple(comp, data, msgName);
            lock (sendQueue)
            {
                sendQueue.Enqueue(t);               
            }
        }

        /// <summary>
        /// TryEnter avoids blocking on the lock, and the lock is released before Send so producers
        /// can keep queueing during network I/O. With the 1 ms sleep, at most one message is sent
        /// per pass.
        /// </summary>
        private void SendData()
        {
            try
            {
                while (doSending)
                {
                    if (Monitor.TryEnter(sendQueue))
                    {
                        if (sendQueue.Count > 0)
                        {
                            MsgTuple msg = sendQueue.Dequeue();
                            Monitor.Exit(sendQueue);
                            if (Send(msg.Data, msg.MsgName))
                            {
                                msg.Component.RaiseSuccessEvent();
                            }
                            else
                            {
                                msg.Component.RaiseFailedEvent();
                            }
                        }
                        else
                        {
                            Monitor.Exit(sendQueue);
                        }
                    }
                    Thread.Sleep(1);
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        /// <summary>
        /// Fails at once when no connection can be made. Bytes the server has sent are read into
        /// purge and discarded before writing, so unread incoming data does not pile up between
        /// sends.
        /// </summary>
        private bool Send(byte[] data, string msgName, bool retried = false)
        {
            if (!Connect())
            {
                return false;
            }

            try
            {
                while (stream.DataAvailable)
                {
                    stream.Read(purge, 0, purge.Length);
                }

                stream.Write(data, 0, data.Length);

                if (VLog.IsInfoLevel)
                {
                    VLog.Info(Nodes.VResTcpClient_TCP_Module,
                        String.Format(Nodes.VResTcpClient_Msg_SendSuccess, data.Length, host, port, msgName));
                }

                return true;
            }
            catch (Exception ex)
            {
                // Error 10053 means the established connection was aborted locally. The code
                // reconnects and tries again once. If the retry aborts the same way, the send
                // fails.
                if (ex is SocketException && ((SocketException)ex).ErrorCode == 10053         //"An established connection was aborted by the software in your host machine"
                ||  ex.InnerException is SocketException && ((SocketException)ex.InnerException).ErrorCode == 10053)
                {
                    VLog.Warning(Nodes.VResTcpClient_TCP_Module,
                        String.Format(global::SR.E21118, host));
                    Disconnect();
                    if (!retried)
                        return Send(data, msgName, true);
                    return false;
                }
                // Other errors are logged with host, port and message name, and the send reports
                // failure.
                VLog.Error(Nodes.VResTcpClient_TCP_Module,
                    String.Format(global::SR.E21119, host,port,msgName), ex);
            }
            return false;
        }

        /// <summary>
        /// Carries the target component so the worker can raise its events, plus the bytes and the
        /// method name for logging.
        /// </summary>
        internal class MsgTuple
        {
            internal TcpClient Component { get; private set; }
            internal byte[] Data { get; private set; }
            internal string MsgName { get; private set; }

            internal MsgTuple(TcpClient component, byte[] data, string msgName)
            {
                Component = component;
                Data = data;
                MsgName = msgName;
            }
        }

        private System.Net.Sockets.TcpClient tcpClient;
        private NetworkStream stream;
        private Thread worker;
        /// <summary>
        /// Volatile because the worker reads it in its loop while Set or disposal clears it from
        /// another thread.
        /// </summary>
        private volatile bool doSending;
        private string host;
        private int port;
        /// <summary>
        /// Discard buffer for draining incoming data, read up to 1024 bytes at a time.
        /// </summary>
        private byte[] purge = new byte[1024];
        /// <summary>
        /// Shared between EnqueueSend and the worker, which synchronize by locking the queue
        /// itself.
        /// </summary>
        private Queue<MsgTuple> sendQueue = new Queue<MsgTuple>();

		public override ResourceInfo ResourceInformation
		{
			get { return new ResourceInfo(ResourceCategories.Data, "TCP Socket"); }
		}

		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				return new ResourceMemoryLoad(
					Kernel.Gfx.MemoryUsage.DontKnow, Kernel.Gfx.MemoryUsage.None  );
			}
		}

		/// <summary>
		/// Normalizes the endpoint: the host is trimmed and lower-cased with the invariant culture,
		/// a blank host becomes null, and a non-positive port becomes 0. Example: " Host.Local "
		/// and -1 give Host host.local and Port 0, which IsValid rejects.
		/// </summary>
		public struct PS
		{
            public string Host;
            public int Port;

            public PS(string host, int port)
            {
                host = host != null ? host.Trim().ToLower(CultureInfo.InvariantCulture) : "";
                this.Host = string.IsNullOrEmpty(host) ? null : host;
                this.Port = port > 0 ? port : 0;
            }

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
                return string.Format("TcpClient {0},{1}", Host, Port);
			}
		}

        public sealed class RG : IResourceGenerator
        {
            #region IResourceGenerator Members

            /// <summary>
            /// A reused resource is reconfigured in place through Set, which restarts its worker
            /// and discards pending messages; otherwise a new resource is built.
            /// </summary>
            VResource IResourceGenerator.GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var p = (PS)parameterSet;

                if (reuse != null)
                {
                    ((VResTcpClient)reuse).Set(p.Host, p.Port);
                    return reuse;
                }

                return new VResTcpClient(manager, p.Host, p.Port);
			}

            MemoryPools IResourceGenerator.ResourceMemoryPool
            {
                get { return MemoryPools.System; }
            }

            /// <summary>
            /// Shared generator instance that TcpClient passes when requesting the resource.
            /// </summary>
            public static RG SINGLETON = new RG();

            public Token PerformanceToken
            {
                get { return VResourceManager.VResMiscToken; }
            }

            #endregion
        }
	}
}
