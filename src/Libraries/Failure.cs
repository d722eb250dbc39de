namespace Libraries
{
    /// <summary>
    /// Base of every error value carried by VLResult and VLOption; subclasses set their own name.
    /// </summary>
    public class Failure
    {
        public string Name { get; protected set; }
        public string? Message { get; }
        public FailureType Type { get; }

        public Failure(string name, string? message, FailureType type = FailureType.Error)
        {
            Name = name;
            Message = message;
            Type = type;
        }

        /// <summary>
        /// Log text "[Name] Message", with " (caller:line)" appended when a caller or line is given.
        /// </summary>
        public static string ToFailureString(Failure failure, int line = 0, string caller = null)
        {
            string text = failure == null
                ? "[null] No failure"
                : $"[{failure.Name}] {failure.Message}";

            if (caller != null || line != 0)
                text += $" ({caller}:{line})";

            return text;
        }

        /// <summary>
        /// A failure with no name and no message, shown where a null failure would be.
        /// </summary>
        public static Failure EmptyError() => new Failure(string.Empty, string.Empty);
    }
}
