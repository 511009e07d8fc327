namespace Ssh.Callbacks{using System;public delegate void ConnectionCallback();}
