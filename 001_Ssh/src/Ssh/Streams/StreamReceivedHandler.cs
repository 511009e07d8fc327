namespace Ssh.Streams{using System;using Ssh.IO;using ControlEvents.Data;internal delegate void StreamReceivedHandler(ReceivedStream stream,ControlEventArgs e);}
