/*
 * Builds an Array of element type t that holds the same elements as the given object array.
 */
using System;

namespace Weldatix.Collection
{
    public class ArrayHelper
    {
        public ArrayHelper()
        {
        }

        public static Array Convert(object[] arr, Type t)
        {
            Array ret = Array.CreateInstance(t, arr.Length);

            arr.CopyTo(ret, 0);

            return ret;
        }
    }
}
