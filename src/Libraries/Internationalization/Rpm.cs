/*
 * Serializable class with no fields or methods; instances carry no data.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Rpm
    {
    }
}
