namespace Ftp.Options{using System;[Flags]public enum FtpListOptions{Size=2,}}
