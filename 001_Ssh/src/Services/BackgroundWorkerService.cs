using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using GalaSoft.MvvmLight.Threading;
using Sharing;
using ViewModels;
using WindowManager;

namespace Services
{
    /// <summary>
    /// Listens on the shell extension's named pipe. Each connection carries one line:
    /// "pl &lt;path&gt;" plays a file of a mounted drive, "sl &lt;path&gt;" shows its share link.
    /// </summary>
    internal class BackgroundWorkerService
    {
        internal const string PipeName = "6EFA1D55-DAEA-4608-A29A-D84DE18CE5E3";

        private volatile bool stopped;

        public BackgroundWorkerService()
        {
            new Thread(Listen) { IsBackground = true, Name = "Shell extension pipe" }.Start();
        }

        private void Listen()
        {
            NamedPipeServerStream pipe = Open();
            while (!stopped)
            {
                try
                {
                    pipe.WaitForConnection();
                }
                catch (Exception)
                {
                    // A broken wait leaves the instance unusable: a new one takes its place.
                    pipe.Dispose();
                    pipe = Open();
                    continue;
                }
                try
                {
                    // The next instance waits before this one closes, so a request sent meanwhile is kept.
                    using (NamedPipeServerStream connected = pipe)
                    {
                        pipe = Open();
                        string line = new StreamReader(connected).ReadLine();
                        if (line != null && !stopped)
                            Execute(line);
                    }
                }
                catch (Exception)
                {
                    // A failed request ends here; the loop waits for the next one.
                }
            }
            pipe.Dispose();
        }

        private static NamedPipeServerStream Open()
        {
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        private void Execute(string line)
        {
            if (line.StartsWith("pl "))
            {
                AppServices.Instance().GetDiskRegistry().OpenFile(line.Substring(3));
            }
            else if (line.StartsWith("sl "))
            {
                var item = AppServices.Instance().GetDiskRegistry().GetRemoteItem(line.Substring(3));
                if (item != null)
                    DispatcherHelper.CheckBeginInvokeOnUI(() => MessageBus.ShowWindowByViewModel(new ShareLinkViewModel(item), null));
            }
        }

        public void Shutdown()
        {
            stopped = true;
            // A connection of its own ends the wait of the listening thread.
            try
            {
                using (var pipe = new NamedPipeClientStream(PipeName))
                    pipe.Connect(200);
            }
            catch (Exception)
            {
            }
        }
    }
}
