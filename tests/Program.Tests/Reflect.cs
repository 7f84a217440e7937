using System;
using System.Reflection;
using System.Threading;

namespace Program.Tests
{
    /// <summary>Reaches the forms' private fields and handlers, as the tests drive them.</summary>
    static class Reflect
    {
        internal static T Field<T>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(name);
        }

        internal static object Call(object owner, string name, params object[] args) => owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
    }

    /// <summary>
    /// Collects the continuations that awaits in the form code post, so the test runs them on
    /// its own thread (under Mono a WindowsFormsSynchronizationContext may post to another
    /// test's thread).
    /// </summary>
    internal class QueueContext : SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<Tuple<SendOrPostCallback, object>> posted = new System.Collections.Concurrent.ConcurrentQueue<Tuple<SendOrPostCallback, object>>();
        public override void Post(SendOrPostCallback d, object state) => posted.Enqueue(Tuple.Create(d, state));
        public void RunPosted() { while (posted.TryDequeue(out var item)) item.Item1(item.Item2); }
    }
}
