/* Stand-in for Unity's SphericalHarmonicsL2: the ambient probe's 27 coefficients, nine per colour
   channel, as plain fields in Unity's order so the struct keeps value semantics and `default` is
   an all-zero probe. */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine.Rendering
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SphericalHarmonicsL2
    {
        private float shr0, shr1, shr2, shr3, shr4, shr5, shr6, shr7, shr8;
        private float shg0, shg1, shg2, shg3, shg4, shg5, shg6, shg7, shg8;
        private float shb0, shb1, shb2, shb3, shb4, shb5, shb6, shb7, shb8;

        // The fields lie in sequence, so channel and coefficient step through them from shr0.
        public float this[int rgb, int coefficient]
        {
            get => Coefficient(rgb * 9 + coefficient);
            set => Coefficient(rgb * 9 + coefficient) = value;
        }

        [UnscopedRef]
        private ref float Coefficient(int index)
        {
            if ((uint)index >= 27) throw new IndexOutOfRangeException("Invalid index!");
            return ref Unsafe.Add(ref shr0, index);
        }

        // Uniform light goes into the constant term of each channel.
        public void AddAmbientLight(Color color)
        {
            shr0 += color.r;
            shg0 += color.g;
            shb0 += color.b;
        }

        public static SphericalHarmonicsL2 operator +(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs)
        {
            for (int i = 0; i < 27; i++) lhs.Coefficient(i) += rhs.Coefficient(i);
            return lhs;
        }

        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 lhs, float rhs)
        {
            for (int i = 0; i < 27; i++) lhs.Coefficient(i) *= rhs;
            return lhs;
        }
    }
}
