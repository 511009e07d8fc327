namespace Ssh.Input{using System;interface IStreamReader:IDisposable{byte[]Read();}}
