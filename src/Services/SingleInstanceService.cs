/*
 * Lets one copy run per program folder and instance name, and passes the arguments of later starts
 * to it. IsFirstInstance looks for a named semaphore. If it is found, this start sends its
 * arguments over a named pipe and reports that it is not first. If not, it creates the semaphore
 * and starts a background loop that reads each message from the pipe and hands it to
 * OnArgumentsReceived.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using wellevia.Interfaces;

namespace wellevia.Services
{
    using Logging;

    internal class SingleInstanceService
    {
        /// <summary>
        /// Called on the listener's background thread with each received message. It must be set
        /// before a second start connects, since it is called without a null check.
        /// </summary>
        internal Action<string> OnArgumentsReceived;
        private readonly ILogger _log;
        private readonly IArgsService _argsService;
        private readonly string _instanceHash;
        private readonly string _pipeName;
        /// <summary>
        /// Kept for the life of the process so the named semaphore stays open and later starts find
        /// it; its count is never used.
        /// </summary>
        private static Semaphore _semaphore;

        internal SingleInstanceService(ILogger log, IArgsService argsService)
        {
            _log = log;
            _argsService = argsService;
            // The pipe name, like the semaphore's, hashes the folder and the instance name, so two
            // folders with the same instance name do not share one pipe.
            // Hashing the folder and name gives a fixed-length name with no path separators in it.
            _instanceHash = GetSha256Hash(AppDomain.CurrentDomain.BaseDirectory + _argsService.InstanceName);
            _pipeName = $"Wellevia.Run.PipeStream_{_instanceHash}";
        }

        internal bool IsFirstInstance()
        {
            try
            {
                var instanceId = $"Wellevia.Run.{_instanceHash}";
                // If the semaphore already exists, another instance is running.
                if (Semaphore.TryOpenExisting(instanceId, out _semaphore))
                {
                    SendArguments();
                    return false;
                }
                // Initial count 0 and maximum 1; only the name matters.
                _semaphore = new Semaphore(0, 1, instanceId);
                Task.Run(() => ListenForArguments());
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // A semaphore that exists but cannot be opened throws UnauthorizedAccessException,
                // and that start is treated as not first without sending anything.
                return false;
            }
        }

        private void ListenForArguments()
        {
            try
            {
                // Only the current user is granted access to the pipe.
                var security = new PipeSecurity();
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
                }
                // Each message is handled on a new server instance, one after the other.
                while (true)
                {
                    // Message mode lets the reader tell where one sender's data ends.
                    using (var server = NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, security))
                    {
                        server.WaitForConnection();
                        var buffer = new byte[1024];
                        try
                        {
                            using (var ms = new MemoryStream())
                            {
                                // Reads in 1024-byte chunks until the message is complete, so a
                                // 2500-byte message arrives as 1024, 1024 and 452 bytes.
                                do
                                {
                                    var readBytes = server.Read(buffer, 0, buffer.Length);
                                    ms.Write(buffer, 0, readBytes);
                                }
                                while (!server.IsMessageComplete);
                                var message = Encoding.UTF8.GetString(ms.ToArray());
                                OnArgumentsReceived(message);
                                server.Disconnect();
                            }
                        }
                        catch (Exception e)
                        {
                            // Only this message is lost; the next start is still listened for.
                            _log.Error("Could not take the arguments of a second instance.", e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when creating or waiting on the pipe fails. The loop then ends and no
                // more arguments are received.
                _log.Error("Unexpected error while waiting for connections from a second instance.", e);
            }
        }
        private void SendArguments()
        {
            // Nothing is sent when there are no arguments.
            var message = _argsService.GetArgValues();
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.None))
                {
                    // Waits at most five seconds for the first instance's pipe, so this start cannot hang.
                    client.Connect(5000);
                    if (client.IsConnected)
                    {
                        var data = Encoding.UTF8.GetBytes(message);
                        // The single write forms one message for the server's message-mode reader.
                        client.Write(data, 0, data.Length);
                    }
                }
            }
            catch (Exception e)
            {
                // A connect timeout also lands here and is only logged.
                _log.Error("Unexpected error while signaling first instance.", e);
            }
        }

        /// <summary>
        /// Returns the hash as 64 uppercase hex digits, with BitConverter's dashes removed.
        /// </summary>
        private static string GetSha256Hash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", string.Empty);
            }
        }
    }
}
