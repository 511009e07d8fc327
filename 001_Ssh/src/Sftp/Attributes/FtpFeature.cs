namespace Sftp.Attributes{using System;[Flags]public enum FtpFeature{SIZE=2,}}
