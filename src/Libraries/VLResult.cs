using OneOf;

namespace Libraries
{
    /// <summary>
    /// Either a value (success) or an error. Values and errors convert implicitly, so methods
    /// return either one directly.
    /// </summary>
    public class VLResult<TValue, TError> : OneOfBase<TValue, TError>
    {
        private VLResult(OneOf<TValue, TError> input) : base(input)
        {
        }

        public bool IsOk => IsT0;

        public static VLResult<TValue, TError> Ok(TValue value) => new(OneOf<TValue, TError>.FromT0(value));

        public static VLResult<TValue, TError> Err(TError error) => new(OneOf<TValue, TError>.FromT1(error));

        public static implicit operator VLResult<TValue, TError>(TValue value) => Ok(value);

        public static implicit operator VLResult<TValue, TError>(TError error) => Err(error);

        /// <summary>
        /// True on success; the out parameter that does not apply gets its default.
        /// </summary>
        public bool TryPick(out TValue value, out TError error)
        {
            value = IsT0 ? AsT0 : default;
            error = IsT1 ? AsT1 : default;
            return IsT0;
        }

        /// <summary>
        /// True on failure.
        /// </summary>
        public bool TryError(out TError error)
        {
            error = IsT1 ? AsT1 : default;
            return IsT1;
        }
    }
}
