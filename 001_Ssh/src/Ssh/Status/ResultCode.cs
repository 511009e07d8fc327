namespace Ssh.Status{internal enum ResultCode:uint{Ok=0,}}
