/*
 * Defines an attribute that tags one property with a name string passed to its constructor.
 */
using System;

namespace BeltaLio
{
    /// <summary>
    /// Only properties can carry it, and each property can carry at most one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class CloakAPIIdentifierAttribute : Attribute
    {
        public CloakAPIIdentifierAttribute(string Name)
        {
            this.Name = Name;
        }

        public string Name { get; set; }
    }
}
