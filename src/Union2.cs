using System;

namespace DallaNo {
    /// <summary>
    /// <a href="https://en.wikipedia.org/wiki/Tagged_union">
    /// Tagged union </a>
    /// type for "sum" variant of type. It mimics 
    /// <a href="https://docs.microsoft.com/en-us/dotnet/articles/csharp/programming-guide/classes-and-structs/anonymous-types#implicitly-typed-local-variables">
    /// anonymous type </a>
    /// in a way that you can pass instance of this type as an argument 
    /// w/o declaring argument type.
    /// </summary>
    public abstract class Union2<A, B> {
        /// <summary>
        /// The private constructor means only Case1 and Case2 can derive from this type, so Match
        /// always covers every case.
        /// </summary>
        private Union2() { }

        /// <summary>
        /// First option for sum type.
        /// On call accepts lambdas for break down cases: 
        /// first function for A: A -> T and second for B: B -> T
        /// </summary>
        public sealed class Case1 : Union2<A, B> {
            public readonly A Item;
            public Case1(A item) { this.Item = item; }
            public override T Match<T> (Func<A, T> f, Func<B, T> g) { 
                return f(Item); 
            }
        }

        /// <summary>
        /// Second option for sum type.
        /// On call accepts lambdas for break down cases: 
        /// first function for A: A -> T and second for B: B -> T
        /// </summary>
        public sealed class Case2 : Union2<A, B> {
            public readonly B Item;
            public Case2(B item) { this.Item = item; }
            public override T Match<T> (Func<A, T> f, Func<B, T> g) { 
                return g(Item); 
            }
        }

        /// <summary>
        /// Breaks sum type down to values of options
        /// </summary>
        /// <typeparam name="T">Return type of both lambdas</typeparam>
        /// <param name="f">Lambda for break down A: A -> T</param>
        /// <param name="g">Lambda for break down B: B -> T</param>
        /// <returns>return value of lambda</returns>
        public abstract T Match<T>(Func<A, T> f, Func<B, T> g);

        /// <summary>
        /// Check is1 or is2 before reading get1 or get2.
        /// </summary>
        public bool is1 { get { return this is Case1; } }
        public bool is2 { get { return this is Case2; } }
        /// <summary>
        /// On a Case2 the cast throws InvalidCastException.
        /// </summary>
        public A get1 { get { return ((Case1)this).Item; } }
        public B get2 { get { return ((Case2)this).Item; } }
    }
}
