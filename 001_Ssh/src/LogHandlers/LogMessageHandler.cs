namespace LogHandlers{using System;using Logging2;public delegate void LogMessageHandler(AppLog.LogLevel importance,string message);}
