/*
 * Bundles a point, a to-sun vector and a radiance as one value.
 */
namespace Pelrovia.InnerMinmus.RingShadows
{
    public struct RingEmitter
    {
        public D3 Point;
        public D3 ToSun;
        public D3 Radiance;
    }
}
