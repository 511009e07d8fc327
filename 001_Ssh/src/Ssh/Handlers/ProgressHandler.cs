namespace Ssh.Handlers{using System;using Downloads;public delegate void ProgressHandler(object sender,DownloadProgressEventArgs e);}
