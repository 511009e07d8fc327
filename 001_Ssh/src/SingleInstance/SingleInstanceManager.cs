using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace SingleInstance
{
    /// <summary>
    /// One instance per GUID: a named mutex tells whether this is the first instance, and a named
    /// pipe of the same name carries a later instance's message to it.
    /// </summary>
    public class SingleInstanceManager : IDisposable
    {
        private readonly string name;
        private Mutex mutex;
        private Thread listener;
        private volatile bool disposed;

        public event EventHandler<MessageEventArgs<string>> MessageReceived;

        public SingleInstanceManager(Guid id)
        {
            this.name = id.ToString("D").ToUpperInvariant();
        }

        /// <summary>
        /// True when no other holder of this GUID exists. The mutex is kept until Dispose, so a
        /// second call in the same instance still answers true.
        /// </summary>
        public bool IsFirstInstance()
        {
            if (this.mutex != null)
            {
                return true;
            }

            bool createdNew;
            Mutex m = new Mutex(false, this.name, out createdNew);
            if (!createdNew)
            {
                m.Dispose();
                return false;
            }

            this.mutex = m;
            return true;
        }

        /// <summary>
        /// Serves the pipe on a background thread; each connection delivers one message, raised
        /// on that thread.
        /// </summary>
        public void StartListening()
        {
            if (this.listener != null)
            {
                return;
            }

            this.listener = new Thread(this.Listen);
            this.listener.IsBackground = true;
            this.listener.Name = "SingleInstanceListener";
            this.listener.Start();
        }

        public void SendToFirstInstance(string message)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", this.name, PipeDirection.Out))
            {
                client.Connect(3000);
                byte[] data = Encoding.UTF8.GetBytes(message ?? "");
                client.Write(data, 0, data.Length);
                client.Flush();
            }
        }

        private void Listen()
        {
            NamedPipeServerStream server = this.CreateServer();
            while (true)
            {
                server.WaitForConnection();
                // The next instance is open before this one closes, so a launch that connects
                // meanwhile waits for it instead of being dropped.
                NamedPipeServerStream next = this.CreateServer();
                if (this.disposed)
                {
                    server.Dispose();
                    next.Dispose();
                    break;
                }

                string message;
                using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
                {
                    message = reader.ReadToEnd();
                }
                server.Dispose();
                server = next;

                EventHandler<MessageEventArgs<string>> handler = this.MessageReceived;
                if (handler != null)
                {
                    handler(this, new MessageEventArgs<string>(message));
                }
            }
        }

        private NamedPipeServerStream CreateServer()
        {
            return new NamedPipeServerStream(this.name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            if (this.listener != null)
            {
                // An empty connection wakes the listener from WaitForConnection so it can end.
                try
                {
                    this.SendToFirstInstance("");
                }
                catch
                {
                }

                this.listener.Join(3000);
            }

            if (this.mutex != null)
            {
                this.mutex.Dispose();
                this.mutex = null;
            }
        }
    }
}
