namespace Ssh.Packets{internal enum PacketType:byte{Version=2,Link=21,Data=103,Name=104,}}
