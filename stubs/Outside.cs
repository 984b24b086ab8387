/*
 * Replacements for IDE libraries that are not available here: the message bus, uniform resource
 * names and the commands that show messages in the IDE. Only the members the plug-in bridge calls.
 */
namespace MessageBus
{
    public interface IMessageBus
    {
        Task Send(object message);
    }
}

namespace UniformResourceName
{
    /// <summary>
    /// A uniform resource name; two with the same value are equal.
    /// </summary>
    public sealed record Urn(string Value)
    {
        public override string ToString() => Value;
    }
}

namespace JalmenexAlta.Messages.Commands
{
    public enum MessageIcon
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// Shows a message to the user.
    /// </summary>
    public sealed class ShowMessageViewCommand(string text, MessageIcon icon = MessageIcon.Information, string? header = null)
    {
        public string Text { get; } = text;
        public MessageIcon Icon { get; } = icon;
        public string? Header { get; } = header;
    }

    /// <summary>
    /// Adds an entry to the IDE's footer.
    /// </summary>
    public sealed class AddMessageToFooter
    {
        public AddMessageToFooter(Exception exception)
            : this(exception.Message)
        {
        }

        public AddMessageToFooter(string text, string? header = null)
        {
            Text = text;
            Header = header;
        }

        public string Text { get; }
        public string? Header { get; }
    }
}
