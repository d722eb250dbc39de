using OneOf;
using OneOf.Types;

namespace Libraries
{
    /// <summary>
    /// Some(T) or None. With T = Failure, None means the operation succeeded.
    /// </summary>
    public class VLOption<T> : OneOfBase<T, None>
    {
        private VLOption(OneOf<T, None> input) : base(input)
        {
        }

        public static implicit operator VLOption<T>(T value) => new(OneOf<T, None>.FromT0(value));

        public static implicit operator VLOption<T>(None none) => new(OneOf<T, None>.FromT1(none));

        /// <summary>
        /// True when a value is present.
        /// </summary>
        public bool TryPick(out T value)
        {
            value = IsT0 ? AsT0 : default;
            return IsT0;
        }
    }
}
