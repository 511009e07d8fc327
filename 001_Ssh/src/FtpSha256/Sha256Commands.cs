/*
 * Runs a server-side XSHA256 on a file over an FTP control connection, either directly or as a
 * begin/end pair. ComputeSha256 sends the command and returns the reply text. BeginComputeSha256
 * runs it on a delegate and stores that delegate in a static table keyed by its IAsyncResult,
 * shared by every client. EndComputeSha256 takes that IAsyncResult, removes the entry and returns
 * the result through EndInvoke.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using FluentFTP;
namespace FtpSha256
{
    public static class Sha256Commands
    {
        public static string ComputeSha256(this FtpClient client, string path)
        {
            var reply = client.Execute(string.Format("XSHA256 {0}", path));
            // A failing reply throws FtpCommandException; on the async path, EndInvoke rethrows it
            // to whoever calls EndComputeSha256.
            if (!reply.Success)
                throw new FtpCommandException(reply);
            return reply.Message;
        }

        private static Dictionary<IAsyncResult, Sha256Hasher>
            pendingCalls =
                new Dictionary<IAsyncResult, Sha256Hasher>();

        public static IAsyncResult BeginComputeSha256(this FtpClient client, string path,
            AsyncCallback asyncCallback,
            object state)
        {
            Sha256Hasher method = new Sha256Hasher(client.ComputeSha256);
            IAsyncResult ar;
            // Locked because callers on different threads can begin and end calls at the same
            // time; the call starts under the lock, so a callback that ends it waits for the entry.
            lock (pendingCalls)
            {
                ar = method.BeginInvoke(path, asyncCallback, state);
                pendingCalls.Add(ar, method);
            }
            return ar;
        }

        public static string EndComputeSha256(IAsyncResult asyncResult)
        {
            Sha256Hasher method = null;
            lock (pendingCalls)
            {
                // An IAsyncResult from elsewhere, or one already ended, is not in the table and
                // throws here.
                if (!pendingCalls.ContainsKey(asyncResult))
                    throw new InvalidOperationException("The specified IAsyncResult was not found in the collection.");
                method = pendingCalls[asyncResult];
                pendingCalls.Remove(asyncResult);
            }

            return method.EndInvoke(asyncResult);
        }

        private delegate string Sha256Hasher(string path);
    }
}
