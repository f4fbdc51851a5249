/*
 * Declares no AttributeUsage, so it can be applied to any target.
 */
using System;

namespace VelreNor.Util
{
    public class DoNotTrace : Attribute
    {
    }
}
