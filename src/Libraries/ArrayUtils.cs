using System;

namespace Libraries
{
    public static class ArrayUtils
    {
        /// <summary>Resizes the array to exactly <paramref name="count"/> items when its length differs.</summary>
        public static void EnsureSize<T>(ref T[] array, int count)
        {
            if (array == null)
            {
                array = new T[count];
                return;
            }

            if (array.Length != count)
            {
                Array.Resize(ref array, count);
            }
        }
    }
}
