namespace Pelrovia.InnerMinmus.RingShadows {
using System;
using System.Collections.Generic;

// Exactly-once state transaction, deliberately independent of Unity/Harmony so
// its ownership and unwind order can be proved in the pure CLR test build.
public sealed class RenderOverrides<T, S>
{
    private readonly Action<T, S> restore;
    private readonly Dictionary<T, S> saved = new Dictionary<T, S>();

    public RenderOverrides(Action<T, S> restoreState) { restore = restoreState; }

    public bool Contains(T key) { return saved.ContainsKey(key); }

    public void Apply(T key, Func<T, S> capture, Action<T> write)
    {
        // Restoring first makes the capture see the unmodified state, so repeated Apply calls
        // never stack overrides.
        Restore(key);
        // A throwing capture leaves the key absent. A throwing write leaves the state saved, so
        // Restore can undo a partial write.
        saved.Add(key, capture(key));
        write(key);
    }

    public void Restore(T key)
    {
        S state;
        if (!saved.TryGetValue(key, out state)) { return; }
        restore(key, state);
        // The key is removed only after restore returns, so a failed restore keeps the state for
        // another attempt.
        saved.Remove(key);
    }

    public void RestoreAll()
    {
        Exception first = null;
        // Keys are copied because Restore removes entries. Failed keys stay saved, and only the
        // first exception is rethrown.
        foreach (var key in new List<T>(saved.Keys)) {
            try { Restore(key); } catch (Exception e) { if (first == null) { first = e; } }
        }
        if (first != null) { throw first; }
    }
}
}
