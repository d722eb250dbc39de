// Stand-in for Unity's Unity.Properties (used by UI Toolkit data binding): the attribute that marks
// a member as a bindable property. A plain marker here.
using System;

namespace Unity.Properties
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CreatePropertyAttribute : Attribute
    {
    }
}
