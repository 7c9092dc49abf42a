/*
 * Launcher exceptions. LoginException and FileHashInvalidException take the caller's message; the
 * other two have fixed messages.
 */
using System;

namespace PriveRen.Launcher.Core.Exceptions
{
    public class LauncherAlreadyRunningException : Exception
    {
        public LauncherAlreadyRunningException() : base("The launcher is already running from this folder") { }
    }

    public class LoginException : Exception
    {
        public LoginException(string message) : base(message) { }
    }

    public class ClientRunningException : Exception
    {
        public ClientRunningException() : base("The game client is running") { }
    }

    public class FileHashInvalidException : Exception
    {
        public FileHashInvalidException(string message) : base(message) { }
    }
}
