/*
 * Named, immutable record types whose items are fixed at construction. All but one derive from
 * System.Tuple, so they inherit its item-by-item Equals, GetHashCode and comparison, and its "(a,
 * b, …)" ToString. The constructors are internal, so only code in this assembly can create them,
 * and the type parameters leave each item's type to the site that builds the record.
 */
using System;

namespace App.Records
{
    // The result and message records, which are only constructed and serialized. Each keeps its
    // values in constructor order as Item1..ItemN, the properties of the Tuple it extends.
    internal sealed class TokenMessage<T1, T2, T3, T4> : Tuple<T1, T2, T3, T4> { internal TokenMessage(T1 item1, T2 item2, T3 item3, T4 item4) : base(item1, item2, item3, item4) { } }
    internal sealed class SourceEntry<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5> { internal SourceEntry(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) : base(item1, item2, item3, item4, item5) { } }
    // Tuple nests an eighth item and beyond under Rest, so the nine-item record keeps its own properties.
    internal sealed class TransferRecord<T1, T2, T3, T4, T5, T6, T7, T8, T9>
    {
        /// <summary>
        /// Get-only auto-properties are set once in the constructor below and cannot be reassigned
        /// afterwards, though an item that is itself a mutable object can still change inside.
        /// </summary>
        public T1 Item1 { get; } public T2 Item2 { get; } public T3 Item3 { get; } public T4 Item4 { get; } public T5 Item5 { get; } public T6 Item6 { get; } public T7 Item7 { get; } public T8 Item8 { get; } public T9 Item9 { get; }
        /// <summary>
        /// Unlike the Tuple-based records, this class does not override Equals or GetHashCode, so
        /// two instances with equal items still compare unequal and hash apart.
        /// </summary>
        internal TransferRecord(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9) { Item1 = item1; Item2 = item2; Item3 = item3; Item4 = item4; Item5 = item5; Item6 = item6; Item7 = item7; Item8 = item8; Item9 = item9; }
    }
    internal sealed class RequestToken<T1, T2, T3, T4> : Tuple<T1, T2, T3, T4> { internal RequestToken(T1 item1, T2 item2, T3 item3, T4 item4) : base(item1, item2, item3, item4) { } }
    /// <summary>
    /// WebViewPair, NodeSelection and NodeFiles share the two-item shape; as separate classes they
    /// stay distinct in signatures and type checks even with the same item types.
    /// </summary>
    internal sealed class WebViewPair<T1, T2> : Tuple<T1, T2> { internal WebViewPair(T1 item1, T2 item2) : base(item1, item2) { } }
    /// <summary>
    /// Seven items is the largest Tuple shape that keeps every value as a flat Item1..Item7
    /// property without a Rest.
    /// </summary>
    internal sealed class ScenarioResult<T1, T2, T3, T4, T5, T6, T7> : Tuple<T1, T2, T3, T4, T5, T6, T7> { internal ScenarioResult(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7) : base(item1, item2, item3, item4, item5, item6, item7) { } }
    internal sealed class PageDocument<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5> { internal PageDocument(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) : base(item1, item2, item3, item4, item5) { } }
    internal sealed class ScriptPage<T1, T2, T3> : Tuple<T1, T2, T3> { internal ScriptPage(T1 item1, T2 item2, T3 item3) : base(item1, item2, item3) { } }
    internal sealed class ImageComparison<T1, T2, T3, T4, T5, T6> : Tuple<T1, T2, T3, T4, T5, T6> { internal ImageComparison(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6) : base(item1, item2, item3, item4, item5, item6) { } }
    internal sealed class NodeSelection<T1, T2> : Tuple<T1, T2> { internal NodeSelection(T1 item1, T2 item2) : base(item1, item2) { } }
    internal sealed class NodeFiles<T1, T2> : Tuple<T1, T2> { internal NodeFiles(T1 item1, T2 item2) : base(item1, item2) { } }
    internal sealed class CleanupReport<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5> { internal CleanupReport(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) : base(item1, item2, item3, item4, item5) { } }
    internal sealed class CleanupOutcome<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5> { internal CleanupOutcome(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) : base(item1, item2, item3, item4, item5) { } }
}
