// Stands in for the CommFabric messaging library: the messages that LaunchPad sends and answers, and MessageHandler.
namespace CommFabric.Messages
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;

    [JsonConverter(typeof(StringEnumConverter))]
    public enum eMessageType
    {
        Ping,
        PingAcknowledgement,
        SetDiagnosticProperty,
        SetDiagnosticPropertyAcknowledgement,
        GetDiagnosticProperty,
        GetDiagnosticPropertyAcknowledgement,
        ErrorMessage
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum eServerStatus
    {
        Ready
    }

    public interface IMessage
    {
        eMessageType MessageType { get; }

        int Sequence { get; set; }
    }

    /// <summary>A message as it travels: its type, its sequence and its body.</summary>
    public class Message : IMessage
    {
        public eMessageType MessageType { get; set; }

        public int Sequence { get; set; }

        public JObject Body { get; set; }
    }

    public static class MessageHandler
    {
        #region Messages

        public static IMessage CreateMessage(object body)
        {
            return new Message
            {
                MessageType = (eMessageType)Enum.Parse(typeof(eMessageType), body.GetType().Name),
                Body = JObject.FromObject(body)
            };
        }

        public static object InterpretMessage(IMessage message)
        {
            return ((Message)message).Body.ToObject(Type.GetType(typeof(Message).Namespace + "." + message.MessageType));
        }

        #endregion
    }

    public class Ping
    {
        public string Id { get; set; }
    }

    public class PingAcknowledgement
    {
        public string Id { get; set; }

        public eServerStatus ServerStatus { get; set; }

        public string InformationalMessage { get; set; }
    }

    public class SetDiagnosticProperty
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class SetDiagnosticPropertyAcknowledgement
    {
    }

    public class GetDiagnosticProperty
    {
        public string Name { get; set; }
    }

    public class GetDiagnosticPropertyAcknowledgement
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class ErrorMessage
    {
        public string Message { get; set; }

        public string StackTrace { get; set; }
    }
}
