/*
 * Declares an SSH channel for a terminal session, covering pseudo-terminal, shell, command,
 * subsystem and environment requests. It also covers window, flow-control and timeout settings,
 * authentication and liveness checks. Most operations report success as a bool, and the session
 * can be closed as well as disposed.
 */
using System;
using System.Collections.Generic;

namespace TerminalSession
{
    interface ITerminalSession : IDisposable, Ssh.Channels.ISshChannel
    {
        void Close();
        /// <summary>
        /// Columns and rows give the character grid, width and height the pixel size, and the
        /// dictionary supplies mode values keyed by TerminalMode.
        /// </summary>
        bool RequestPseudoTerminal(string terminalType, uint columns, uint rows, uint width, uint height, IDictionary<Ssh.Channels.TerminalMode, uint> terminalModeValues);
        bool SendRequest(bool wantReply, string requestName, byte[] data, uint argument);
        bool SetEnvironmentVariable(string name, string value);
        bool RequestShell();
        bool ExecuteCommand(string command);
        bool SetKeepAliveInterval(uint interval);
        bool SendSubsystemRequest(string subsystem);
        bool SetWindowSize(uint columns, uint rows, uint width, uint height);
        bool SetXonXoff(bool enabled);
        bool SendBanner(string message);
        bool SetWaitTimeout(uint timeout);
        bool Authenticate(string name, bool singleConnection, string protocol, string cookie);
        bool IsConnected();
        bool Ping();
    }
}
