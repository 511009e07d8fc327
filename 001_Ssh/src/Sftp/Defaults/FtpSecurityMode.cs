namespace Sftp.Defaults{public enum FtpSecurityMode{PORT=5,}}
