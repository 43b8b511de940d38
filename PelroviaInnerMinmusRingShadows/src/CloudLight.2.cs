/*
 * Plain data holding a colour, direction and spread, with no logic.
 */
namespace Pelrovia.InnerMinmus.RingShadows
{
    public struct CloudLight
    {
        public D3 Colour;
        public D3 Direction;
        public double Spread;
    }
}
