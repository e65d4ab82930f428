namespace Weldatix.Mathematics
{
    //  a Lagrange polynomial interpolator function
    public class InterpolatorFunction
    { 
        /// <summary>
        /// Flat pairs x0,y0,x1,y1,…; the x values must be distinct, else a zero divisor yields
        /// Infinity or NaN.
        /// </summary>
        private float[] pointCouple;


        public InterpolatorFunction(float[] pointCouple)
        {
            this.pointCouple = pointCouple;
        }

        /// <summary>
        /// Example: points (0,0),(1,1),(2,4) give GetFun(3) = 9. With no points the result is 0.
        /// </summary>
        public float GetFun(float x)
        {
            int n = pointCouple.Length / 2;
            float l = 0;

            for (int i = 0; i < n; i++)
            {
                float li = 1;

                for (int j = 0; j < n; j++)
                {
                    if (j != i)
                    {
                        li = li * (x - pointCouple[j * 2]) / (pointCouple[i * 2] - pointCouple[j * 2]);
                    }

                }

                l += li * pointCouple[i * 2 + 1];
            }

            return l;
        }

    }
}
