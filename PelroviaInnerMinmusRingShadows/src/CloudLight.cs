/*
 * Groups a colour, direction, spread and up vector into one value.
 */
namespace Pelrovia.InnerMinmus.RingShadows
{
    public struct CloudLight
    {
        public D3 Colour;
        public D3 Direction;
        public double Spread;
        public D3 Up;
    }
}
