namespace Elbevo.Core.ECS.MathTypes
{
    /// <summary>A map cell coordinate; _y is world z.</summary>
    public struct ShortVector2
    {
        public short _x;
        public short _y;

        public ShortVector2(int x, int y)
        {
            _x = (short)x;
            _y = (short)y;
        }
    }
}
