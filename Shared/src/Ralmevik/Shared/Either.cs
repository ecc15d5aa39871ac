using System;
using System.Runtime.Serialization;

namespace Ralmevik.Shared
{
    [DataContract]
    public class Either<TLeft, TRight>
    {
        [DataContract]
        class Container<T>
        { // Used to allow use of the 'implicit' conversion method to avoid specifying generic type when using left or right
          // This allows,            Either<string, int> e = "a";
          [DataMember]
            public T Value;
            public static implicit operator T(Container<T> C) { return C.Value; } // Allows the Container<T> to be converted to the contained type, avoiding usage of .Value
            public static implicit operator Container<T>(T V) // Allows conversion from typed content to Container - required to allow the overload operators to function
            {
                // Null is rejected because a null container marks the unused side; allowing it
                // would make a null left value look like a right value.
                if (V == null) { throw new InvalidOperationException(); }
                return new Container<T> { Value = V };
            }
        }

        [DataMember]
        Container<TLeft> left;
        [DataMember]
        Container<TRight> right;

        Either() { }
        /// <summary>
        /// Only right is checked, so an instance with neither side set counts as left and Match
        /// passes a null container to LeftFunc.
        /// </summary>
        bool IsLeft { get { return right == null; } }

        /// <summary>
        /// If TLeft and TRight are the same type these two conversions are ambiguous and assigning
        /// a bare value will not compile.
        /// </summary>
        public static implicit operator Either<TLeft, TRight>(TLeft Value) { return new Either<TLeft, TRight> { left = Value }; }
        public static implicit operator Either<TLeft, TRight>(TRight Value) { return new Either<TLeft, TRight> { right = Value }; }
        
        public U Match<U>(Func<TLeft, U> LeftFunc, Func<TRight, U> RightFunc)
        {
            // The implicit conversion unwraps the container, so callers receive the raw value,
            // never the wrapper.
            return IsLeft ? LeftFunc(this.left) : RightFunc(this.right);
        }

        public void Match(Action<TLeft> LeftAction, Action<TRight> RightAction)
        {
            if (IsLeft) { LeftAction(left); }
            else { RightAction(right); }
        }
    }
}
