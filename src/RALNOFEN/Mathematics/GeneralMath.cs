/*
 * Clamps value into min..max, testing min first: Clamp(-30, 0, 1599) gives 0.
 */
namespace RALNOFEN.Mathematics
{
    public static class GeneralMath
    {
        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }
    }
}
