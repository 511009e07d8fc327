/*
 * Runs a one-request-at-a-time HTTP listener on the loopback address so that a browser redirect
 * can hand an OAuth callback back to the program. Start opens the socket and arms an asynchronous
 * accept; OnClientAccepted reads one GET or POST request, rebuilds the callback URL from the
 * request line, and raises UrlReceived with it. It then answers with a localized HTML page built
 * from responseTemplate and arms the next accept. Failures to start or to read are reported
 * through the same UrlReceived event as text. Stop sets isStopped before closing the socket, so
 * that the accept it cuts short is not logged or re-armed.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Utilities;
using Localization;
using Application;
using Logging2;

namespace OAuthListener
{
    internal class OAuthCallbackListener
    {
        /// <summary>
        /// Created by Start and set to null by Stop; every callback reads this field again rather
        /// than keeping its own copy.
        /// </summary>
        TcpListener listener;
        /// <summary>
        /// Used twice: to bind the socket and, later, to rebuild the callback URL passed to
        /// UrlReceived.
        /// </summary>
        int port;

        /// <summary>
        /// Receives either the rebuilt callback URL or an error text starting with "Can not", so
        /// handlers must tell the two apart by content.
        /// </summary>
        public event Action<object, string> UrlReceived;

        private bool isStopped; // Set when the listener is stopped

        /// <summary>
        /// The %AUTHCOMPLETED% and %CANCLOSE% placeholders are replaced with localized text on each
        /// response; the template field itself is never changed.
        /// </summary>
        private string responseTemplate = "<!DOCTYPE html PUBLIC '-//W3C//DTD XHTML 1.0 Transitional//EN' 'http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd'>\r\n" +
                        "<html xmlns='http://www.w3.org/1999/xhtml'>\r\n" +
                        "<head>\r\n" +
                        "<meta http-equiv='Content-Type' content='text/html; charset=utf-8' />\r\n\r\n" +
                        "</head>\r\n\r\n" +
                        "<body>\r\n" +
                        "<table width='631' border='0' align='center'>\r\n" +
                        "  <tr>\r\n" +
                        "    <td width='126'><img src='https://www.clouddrive.example/links/images/logo_120.png' width='120' height='120' /></td>\r\n" +
                        "    <td width='495'><h3><strong>%AUTHCOMPLETED%<br/>\r\n" +
                        "    %CANCLOSE%</strong></h3></td>\r\n" +
                        "  </tr>\r\n" +
                        "</table>\r\n" +
                        "<p>&nbsp;</p>\r\n" +
                        "<p>&nbsp;</p>\r\n" +
                        "</body>\r\n" +
                        "</html>";

        /// <summary>
        /// Only stores the port; no socket is opened until Start is called.
        /// </summary>
        public OAuthCallbackListener(int port)
        {
            this.port = port;
        }

        public void Start()
        {
            try
            {
                // Set up the listener on the local loopback address
                listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);

                // Start listening for incoming connections
                listener.Start();

                // Accept the incoming connection asynchronously
                listener.BeginAcceptTcpClient(new AsyncCallback(OnClientAccepted), listener);
            }
            catch (Exception e)
            {                
                // A failure here, such as the port already being in use, is logged at Debug
                // level. The caller gets no exception; UrlReceived gets the error text, as for a
                // failed read.
                AppLog.GetInstance().Write(AppLog.LogLevel.Debug, "Can not start listener for Oauth, error: " + e.Message);
                UrlReceived?.Invoke(this, "Can not start listener for Oauth, error: " + e.Message);
            }
        }


        // Callback for when a connection is accepted
        private void OnClientAccepted(IAsyncResult result)
        {
            // Declared outside the try so that the catch block can close a connection that failed
            // partway through.
            TcpClient client = null;
            try
            {                
                // Accept the incoming connection
                client = listener.EndAcceptTcpClient(result);

                if (client != null && client.Connected)
                {

                    // Get the incoming data from the client
                    var stream = client.GetStream();

                    string data = "";
                    string accessCode = "";
                    string method = "";

                    bool needsMoreData = false;

                    while (true)
                    {


                        // Read the incoming data
                        var buffer = new byte[100000];
                        // A single read may return only part of the request, so each chunk is
                        // appended to data and the loop checks again whether the request is
                        // complete.
                        var bytesRead = stream.Read(buffer, 0, 100000);

                        // The peer closed the connection before the request was complete: it is
                        // dropped without raising UrlReceived, and the next connection is awaited.
                        if (bytesRead == 0)
                        {
                            client.Close();

                            // Continue listening
                            listener.BeginAcceptTcpClient(new AsyncCallback(OnClientAccepted), listener);
                            return;
                        }

                        // Encoding.ASCII gives one character per byte, so the character count of
                        // the body can be compared directly with the byte count in Content-Length.
                        data = data + System.Text.Encoding.ASCII.GetString(buffer, 0, bytesRead);

                        // Request method (GET or POST)
                        method = data.Substring(0, data.IndexOf(' '));

                        // method is the text before the first space; if the first chunk holds no
                        // space, Substring throws and the connection ends up in the catch block.
                        if (method == "POST")
                        {
                            string contentLength = CryptoAndJsonHelper.RegexExtract(data, "Content-Length: (?<val>\\d+)", "${val}");
                            // The body starts 4 characters after the blank line: if "\r\n\r\n" is
                            // at index 196, the body starts at 200, and 30 characters of body
                            // against a Content-Length of 30 ends the loop.
                            int sep = data.IndexOf("\r\n\r\n") + 4;
                            accessCode = data.Substring(sep, data.Length - sep);

                            if (accessCode.Length >= int.Parse(contentLength))
                            {
                                string query = CryptoAndJsonHelper.RegexExtract(data, "POST .*?\\?(?<query>.*?) HTTP/1.1", "${query}");

                                if (query.Length > 0)
                                {
                                    accessCode = accessCode + "&" + query;
                                }
                                break;
                            }

                            // The POST body is still shorter than Content-Length, so this flag
                            // keeps the blank-line test below from ending the loop early.
                            needsMoreData = true;

                        }
                        else if (method == "GET")
                        {
                            accessCode = CryptoAndJsonHelper.RegexExtract(data, "GET .*?\\?(?<query>.*?) HTTP/1.1", "${query}");
                        }

                        // A GET is complete once the accumulated text ends with the blank line
                        // after its headers; a chunk that ends partway through the headers loops
                        // again.
                        if (data.EndsWith("\r\n\r\n"))
                        {
                            if (!needsMoreData)
                                break;
                        }
                            
                    }

                    // Parse the request line
                    int end = data.IndexOf("HTTP", 1);

                    // Acquire the responsible file path
                    string file = data.Substring(method.Length + 1, end - method.Length - 1 - 1);
                    // The protocol token, such as "HTTP/1.1", is copied from the request and
                    // reused as the start of the response status line.
                    string htpVersion = data.Substring(end, 8);

                    // For "GET /cb?code=x HTTP/1.1", the method length is 3 and "HTTP" is at 15,
                    // so the path is the 10 characters from index 4, "/cb?code=x"; the scheme,
                    // loopback address and port are put in front of it.
                    Uri resultUri = new Uri("http://" + "127.0.0.1" + ':' + port + file);

                    // Dispatch authorize event
                    if (UrlReceived is Action<object, string>)                    
                        UrlReceived(this, resultUri.ToString());                    

                    // UrlReceived handlers run synchronously on this callback thread, so the
                    // browser gets its page only after they return.
                    string result = responseTemplate.Replace("%AUTHCOMPLETED%", Localizer.Instance.GetResource("AUTHCOMPLETED"));
                    result = result.Replace("%CANCLOSE%", Localizer.Instance.GetFormattedResource("CLOSEANDCONTINUE", new object[] { AppInfo.ProductName() }));

                    // Show a local html success message
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(result);

                    // An empty content type becomes text/html; the length is counted in UTF-8
                    // bytes to match the body written next.
                    WriteHttpResponse(htpVersion, "", bytes.Length, " 200 OK", stream);
                    if (bytes != null && bytes.Length > 0)
                        stream.Write(bytes, 0, bytes.Length);
                    // One response per connection, as the "Connection: close" header announces.
                    client.Close();


                    // Continue listening
                    listener.BeginAcceptTcpClient(new AsyncCallback(OnClientAccepted), listener);
                }
            }
            catch (Exception e)
            {
                // UrlReceived is raised here even after Stop, when the cut-short accept throws.
                client?.Close();
                // Dispatch authorize event                
                UrlReceived?.Invoke(this, "Can not read listener for Oauth, error: " + e.Message);

                // After Stop, the exception from the cancelled accept is neither logged nor
                // followed by another accept.
                if (!isStopped)
                {
                    // First time error: log it
                    AppLog.GetInstance().Write(AppLog.LogLevel.Normal, "Can not read listener for Oauth, error: " + e.Message);

                    // Re-launch listener
                    try
                    {
                        // False when Stop has set the field to null; any failure to arm the accept
                        // again is swallowed.
                        if (listener is TcpListener)
                            listener.BeginAcceptTcpClient(new AsyncCallback(OnClientAccepted), listener);
                    }
                    catch { }
                }

            }
        }


        /// <summary>
        /// Writes only the status line and headers; the caller writes the body. httpStatusCode
        /// carries its own leading space, so "HTTP/1.1" plus " 200 OK" gives "HTTP/1.1 200 OK".
        /// </summary>
        public void WriteHttpResponse(string htpVersion, string cType, int cLength, string httpStatusCode, NetworkStream stream)
        {
            string header = "";
            if (cType.Length == 0)
                cType = "text/html";

            header = header + htpVersion + httpStatusCode + "\r\n";
            header = header + "Server: Mipony\r\n";
            header = header + "Connection: close\r\n";
            header = header + "Content-Type: " + cType + "\r\n";
            header = header + "Content-Length: " + cLength + "\r\n\r\n";

            byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
        }

        /// <summary>
        /// isStopped is set before listener.Stop, because stopping completes the pending accept
        /// with an exception and the callback must already see the flag; a second call does nothing
        /// once the field is null.
        /// </summary>
        public void Stop()
        {
            if (listener != null)
            {
                try
                {
                    isStopped = true; // Avoid read error launch listener

                    // Stop listening
                    listener.Stop();
                    listener = null;
                }
                catch { }

            }
        }

        
    }

}
