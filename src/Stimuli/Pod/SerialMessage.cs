/*
 * Message types handed to a serial callback. The base class holds an optional prompt, and each
 * subclass carries either one line or several, exposed both as a single string and as an array.
 */
using System.Collections.Generic;

namespace Stimuli.Pod
{
    public abstract class SerialMessage
    {
        readonly string messagePrompt;

        public SerialMessage(string messagePrompt)
        {
            this.messagePrompt = messagePrompt;
        }

        /// <summary>
        /// False only when the prompt passed in was null; an empty prompt still counts as present.
        /// </summary>
        public bool HasPrompt { get { return messagePrompt != null; } }

        public abstract string GetMessage();

        public abstract string [] GetMessages();

        public string GetMessagePrompt()
        {
            return messagePrompt;
        }
    }

    public class SimpleSerialMessage : SerialMessage
    {
        readonly string message;

        public SimpleSerialMessage(string message, string messagePrompt)
            : base(messagePrompt)
        {
            this.message = message;
        }

        public override string GetMessage()
        {
            return message;
        }

        /// <summary>
        /// Builds a new one-element array on each call.
        /// </summary>
        public override string[] GetMessages()
        {
            return new string[]
            {
                message
            };
        }
    }

    public class MultiLineSerialMessage : SerialMessage
    {
        readonly string[] messages;

        public int Length { get { return messages.Length; } }

        public string this[int i] { get { return messages[i]; } }

        public MultiLineSerialMessage(List<string> messages, string messagePrompt)
            :base(messagePrompt)
        {
            // Copies the list, so later changes to it do not affect this message.
            this.messages = messages.ToArray();
        }
        
        public override string GetMessage()
        {
            return string.Join("\n", messages);
        }

        public override string [] GetMessages()
        {
            // Returns the internal array itself, so a caller writing into it changes what
            // GetMessage and the indexer return.
            return messages;
        }
    }
}
