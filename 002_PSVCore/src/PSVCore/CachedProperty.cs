/*
 * Marker attribute: CachedConfig's Read and Save accept only property names that carry it.
 */
using System;

namespace PSVCore
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CachedProperty : Attribute
    {
    }
}
