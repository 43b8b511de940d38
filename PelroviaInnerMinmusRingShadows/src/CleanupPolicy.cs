/*
 * Runs the geometry teardown, then the bindings teardown, reporting any exception. It calls
 * destroy only if neither step threw, otherwise retain, and returns which path ran.
 */
using System;

namespace Pelrovia.InnerMinmus.RingShadows
{
    public static class CleanupPolicy
    {
        public static bool Run(Action geometry,Action bindings,Action destroy,Action retain,Action<Exception> report)
        {
            bool destroySafely=true;
            try{geometry();}
            catch(Exception e){destroySafely=false;report(e);}
            // Bindings still run even when geometry threw.
            try{bindings();}
            catch(Exception e){destroySafely=false;report(e);}
            if(destroySafely)destroy();else retain();
            return destroySafely;
        }
    }
}
