/*
 * Plain data pairing a point with its ToSun vector and radiance, with no logic.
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
