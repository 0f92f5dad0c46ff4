/*
 * Runs as a Windows service that listens on a local reply channel and lets clients ping it, read
 * the status of a named Windows service, and start or stop services listed in the AllowedServices
 * app setting. Each incoming message goes through MessageHandlerDelegate. It dispatches on message
 * type to a handler that returns either an acknowledgement or an ErrorMessage, then copies the
 * request's sequence onto the reply. Start and stop requests for one service name are serialized
 * through a per-name lock object kept in a shared dictionary. Each step is appended to a log file
 * that is opened in the constructor and closed on stop.
 */
namespace Keysight.LORROVIK.mmWave
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.ServiceProcess;
    using CommFabric.Messages;
    using CommFabric.Transport;

    public class LaunchPad : ServiceBase
    {
        /// <summary>
        /// Shared by all handlers through LogMessage; it is opened in the constructor and closed in
        /// OnStop.
        /// </summary>
        private readonly StreamWriter mLogger;
        private ReplyChannel replyChannel;
        private readonly string logFileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Keysight\\S9100A\\Logs\\ServiceLaunchPad.log";
        /// <summary>
        /// Entries are added on first use and never removed, and keys use the default
        /// case-sensitive comparer, so "Svc" and "svc" get different lock objects.
        /// </summary>
        private readonly Dictionary<string, object> mServiceNameLocks = new Dictionary<string, object>();
        /// <summary>
        /// If the setting is missing, the array is empty and every Start or Stop request is
        /// refused. Entries are not trimmed: "A,,B" gives ["A","B"], but "A, B" gives ["A"," B"].
        /// </summary>
        private readonly string[] mAllowedServices = (ConfigurationManager.AppSettings["AllowedServices"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        #region ShellCommands
        /// <summary>
        /// Logging is created first so that OnStart and every handler can write to it.
        /// </summary>
        public LaunchPad()
        {
            this.mLogger = this.SetupLogging();
            this.mLogger.AutoFlush = true;
            this.CanShutdown = true;
            this.CanStop = true;
        }

        /// <summary>
        /// Lets code other than the service control manager drive the protected OnStart.
        /// </summary>
        public void Start(string[] args)
        {
            this.OnStart(args);
        }

        /// <summary>
        /// Lets code other than the service control manager drive the protected OnStop.
        /// </summary>
        public void Close()
        {
            this.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            this.LogMessage("Starting the Service LaunchPad.", "Info");
            this.LogMessage("Setting up reply channel listener on: localhost:5702.", "Info");
            // A failure to open the channel is only logged inside SetupReplyChannel, so the
            // service still reports as started.
            this.SetupReplyChannel("localhost", 5702);
        }

        protected override void OnStop()
        {
            this.LogMessage("Stopping the reply channel", "Shutdown");
            // The null check covers a stop that arrives before the channel was created.
            this.replyChannel?.Stop();
            this.replyChannel = null;
            this.mLogger?.Flush();
            this.mLogger?.Close();
        }
        #endregion

        #region Internal Helper Methods

        /// <summary>
        /// Each message received is passed to MessageHandlerDelegate, and its return value is sent
        /// back as the reply.
        /// </summary>
        private void SetupReplyChannel(string hostname, int port)
        {
            this.replyChannel = new ReplyChannel
            {
                Address = hostname,
                MaxRetries = 5,
                Port = port,
                Timeout = 10000,
                ProcessInputHandler = this.MessageHandlerDelegate
            };

            try
            {
                this.replyChannel.Start();
            }
            catch (Exception ex)
            {
                this.LogMessage("An error occurred opening the socket connection.\n" + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Append mode keeps earlier entries. FileShare.ReadWrite lets other processes open the log
        /// while the service holds it.
        /// </summary>
        private StreamWriter SetupLogging()
        {
            if (!Directory.Exists(Path.GetDirectoryName(this.logFileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this.logFileName));
            }

            return new StreamWriter(File.Open(this.logFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }

        private void LogMessage(string message, string category)
        {
            // Produces lines such as "<local time> - Info - Starting the Service LaunchPad.", with
            // the time in current-culture format.
            this.mLogger.WriteLine($"{DateTime.Now} - {category} - {message}");
            this.mLogger.Flush();
        }
        #endregion

        #region Message Handling

        private IMessage MessageHandlerDelegate(IMessage value)
        {
            IMessage reply;
            switch (value.MessageType)
            {
                case eMessageType.Ping:
                    reply = this.HandlePingMessage(value);
                    break;
                case eMessageType.SetDiagnosticProperty:
                    reply = this.HandleSetDiagnosticPropertyMessage(value);
                    break;
                case eMessageType.GetDiagnosticProperty:
                    reply = this.HandleGetDiagnosticPropertyMessage(value);
                    break;
                // The exception is thrown and caught here so that the ErrorMessage carries a stack
                // trace from this method.
                default:
                    try
                    {
                        var exceptionMessage = "Unhandled message type " + value.MessageType.ToString() + " in the Service LaunchPad";
                        this.LogMessage(exceptionMessage, "Error");
                        throw new ApplicationException(exceptionMessage);
                    }
                    catch (ApplicationException ex)
                    {
                        reply = MessageHandler.CreateMessage(new ErrorMessage
                        {
                            Message = ex.Message,
                            StackTrace = ex.StackTrace
                        });
                    }

                    break;
            }

            // This runs for error replies too, so a caller can always match a reply to its
            // request.
            reply.Sequence = value.Sequence;
            return reply;
        }

        /// <summary>
        /// Name selects the action and Value carries the service name. The allow-list check runs
        /// before the switch, so a disallowed service is refused before any controller is created.
        /// Any other Name skips the check and is rejected by the default branch. Every exception,
        /// including ServiceController failures, is logged and returned as an ErrorMessage.
        /// </summary>
        private IMessage HandleSetDiagnosticPropertyMessage(IMessage value)
        {
            try
            {
                var receivedMessage = MessageHandler.InterpretMessage(value) as SetDiagnosticProperty;
                var name = receivedMessage.Name;
                if ((name == "Start" || name == "Stop") && !this.mAllowedServices.Contains(receivedMessage.Value, StringComparer.OrdinalIgnoreCase))
                {
                    throw new ApplicationException("The service " + receivedMessage.Value + " is not in the AllowedServices setting of the Service LaunchPad.");
                }

                switch (name)
                {
                    case "Start":
                        this.StartService(receivedMessage.Value);
                        break;
                    case "Stop":
                        this.StopService(receivedMessage.Value);
                        break;
                    default:
                        throw new ApplicationException("Unhandled diagnostic message: " + receivedMessage.Name);
                }

                return MessageHandler.CreateMessage(new SetDiagnosticPropertyAcknowledgement());
            }
            catch (Exception e)
            {
                this.LogMessage(e.Message, "Error");
                return MessageHandler.CreateMessage(new ErrorMessage
                {
                    Message = e.Message,
                    StackTrace = e.StackTrace
                });
            }
        }

        /// <summary>
        /// Name is taken as the service name and is not checked against AllowedServices. Value in
        /// the reply is the enum name, for example "Running".
        /// </summary>
        private IMessage HandleGetDiagnosticPropertyMessage(IMessage value)
        {
            try
            {
                var receivedMessage = MessageHandler.InterpretMessage(value) as GetDiagnosticProperty;
                var serviceStatus = this.ServiceStatus(receivedMessage.Name);

                return MessageHandler.CreateMessage(new GetDiagnosticPropertyAcknowledgement
                {
                    Name = receivedMessage.Name,
                    Value = serviceStatus
                });
            }
            catch (Exception e)
            {
                this.LogMessage(e.Message, "Error");
                return MessageHandler.CreateMessage(new ErrorMessage
                {
                    Message = e.Message,
                    StackTrace = e.StackTrace
                });
            }
        }

        /// <summary>
        /// Always reports Ready. Because of the null-conditional access, a message that does not
        /// interpret as a Ping gets a null Id instead of an error.
        /// </summary>
        private IMessage HandlePingMessage(IMessage value)
        {
            try
            {
                var command = MessageHandler.InterpretMessage(value) as Ping;
                this.LogMessage("Received a ping from " + command?.Id, "Info");
                return MessageHandler.CreateMessage(new PingAcknowledgement
                {
                    Id = command?.Id,
                    ServerStatus = eServerStatus.Ready,
                    InformationalMessage = string.Empty
                });
            }
            catch (Exception ex)
            {
                this.LogMessage(ex.Message, "Error");
                return MessageHandler.CreateMessage(new ErrorMessage { Message = ex.Message, StackTrace = ex.StackTrace });
            }
        }

        /// <summary>
        /// Refresh makes the status current rather than cached. This read does not take the
        /// per-name lock.
        /// </summary>
        private string ServiceStatus(string serviceName)
        {
            this.LogMessage("Attempting to obtain the status of service: " + serviceName, "Info");

            using var controller = new ServiceController(serviceName);
            controller.Refresh();
            this.LogMessage("The status of " + serviceName + ": " + controller.Status, "Info");

            return controller.Status.ToString();
        }

        /// <summary>
        /// A start is issued only from Stopped or StopPending, and any other state is just logged.
        /// ServiceController.Start does not wait for Running, so an acknowledgement means only that
        /// the request was sent.
        /// </summary>
        private void StartService(string serviceName)
        {
            lock (this.ObtainLock(serviceName))
            {
                using var controller = new ServiceController(serviceName);
                controller.Refresh();
                if (controller.Status == ServiceControllerStatus.Stopped || controller.Status == ServiceControllerStatus.StopPending)
                {
                    this.LogMessage("Attempting to start the service: " + serviceName, "Info");
                    controller.Start();
                }
                else
                {
                    this.LogMessage("Will not start service " + serviceName + ", the current status: " + controller.Status, "Info");
                }
            }
        }

        /// <summary>
        /// A stop is issued only when the service is Running. Stop does not wait for Stopped.
        /// </summary>
        private void StopService(string serviceName)
        {
            lock (this.ObtainLock(serviceName))
            {
                using var controller = new ServiceController(serviceName);
                controller.Refresh();
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    this.LogMessage("Attempting to stop the service: " + serviceName, "Info");
                    controller.Stop();
                }
                else
                {
                    this.LogMessage("Will not stop the service " + serviceName + ", the current status is: " + controller.Status, "Info");
                }
            }
        }

        /// <summary>
        /// Locking the dictionary makes check-and-add atomic, so concurrent callers for one name
        /// receive the same object.
        /// </summary>
        public object ObtainLock(string key)
        {
            lock (this.mServiceNameLocks)
            {
                if (!this.mServiceNameLocks.ContainsKey(key))
                {
                    this.mServiceNameLocks.Add(key, new object());
                }

                return this.mServiceNameLocks[key];
            }
        }
        #endregion
    }
}
