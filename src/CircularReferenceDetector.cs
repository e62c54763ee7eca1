/*
 * Tracks a chain of values currently being visited, such as objects entered during a recursive
 * walk, and refuses a value when adding it would make the chain repeat a cycle. A value is refused
 * when the run of values after its newest earlier occurrence equals the run of the same length
 * just before that occurrence. The nodes of that repeated run are then held on a stack, and while
 * it is non-empty every further add is refused. Callers add through TryAddReference or a
 * disposable handler from UseReference, and remove in reverse order through RemoveLastReference.
 * Each removal also pops one held cycle node until the chain is clear again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valsalor.Library.Tools
{
    /// <summary>
    /// The values form a stack-like chain in a linked list. Equality comes from an optional
    /// comparer, otherwise object.Equals. The formatter only affects ToString.
    /// </summary>
    public class CircularReferenceDetector<T>
    {
        /// <summary>
        /// Formats each value with string interpolation, so a null value shows as an empty string.
        /// No comparer is set, so ValuesAreEqual falls back to object.Equals.
        /// </summary>
        public CircularReferenceDetector()
        {
            this.valueFormatter = arg => $"{arg}";
        }

        public CircularReferenceDetector(Func<T, string> valueFormatter)
        {
            this.valueFormatter = valueFormatter;
        }

        /// <summary>
        /// A null formatter is replaced by the interpolation default. A null comparer leaves
        /// ValuesAreEqual on object.Equals.
        /// </summary>
        public CircularReferenceDetector(IEqualityComparer<T> equalityComparer, Func<T, string> valueFormatter = null)
        {
            this.equalityComparer = equalityComparer;
            this.valueFormatter = valueFormatter ?? (arg => $"{arg}");
        }

        /// <summary>
        /// Wraps the delegate in FuncEqualityComparer, where a null delegate becomes object.Equals.
        /// </summary>
        public CircularReferenceDetector(Func<T, T, bool> equalityCheck, Func<T, string> valueFormatter = null)
            : this(new FuncEqualityComparer(equalityCheck), valueFormatter)
        {
        }

        private readonly Func<T, string> valueFormatter;
        private readonly IEqualityComparer<T> equalityComparer;
        /// <summary>
        /// Holds the current chain, oldest first. Only TryAddReference appends and only
        /// RemoveLastReference removes, so it behaves as a stack.
        /// </summary>
        private readonly LinkedList<T> values = new LinkedList<T>();

        public IEnumerable<T> Values => this.values;

        /// <summary>
        /// Holds the chain nodes that form the detected repeated run, pushed oldest first so the
        /// newest is on top. A non-empty stack means the detector is in the circular state.
        /// </summary>
        private readonly Stack<LinkedListNode<T>> remainingCircularReferencedNodes = new Stack<LinkedListNode<T>>();

        public IEnumerable<T> RemainingCircularReferenceValues => this.remainingCircularReferencedNodes.Select(x => x.Value);


        /// <summary>
        /// Returns true and appends the value when it starts no cycle. Returns false without
        /// appending in three cases: the detector is already in the circular state, the value
        /// equals the last value, or the value closes a repeated run. Only in the last case are the
        /// run's nodes recorded. Example: with the chain a, b, a, adding b gives false and records
        /// the trailing a.
        /// </summary>
        public bool TryAddReference(T value)
        {
            // While a cycle is pending, nothing more is accepted until enough removals have
            // cleared it.
            if (this.remainingCircularReferencedNodes.Any())
            {
                return false;
            }
            if (!TryAddReferenceImpl(
                value,
                out IEnumerable<LinkedListNode<T>> circularReferencedNodes))
            {
                // This is null when the value merely equals the last value, so that case is
                // refused without entering the circular state.
                if (circularReferencedNodes != null)
                {
                    foreach (LinkedListNode<T> node in circularReferencedNodes)
                    {
                        // Nodes are pushed in chain order, so the top is the last node of values.
                        // Each RemoveLastReference then pops them in step with the values it
                        // removes.
                        this.remainingCircularReferencedNodes.Push(node);
                    }
                }
                return false;
            }
            this.values.AddLast(value);
            return true;
        }

        /// <summary>
        /// Meant for a using block. Construction attempts the add, and disposal undoes it only if
        /// the add succeeded.
        /// </summary>
        public CircularReferenceUsingHandler UseReference(T value)
        {
            return new CircularReferenceUsingHandler(this, value);
        }

        public class CircularReferenceUsingHandler : IDisposable
        {
            private readonly CircularReferenceDetector<T> detector;

            public T Value { get; }

            public CircularReferenceUsingHandler(CircularReferenceDetector<T> detector, T value)
            {
                this.detector = detector;
                this.Value = value;
                // True whenever the add is refused for any reason, including a direct repeat of
                // the last value.
                this.ValueTriggeredCircularReferenceDetection = !detector.TryAddReference(value);
            }

            public bool ValueTriggeredCircularReferenceDetection { get; private set; }

            /// <summary>
            /// Also true for a handler whose value was accepted earlier but now belongs to a
            /// pending cycle, because the detector-wide stack is checked each time this is read.
            /// </summary>
            public bool WasMemberOfCircularReference => this.ValueTriggeredCircularReferenceDetection
                                                 || this.detector.remainingCircularReferencedNodes.Any();

            public override string ToString()
            {
                return $"ValueTriggeredCRef={this.ValueTriggeredCircularReferenceDetection} // WasMemberOfCRef={this.WasMemberOfCircularReference} // {this.detector}";
            }

            public void Dispose()
            {
                // A refused value was never appended, so removing here would drop another
                // handler's value.
                if (!ValueTriggeredCircularReferenceDetection)
                {
                    detector.RemoveLastReference();
                }
            }
        }

        public void RemoveLastReference()
        {
            RemoveLastReference(out _, out _);
        }

        public void RemoveLastReference(out bool wasCircularReferenced)
        {
            RemoveLastReference(out _, out wasCircularReferenced);
        }

        /// <summary>
        /// Removes the newest value and reports whether the chain was in the circular state. One
        /// held cycle node is popped per call, so after as many removals as the run was long, the
        /// detector accepts values again. Throws InvalidOperationException on an empty chain.
        /// </summary>
        public void RemoveLastReference(out T value, out bool wasCircularReferenced)
        {
            if (values.Last == null)
            {
                throw new InvalidOperationException(
                    "Cannot remove last reference from circular reference detector. There is no reference left to be removed.");
            }
            value = values.Last.Value;
            if (values.Count>0)
            {
                values.RemoveLast();
            }
            if (remainingCircularReferencedNodes.Any())
            {
                wasCircularReferenced = true;
                remainingCircularReferencedNodes.Pop();
            }
            else
            {
                wasCircularReferenced = false;
            }
        }

        /// <summary>
        /// Decides acceptance in three steps. It finds the newest earlier occurrence of the value,
        /// takes the values after it, and compares them with the same number of values before it.
        /// Example: with the chain x, a, b, a, adding b matches b at position 2. The run after it
        /// is [a] and the run before it is [a], so b is refused and [a] is returned. Nodes are
        /// reported only when the two runs are equal.
        /// </summary>
        private bool TryAddReferenceImpl(T value, out IEnumerable<LinkedListNode<T>> circularReferencedNodes)
        {
            circularReferencedNodes = null;

            if (!this.SearchLastMatchingNode(value, out LinkedListNode<T> lastMatchingNode, out List<LinkedListNode<T>> nodesBehindMatchingNode))
            {
                return true;
            }

            // The value equals the newest one, so it is refused with no nodes reported.
            if (nodesBehindMatchingNode.Count == 0)
            {
                return false;
            }
            // There are too few values before the match to hold a copy of the run, so no
            // repetition is possible yet. For the chain a, b, adding a gives the run [b] with
            // nothing before a, so a is accepted.
            if (!TryGetNodesBefore(lastMatchingNode, nodesBehindMatchingNode.Count, out List<LinkedListNode<T>> nodesBeforeMatchedNode))
            {
                return true;
            }

            bool sequencesAreEqual = SequencesAreEqual(nodesBehindMatchingNode, nodesBeforeMatchedNode);
            if (sequencesAreEqual)
            {
                circularReferencedNodes = nodesBehindMatchingNode;
            }

            return !sequencesAreEqual;
        }

        /// <summary>
        /// Walks back from the newest node to the newest node equal to the value, collecting the
        /// nodes it passes. Returns false with empty output when no node matches. The collected
        /// nodes are reversed into chain order before returning.
        /// </summary>
        private bool SearchLastMatchingNode(T value, out LinkedListNode<T> lastMatchingNode, out List<LinkedListNode<T>> nodesBehindMatchingNode)
        {
            nodesBehindMatchingNode = new List<LinkedListNode<T>>();
            LinkedListNode<T> currentNode = values.Last;
            while (currentNode != null && !ValuesAreEqual(currentNode.Value, value))
            {
                // we want to store the consecutive nodes behind the matching node, because in case of a circular reference, they will have to be checked as well.
                // if a circular reference occurs and these nodes will be removed again using RemoveLastReference(), the handling of their values must be detectable as well.
                nodesBehindMatchingNode.Add(currentNode);
                currentNode = currentNode.Previous;
            }

            if (currentNode == null)
            {
                lastMatchingNode = null;
                // Nodes gathered during a failed search are discarded, so callers never see a
                // partial run.
                nodesBehindMatchingNode.Clear();
                return false;
            }

            lastMatchingNode = currentNode;
            nodesBehindMatchingNode.Reverse();
            // IMPORTANT: the last matching node is not part of the collected behind nodes. you might argue that later circular reference removal might be handled incorrectly.
            // BUT: CRef must only be be detected correctly in case of circular reference of *different* values. In fact equal values should by definition not be a creular reference.
            // example: sequence "a,b,x,h,a,b" -> a and b are equal. that means a *must* have the same subsequent reference. hence it must be a in any case ("a,b,x,h,a,b,a", never "a,b,x,h,a,b,x").
            // otherwise it *must not* (indirectly circular references can still occur).

            return true;
        }

        /// <summary>
        /// Collects up to count nodes directly before startNode and returns them oldest first.
        /// Returns false if the chain starts before count nodes are found. Example: with the chain
        /// a, b, c, d, startNode d and count 2, it collects c then b and returns [b, c].
        /// </summary>
        private bool TryGetNodesBefore(LinkedListNode<T> startNode, int count, out List<LinkedListNode<T>> nodesBeforeStartNode)
        {
            LinkedListNode<T> currentNode = startNode.Previous;
            nodesBeforeStartNode = new List<LinkedListNode<T>>();
            while (currentNode != null)
            {
                if (nodesBeforeStartNode.Count == count)
                {
                    break;
                }
                nodesBeforeStartNode.Add(currentNode);
                currentNode = currentNode.Previous;
            }
            
            if (nodesBeforeStartNode.Count != count)
            {
                return false;
            }
            
            nodesBeforeStartNode.Reverse();
            return true;
        }

        /// <summary>
        /// Uses the configured comparer when present, otherwise the static object.Equals, which
        /// also handles null arguments.
        /// </summary>
        private bool ValuesAreEqual(T value1, T value2)
        {
            return this.equalityComparer?.Equals(value1, value2) ?? Equals(value1, value2);
        }

        /// <summary>
        /// Compares the values position by position with ValuesAreEqual. Lists of different lengths
        /// are unequal.
        /// </summary>
        private bool SequencesAreEqual(List<LinkedListNode<T>> list1, List<LinkedListNode<T>> list2)
        {
            if (list1.Count != list2.Count)
            {
                return false;
            }

            for (int i = 0; i < list1.Count; i++)
            {
                T val1 = list1[i].Value;
                T val2 = list2[i].Value;
                if (!ValuesAreEqual(val1, val2))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Renders the chain joined by arrows and puts the trailing run of a pending cycle in
        /// brackets. Example: the chain a, b, a with one held node gives "a -&gt; b[-&gt; a]".
        /// </summary>
        public override string ToString()
        {
            int circularNodesCount = this.remainingCircularReferencedNodes.Count;
            // Held cycle nodes are always the newest values, so the split is counted from the end.
            int validNodesCount = this.values.Count - circularNodesCount;

            IEnumerable<T> valueNodes = this.values.Take(validNodesCount);
            IEnumerable<T> circularNodes = this.values.Skip(validNodesCount);

            IEnumerable<string> stringNodes = valueNodes.Select(x => this.valueFormatter(x));
            IEnumerable<string> stringCircularNodes = circularNodes.Select(x => this.valueFormatter(x));
            string stringValue = string.Join(" -> ", stringNodes);
            if (circularNodesCount > 0)
            {
                string stringCircularValue = string.Join(" -> ", stringCircularNodes);
                stringValue += $"[-> {stringCircularValue}]";
            }

            return stringValue;

        }

        /// <summary>
        /// Adapts a two-argument delegate to IEqualityComparer. Only Equals is used by the
        /// detector.
        /// </summary>
        private class FuncEqualityComparer : IEqualityComparer<T>
        {
            private readonly Func<T, T, bool> equalityCheck;

            public FuncEqualityComparer(Func<T, T, bool> equalityCheck)
            {
                this.equalityCheck = equalityCheck ?? ((v1, v2) => object.Equals(v1, v2));
            }

            public bool Equals(T x, T y) => this.equalityCheck(x, y);

            public int GetHashCode(T obj) => obj.GetHashCode();
        }

    }
}
