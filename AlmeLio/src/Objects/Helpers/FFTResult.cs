/*
 * Holds a smoothed power level that jumps up at once but falls at most 0.07 per Adjust call.
 */
using System;
using NAudio.Dsp;
using Emgu.CV;
using Emgu.CV.Structure;

namespace AlmeLio.Objects.Helpers
{
    public struct FFTResult
    {
        public float Pow;
        public float Lim;

        public void Adjust(float pow) 
        {
            // Increases gain quickly
            Pow = (pow >= Pow ? pow : Math.Max(pow, Pow - 0.07f));
            // Lim never drops below Pow; e.g. Lim 0.5 with Pow 0.3 gives 0.49.
            Lim = (float)Math.Max(Pow, Lim - 0.01);
        }

        public FFTResult(float pow)
        {
            this.Lim = 0f;
            this.Pow = pow;
        }
    }
}
