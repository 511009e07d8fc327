namespace Ssh.Channels{using Ssh.ChannelTypes;using Reflection;internal interface IChannelProvider:ITypeProvider{Channel GetChannel();}}
