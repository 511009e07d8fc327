namespace Ssh.KeyExchange{using Ssh.Server;using Ssh.Context;interface IKeyExchangeHandler{void Process(ISshServerSession p0,SessionContext p1);}}
