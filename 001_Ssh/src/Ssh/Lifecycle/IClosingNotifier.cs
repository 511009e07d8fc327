namespace Ssh.Lifecycle{using System;public interface IClosingNotifier{event EventHandler Closing;}}
