// Stands in for the CommFabric messaging library: a TCP channel that answers each message with the handler's reply, one JSON message a line.
namespace CommFabric.Transport
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using CommFabric.Messages;
    using Newtonsoft.Json;

    public class ReplyChannel
    {
        private readonly List<TcpClient> mClients = new List<TcpClient>();
        private TcpListener mListener;

        public string Address { get; set; }

        public int Port { get; set; }

        public int MaxRetries { get; set; }

        /// <summary>Gets or sets the time in ms over which the tries to bind are spread.</summary>
        public int Timeout { get; set; }

        public Func<IMessage, IMessage> ProcessInputHandler { get; set; }

        #region Channel

        public void Start()
        {
            var address = Dns.GetHostAddresses(this.Address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    this.mListener = new TcpListener(address, this.Port);
                    this.mListener.Start();
                    break;
                }
                catch (SocketException) when (attempt < this.MaxRetries)
                {
                    Thread.Sleep(this.Timeout / this.MaxRetries);
                }
            }

            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.mListener?.Stop();
            lock (this.mClients)
            {
                this.mClients.ForEach(client => client.Close());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = this.mListener.AcceptTcpClient();
                    lock (this.mClients)
                    {
                        this.mClients.Add(client);
                    }

                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var reply = this.ProcessInputHandler(JsonConvert.DeserializeObject<Message>(line));
                    writer.WriteLine(JsonConvert.SerializeObject(reply));
                }
            }
            catch (Exception)
            {
                // The client left, was closed by Stop, or sent a line that is no message: its connection ends.
            }
            finally
            {
                client.Close();
                lock (this.mClients)
                {
                    this.mClients.Remove(client);
                }
            }
        }

        #endregion
    }
}
