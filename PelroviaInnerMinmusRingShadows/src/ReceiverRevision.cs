namespace Pelrovia.InnerMinmus.RingShadows {
using System;

// Ordered replacement of one shader-visible installation. The incoming lookup
// must be built before either is published; the outgoing pair is retained if
// the replacement cannot be built.
public sealed class ReceiverRevision<TGeometry, TLookup> where TGeometry : class where TLookup : class
{
    public TGeometry Geometry { get; private set; }
    public TLookup Lookup { get; private set; }

    public bool TryUpdate(TGeometry geometry, Func<TGeometry, TLookup> build,
        out Exception error)
    {
        error = null;
        if (geometry == null) { return false; }
        // The check uses reference equality, so an equal but distinct geometry object still
        // rebuilds.
        if (object.ReferenceEquals(geometry, Geometry) && Lookup != null) { return true; }
        try {
            TLookup prepared = build(geometry);
            // A null build keeps the previous pair and leaves `error` null.
            if (prepared == null) { return false; }
            // The pair changes only after the build succeeded, so a throwing build leaves the old
            // installation intact.
            Geometry = geometry;
            Lookup = prepared;
            return true;
        } catch (Exception e) {
            error = e;
            return false;
        }
    }
}
}
