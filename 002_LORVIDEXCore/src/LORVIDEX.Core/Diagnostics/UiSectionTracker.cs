/*
 * Tracks a nested set of UI section names and reports the innermost one. Enter appends a name to a
 * linked list under a lock, passes the new last name to the optional callback and returns a scope.
 * Disposing that scope removes exactly that node and publishes again. Current and each publish
 * read the last node, or an empty string when none is open. EmptyScope is a do-nothing disposable
 * for callers with nothing to track.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Diagnostics
{
    // UI sections are stack-discipline, so 'Current' always reflects the innermost section
    // still open.
    public sealed class UiSectionTracker
    {
        private readonly Action<string> publish;
        private readonly object gate = new object();
        private readonly LinkedList<string> scopes = new LinkedList<string>();

        public UiSectionTracker(Action<string> publish = null)
        {
            this.publish = publish;
        }

        public string Current
        {
            get
            {
                lock (gate)
                {
                    return scopes.Last == null ? string.Empty : scopes.Last.Value;
                }
            }
        }

        public IDisposable Enter(string name)
        {
            lock (gate)
            {
                // A null name is stored as an empty string.
                LinkedListNode<string> node = scopes.AddLast(name ?? string.Empty);
                // The callback runs while the lock is held, so a slow callback delays every other
                // Enter, Exit and Current call.
                Publish();
                return new Scope(this, node);
            }
        }

        private void Exit(LinkedListNode<string> node)
        {
            lock (gate)
            {
                // A removed node's List is null, so disposing the same scope twice does nothing
                // and publishes nothing.
                if (node.List == null)
                {
                    return;
                }
                scopes.Remove(node);
                Publish();
            }
        }

        private void Publish()
        {
            publish?.Invoke(scopes.Last == null ? string.Empty : scopes.Last.Value);
        }

        public static readonly IDisposable EmptyScope = new EmptyDisposable();

        private sealed class Scope : IDisposable
        {
            private readonly UiSectionTracker owner;
            private readonly LinkedListNode<string> node;

            public Scope(UiSectionTracker owner, LinkedListNode<string> node)
            {
                this.owner = owner;
                this.node = node;
            }

            public void Dispose()
            {
                owner.Exit(node);
            }
        }

        private sealed class EmptyDisposable : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
