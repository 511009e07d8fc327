namespace Ssh.Notifications{using System;public delegate void TextReceivedHandler(string NewString);}
