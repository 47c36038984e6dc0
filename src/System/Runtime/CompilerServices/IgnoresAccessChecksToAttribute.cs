/*
 * Declares IgnoresAccessChecksToAttribute for assemblies; the class is empty and its constructor
 * just accepts an assembly name.
 */
using System;

// Lets the runtime skip access checks to non-public members of the named assemblies.
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
