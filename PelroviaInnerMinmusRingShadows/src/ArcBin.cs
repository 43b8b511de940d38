/*
 * Holds a colour, a direction and a weight as one value.
 */
namespace Pelrovia.InnerMinmus.RingShadows
{
    public struct ArcBin
    {
        public D3 Colour;
        public D3 Direction;
        public double Weight;
    }
}
