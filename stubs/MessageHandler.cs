// Stand-in for the host's message handler (torneTec.Common.MessageHandler), which can't be had here.
// A submitted message is written to the console as one line: severity, module numbers, code, parameters.
using System;
using System.Collections.Generic;

namespace torneTec.Common.MessageHandler
{
    public enum Severity
    {
        Info,
        Warning,
        Error
    }

    [Flags]
    public enum DialogFormat
    {
        OkImportant = 1,
        Yes = 2,
        No = 4,
        ShowOkButton = 8,
        ShowOnClient = 16
    }

    public interface IMessage
    {
    }

    public interface IContext : IDisposable
    {
        IMessage ContextMessage { get; }
    }

    public abstract class BaseMessage : IMessage
    {
        private readonly List<object> parameters = new List<object>();

        protected BaseMessage(Severity severity)
        {
            this.Severity = severity;
        }

        public Severity Severity { get; }
        public string ModuleName { get; protected set; }
        public int MainModuleNumber { get; protected set; }
        public int SubModuleNumber { get; protected set; }
        public int MessageCode { get; protected set; }
        public DialogFormat DialogFormat { get; protected set; }
        protected void AddParameter(object parameter)
        {
            this.parameters.Add(parameter);
        }

        public override string ToString()
        {
            return string.Format("{0} {1}.{2} {3} #{4} {5}: {6}", this.Severity, this.MainModuleNumber,
                this.SubModuleNumber, this.ModuleName, this.MessageCode, this.GetType().Name,
                string.Join(", ", this.parameters));
        }
    }
}

namespace torneTec.Common.MessageHandler.MessageWrapper
{
    /// <summary>Submits messages on behalf of one module.</summary>
    public class MessageWrapper : IDisposable
    {
        public MessageWrapper(int mainModuleNumber, int subModuleNumber, string moduleName)
        {
        }

        public IContext CreateContext(BaseMessage msg)
        {
            Console.WriteLine(msg);
            return new Context(msg);
        }

        public void Dispose()
        {
        }

        private sealed class Context : IContext
        {
            internal Context(IMessage message)
            {
                this.ContextMessage = message;
            }

            public IMessage ContextMessage { get; }

            public void Dispose()
            {
            }
        }
    }
}
